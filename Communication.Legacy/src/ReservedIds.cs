#nullable enable

namespace Communication.Legacy
{
	/// <summary>
	/// Ids kept for internal use, used for components the boiler does not name.
	/// </summary>
	internal static class ReservedIds
	{
		/// <summary>
		/// Text id's reserved for internal use.
		/// </summary>
		internal static class TextIds
		{
			public const string UNDEFINED_COMPONENT_CAPTION = "UNDEFINED_COMPONENT";
		}

		/// <summary>
		/// Text id's reserved for internal use.
		/// </summary>
		internal static class ValueIds
		{
			/// <summary>
			/// Lower case, unlike the text id, which follows the naming of the value ids.
			/// </summary>
			public const string UNDEFINED_COMPONENT_ID = "undefined_component";
		}
	}

}
