/*
 * Defines the receive-side vocabulary of the frame parser: the step it is at within a frame, the
 * shape of a received frame, the sub-command bytes of the external command reply, and payload
 * sizes under the parser's own names. Every constant here is an alias of an entry in
 * MessageParserDefs, so a size or code changes there and not here.
 */
namespace Communication.Legacy.ProtocolImpl.MessageParser.Common;

/// <summary>
/// Where the parser stands within the frame being received.
/// </summary>
internal enum ParserFrameState
{
    /// <summary>
    /// With no explicit values these take 0 through 6 in declaration order, so inserting or
    /// reordering members changes their numbers.
    /// </summary>
    StartWordByte1,
    StartWordByte2,
    Mode,
    PayloadLength,
    Message,
    Data,
    CRC
}

/// <summary>
/// A received frame: message id, payload (unescaped) and the checksum byte.
/// </summary>
internal struct MessageFrame
{
    public MessageParserDefs.MessageId MessageId;
    /// <summary>
    /// A single byte, so a frame can announce at most 255 payload bytes.
    /// </summary>
    public byte PayloadLength;
    /// <summary>
    /// A reference inside a struct: copies of a MessageFrame share one list, and a default
    /// MessageFrame holds null here.
    /// </summary>
    public List<byte> Payload;
    public byte Crc;
}

/// <summary>
/// Sub-commands of the external command reply that select the payload reader.
/// </summary>
internal static class SystemExternalFunctions
{
    /// <summary>
    /// Declared as const byte so the values can serve as case labels when picking a payload reader.
    /// </summary>
    public const byte TriggerMasterDisplayButton = MessageParserDefs.PayloadConstants.ExternalFunctions.SUB_COMMAND_TRIGGER_BUTTON;
    public const byte SetBoilerType = MessageParserDefs.PayloadConstants.ExternalFunctions.SUB_COMMAND_BOILER_RELEASE_CODE;
}

