using Communication.Common.Client;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;

namespace Communication.Legacy.InternalApi;

/// <summary>
/// Interface to the distinct operation that are used by the legacy.
/// </summary>
/// <remarks>
/// This interface uses types from <see cref="ProtocolImpl"/> telemetry transfer objects (TTO).
/// Here these "low level" objects should still be mapped/composed into the generalized definitions from older applications.
/// The types here try to encapsulate command names to really be operations rather than serial commands.
///
/// Unlike <see cref="IOperationExecutor"/> (which exposed these), these come with a routine execution logic and integrated handling.
/// This makes usage as a always-open-connection easier and prevents us from mixing up responses in that case...
/// </remarks>
internal interface IOperationHandler : IDisposable
{
    /// <summary>Current connection state (connected, connecting, invalid hardware, etc. not: messages state)</summary>
    ConnectionStatus CurrentConnectionStatus { get; }
    /// <summary>
    /// When true, routine requests may run a periodic health check and a check for new error log
    /// entries between regular calls.
    /// </summary>
    bool IsPeriodicHealthAndNewErrorLogCheckEnabled { get; set; }

    /// <summary>
    /// Event fired each time the connection status of this instance changes.
    /// </summary>
    /// <remarks>
    /// This event will be called on the calling thread of the <see cref="IOperationExecutor"/>.
    /// For early connection errors, it may have an error code,
    /// since the contextual errors from the User are only handled in this instance.
    /// </remarks>
    event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;

    /// <summary>
    /// Closes the currently opened communication device (or does nothing if none is open). After using the <see cref="IOperationExecutor"/> instance.
    /// </summary>
    void Close();

    /// <summary>
    /// Checks condition to execute routine requests and executes them now (if necessary).
    /// Ideally, this should not ever be called from a group (e.g. get all current values...)
    /// </summary>
    bool ExecuteRoutineRequestsIfNecessary(CancellationToken cancellationToken);

    /// <summary>
    /// Registers a receiver for messages that the boiler sends on its own rather than in reply to a
    /// request.
    /// </summary>
    void Subscribe(IBoilerTriggeredMessageCallback callback);

    /// <summary>
    /// Will check softly whether the command is supported <b>without</b> blocking or sending commands
    /// Defaults to false (depending on the specific class type)
    /// </summary>
    bool IsCommandSupported(MessageBuilderDefs.CommandId cmd);

    (T reply, ErrorCode error) GetResponseWithoutRequestData<T>(MessageBuilderDefs.CommandId command, CancellationToken cancellation,
        int? timeoutMs = null,
        bool checkForRoutineExecution = true,
        bool doExpectEarlyEndErrorCode = false,
        /*Telemetry only*/ string? callerName = null) where T : struct;

    /// <summary>
    /// Starts a list read; the entry's HasFurtherEntries tells whether GetFurtherListEntry must be
    /// called next. The default timeout is 2000 ms.
    /// </summary>
    ErrorCode GetFirstListEntry<T>(MessageBuilderDefs.CommandId commandFirstEntry, CancellationToken cancellation,
        out T entry,
        int timeout = 2000,
        /*Telemetry only*/ string? callerName = null) where T : struct, IListEntry;

    /// <summary>
    /// Reads the next entry after GetFirstListEntry; retrySame asks for the same entry again
    /// instead of advancing, e.g. after a timeout or checksum error.
    /// </summary>
    ErrorCode GetFurtherListEntry<T>(MessageBuilderDefs.CommandId commandFurtherEntry, bool retrySame, CancellationToken cancellation, out T entry,
        int timeout = 2000,
        /*Telemetry only*/ string? callerName = null) where T : struct, IListEntry;

    /* Communication */
    (PingReply value, ErrorCode error) Ping(
        CancellationToken cancellation);

    (Echo value, ErrorCode error) Echo(Echo echoText,
        CancellationToken cancellation);

    /* Reads from internal memory */
    (HeatingTimeListEntryReply reply, ErrorCode error) GetHeatingTimeById(HeatingTimeListEntryByIdCall call,
        CancellationToken cancellationToken);

    (BoilerConfigurationReply reply, ErrorCode error) GetBoilerConfiguration(
        CancellationToken cancellationToken);

    (CurrentValuesReply value, ErrorCode error) GetCurrentValues(CurrentValuesByIdCall request,
        CancellationToken cancellationToken);

    (AnalogOutputValuesByIdReply value, ErrorCode error) GetAnalogOutputValues(AnalogOutputValuesByIdCall payload,
        CancellationToken cancellationToken);

    (DigitalOutputValuesByIdReply value, ErrorCode error) GetDigitalOutputValues(DigitalOutputValuesByIdCall payload,
        CancellationToken cancellationToken);

    (DigitalInputValuesReply value, ErrorCode error) GetDigitalInputValues(DigitalInputValuesByIdsCall request,
        CancellationToken cancellationToken);

