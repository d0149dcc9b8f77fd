using Common;
using Communication.Common.Data;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.ProtocolImpl.MessageParser.Common;

/// <summary>
/// Shared protocol definitions: message codes, expected payload sizes and fixed payload values used
/// when parsing and building messages.
/// </summary>
internal static class MessageParserDefs
{
    /// <summary>
    /// Third byte of every controller reply (the PC sends 0x00 there).
    /// </summary>
    public const byte REPLY_MODE = 0x01;

    /// <summary>
    /// Some parties switch one poition to the left.
    /// OR: One data value further to the right.
    /// </summary>
    public static int GetPartySwitchValueOffset(BoilerControllerType controllerType, Version softwareVersion) =>
        (controllerType, softwareVersion) switch
        {
            (BoilerControllerType.Sps4000, var version) when version >= new Version(50, 4, 4, 15) => 2,
            (BoilerControllerType.Sps4000, _) => 1,
            (BoilerControllerType.Ltc3200, _) => 2,
            _ => 1
        };

    /// <summary>
    /// Codes are single bytes on the wire. GetCounterArray and SetCounterValue share 0x5C, so a
    /// received 0x5C cannot be told apart by code alone and Enum.ToString on it yields either name.
    /// </summary>
    internal enum MessageId : byte
    {
        Ping               = 0x21,
        Echo               = 0x22,
        MenuListEntry      = 0x37,
        ParameterListEntry = 0x35,
        CurrentValuesListEntry = 0x31,
        HeatingTimesListEntry = 0x42,
        HeatingTimesViaId = 0x57,
        InfoTextsListEntry = 0x52,
        ErrorListEntry     = 0x47,
        ErrorNew           = 0x56,
        BoilerConfiguration = 0x40,
        StringParameterTextsListEntry = 0x61,
        UnitTextsListEntry = 0x81,
        CurrentValuesById = 0x30,
        AnalogOutputsById = 0x45,
        DigitalOutputsById = 0x44,
        DigitalInputsById = 0x46,
        DigitalManualOperationVariablesById = 0x6E,
        ParameterValueHasChanged = 0x39,
        ParameterValue = 0x55,
        HeatingTimeChanged = 0x50,
        SetBoilerConfiguration = 0x5B,
        Reset = 0x68,
        BoilerAndSystemCondition = 0x51,
        SystemTimeAndVersion = 0x41,
        TouchVersion = 0x89,
        VisualizationStatusFlags = 0x5E,
        CustomerAndBoilerData = 0x60,
        RequestedTextsLanguage = 0x5D,
        ControllerLanguage = 0x72,
        AccessLevel     = 0x5F,
        BoilerRemoteControl = 0x64,
        HeatingCircuitState = 0x83,
        WaterBoilerState = 0x84,
        SetForcing = 0x7E,
        SetDigitalOutputValue = 0x58,
        SetDigitalInputValue = 0x5A,
        SetAnalogOutputValue = 0x59,
        SetDigitalManualOperationVariable = 0x6D,
        ExternalCommand = 0x63,
        GetCounterArray = 0x5C,
        SetCounterValue = 0x5C
    }

    /// <summary>
    /// Byte counts that payloads are checked against. Names ending in _MIN are lower bounds for
    /// variable-length payloads; the others are exact sizes.
    /// </summary>
    internal struct PayloadLengths
    {
        // These only apply to requests from controller to LunaOne as most/all responses contain next/end markers as well
        public const int LIST_ENTRY_SHORT                      = 1;

