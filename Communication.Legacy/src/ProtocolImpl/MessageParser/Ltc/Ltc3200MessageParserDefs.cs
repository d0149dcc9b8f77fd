/*
 * Protocol constants for reading LTC3200 replies: per-feature controller Version values, byte
 * offsets inside parameter payloads, parameter-entry offset selectors and minimum payload lengths.
 * The message builder definitions take most of their version values from VersionRestrictions here,
 * so changing one of those fields affects both building and parsing.
 */
namespace Communication.Legacy.ProtocolImpl.MessageParser.Ltc
{
	using Common = global::Communication.Common;

	/// <summary>
	/// Protocol Defitinion for Ltc3200
	/// </summary>
	internal static class Ltc3200MessageParserDefs
	{
		/// <summary>
		/// Each field builds a Version from four components. All of them share the leading
		/// components 50 and 04 except the equipment SAP entry, which starts with 53.
		/// </summary>
		internal struct VersionRestrictions
		{
			public static readonly Common.Data.Version MIN_VERSION_CONFIGURATION_CODES = new Common.Data.Version( 50, 04, 04, 10 );
			public static readonly Common.Data.Version MIN_VERSION_UNITS_LIST = new Common.Data.Version( 50, 04, 05, 14 );
			public static readonly Common.Data.Version MIN_VERSION_MANUAL_OPERATION_VALUES = new Common.Data.Version( 50, 04, 05, 13 );
			public static readonly Common.Data.Version MIN_VERSION_SET_BOILER_CONFIGURATION_CODE = new Common.Data.Version( 50, 04, 04, 10 );
			public static readonly Common.Data.Version MIN_VERSION_RESET_TO_DEFAULT_VALUES = new Common.Data.Version( 50, 04, 05, 11 );
			/// <summary>
			/// This field has no forwarding counterpart in the builder definitions.
			/// </summary>
			public static readonly Common.Data.Version MIN_VERSION_SOFTWARE_RELEASE_DATE = new Common.Data.Version( 50, 04, 04, 14 );
			public static readonly Common.Data.Version MIN_VERSION_TOUCH_VERSION = new Common.Data.Version( 50, 04, 04, 12 );
			public static readonly Common.Data.Version MIN_VERSION_VISUALIZATION_STATUS_FLAG = new Common.Data.Version( 50, 04, 04, 12 );
			public static readonly Common.Data.Version MIN_VERSION_CUSTOMER_AND_BOILER_DATA = new Common.Data.Version( 50, 04, 04, 12 );
			public static readonly Common.Data.Version MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP = new Common.Data.Version( 53, 04, 05, 06 );
			public static readonly Common.Data.Version MIN_VERSION_SET_REQUESTED_TEXTS_LANGUAGE = new Common.Data.Version( 50, 04, 04, 12 );
			public static readonly Common.Data.Version MIN_VERSION_GET_ACCESS_RIGHTS = new Common.Data.Version( 50, 04, 04, 12 );
			public static readonly Common.Data.Version MIN_VERSION_HEATING_CIRCUIT_STATE = new Common.Data.Version( 50, 04, 05, 14 );
			public static readonly Common.Data.Version MIN_VERSION_WATER_BOILER_STATE = new Common.Data.Version( 50, 04, 05, 14 );
			public static readonly Common.Data.Version MIN_VERSION_SET_FORCING = new Common.Data.Version( 50, 04, 04, 10 );
			public static readonly Common.Data.Version MIN_VERSION_SET_DIGITAL_OUTPUT = new Common.Data.Version( 50, 04, 04, 10 );
			public static readonly Common.Data.Version MIN_VERSION_SET_DIGITAL_INPUT = new Common.Data.Version( 50, 04, 04, 10 );
			public static readonly Common.Data.Version MIN_VERSION_SET_ANALOG_OUTPUT = new Common.Data.Version( 50, 04, 04, 10 );
			public static readonly Common.Data.Version MIN_VERSION_SET_MANUAL_OPERATION_VARIABLE = new Common.Data.Version( 50, 04, 05, 13 );
			public static readonly Common.Data.Version MIN_VERSION_COUNTERS = new Common.Data.Version( 50, 04, 04, 13 );
		}

		/// <summary>
		/// Defitinion of data field in payload.
		/// </summary>
		internal struct PayloadConstants
		{
			/// <summary>
			/// Convenience struct for GetParameterListFromNextLevel Payload implementation.
			/// </summary>
			internal struct ParameterById
			{
				/// <summary>
				/// The id begins at index 1, after one leading byte at index 0.
				/// </summary>
				public const int ID_START_INDEX = 1;
				/// <summary>
				/// 1 + sizeof(ushort) + 4 = 7: the raw value starts after the leading byte, the
				/// two-byte id and four further bytes.
				/// </summary>
				public const int RAW_VALUE_START_INDEX = ID_START_INDEX + sizeof( ushort ) + 4;
			}


			/// <summary>
			/// Three distinct selector bytes, 0, 1 and 2. A new selector needs a value that is not
			/// already in use.
			/// </summary>
			public struct ParameterEntry
			{
				public const byte NO_OFFSET = 0;
				public const byte OFFSET_MAX = 1;
				public const byte OFFSET_MIN = 2;
			}
		}

		/// <summary>
		/// Message IDs for LTC3200.
		/// </summary>
		internal enum Ltc3200MessageId : byte
		{
			/// <summary>
			/// Ping
			/// </summary>
			Ping	=	0x01,
		};

		/// <summary>
		/// Length of payloads.
		/// </summary>
		internal struct PayloadLengths
		{
			/// <summary>
			/// Fixed length of one parameter entry.
			/// </summary>
			public const int PARAMETER_ENTRY = 18;

			/// <summary>
			/// 7 + 1 = 8: a by-id reply shorter than this cannot carry even one raw value byte.
			/// </summary>
			public const int PARAMETER_BY_ID_MIN = PayloadConstants.ParameterById.RAW_VALUE_START_INDEX + 1; //at least one raw value in return parameter
		}
	}
}
