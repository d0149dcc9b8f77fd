/*
 * Feature version thresholds used when building LTC3200 messages. Almost every field takes its
 * value from the matching field of the parser's VersionRestrictions, so builder and parser agree
 * on those thresholds. Only the internal counter threshold is declared here with its own value.
 */
#nullable enable

namespace Communication.Legacy.ProtocolImpl.MessageBuilder.Ltc
{
	using Common = global::Communication.Common;

	internal static class Ltc3200MessageBuilderDefs
	{
		/// <summary>
		/// A struct used only as a container for static fields; its instances hold no data.
		/// </summary>
		internal struct VersionRestrictions
		{
			/// <summary>
			/// These are static readonly rather than const because each Version comes from a
			/// constructor call at run time. Reading the parser's fields first runs that type's own
			/// static initialization, which does not depend on this struct.
			/// </summary>
			public static readonly Common.Data.Version MIN_VERSION_CONFIGURATION_CODES = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_CONFIGURATION_CODES;
			public static readonly Common.Data.Version MIN_VERSION_UNITS_LIST = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_UNITS_LIST;
			public static readonly Common.Data.Version MIN_VERSION_MANUAL_OPERATION_VALUES = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_MANUAL_OPERATION_VALUES;
			public static readonly Common.Data.Version MIN_VERSION_SET_BOILER_CONFIGURATION_CODE = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_BOILER_CONFIGURATION_CODE;
			public static readonly Common.Data.Version MIN_VERSION_RESET_TO_DEFAULT_VALUES = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_RESET_TO_DEFAULT_VALUES;
			public static readonly Common.Data.Version MIN_VERSION_TOUCH_VERSION = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_TOUCH_VERSION;
			public static readonly Common.Data.Version MIN_VERSION_VISUALIZATION_STATUS_FLAG = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_VISUALIZATION_STATUS_FLAG;
			public static readonly Common.Data.Version MIN_VERSION_CUSTOMER_AND_BOILER_DATA = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_CUSTOMER_AND_BOILER_DATA;
			/// <summary>
			/// This is the only threshold here whose first component is 53 rather than 50, a value
			/// inherited from the parser definition.
			/// </summary>
			public static readonly Common.Data.Version MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP;
			public static readonly Common.Data.Version MIN_VERSION_SET_REQUESTED_TEXTS_LANGUAGE = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_REQUESTED_TEXTS_LANGUAGE;
			public static readonly Common.Data.Version MIN_VERSION_GET_ACCESS_RIGHTS = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_GET_ACCESS_RIGHTS;
			public static readonly Common.Data.Version MIN_VERSION_HEATING_CIRCUIT_STATE = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_HEATING_CIRCUIT_STATE;
			public static readonly Common.Data.Version MIN_VERSION_WATER_BOILER_STATE = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_WATER_BOILER_STATE;
			/// <summary>
			/// Forcing and the three digital and analog setters all resolve to the parser's
			/// components (50, 04, 04, 10).
			/// </summary>
			public static readonly Common.Data.Version MIN_VERSION_SET_FORCING = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_FORCING;
			public static readonly Common.Data.Version MIN_VERSION_SET_DIGITAL_OUTPUT = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_OUTPUT;
			public static readonly Common.Data.Version MIN_VERSION_SET_DIGITAL_INPUT = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_INPUT;
			public static readonly Common.Data.Version MIN_VERSION_SET_ANALOG_OUTPUT = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_ANALOG_OUTPUT;
			public static readonly Common.Data.Version MIN_VERSION_SET_MANUAL_OPERATION_VARIABLE = MessageParser.Ltc.Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_MANUAL_OPERATION_VARIABLE;
			/// <summary>
			/// Built locally rather than forwarded. It has the same components as the parser's
			/// MIN_VERSION_COUNTERS, but a change to one is not carried over to the other.
			/// </summary>
			public static readonly Common.Data.Version MIN_VERSION_SET_INTERNAL_COUNTER = new Common.Data.Version( 50, 04, 04, 13 );
		}

	}
}