        // These only apply to Codes mentioned in the spec (S-XBO-FSW-DE-059_Protokoll_Familie_5x)
        // See: Command 'Response to Ping message'
        public const int PING                                  = 0;
        /// <summary>
        /// The _MIN entries allow longer payloads, since list entries carry variable-length text
        /// after the fixed part.
        /// </summary>
        public const int MENU_LIST_ENTRY_MIN                   = 29;
        public const int CURRENT_VALUES_LIST_ENTRY_MIN         = 9;
        public const int HEATING_TIMES_LIST_ENTRY              = 11;
        public const int INFO_TEXTS_LIST_ENTRY_MIN             = 3;
        public const int ERROR_LIST_ENTRY_MIN                  = 11;
        public const int BOILER_CONFIGURATION                  = 8;
        /// <summary>
        /// One byte longer than BOILER_CONFIGURATION, so the two messages can be distinguished by
        /// payload length.
        /// </summary>
        public const int BOILER_CONFIGURATION_CHANGED          = 9;
        public const int STRING_PARAMETER_TEXT_ENTRY_MIN       = 5;
        public const int UNIT_TEXT_ENTRY_MIN                   = 2;
        /// <summary>
        /// By-id responses repeat a fixed-size block per requested value; payload length divided by
        /// this gives the value count, e.g. 10 bytes / 2 = 5 values.
        /// </summary>
        public const int CURRENT_VALUES_BY_ID_BYTES_PER_VALUE         = 2;
        public const int ANALOG_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE   = 2;
        public const int DIGITAL_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE  = 2;
        public const int DIGITAL_INPUT_VALUES_BY_ID_BYTES_PER_VALUE  = 2;
        /// <summary>
        /// Manual operation values use one byte each, unlike the two-byte blocks of the other by-id
        /// lists.
        /// </summary>
        public const int DIGITAL_MANUAL_OPERATION_VALUES_BY_ID_BYTES_PER_VALUE  = 1;
        public const int PARAMETER_CHANGED                     = 4;
        /// <summary>
        /// Reset replies differ in size by outcome: 3 bytes on success, 1 byte on failure.
        /// </summary>
        public const int RESET_TO_DEFAULT_VALUES_SUCCESS          = 3;
        public const int RESET_TO_DEFAULT_VALUES_FAIL          = 1;
        public const int BOILER_AND_SYSTEM_CONDITION_MIN       = 2;
        /// <summary>
        /// The version reply comes in a short and a full form; a parser has to accept both lengths.
        /// </summary>
        public const int SYSTEM_TIME_AND_VERSION_SHORT         = 11;
        public const int SYSTEM_TIME_AND_VERSION_FULL          = 19;
        public const int VISUALIZATION_STATUS_FLAG             = 1;
        public const int CUSTOMER_BOILER_DATA                  = 8;
        /// <summary>
        /// Four bytes longer than CUSTOMER_BOILER_DATA, matching one extra uint for the SAP
        /// equipment number.
        /// </summary>
        public const int CUSTOMER_BOILER_DATA_INCLUSIVE_SAP    = 12;
        public const int SET_REQUESTED_TEXTS_LANGUAGE          = 1;
        public const int SET_BOILER_CONTROLLER_LANGUAGE        = 2;
        public const int GET_ACCESS_RIGHTS                     = 1;
        public const int BOILER_REMOTE_CONTROL                 = 2;
        public const int HEATING_CIRCUIT_STATE                 = 2;
        public const int WATER_BOILER_STATE                    = 2;
        // Byte 0: Command ID
        // Byte 1: Value for a single local/remote switch (if 1 entry) OR bitmask for switches 0 to 7
        // Byte 2 (opt.): Bitmask for switches 8 to 15 OR higher value to apply to all entries
        public const int SET_DIGITAL_OUTPUT_MIN                = 1;
        /// <summary>
        /// Same layout as SET_DIGITAL_OUTPUT_MIN above.
        /// </summary>
        public const int SET_DIGITAL_INPUT_MIN                = 1;
        // Byte 0: Command ID
        // Byte 1: Value for a all/single analog switch(es).
        // Byte 2: Only valid with manual state … Value for a single selected analog output!
        public const int SET_ANALOG_OUTPUT_MIN              = 1;
        public const int SET_MANUAL_OPERATION_VARIABLE_MIN = 1;
        public const int EXTERNAL_FUNCTION_MIN                 = 1;
        public const int EXTERNAL_FUNCTION_ACKNOWLEDGE_ERROR   = 2;
        public const int EXTERNAL_FUNCTION_TRIGGER_BUTTON      = 2;
        public const int EXTERNAL_FUNCTION_BOILER_RELEASE_CODE = 2;
        /// <summary>
        /// Counter array payloads must be an exact multiple of 3 bytes, one 3-byte record per
        /// counter; for example 9 bytes hold 3 counters.
        /// </summary>
        public const int COUNTER_ARRAY_MULTIPLE_OF             = 3;
        public const int SET_COUNTER = 1;
    }

