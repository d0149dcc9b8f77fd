#nullable enable

namespace Communication.Legacy.ProtocolImpl
{
	/// <summary>
	/// class for parameter value ids, which are used, but not transmitted from boiler via LT_Parair.
	/// </summary>
	internal static class ReservedValueIds
	{
		public static class CounterValues
		{
			/// <summary>
			/// Id for counter value "Ignition starts".
			/// </summary>
			public const ushort ID_IGNITION_STARTS = 114;

			/// <summary>
			/// Id for counter value "Collector operating hours"
			/// </summary>
			public const ushort ID_COLLECTOR_OPERATING_HOURS = 0xCC;

			/// <summary>
			/// Id for couter value "Fire preservation counter" 
			/// </summary>
			public const ushort ID_FIRE_PRESERVATION_COUNTER = 115;

			/// <summary>
			/// Id for couter value "Operating hours" 
			/// </summary>
			public const ushort ID_OPERATING_HOURS = 0x62;

			/// <summary>
			/// Id for couter value "Pellet fill level" 
			/// </summary>
			public const ushort ID_PELLETS_FILL_LEVEL = 113;

			/// <summary>
			/// Maximum value of the pellet fill level
			/// </summary>
			public const int PELLETS_FILL_LEVEL_MAX = 100;     


			/// <summary>
			/// Checks if the specified id belongs to a counter that doesn't have a counter id on his own.
			/// </summary>
			/// <param name="id">Value Id to check.</param>
			/// <returns>True if it belongs to a counter which is not identified by its own couter id.</returns>
			public static bool IsFixedIdCounterValue( ushort id )
			{
				// These five ids are the only ones treated as fixed-id counters, and
				// GetModeForFixedIdCounterValue has a branch for each of them.
				if( id == ReservedValueIds.CounterValues.ID_OPERATING_HOURS ||
					id == ReservedValueIds.CounterValues.ID_PELLETS_FILL_LEVEL ||
					id == ReservedValueIds.CounterValues.ID_IGNITION_STARTS ||
					id == ReservedValueIds.CounterValues.ID_FIRE_PRESERVATION_COUNTER ||
					id == ReservedValueIds.CounterValues.ID_COLLECTOR_OPERATING_HOURS )
				{
					return true;
				}
				return false;
			}

			/// <summary>
			/// Gives you a <see cref="SetCounterMode"/> mode fitting with the provided value id.
			/// </summary>
			/// <param name="id">Id to obrain mode of</param>
			/// <returns>Enum mode of value id.</returns>
			public static SetCounterMode GetModeForFixedIdCounterValue( ushort id )
			{
				// Ids outside the fixed set fall through to SetCounterMode.Undefined rather than
				// throwing.
				if( true == IsFixedIdCounterValue( id ) )
				{
					if( id == ReservedValueIds.CounterValues.ID_IGNITION_STARTS )
					{
						return SetCounterMode.IgnitionStarts;
					}
					else if( id == ReservedValueIds.CounterValues.ID_COLLECTOR_OPERATING_HOURS )
					{
						return SetCounterMode.CollectorOperatingHours;
					}
					else if( id == ReservedValueIds.CounterValues.ID_FIRE_PRESERVATION_COUNTER )
					{
						return SetCounterMode.FirePreservationCounter;
					}
					else if( id == ReservedValueIds.CounterValues.ID_OPERATING_HOURS )
					{
						return SetCounterMode.OperatingHours;
					}
					else if( id == ReservedValueIds.CounterValues.ID_PELLETS_FILL_LEVEL )
					{
						return SetCounterMode.PelletsLevel;
					}
				}

				// Also reached if an id is added to IsFixedIdCounterValue without a matching
				// branch here.
				return SetCounterMode.Undefined;
			}
		}

		/// <summary>
		/// Defines the value IDs for customer information on older boiler types.
		/// </summary>
		internal static class CustomerInformation
		{
			/// <summary>
			/// Raw parameter ids for the customer name and address fields, numbered consecutively
			/// from 1107 to 1111.
			/// </summary>
			internal static class Sps4000
			{
				internal const int RAW_PARAM_ID_LAST_NAME = 1107;
				internal const int RAW_PARAM_ID_FIRST_NAME = 1108;
				internal const int RAW_PARAM_ID_STREET = 1109;
				internal const int RAW_PARAM_ID_POSTAL_CODE = 1110;
				internal const int RAW_PARAM_ID_CITY = 1111;
			}
		}


		/// <summary>
		/// These ids are strings rather than numbers, so they cannot collide with the numeric
		/// parameter ids sent by the boiler.
		/// </summary>
		public static class StatusValues
		{
			/// <summary>
			/// ID to identify plant status value
			/// </summary>
			public const string BOILER_PLANT_STATUS_VALUE_ID = "boiler_plant_status";

			/// <summary>
			/// Id to identify status value the boiler status.
			/// </summary>
			public const string BOILER_STATUS_VALUE_ID = "boiler_status";
		}

		public static class Units
		{
			/// <summary>
			/// Text reserved id for unit "Percentage"
			/// </summary>
			public const string RESERVED_UNIT_PERCENTAGE = "reserved_unit_percentage";
		}
	}
}