    (DigitalManualOperationValuesReply value, ErrorCode error) GetDigitalManualOperationVariables(
        DigitalManualOperationVariableByIdsCall request,
        CancellationToken cancellationToken);

    (ParameterListEntryReply reply, ErrorCode error) GetParameterListEntry(ParameterByIdCall call,
        CancellationToken cancellationToken);

    /* Writes to internal memory */
    (ParameterChangedReply reply, ErrorCode error) SetParameterValue(SetParameterCall payload,
        CancellationToken cancellationToken);

    (HeatingTimeListEntryReply reply, ErrorCode error) SetHeatingTime(SetHeatingTimeCall time,
        CancellationToken cancellationToken);

    (SetBoilerConfigurationReply reply, ErrorCode error) SetConfigurationCodes(SetBoilerConfigurationCall config,
        CancellationToken cancellationToken);

    (SetDefaultValuesReply reply, ErrorCode error) ResetDefaultValues(SetDefaultValuesCall payload,
        CancellationToken cancellationToken);

    (VersionAndSystemTimeReply reply, ErrorCode error) GetSystemVersionAndTime(VersionAndSystemTimeCall payload,
        CancellationToken cancellationToken, int? timeoutMs = null);

    (SetSystemTimeReply reply, ErrorCode error) SetSystemTime(SetSystemTimeCall payload,
        CancellationToken cancellationToken);

    (TouchVersionReply reply, ErrorCode error) GetTouchVersion(TouchVersionCall payload,
        CancellationToken cancellationToken);

    (CustomerAndBoilerIdsReply reply, ErrorCode error) SetCustomerAndBoilerIds(SetCustomerAndBoilerIdsCall payload,
        CancellationToken cancellationToken);

    (SetRequestedTextsLanguageReply reply, ErrorCode error) SetRequestedTextsLanguage(
        SetRequestedTextsLanguageCall payload,
        CancellationToken cancellationToken);

    (SetControllerLanguageReply reply, ErrorCode error) SetControlPanelLanguage(SetControllerLanguageCall payload,
        CancellationToken cancellationToken);

    (GetAccessRightsReply reply, ErrorCode error) GetAccessRights(GetAccessRightsCall payload,
        CancellationToken cancellationToken);

    (GetCountersArrayReply reply, ErrorCode error) GetInternalCounters(GetCountersArrayCall payload,
        CancellationToken cancellationToken);

    (SetInternalCounterReply reply, ErrorCode error) SetInternalCounter(SetInternalCounterCall payload,
        CancellationToken cancellationToken);

    (BoilerRemoteControlReply reply, ErrorCode error) SetBoilerPowerState(BoilerRemoteControlCall payload,
        CancellationToken cancellationToken);

    (HeatingCircuitStateReply reply, ErrorCode error) GetHeatingCircuitState(HeatingCircuitStateCall payload,
        CancellationToken cancellationToken);

    (HeatingCircuitStateReply reply, ErrorCode error) SetHeatingCircuitState(SetHeatingCircuitStateCall payload,
        CancellationToken cancellationToken);

    (WaterBoilerStateReply reply, ErrorCode error) GetWaterBoilerState(WaterBoilerStateCall payload,
        CancellationToken cancellationToken);

    (WaterBoilerStateReply reply, ErrorCode error) SetWaterBoilerState(SetWaterBoilerStateCall payload,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns only an error code, no reply payload.
    /// </summary>
    ErrorCode NotifyReceivedErrorDuplicates(CancellationToken cancellation);

    /* Service procedures */
    (SetForcingReply reply, ErrorCode error) EnableForcing(SetForcingCall payload,
        CancellationToken cancellationToken);

    (SetDigitalOutputReply reply, ErrorCode error) SetDigitalOutput(SetDigitalOutputCall payload,
        CancellationToken cancellationToken);

    (SetDigitalInputReply reply, ErrorCode error) SetDigitalInput(SetDigitalInputCall payload,
        CancellationToken cancellationToken);

    (SetAnalogOutputReply reply, ErrorCode error) SetAnalogOutput(SetAnalogOutputCall payload,
        CancellationToken cancellationToken);

    (SetManualOperationReply reply, ErrorCode error) SetManualOperationVariable(SetManualOperationCall payload,
        CancellationToken cancellationToken);

    (AcknowledgeErrorReply reply, ErrorCode error) AcknowledgeError(AcknowledgeErrorCall payload,
        CancellationToken cancellationToken);

    (TriggerMasterDisplayButtonReply reply, ErrorCode error) TriggerButtonFunction(
        TriggerMasterDisplayButtonCall payload,
        CancellationToken cancellationToken);

    (SetBoilerReleaseReply reply, ErrorCode error) SetBoilerReleaseCode(SetBoilerReleaseCall payload,
        CancellationToken cancellationToken);

    /// <summary>
    /// Tells the handler which parameter ids hold free text strings, so their values can be handled
    /// as text rather than numbers.
    /// </summary>
    void SetFreeTextStringParameterIdsHint(IReadOnlyList<ushort> freeTextParameterIds);
}