    /// <summary>
    /// Fixed byte values with special meaning inside payloads.
    /// </summary>
    internal struct PayloadConstants
    {
        internal struct AnalogOutputValues
        {
            // By setting it to (byte)-1.
            public const byte MODE_AUTOMATIC = 0xFF;
        }

        /// <summary>
        /// 0x00 and 0x30 both mean off but are distinct codes, so compare against the exact
        /// constant and not against zero.
        /// </summary>
        internal struct DigitalOutputValues
        {
            // By setting it to 0x41. Remark that the value of setting it to 0x00 means that there is an manual fallback to 0.
            public const byte MODE_AUTOMATIC = 0x41;
            // By setting it to 0x30.
            public const byte MODE_MANUAL_OFF = 0x30;
            // By setting it to 0x31.
            public const byte MODE_MANUAL_ON = 0x31;
            // By setting it to 0x00.
            public const byte MODE_MANUAL_OFF_FALLBACK = 0x00;
        }

        internal struct DigitalInputValues
        {
            // By setting it to 0x41. Remark that the value of setting it to 0x00 means that there is an manual fallback to 0.
            public const byte MODE_AUTOMATIC = 0x41;
            // By setting it to 0x30.
            public const byte MODE_MANUAL_OFF = 0x30;
            // By setting it to 0x31.
            public const byte MODE_MANUAL_ON = 0x31;
            // By setting it to 0x00.
            public const byte MODE_MANUAL_OFF_FALLBACK = 0x00;
        }

        /// <summary>
        /// Unlike digital outputs and inputs, automatic here is a fallback value rather than a
        /// separate mode.
        /// </summary>
        internal struct DigitalManualOperationValues
        {
            // By setting it to 0x30.
            public const byte MODE_MANUAL_OFF = 0x30;
            // By setting it to 0x31.
            public const byte MODE_MANUAL_ON = 0x31;
            // By setting it to 0x00.
            public const byte MODE_MANUAL_OFF_FALLBACK = 0x00;
            // By setting it to 0x41.
            public const byte MODE_AUTO_FALLBACK = 0x41;
        }

        /// <summary>
        /// Sub-command byte that follows the ExternalCommand code.
        /// </summary>
        internal struct ExternalFunctions
        {
            public const byte SUB_COMMAND_ACK_ERROR = 0x01;
            public const byte SUB_COMMAND_TRIGGER_BUTTON = 0x02;
            public const byte SUB_COMMAND_BOILER_RELEASE_CODE = 0x03;
        }

        internal struct HeatingTimes
        {
            /// <summary>
            /// The specification says > 240 means "not configured"
            /// ⇒ Actual real value range 0-240
            /// </summary>
            public const int HEATING_TIME_PHASE_MAX_VALUE = 240;
        }

        internal struct ResetToDefaultValues
        {
            public const byte SUCCESS = 0x01;
            public const byte FAILURE = 0x00;
        }

        internal struct SetAnalogOutput
        {
            public const byte AUTOMATIC = 0xFF;
            /// <summary>
            /// Manual analog values run 0 to 100; 0xFF is outside that range and so can serve as
            /// the automatic marker.
            /// </summary>
            public const byte MANUAL_MAX = 100; // percent
        }

        internal struct SetForcing
        {
            /// <summary>
            /// Forcing replies are compared as text; each state accepts several spellings, with and
            /// without a trailing semicolon, and one with "STOPP".
            /// </summary>
            public const string FORCING_ON_OPTION1 = "OK;TEST START";
            public const string FORCING_ON_OPTION2 = "OK;TEST START;";
            public const string FORCING_OFF_OPTION1 = "OK;TEST STOP";
            public const string FORCING_OFF_OPTION2 = "OK;TEST STOPP;";
            public const string FORCING_OFF_OPTION3 = "OK;TEST STOP;";
        }

        internal struct SoftwareVersion
        {
            public const int RELEASE_DATE_BYTES_COUNT = 8;
        }
    }
}
