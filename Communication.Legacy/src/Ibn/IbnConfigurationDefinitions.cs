/*
 * String constants for a sectioned text layout: a [CONFIG] section of configuration groups, a
 * [TIMES] section of heating-time windows, and menu columns. The file also holds the captions,
 * numeric formats and placeholder texts used in them. Group name tables differ per controller
 * family, and window ids are split into component ranges by ascending upper bounds.
 */
#nullable enable

namespace Communication.Legacy.Ibn
{
    public static class IbnConfigurationDefinitions
	{
		public static class ConfigCodesSection
		{
			public const string SECTION_HEADER = "[CONFIG]";

			internal const string HEADER_CAPTION = "";
			internal const string HEADER_ID = "Group";
			internal const string HEADER_VALUE_CAPTION = "Configuration";
			internal const string HEADER_VALUE = "Option";

			public const string GROUP_PREFIX = "Group";
			/// <summary>
			/// Standard numeric format string: 3.ToString("D2") yields "03".
			/// </summary>
			internal const string GROUP_FORMAT = "D2";

			internal const string CONFIG_INFO_EMPTY = "-----";

			internal static class GroupNames
			{
				internal const string DEFAULT = "N.V.";

				/// <summary>
				/// Builds a new dictionary on every call, so each caller gets its own table. The
				/// keys run from 0 to 7.
				/// </summary>
				internal static System.Collections.Generic.IReadOnlyDictionary<int, string> Ltc3200GroupNames()
				{
					return new System.Collections.Generic.Dictionary<int, string>()
					{
						{ 0, "Kessel" },
						{ 1, "Austragung" },
						{ 2, "Hydrauliksystem" },
						{ 3, "Boiler" },
						{ 4, "Heizkreise" },
						{ 5, "Fernversteller" },
						{ 6, "Puffer" },
						{ 7, "Solar" },
					};
				}

				/// <summary>
				/// The first six entries match the LTC3200 table, but the buffer group is split
				/// into a general entry and four numbered ones, so Solar moves from key 7 to key
				/// 11.
				/// </summary>
				internal static System.Collections.Generic.IReadOnlyDictionary<int, string> Sps4000GroupNames()
				{
					return new System.Collections.Generic.Dictionary<int, string>()
					{
						{ 0, "Kessel" },
						{ 1, "Austragung" },
						{ 2, "Hydrauliksystem" },
						{ 3, "Boiler" },
						{ 4, "Heizkreise" },
						{ 5, "Fernversteller" },
						{ 6, "Puffer allgemein" },
						{ 7, "Puffer 1" },
						{ 8, "Puffer 2" },
						{ 9, "Puffer 3" },
						{ 10, "Puffer 4" },
						{ 11, "Solar" },
					};
				}
			}
		}

		public static class HeatingTimesSection
		{
			public const string SECTION_HEADER = "[TIMES]";

			internal const string HEADER_CAPTION = "";
			internal const string HEADER_ID = "Window";
			internal const string HEADER_PHASE_1 = "Phase1";
			internal const string HEADER_PHASE_2 = "Phase2";
			internal const string HEADER_PHASE_3 = "Phase3";
			internal const string HEADER_PHASE_4 = "Phase4";

			/// <summary>
			/// Placeholder with the same layout as a PHASE_FORMAT result.
			/// </summary>
			public const string DISABLED_STRING = "--:-- - --:--";

			/// <summary>
			/// Composite format taking start hour, start minute, end hour and end minute. The
			/// arguments 6, 0, 22, 30 give "06:00 - 22:30".
			/// </summary>
			internal const string PHASE_FORMAT = "{0:D2}:{1:D2} - {2:D2}:{3:D2}";

			public const string WINDOW_PREFIX = "Window";
			/// <summary>
			/// Window number 7 formats as "007".
			/// </summary>
			internal const string WINDOW_FORMAT = "D3";

			internal static class Windows
			{
				/// <summary>
				/// Equals NUM_OF_WINDOWS in HeatingTimesDefinitions. Each upper bound below is a
				/// multiple of 7, and the gaps between successive bounds are 49, 126, 28, 7, 7 and
				/// 7.
				/// </summary>
				internal const int WINDOW_ID_DIVISOR = 7;
				internal const int DHW_TANK_UPPER_BOUND = 49;

				internal const int DHW_TANK_OFFSET = 1;
				internal const string DHW_TANK_CAPTION = "Boiler";

				internal const int HEATING_CIRCUIT_UPPER_BOUND = 175;
				internal const int HEATING_CIRCUIT_OFFSET = -7;
				internal const string HEATING_CIRCUIT_CAPTION = "Heizkreis";

				internal const int BUFFER_UPPER_BOUND = 203;
				internal const int BUFFER_OFFSET = -25;
				internal const string BUFFER_CAPTION = "Puffer";

				internal const int BOILER_UPPER_BOUND = 210;
				internal const int BOILER_OFFSET = -29;
				internal const string BOILER_CAPTION = "Kessel";

				internal const int CIRCULATION_UPPER_BOUND = 217;
				internal const int CIRCULATION_OFFSET = -30;
				internal const string CIRCULATION_CAPTION = "Zirkulation";

				internal const int DIFFERENTIAL_CONTROLLER_UPPER_BOUND = 224;
				internal const int DIFFERENTIAL_CONTROLLER_OFFSET = -31;
				internal const string DIFFERENTIAL_CONTROLLER_CAPTION = "Differenzregler";
			}
		}

		public static class MenuSection
		{
			public static class Header
			{
				public const string CAPTION = "Menü";
				public const string ID = "ID";
				public const string VALUE_CAPTION = "Bezeichnung";
				public const string VALUE = "Wert";
				public const string UNIT = "Einheit";
			}

			internal static class Units
			{
				internal const string BOOLEAN_TRUE = "JA";
				internal const string BOOLEAN_FALSE = "NEIN";
				internal const string ANALOG_OUTPUT = "%";
			}

			internal static class Values
			{
				/// <summary>
				/// Booleans are stored as the digits 1 and 0, kept apart from the display texts in
				/// Units.
				/// </summary>
				internal const string BOOLEAN_TRUE = "1";
				internal const string BOOLEAN_FALSE = "0";
				internal const string DIGITAL_TRUE = "EIN";
				internal const string DIGITAL_FALSE = "AUS";

				public const string MODULE_PORT_SPECIAL_VALUE_PUMP_HKP0 = "-1.0";
			}
		}
	}
}
