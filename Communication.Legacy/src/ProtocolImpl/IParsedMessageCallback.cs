/*
 * Receives parsed messages through one Callback overload per reply type, so the compile-time type
 * of the parsed struct picks the handler. Each overload also takes an ErrorCode, so a failure code
 * such as Timeout or ChecksumError travels through the same method as a good reply.
 */
namespace Communication.Legacy.ProtocolImpl;

internal interface IParsedMessageCallback
{
    #region Communication Core functions

    /// <summary>
    /// Core link replies. When a call made through this interface leaves out the error code, the
    /// interface's default applies and reports Success, whatever default an implementation
    /// declares.
    /// </summary>
    void Callback(PingReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(Echo parsedData, ErrorCode errorCode = ErrorCode.Success);

    #endregion

    #region Items

    void Callback(MenuListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(ParameterListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(CurrentValuesListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(HeatingTimeListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(InfoTextListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(ErrorListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(BoilerConfigurationReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(StringParameterTextsListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(UnitTextsListEntryReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    #endregion

    #region Requests

    /// <summary>
    /// Replies to value requests; for example, CurrentValuesReply answers a CurrentValuesByIdCall.
    /// </summary>
    void Callback(CurrentValuesReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(AnalogOutputValuesByIdReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(DigitalOutputValuesByIdReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(DigitalInputValuesReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(DigitalManualOperationValuesReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    #endregion

    #region Arbitrary Set Commands

    /// <summary>
    /// Replies to set commands and one-off reads. Some reply types, such as
    /// HeatingCircuitStateReply and WaterBoilerStateReply, answer both the get and the set
    /// operation, so a handler cannot tell from the type alone which request was sent.
    /// </summary>
    void Callback(ParameterChangedReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(SetBoilerConfigurationReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(SetDefaultValuesReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(BoilerAndSystemConditionReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(VersionAndSystemTimeReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    void Callback(TouchVersionReply parsedData, ErrorCode errorCode = ErrorCode.Success);

    /// <summary>
    /// From here on the parameter is named error instead of errorCode, which matters to any caller
    /// that passes it by name.
    /// </summary>
    void Callback(VisualizationStatusFlagReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(CustomerAndBoilerIdsReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(SetRequestedTextsLanguageReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(SetControllerLanguageReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(GetAccessRightsReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(BoilerRemoteControlReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(HeatingCircuitStateReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(WaterBoilerStateReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(SetForcingReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(SetDigitalOutputReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(SetDigitalInputReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(SetAnalogOutputReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(SetManualOperationReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(AcknowledgeErrorReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(TriggerMasterDisplayButtonReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(SetBoilerReleaseReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(BoilerConfigurationEntryBatchReply parsedData, ErrorCode error = ErrorCode.Success);

    void Callback(GetCountersArrayReply parsedData, ErrorCode error = ErrorCode.Success);

    /// <summary>
    /// A new reply struct needs its own overload here and in every implementation. Without one, a
    /// call that passes that struct does not compile, because structs have no implicit conversion
    /// to another overload's type.
    /// </summary>
    void Callback(SetInternalCounterReply parsedData, ErrorCode error = ErrorCode.Success);

    #endregion
}
