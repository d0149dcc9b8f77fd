namespace Communication.Legacy.ProtocolImpl.MessageBuilder.Common;

/// <summary>
/// Command codes sent from the PC to the controller. A command is coded with the id of the reply
/// it asks for (see <see cref="MessageParser.Common.MessageParserDefs.MessageId"/>); the follow-up
/// command of a list ("next or same again", one payload byte) is coded one above the list's first
/// command. Setting the system time gets no reply and has a code of its own.
/// </summary>
internal static class MessageBuilderDefs
{
    internal enum CommandId : byte
    {
        /// <summary>Sub-command bytes of <see cref="ExternalCommand"/>; checked for support, never sent as a command.</summary>
        ExternalSubCommandAckError = 0x01,
        ExternalSubCommandAckTriggerButton = 0x02,
        ExternalSubCommandBoilerReleaseCode = 0x03,

        Ping = 0x21,
        Echo = 0x22,
        GetCurrentValuesById = 0x30,
        GetCurrentValuesListEntry = 0x31,
        GetCurrentValuesListEntryNextOrSameAgain = 0x32,
        GetParameterListEntry = 0x35,
        GetParameterListNextOrSameAgain = 0x36,
        GetMenuListEntry = 0x37,
        GetMenuListEntryNextOrSameAgain = 0x38,
        SetParameterValue = 0x39,
        GetBoilerConfiguration = 0x40,
        GetSystemTimeAndVersion = 0x41,
        GetHeatingTimesListEntry = 0x42,
        GetHeatingTimesListEntryNextOrSameAgain = 0x43,
        GetDigitalOutputsById = 0x44,
        GetAnalogOutputsById = 0x45,
        GetDigitalInputsById = 0x46,
        GetErrorsListEntry = 0x47,
        GetErrorsListEntryNextOrSameOrNotifyDuplicates = 0x48,
        SetSystemTime = 0x4F,
        SetHeatingTime = 0x50,
        GetBoilerAndSystemCondition = 0x51,
        GetInfoTextsListEntry = 0x52,
        GetInfoTextsListEntryNextOrSameAgain = 0x53,
        GetParameterValue = 0x55,
        GetErrorsNew = 0x56,
        GetHeatingTimeById = 0x57,
        SetDigitalOutputValue = 0x58,
        SetAnalogOutputValue = 0x59,
        SetDigitalInputValue = 0x5A,
        SetBoilerConfiguration = 0x5B,
        GetInternalCounter = 0x5C,
        SetRequestedTextsLanguage = 0x5D,
        GetVisualizationStatusByte = 0x5E,
        GetAccessLevel = 0x5F,
        GetCustomerAndBoilerIds = 0x60,
        GetParameterTextsListEntry = 0x61,
        GetParameterTextsListEntryNextOrSameAgain = 0x62,
        ExternalCommand = 0x63,
        BoilerRemoteControl = 0x64,
        ResetToDefaultValues = 0x68,
        SetDigitalManualOperationVariable = 0x6D,
        GetDigitalManualOperationVariablesById = 0x6E,
        SetControllerLanguage = 0x72,
        SetForcing = 0x7E,
        GetUnitTextsListEntry = 0x81,
        GetUnitTextsListEntryNextOrSameAgain = 0x82,
        /// <summary>SPS: first configuration list entry. LTC: heating circuit state.</summary>
        GetBoilerConfigurationSpsList = 0x83,
        /// <summary>SPS: next configuration list entry. LTC: hot-water tank state.</summary>
        GetBoilerConfigurationSpsListNextOrSameAgain = 0x84,
        GetTouchVersion = 0x89,
    }
}