/// <summary>
/// Payload sizes the parser checks, under the names the parser uses; each is the matching
/// <see cref="MessageParserDefs.PayloadLengths"/> entry.
/// </summary>
internal static class MessageSpecs
{
    /// <summary>
    /// Each is a compile-time constant, so code using it takes the value at build time.
    /// </summary>
    public const int PAYLOAD_LENGTH_PING = MessageParserDefs.PayloadLengths.PING;
    /// <summary>
    /// Names mapped to a *_MIN entry give the fixed part a payload must at least hold; the variable
    /// text part comes on top.
    /// </summary>
    public const int PAYLOAD_LENGTH_MENU_ENTRY_NON_TEXTS = MessageParserDefs.PayloadLengths.MENU_LIST_ENTRY_MIN;
    public const int PAYLOAD_LENGTH_CURRENT_VALUES_ENTRY = MessageParserDefs.PayloadLengths.CURRENT_VALUES_LIST_ENTRY_MIN;
    public const int PAYLOAD_LENGTH_HEATING_TIMES = MessageParserDefs.PayloadLengths.HEATING_TIMES_LIST_ENTRY;
    public const int PAYLOAD_LENGTH_INFO_TEXT_NON_TEXT_COMPONENTS = MessageParserDefs.PayloadLengths.INFO_TEXTS_LIST_ENTRY_MIN;
    public const int PAYLOAD_LENGTH_ERROR_ENTRY_NON_TEXT_COMPONENTS = MessageParserDefs.PayloadLengths.ERROR_LIST_ENTRY_MIN;
    public const int PAYLOAD_LENGTH_BOILER_CONFIGURATION_ENTRY = MessageParserDefs.PayloadLengths.BOILER_CONFIGURATION;
    public const int PAYLOAD_LENGTH_SET_BOILER_CONFIGURATION = MessageParserDefs.PayloadLengths.BOILER_CONFIGURATION_CHANGED;
    public const int PAYLOAD_LENGTH_LIST_MIN_WITHOUT_TEXT = MessageParserDefs.PayloadLengths.STRING_PARAMETER_TEXT_ENTRY_MIN;
    public const int PAYLOAD_LENGTH_UNIT_TEXT_MIN_WITHOUT_TEXT = MessageParserDefs.PayloadLengths.UNIT_TEXT_ENTRY_MIN;
    /// <summary>
    /// These five map to byte counts per value, not to the size of a whole reply.
    /// </summary>
    public const int PAYLOAD_LENGTH_CURRENT_VALUE = MessageParserDefs.PayloadLengths.CURRENT_VALUES_BY_ID_BYTES_PER_VALUE;
    public const int PAYLOAD_LENGTH_ANALOG_OUTPUT_VALUE = MessageParserDefs.PayloadLengths.ANALOG_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE;
    public const int PAYLOAD_LENGTH_DIGITAL_OUTPUT_VALUE = MessageParserDefs.PayloadLengths.DIGITAL_OUTPUT_VALUES_BY_ID_BYTES_PER_VALUE;
    public const int PAYLOAD_LENGTH_DIGITAL_INPUT_VALUE = MessageParserDefs.PayloadLengths.DIGITAL_INPUT_VALUES_BY_ID_BYTES_PER_VALUE;
    public const int PAYLOAD_LENGTH_DIGITAL_MANUAL_OPERATION_VALUES = MessageParserDefs.PayloadLengths.DIGITAL_MANUAL_OPERATION_VALUES_BY_ID_BYTES_PER_VALUE;
    public const int PAYLOAD_LENGTH_PARAMETER_HAS_CHANGED = MessageParserDefs.PayloadLengths.PARAMETER_CHANGED;
    public const int PAYLOAD_LENGTH_RESET_TO_DEFAULT_ACCEPTED = MessageParserDefs.PayloadLengths.RESET_TO_DEFAULT_VALUES_SUCCESS;
    public const int PAYLOAD_LENGTH_RESET_TO_DEFAULT_REFUSED = MessageParserDefs.PayloadLengths.RESET_TO_DEFAULT_VALUES_FAIL;
    /// <summary>
    /// Maps to a minimum, so longer boiler event payloads are expected.
    /// </summary>
    public const int PAYLOAD_LENGTH_WELVADEXBUS_BOILEREVENT = MessageParserDefs.PayloadLengths.BOILER_AND_SYSTEM_CONDITION_MIN;
    /// <summary>
    /// The short and full system time layouts have separate sizes; the V2 name maps to the full
    /// one.
    /// </summary>
    public const int PAYLOAD_LENGTH_WELVADEXBUS_SYSTEMTIME = MessageParserDefs.PayloadLengths.SYSTEM_TIME_AND_VERSION_SHORT;
    public const int PAYLOAD_LENGTH_WELVADEXBUS_SYSTEMTIME_V2 = MessageParserDefs.PayloadLengths.SYSTEM_TIME_AND_VERSION_FULL;
    /// <summary>
    /// Taken from the software version constants rather than PayloadLengths: it is the byte count
    /// of the release date field, not of a payload.
    /// </summary>
    public const int PAYLOAD_LENGTH_RELEASE_DATE = MessageParserDefs.PayloadConstants.SoftwareVersion.RELEASE_DATE_BYTES_COUNT;
    public const int PAYLOAD_LENGTH_VISUALIZATION_STATUS_FLAGS = MessageParserDefs.PayloadLengths.VISUALIZATION_STATUS_FLAG;
    public const int PAYLOAD_LENGTH_SET_REQUESTED_TEXTS_LANGUAGE = MessageParserDefs.PayloadLengths.SET_REQUESTED_TEXTS_LANGUAGE;
    public const int PAYLOAD_LENGTH_SET_CONTROLLER_LANGUAGE = MessageParserDefs.PayloadLengths.SET_BOILER_CONTROLLER_LANGUAGE;
    public const int PAYLOAD_LENGTH_GET_ACCESS_RIGHTS = MessageParserDefs.PayloadLengths.GET_ACCESS_RIGHTS;
    public const int PAYLOAD_LENGTH_TURN_BOILER_ON_OFF = MessageParserDefs.PayloadLengths.BOILER_REMOTE_CONTROL;
    public const int PAYLOAD_LENGTH_SWITCH_HEATING_CIRCUITS_ON_OFF = MessageParserDefs.PayloadLengths.HEATING_CIRCUIT_STATE;
    public const int PAYLOAD_LENGTH_SWITCH_WATER_BOILER_ON_OFF = MessageParserDefs.PayloadLengths.WATER_BOILER_STATE;
    public const int PAYLOAD_LENGTH_SET_DIGITAL_OUTPUT = MessageParserDefs.PayloadLengths.SET_DIGITAL_OUTPUT_MIN;
    public const int PAYLOAD_LENGTH_SET_ANALOG_OUTPUT = MessageParserDefs.PayloadLengths.SET_ANALOG_OUTPUT_MIN;
    public const int PAYLOAD_LENGTH_SET_MANUAL_OPERATION = MessageParserDefs.PayloadLengths.SET_MANUAL_OPERATION_VARIABLE_MIN;
    /// <summary>
    /// Lower bound of any external function reply before its sub-command decides the exact size.
    /// </summary>
    public const int PAYLOAD_LENGTH_EXTERNAL_DISPLAY_FUNCTION_MIN = MessageParserDefs.PayloadLengths.EXTERNAL_FUNCTION_MIN;
    /// <summary>
    /// The acknowledge-error size and the two sizes below it are checked per sub-command; the
    /// latter two pair with the sub-command bytes in SystemExternalFunctions.
    /// </summary>
    public const int PAYLOAD_LENGTH_EXTERNAL_CMD_ACK_ERR = MessageParserDefs.PayloadLengths.EXTERNAL_FUNCTION_ACKNOWLEDGE_ERROR;
    public const int PAYLOAD_LENGTH_EXTERNAL_CMD_TRIGGER_BUTTON = MessageParserDefs.PayloadLengths.EXTERNAL_FUNCTION_TRIGGER_BUTTON;
    public const int PAYLOAD_LENGTH_EXTERNAL_CMD_SET_BOILER_RELEASE_CODE = MessageParserDefs.PayloadLengths.EXTERNAL_FUNCTION_BOILER_RELEASE_CODE;
}
