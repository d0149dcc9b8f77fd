using System.Collections.Generic;
using Newtonsoft.Json;


// ReSharper disable All
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
	/// <summary>A history of errors. Always carries the complete history of errors.
	/// Separate events for error occurences, acknowledgements and solutions are tracked.
	/// </summary>
	/// Usually clients would display tracked Error if its solved state is
	/// not _Okay_ and always hide it when the error solved event is tracked for it.
	/// <para>Namespace: Pdb</para></summary>
	[JsonConverter(typeof(BaseModelJsonConverter))]
	internal class ErrorHistory: BaseModel {
		/// <summary>
		/// Points to the first empty entry in the history buffer. Buffer history is a circular buffer. When it's full the oldest entry will be replaced when a new one arrives. Callers can compare ErrorEvents with the history size to detect if the buffer has been wrapped around to the beginning (History full)
		/// </summary>
		[JsonProperty("ErrorHistorySize")]
		public uint ErrorHistorySize { get; set; }
		
		/// <summary>
		/// An array is used for containing the buffered error events. An array is chosen due to its efficient handling in the facility control.
		/// </summary>
		[JsonProperty("ErrorHistoryEntries")]
		public List<Generated.Pdb.ErrorHistoryEntry> ErrorHistoryEntries { get; set; }
		
	}
}
