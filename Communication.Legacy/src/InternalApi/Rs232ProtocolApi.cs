/*
 * Wraps an operation handler that talks to a boiler controller over a communication medium and
 * turns its request and reply structs into the common value model. Public calls first check that
 * the connected controller supports the command and then delegate to the handler. List downloads
 * go through RequestList, which pages through entries with a first command and a follow-up
 * command, retries and removes duplicates. GetValues and SetValues decode unique value IDs, group
 * them by value category and send each group to a category-specific method. Scaling data and the
 * counter lookup table must be loaded through their setters before values can be converted or
 * counters written.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using Common;
using Common.Util;
using Communication.Common.Api;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.ProtocolImpl.MessageParser.Common;
using Communication.Legacy.State;
using Communication.Legacy.Util;
using Communication.Medium;
using log4net;
using AnalogOutputValue = Communication.Common.Values.Concrete.AnalogOutputValue;

namespace Communication.Legacy.InternalApi;

using Common = global::Common.Util.StringUtils;

/// <summary>
/// Each public operation returns an ErrorCode and passes data back through out parameters. When
/// IsCommandSupported rejects the command, NotSupported comes back without any device traffic, and
/// the out values are then empty lists or struct defaults.
/// </summary>
internal class Rs232ProtocolApi : IDisposable
{
    /// <summary>
    /// Raised with the sender and arguments that the operation handler passed, so subscribers see
    /// the handler as sender rather than this object.
    /// </summary>
    public event EventHandler<ConnectionStatusChangedEventArgs>? OnConnectionStatusChanged;

    /// <summary>
    /// Not readonly because Dispose replaces it with null. Methods that use the handler must not be
    /// called after Dispose.
    /// </summary>
    private IOperationHandler _operationHandler;

    /// <summary>
    /// Holds the scaling data loaded by SetValueConversionInformation. Every conversion from raw to
    /// high-level values and back first asks it whether an ID is known, and it fails or returns
    /// null when the ID is not.
    /// </summary>
    private readonly RawValueScalingUtil _rawValueScalingUtil;
    private readonly Context _context;
    private readonly ILog _logger;
    /// <summary>
    /// Second logger taken from the context. Here it carries list paging messages, retries and
    /// failed per-item device requests, while _logger carries mapping and conversion errors.
    /// </summary>
    private readonly ILog _loggerStableConn;

    /// <summary>
    /// Maps a value code to the byte ID of the controller's internal counter.
    /// SetCounterLookupTableInformation fills it, and it is read when a counter without a fixed ID
    /// is written.
    /// </summary>
    private readonly Dictionary<ushort, byte> _internalCountersLookupTable = new();
    /// <summary>
    /// Guards every read and write of the lookup table, so a rebuild and a lookup never interleave.
    /// </summary>
    private readonly object _internalCountersLookupTableLock = new();

    public Rs232ProtocolApi(ICommunicationAdapter medium, IBoilerTriggeredMessageCallback callback, Context context)
    {
        // Only context is null-checked. The medium and the callback are handed to the handler
        // unchecked, and the loggers below come from the context, so a null context fails before
        // anything else is built.
        _context = context ?? throw new ArgumentNullException(nameof(context));

        _logger = _context.Logger;
        _loggerStableConn = _context.StableConnectionLogger;
        // The scaling utility starts empty; conversions fail until SetValueConversionInformation
        // has filled it.
        _rawValueScalingUtil = new RawValueScalingUtil();

        _operationHandler = new OperationHandler(medium, context);
        // The callback is registered with the handler before the connection event is hooked up.
        // Dispose undoes both steps.
        _operationHandler.Subscribe(callback);
        _operationHandler.OnConnectionStatusChanged += OnOperationHandlerConnectionStatusChanged;
    }

    private void OnOperationHandlerConnectionStatusChanged(object? sender, ConnectionStatusChangedEventArgs args)
    {
        // Invoke runs the subscribers synchronously on whatever thread the handler raised its
        // event from.
        OnConnectionStatusChanged?.Invoke(sender, args);
    }

    public void Close()
    {
        // Only delegates to the handler's Close. The event subscription and the callback stay in
        // place until Dispose.
        _operationHandler.Close();
    }

    public void EnableHealthChecksAndNewErrorLogsTrigger(bool enable)
    {
        // The null guard turns this into a no-op after Dispose instead of throwing.
        if (_operationHandler != null)
        {
            _operationHandler.IsPeriodicHealthAndNewErrorLogCheckEnabled = enable;
        }
    }

    public void SetFreeTextStringParameterIdsHint(IReadOnlyList<ushort> freeTextParameterIds)
    {
        // Only forwards the list to the handler as a hint; nothing is stored in this class.
        _operationHandler.SetFreeTextStringParameterIdsHint(freeTextParameterIds);
    }

    public void SetValueConversionInformation(IEnumerable<RawValueScalingInformation> scalingInfos)
    {
        // The utility is cleared first, so entries from an earlier call do not survive. An empty
        // sequence therefore leaves every later conversion without scaling data.
        _rawValueScalingUtil.Clear();
        foreach (RawValueScalingInformation rawValueScalingInformation in scalingInfos)
        {
            _rawValueScalingUtil.AddConversionInformation(rawValueScalingInformation);
        }

        // Storage is trimmed once, after the whole set is in.
        _rawValueScalingUtil.TrimExcess();
    }

    public void SetCounterLookupTableInformation(IReadOnlyList<(byte Id, ushort Code)> counterIdsTable)
    {
        // Entries with code 0 are dropped. The filter is lazy and only runs during the foreach
        // inside the lock.
        IEnumerable<(byte Id, ushort Code)> counterTableWithoutReservedEntries = counterIdsTable.Where(x => x.Code != 0);

        // The table is cleared and refilled under one lock, so a concurrent lookup sees either the
        // old table or the new one, never a half-built one.
        lock (_internalCountersLookupTableLock)
        {
            _internalCountersLookupTable.Clear();
            foreach ((byte id, ushort code) in counterTableWithoutReservedEntries)
            {
                // Keyed by code, so a duplicate code keeps the last ID: [(1, 100), (2, 0), (3,
                // 100)] becomes {100: 3}.
                _internalCountersLookupTable[code] = id;
            }

            _internalCountersLookupTable.TrimExcess();
        }
    }

    public IReadOnlyDictionary<ushort, byte> GetCurrentCounterLookupTableInformation()
    {
        lock (_internalCountersLookupTableLock)
        {
            // Returns a new dictionary copied under the lock. The caller can keep reading it while
            // the table is later rebuilt.
            return _internalCountersLookupTable.ToDictionary(x => x.Key, x => x.Value);
        }
    }

    public DateTime GetTimestampNow()
    {
        // DateTime.Now already has Local kind; SpecifyKind states it explicitly. Every value built
        // in this class takes its timestamp from here.
        return DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Local);
    }

    public ErrorCode ExecuteRoutineRequests(CancellationToken cancellationToken)
    {
        // Maps the handler's boolean to an error code: false yields Success and true yields
        // Timeout.
        if (!_operationHandler.ExecuteRoutineRequestsIfNecessary(cancellationToken))
        {
            return ErrorCode.Success;
        }

        return ErrorCode.Timeout;
    }

    /// <summary>
    /// Gate used before nearly every device request. With logWarning left true, an unsupported
    /// command logs a warning that shows the command name and its byte in hex.
    /// </summary>
    public bool IsCommandSupported(MessageBuilderDefs.CommandId cmd, bool logWarning = true)
    {
        // The handler is null only after Dispose. The check returns false instead of throwing, so
        // callers then report NotSupported.
        if (_operationHandler == null)
        {
            _logger.Fatal($"Operation handler was null. This should not happen");
            return false;
        }

        bool supported = _operationHandler.IsCommandSupported(cmd);
        if (!supported && logWarning)
            _logger.Warn($"Command {cmd} ({Common.ToHexString((byte) cmd)}) is not supported!");
        return supported;
    }

    public ErrorCode GetValues(IReadOnlyList<string> uniqueValueIds, out IReadOnlyList<IValue> values, CancellationToken cancellationToken, Action<IValue>? progressAction = null)
    {
        // A null or empty ID list yields FormatErrorRequest and a cancelled token yields
        // Cancellation, both with an empty list and without any device request.
        if (uniqueValueIds is null || uniqueValueIds.Count == 0)
        {
            values = new List<IValue>(0);
            return ErrorCode.FormatErrorRequest;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            values = new List<IValue>(0);
            return ErrorCode.Cancellation;
        }

        // The two status IDs cannot be decoded like other value IDs. They are only flagged here
        // and are served after the category loop by one combined status request.
        bool loadBoilerPlantStatus = false;
        bool loadBoilerStatus = false;

        List<(ushort Id, MenuEntryDisplayType Type)> idsAndTypes = new(uniqueValueIds.Count);
        for (int i = 0; i < uniqueValueIds.Count; i++)
        {
            string uniqueId = uniqueValueIds[i];
            if (uniqueId.Equals("boiler_plant_status", StringComparison.Ordinal))
            {
                loadBoilerPlantStatus = true;
                continue;
            }

            if (uniqueId.Equals("boiler_status", StringComparison.Ordinal))
            {
                loadBoilerStatus = true;
                continue;
            }

            // Every other ID is decoded into its raw numeric ID and display type. The display type
            // decides the category used for grouping.
            ushort id = UniqueIdUtil.FromUniqueId(uniqueId, out MenuEntryDisplayType type);
            idsAndTypes.Add((id, type));
        }

        // GroupBy keeps groups in the order of each category's first occurrence. Results therefore
        // follow that order, not the order of the requested IDs.
        IEnumerable<IGrouping<ValueCategory, (ushort Id, MenuEntryDisplayType Type)>> valueIdsGroupedByCategory = idsAndTypes.GroupBy(x => UniqueIdUtil.GetCategory(x.Type));

        var resultValues = new List<IValue>(uniqueValueIds.Count);
        // Starts as UnknownError, so a request that holds only the two status IDs and whose status
        // read fails still reports an error.
        ErrorCode loadValuesErrorCode = ErrorCode.UnknownError;
        foreach (IGrouping<ValueCategory, (ushort Id, MenuEntryDisplayType Type)> grouping in valueIdsGroupedByCategory)
        {
            ValueCategory category = grouping.Key;
            List<(ushort Id, MenuEntryDisplayType Type)> ids = grouping.ToList();

            // Each iteration overwrites the code, so only the last group's code survives. It is
            // returned only when no value at all was collected.
            loadValuesErrorCode = GetValuesForCategory(category, ids, out IReadOnlyCollection<IValue> valuesForCategory, progressAction, cancellationToken);

            if (loadValuesErrorCode == ErrorCode.Success)
            {
                // A failing category is skipped, and its values are missing from the result while
                // the other categories still load.
                resultValues.AddRange(valuesForCategory);
            }
        }

        if (loadBoilerPlantStatus || loadBoilerStatus)
        {
            // One request fills both status values, so asking for either ID costs the same as
            // asking for both. A failed status read is dropped silently when other values were
            // loaded.
            ErrorCode loadBoilerAndSystemStatusErrorCode = RequestGetBoilerAndSystemStatus(cancellationToken, out IValue boilerPlantStatusValue, out IValue boilerStatusValue);

            if (loadBoilerAndSystemStatusErrorCode == ErrorCode.Success)
            {
                if (loadBoilerPlantStatus)
                {
                    resultValues.Add(boilerPlantStatusValue);
                }

                if (loadBoilerStatus)
                {
                    resultValues.Add(boilerStatusValue);
                }
            }
        }

        // Status values come after all category values in the result.
        values = resultValues;

        // Any collected value makes the result Success even if some categories failed. Example:
        // the first category fails with Timeout and the second yields 3 values, so the call
        // returns Success with 3 values.
        if (values.Count == 0)
        {
            return loadValuesErrorCode;
        }

        return ErrorCode.Success;
    }

    /// <summary>
    /// Single-value form of the write path, which expects exactly one value back from the category
    /// writer.
    /// </summary>
    public ErrorCode SetValue(IValue value, CancellationToken cancellationToken, out IValue responseValue)
    {
        if (value is null)
        {
            responseValue = null!;
            return ErrorCode.FormatErrorRequest;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            responseValue = null!;
            return ErrorCode.Cancellation;
        }

        // The category is taken straight from the value's unique ID.
        ValueCategory category = UniqueIdUtil.GetCategory(value.Id);

        ErrorCode setValueErrorCode = SetValuesForCategory(category, new List<IValue> { value }, out IReadOnlyCollection<IValue> valuesForCategory, cancellationToken);

        // When the category call fails or returns any count other than one, responseValue is null
        // and the category call's code is returned as it is.
        if (setValueErrorCode != ErrorCode.Success || valuesForCategory is null || valuesForCategory.Count != 1)
        {
            responseValue = null!;
            return setValueErrorCode;
        }

        responseValue = valuesForCategory.First();
        return ErrorCode.Success;
    }

    public ErrorCode SetValues(IReadOnlyList<IValue> values, CancellationToken cancellationToken, out IReadOnlyList<IValue> responseValues)
    {
        // A null or empty list gives FormatErrorRequest and a cancelled token gives Cancellation,
        // both before any write.
        if (values is null || values.Count == 0)
        {
            responseValues = new List<IValue>(0);
            return ErrorCode.FormatErrorRequest;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            responseValues = new List<IValue>(0);
            return ErrorCode.Cancellation;
        }

        // Categories are written one after another, in the order of their first appearance in the
        // input.
        IEnumerable<IGrouping<ValueCategory, IValue>> valueIdsGroupedByCategory = values.GroupBy(x => UniqueIdUtil.GetCategory(x.Id));

        var responseValuesList = new List<IValue>(values.Count);
        foreach (IGrouping<ValueCategory, IValue> grouping in valueIdsGroupedByCategory)
        {
            ValueCategory category = grouping.Key;
            List<IValue> valuesOfCategory = grouping.ToList();

            var setValueErrorCode = SetValuesForCategory(category, valuesOfCategory, out IReadOnlyCollection<IValue> valuesForCategory, cancellationToken);

            // The first failing category ends the call with an empty result, even though the
            // writes of earlier categories have already been sent.
            if (setValueErrorCode != ErrorCode.Success)
            {
                responseValues = new List<IValue>(0);
                return setValueErrorCode;
            }

            // Each category adds the values it built from its own replies, not the input values.
            responseValuesList.AddRange(valuesForCategory);
        }

        responseValues = responseValuesList;
        return ErrorCode.Success;
    }

    public ErrorCode RequestPing(CancellationToken cancellation)
    {
        // Ping is gated on the support flag of the echo command. The handler's ping result is
        // discarded and only its code is returned.
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.Echo))
        {
            return ErrorCode.NotSupported;
        }

        (_, ErrorCode errorCode) = _operationHandler.Ping(cancellation);
        return errorCode;
    }

    public ErrorCode RequestEcho(CancellationToken cancellation)
    {
        // Sends a fixed text and compares the reply text ordinally. A successful reply with other
        // text yields ValidationFailed, while a failed request returns its code without any text
        // check.
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.Echo))
        {
            return ErrorCode.NotSupported;
        }

        (Echo response, ErrorCode responseErrorCode) = _operationHandler.Echo(new Echo { Text = "hello" }, cancellation);
        if (responseErrorCode == ErrorCode.Success && "hello" != response.Text)
        {
            _logger.Error("Echo returned another text. Expected: 'hello', Actual: '" + response.Text + "'");
            return ErrorCode.ValidationFailed;
        }

        return responseErrorCode;
    }

    /// <summary>
    /// The list downloads share one shape: check support of the first command, then let RequestList
    /// page through the entries with the first-entry command and its follow-up command.
    /// </summary>
    public ErrorCode RequestMenuEntryList(CancellationToken cancellationToken, out List<MenuListEntryReply> menuEntries, EventHandler<int>? receivedItemsCountHandler = null)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetMenuListEntry))
        {
            menuEntries = new List<MenuListEntryReply>(0);
            return ErrorCode.NotSupported;
        }

        // The command IDs are kept as byte constants and cast back to the enum unchanged. The
        // constant casts only compile because each ID fits in a byte.
        const byte CmdFirstByte = (byte) MessageBuilderDefs.CommandId.GetMenuListEntry;
        const byte CmdSecondByte = (byte) MessageBuilderDefs.CommandId.GetMenuListEntryNextOrSameAgain;

        // The default timeout of RequestList applies; only the error list passes its own.
        return RequestList<MenuListEntryReply>((MessageBuilderDefs.CommandId) CmdFirstByte, (MessageBuilderDefs.CommandId) CmdSecondByte, out menuEntries, receivedItemsCountHandler, cancellationToken);
    }

    public ErrorCode RequestParameterMetaInfoList(CancellationToken cancellation, out List<ParameterListEntryReply> parameterEntries, EventHandler<int>? receivedItemsCountHandler = null)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetParameterListEntry))
        {
            parameterEntries = new List<ParameterListEntryReply>(0);
            return ErrorCode.NotSupported;
        }

        const byte CmdFirstByte = (byte) MessageBuilderDefs.CommandId.GetParameterListEntry;
        const byte CmdSecondByte = (byte) MessageBuilderDefs.CommandId.GetParameterListNextOrSameAgain;

        return RequestList<ParameterListEntryReply>((MessageBuilderDefs.CommandId) CmdFirstByte, (MessageBuilderDefs.CommandId) CmdSecondByte, out parameterEntries, receivedItemsCountHandler, cancellation);
    }

    public ErrorCode RequestCurrentValuesMetaInfoList(CancellationToken cancellation, out List<CurrentValuesListEntryReply> currentValueEntries, EventHandler<int>? receivedItemsCountHandler = null)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetCurrentValuesListEntry))
        {
            currentValueEntries = new List<CurrentValuesListEntryReply>(0);
            return ErrorCode.NotSupported;
        }

        const byte CmdFirstByte = (byte) MessageBuilderDefs.CommandId.GetCurrentValuesListEntry;
        const byte CmdSecondByte = (byte) MessageBuilderDefs.CommandId.GetCurrentValuesListEntryNextOrSameAgain;

        return RequestList<CurrentValuesListEntryReply>((MessageBuilderDefs.CommandId) CmdFirstByte, (MessageBuilderDefs.CommandId) CmdSecondByte, out currentValueEntries, receivedItemsCountHandler, cancellation);
    }

    public ErrorCode RequestHeatingTimesList(CancellationToken cancellation, out List<HeatingTimeListEntryReply> heatingTimeEntries, EventHandler<int>? receivedItemsCountHandler = null)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetHeatingTimesListEntry))
        {
            heatingTimeEntries = new List<HeatingTimeListEntryReply>(0);
            return ErrorCode.NotSupported;
        }

        const byte CmdFirstByte = (byte) MessageBuilderDefs.CommandId.GetHeatingTimesListEntry;
        const byte CmdSecondByte = (byte) MessageBuilderDefs.CommandId.GetHeatingTimesListEntryNextOrSameAgain;

        return RequestList<HeatingTimeListEntryReply>((MessageBuilderDefs.CommandId) CmdFirstByte, (MessageBuilderDefs.CommandId) CmdSecondByte, out heatingTimeEntries, receivedItemsCountHandler, cancellation);
    }

    public ErrorCode RequestInfoTextsList(CancellationToken cancellation, out List<InfoTextListEntryReply> infoTexts, EventHandler<int>? receivedItemsCountHandler = null)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetInfoTextsListEntry))
        {
            infoTexts = new List<InfoTextListEntryReply>(0);
            return ErrorCode.NotSupported;
        }

        const byte CmdFirstByte = (byte) MessageBuilderDefs.CommandId.GetInfoTextsListEntry;
        const byte CmdSecondByte = (byte) MessageBuilderDefs.CommandId.GetInfoTextsListEntryNextOrSameAgain;

        return RequestList<InfoTextListEntryReply>((MessageBuilderDefs.CommandId) CmdFirstByte, (MessageBuilderDefs.CommandId) CmdSecondByte, out infoTexts, receivedItemsCountHandler, cancellation);
    }

    public ErrorCode RequestErrorsList(CancellationToken cancellation, out List<ErrorListEntryReply> errorListEntries, EventHandler<int>? receivedItemsCountHandler = null)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetErrorsListEntry))
        {
            errorListEntries = new List<ErrorListEntryReply>(0);
            return ErrorCode.NotSupported;
        }

        const byte CmdFirstByte = (byte) MessageBuilderDefs.CommandId.GetErrorsListEntry;
        const byte CmdSecondByte = (byte) MessageBuilderDefs.CommandId.GetErrorsListEntryNextOrSameOrNotifyDuplicates;

        // The error list passes 6000 as timeout instead of the default of 2000. Its follow-up
        // command is shared with RequestNewErrorsList and NotifyReceivedErrorDuplicates.
        return RequestList<ErrorListEntryReply>((MessageBuilderDefs.CommandId) CmdFirstByte, (MessageBuilderDefs.CommandId) CmdSecondByte, out errorListEntries, receivedItemsCountHandler, cancellation, 6000);
    }

    public ErrorCode NotifyReceivedErrorDuplicates(CancellationToken cancellation)
    {
        // Gated on the follow-up command that the error lists share, because that command also
        // serves the duplicate notice.
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetErrorsListEntryNextOrSameOrNotifyDuplicates))
        {
            return ErrorCode.NotSupported;
        }

        return _operationHandler.NotifyReceivedErrorDuplicates(cancellation);
    }

    public ErrorCode RequestNewErrorsList(CancellationToken cancellation, out List<ErrorListEntryReply> errorListEntries, EventHandler<int>? receivedItemsCountHandler = null)
    {
        // Uses the same follow-up command as RequestErrorsList but starts with GetErrorsNew and
        // keeps the default timeout.
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetErrorsNew))
        {
            errorListEntries = new List<ErrorListEntryReply>(0);
            return ErrorCode.NotSupported;
        }

        const byte CmdFirstByte = (byte) MessageBuilderDefs.CommandId.GetErrorsNew;
        const byte CmdSecondByte = (byte) MessageBuilderDefs.CommandId.GetErrorsListEntryNextOrSameOrNotifyDuplicates;

        return RequestList<ErrorListEntryReply>((MessageBuilderDefs.CommandId) CmdFirstByte, (MessageBuilderDefs.CommandId) CmdSecondByte, out errorListEntries, receivedItemsCountHandler, cancellation);
    }

    public ErrorCode RequestConfigurationCodes(CancellationToken cancellation, out BoilerConfigurationReply response, EventHandler<int>? receivedItemsCountHandler = null)
    {
        // The gate always checks GetBoilerConfiguration. After it, MGK2 controllers use a single
        // request and every other controller downloads batches with the SPS list commands.
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetBoilerConfiguration))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        if (_context.BoilerControllerType == BoilerControllerType.MGK2)
        {
            (BoilerConfigurationReply mgk2Response, ErrorCode mgk2ResponseErrorCode) = _operationHandler.GetBoilerConfiguration(cancellation);
            response = mgk2Response;
            return mgk2ResponseErrorCode;
        }

        const byte CmdFirstByte = (byte) MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsList;
        const byte CmdSecondByte = (byte) MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain;

        // Batches are merged even when the download stopped part-way, so the reply can hold a
        // partial set next to a non-success code.
        var responseErrorCode = RequestList<BoilerConfigurationEntryBatchReply>((MessageBuilderDefs.CommandId) CmdFirstByte, (MessageBuilderDefs.CommandId) CmdSecondByte, out List<BoilerConfigurationEntryBatchReply> entryBatches, receivedItemsCountHandler, cancellation);

        // Entries are flattened across batches and sorted by Group. OrderBy is stable, so entries
        // of the same group keep their download order.
        List<BoilerConfigurationEntry> alloConfigurationEntries = entryBatches.SelectMany(x => x.Entries).OrderBy(x => x.Group).ToList();

        response = new BoilerConfigurationReply { BoilerConfigurationCodes = alloConfigurationEntries };

        return responseErrorCode;
    }

    public ErrorCode RequestStringParameterTextsList(CancellationToken cancellation, out List<StringParameterTextsListEntryReply> parameterTexts, EventHandler<int>? receivedItemsCountHandler = null)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetParameterTextsListEntry))
        {
            parameterTexts = new List<StringParameterTextsListEntryReply>(0);
            return ErrorCode.NotSupported;
        }

        const byte CmdFirstByte = (byte) MessageBuilderDefs.CommandId.GetParameterTextsListEntry;
        const byte CmdSecondByte = (byte) MessageBuilderDefs.CommandId.GetParameterTextsListEntryNextOrSameAgain;

        return RequestList<StringParameterTextsListEntryReply>((MessageBuilderDefs.CommandId) CmdFirstByte, (MessageBuilderDefs.CommandId) CmdSecondByte, out parameterTexts, receivedItemsCountHandler, cancellation);
    }

    public ErrorCode RequestUnitTextsList(CancellationToken cancellation, out List<UnitTextsListEntryReply> unitTexts, EventHandler<int>? receivedItemsCountHandler = null)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetUnitTextsListEntry))
        {
            unitTexts = new List<UnitTextsListEntryReply>(0);
            return ErrorCode.NotSupported;
        }

        const byte CmdFirstByte = (byte) MessageBuilderDefs.CommandId.GetUnitTextsListEntry;
        const byte CmdSecondByte = (byte) MessageBuilderDefs.CommandId.GetUnitTextsListEntryNextOrSameAgain;

        return RequestList<UnitTextsListEntryReply>((MessageBuilderDefs.CommandId) CmdFirstByte, (MessageBuilderDefs.CommandId) CmdSecondByte, out unitTexts, receivedItemsCountHandler, cancellation);
    }

    public ErrorCode RequestSetHeatingTime(SetHeatingTimeCall request, CancellationToken cancellation, out HeatingTimeListEntryReply response)
    {
        // Pass-through pattern used by most request methods below: check the command, forward the
        // call struct to the handler, then copy its reply and code out. On NotSupported the reply
        // is the struct default.
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.SetHeatingTime))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (HeatingTimeListEntryReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.SetHeatingTime(request, cancellation);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestSetBoilerConfigurationCode(SetBoilerConfigurationCall request, CancellationToken cancellation, out SetBoilerConfigurationReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.SetBoilerConfiguration))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (SetBoilerConfigurationReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.SetConfigurationCodes(request, cancellation);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestSetToDefaultValues(SetDefaultValuesCall request, CancellationToken cancellation, out SetDefaultValuesReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.ResetToDefaultValues))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (SetDefaultValuesReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.ResetDefaultValues(request, cancellation);
        response = responseTemp;
        return responseErrorCode;
    }

    /// <summary>
    /// Private because GetValues serves these two values. Both outs stay null unless the request
    /// succeeds.
    /// </summary>
    private ErrorCode RequestGetBoilerAndSystemStatus(CancellationToken cancellation, out IValue boilerPlantStatusValue, out IValue boilerStatusValue)
    {
        boilerPlantStatusValue = null!;
        boilerStatusValue = null!;

        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetBoilerAndSystemCondition))
        {
            return ErrorCode.NotSupported;
        }

        (BoilerAndSystemConditionReply response, ErrorCode errorCode) = _operationHandler.GetResponseWithoutRequestData<BoilerAndSystemConditionReply>(MessageBuilderDefs.CommandId.GetBoilerAndSystemCondition, cancellation);
        if (errorCode == ErrorCode.Success)
        {
            DateTime timestampNow = GetTimestampNow();
            // Both values share one timestamp and pair the numeric state, cast to int, with its
            // text.
            boilerPlantStatusValue = new IntStringPairValue("boiler_plant_status", timestampNow, (int) response.SystemState, response.SystemStateText);
            boilerStatusValue = new IntStringPairValue("boiler_status", timestampNow, (int) response.BoilerState, response.BoilerStateText);
        }

        return errorCode;
    }

    public ErrorCode RequestSetSystemTime(SetSystemTimeCall request, CancellationToken cancellationToken, out SetSystemTimeReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.SetSystemTime))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (SetSystemTimeReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.SetSystemTime(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestGetVersionAndSystemTime(CancellationToken cancellationToken, out VersionAndSystemTimeReply response, int? timeoutMs = null)
    {
        // Sends the version of the process entry assembly with the request. The optional timeout
        // goes to the handler as given, including null.
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetSystemTimeAndVersion))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        // Both dereferences use the null-forgiving operator, so this line needs a managed entry
        // assembly that carries a version.
        Version visuVersion = Assembly.GetEntryAssembly()!.GetName().Version!;
        var request = new VersionAndSystemTimeCall
        {
            VisuVersion = visuVersion,
        };
        (VersionAndSystemTimeReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.GetSystemVersionAndTime(request, cancellationToken, timeoutMs);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestGetTouchVersions(TouchVersionCall request, CancellationToken cancellationToken, out TouchVersionReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetTouchVersion))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (TouchVersionReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.GetTouchVersion(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestGetVisualizationStatusCode(CancellationToken cancellationToken, out VisualizationStatusFlagReply response)
    {
        // Also used by ExecuteWithForcingEnabled to read the status flags before it toggles
        // forcing.
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetVisualizationStatusByte))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (VisualizationStatusFlagReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.GetResponseWithoutRequestData<VisualizationStatusFlagReply>(MessageBuilderDefs.CommandId.GetVisualizationStatusByte, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestGetCustomerAndBoilerIds(CancellationToken cancellationToken, out CustomerAndBoilerIdsReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetCustomerAndBoilerIds))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (CustomerAndBoilerIdsReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.GetResponseWithoutRequestData<CustomerAndBoilerIdsReply>(MessageBuilderDefs.CommandId.GetCustomerAndBoilerIds, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestSetCustomerAndBoilerIds(SetCustomerAndBoilerIdsCall request, CancellationToken cancellationToken, out CustomerAndBoilerIdsReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetCustomerAndBoilerIds))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (CustomerAndBoilerIdsReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.SetCustomerAndBoilerIds(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestSetTextsLanguage(SetRequestedTextsLanguageCall request, CancellationToken cancellationToken, out SetRequestedTextsLanguageReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.SetRequestedTextsLanguage))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (SetRequestedTextsLanguageReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.SetRequestedTextsLanguage(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestSetTextsLanguage(SetControllerLanguageCall request, CancellationToken cancellationToken, out SetControllerLanguageReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.SetControllerLanguage))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (SetControllerLanguageReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.SetControlPanelLanguage(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestGetAccessRights(GetAccessRightsCall request, CancellationToken cancellationToken, out GetAccessRightsReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetAccessLevel))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (GetAccessRightsReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.GetAccessRights(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestRemoteControl(BoilerRemoteControlCall request, CancellationToken cancellationToken, out BoilerRemoteControlReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.BoilerRemoteControl))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (BoilerRemoteControlReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.SetBoilerPowerState(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestSetHeatingCircuitStatus(SetHeatingCircuitStateCall request, CancellationToken cancellationToken, out HeatingCircuitStateReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsList))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (HeatingCircuitStateReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.SetHeatingCircuitState(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestGetWaterBoilerStatus(WaterBoilerStateCall request, CancellationToken cancellationToken, out WaterBoilerStateReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (WaterBoilerStateReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.GetWaterBoilerState(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestSetWaterBoilerStatus(SetWaterBoilerStateCall request, CancellationToken cancellationToken, out WaterBoilerStateReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (WaterBoilerStateReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.SetWaterBoilerState(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestSetForcing(SetForcingCall request, CancellationToken cancellationToken, out SetForcingReply response)
    {
        // Also called by ExecuteWithForcingEnabled with CancellationToken.None to switch forcing
        // on and off around counter writes.
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.SetForcing))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (SetForcingReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.EnableForcing(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestAcknowledgeError(AcknowledgeErrorCall request, CancellationToken cancellationToken, out AcknowledgeErrorReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.ExternalSubCommandAckError))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (AcknowledgeErrorReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.AcknowledgeError(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestTriggerButton(TriggerMasterDisplayButtonCall request, CancellationToken cancellationToken, out TriggerMasterDisplayButtonReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.ExternalSubCommandAckTriggerButton))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (TriggerMasterDisplayButtonReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.TriggerButtonFunction(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestSetReleaseCode(SetBoilerReleaseCall request, CancellationToken cancellationToken, out SetBoilerReleaseReply response)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.ExternalSubCommandBoilerReleaseCode))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (SetBoilerReleaseReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.SetBoilerReleaseCode(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public ErrorCode RequestGetCountersArray(GetCountersArrayCall request, CancellationToken cancellationToken, out GetCountersArrayReply response)
    {
        // Reads the counter array through the handler; the lookup table of this class is not
        // consulted here.
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetInternalCounter))
        {
            response = default;
            return ErrorCode.NotSupported;
        }

        (GetCountersArrayReply responseTemp, ErrorCode responseErrorCode) = _operationHandler.GetInternalCounters(request, cancellationToken);
        response = responseTemp;
        return responseErrorCode;
    }

    public bool HasScalingInformationForParameterId(int paramId)
    {
        // True only when SetValueConversionInformation loaded scaling data for this parameter ID.
        return _rawValueScalingUtil.HasScalingInformationForId(RawValueScalingInformation.Category.Parameter, paramId);
    }

    public bool TryGetGroupFromAreaTypeFlags(AreaTypeFlags areaTypeFlags, out ErrorGroup errorGroup)
    {
        // On SPS controllers every error belongs to the boiler group, whatever its flags.
        // Elsewhere the first matching flag wins in the order Boiler, Delivery, Environment:
        // Delivery|Environment gives Delivery. No match returns false with Unknown.
        if (_context.BoilerControllerType == BoilerControllerType.SPS)
        {
            errorGroup = ErrorGroup.Boiler;
            return true;
        }

        if (areaTypeFlags.HasFlag(AreaTypeFlags.Boiler))
        {
            errorGroup = ErrorGroup.Boiler;
            return true;
        }

        if (areaTypeFlags.HasFlag(AreaTypeFlags.Delivery))
        {
            errorGroup = ErrorGroup.Delivery;
            return true;
        }

        if (areaTypeFlags.HasFlag(AreaTypeFlags.Environment))
        {
            errorGroup = ErrorGroup.Environment;
            return true;
        }

        errorGroup = ErrorGroup.Unknown;
        return false;
    }

    public bool TryGetSeverityFromAreaTypeFlags(AreaTypeFlags areaTypeFlags, out Severity severity)
    {
        // Flags are tested in the order Alarm, Error, Info, Warning, so Error|Info yields Error.
        // Info becomes Warning on MGK2 controllers and stays Info elsewhere.
        if (areaTypeFlags.HasFlag(AreaTypeFlags.Alarm))
        {
            severity = Severity.Alarm;
            return true;
        }

        if (areaTypeFlags.HasFlag(AreaTypeFlags.Error))
        {
            severity = Severity.Error;
            return true;
        }

        if (areaTypeFlags.HasFlag(AreaTypeFlags.Info))
        {
            severity = _context.BoilerControllerType == BoilerControllerType.MGK2
                ? Severity.Warning
                : Severity.Info;
            return true;
        }

        if (areaTypeFlags.HasFlag(AreaTypeFlags.Warning))
        {
            severity = Severity.Warning;
            return true;
        }

        // With no known flag the out value is Warning but the method returns false.
        severity = Severity.Warning;
        return false;
    }

    public static bool TryGetEventFlagsFromAreaTypeFlags(ErrorEvent eventStatus, out ErrorLogEventFlags eventFlags)
    {
        // Static mapping from an error event to log flags: Arrived becomes Add, Ack becomes
        // Acknowledged and Gone becomes Remove. Any other event leaves None and returns false.
        eventFlags = ErrorLogEventFlags.None;

        if (eventStatus.Equals(ErrorEvent.Arrived))
        {
            eventFlags = ErrorLogEventFlags.Add;
            return true;
        }

        if (eventStatus.Equals(ErrorEvent.Ack))
        {
            eventFlags = ErrorLogEventFlags.Acknowledged;
            return true;
        }

        if (eventStatus.Equals(ErrorEvent.Gone))
        {
            eventFlags = ErrorLogEventFlags.Remove;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pages through a device list with one first-entry request, then follow-up requests for as
    /// long as the last entry announces more. It returns the entries with duplicates removed and
    /// the last code. Progress handlers receive a running count that also counts short entries that
    /// were not kept.
    /// </summary>
    private ErrorCode RequestList<T>(MessageBuilderDefs.CommandId firstEntryCmd, MessageBuilderDefs.CommandId furtherEntriesCmd,
                                     out List<T> result, EventHandler<int>? receivedItemsCountHandler,
                                     CancellationToken cancellation, int timeout = 2000, [CallerMemberName] string? caller = null)
        where T : struct, IListEntry
    {
        // Starts empty, so every exit, including the default branch for a failed first request,
        // hands back a list.
        result = new List<T>();
        int receivedItemsCount = 0;

        ErrorCode responseErrorCode = _operationHandler.GetFirstListEntry<T>(firstEntryCmd, cancellation, out T firstEntry, timeout, caller);
        // A short first reply whose next flag is clear means the list is empty. This is reported
        // as Success with no entries, not as EarlyEnd.
        if (responseErrorCode.Equals(ErrorCode.EarlyEnd) && !firstEntry.HasFurtherEntries())
        {
            _loggerStableConn.Warn($"{caller} Received a short response for type {typeof(T).Name} (only 'next' field set to no without any further payload) already at the first entry!" +
                                   $"\nCommands: {Common.ToHexString((byte) firstEntryCmd)} ({firstEntryCmd}), {Common.ToHexString((byte) furtherEntriesCmd)} ({furtherEntriesCmd})");
            return ErrorCode.Success;
        }

        switch (responseErrorCode)
        {
            case ErrorCode.Success:
            case ErrorCode.EarlyEnd:
                // A short first entry is not stored, but if its next flag is set the loop still
                // runs to fetch the rest.
                if (responseErrorCode.Equals(ErrorCode.Success))
                {
                    result.Add(firstEntry);
                    receivedItemsCountHandler?.Invoke(this, ++receivedItemsCount);
                }

                bool retry = false;
                int retryCounter = 0;
                // Drives the loop: it is true while the last entry announces a further entry,
                // starting from the first entry's next flag.
                bool retryableErrorOccurred = firstEntry.HasFurtherEntries();

                // Counts short replies in a row whose next flag is still set. After 10 of them the
                // download stops, so a device that keeps answering short cannot hold the loop
                // forever.
                int consecutiveEarlyEndsWithNextSetCounter = 0;
                while (retryableErrorOccurred || retry)
                {
                    // The retry flag marks this call as a repeat after a failed follow-up request.
                    // It is cleared right after, so only one call carries it.
                    responseErrorCode = _operationHandler.GetFurtherListEntry(furtherEntriesCmd, retry, cancellation, out T prevListEntryReply, timeout, caller);
                    retry = false;

                    if (responseErrorCode.Equals(ErrorCode.Success))
                    {
                        // A full entry resets both the short-reply counter and the retry counter,
                        // so both limits apply to consecutive problems only.
                        consecutiveEarlyEndsWithNextSetCounter = 0;
                        retryCounter = 0;
                        result.Add(prevListEntryReply);
                        receivedItemsCountHandler?.Invoke(this, ++receivedItemsCount);

                        retryableErrorOccurred = prevListEntryReply.HasFurtherEntries();
                    }
                    else if (responseErrorCode.Equals(ErrorCode.EarlyEnd))
                    {
                        // Short entries are counted for progress but not added to the result.
                        receivedItemsCountHandler?.Invoke(this, ++receivedItemsCount);
                        retryableErrorOccurred = prevListEntryReply.HasFurtherEntries();
                        if (retryableErrorOccurred)
                        {
                            if (++consecutiveEarlyEndsWithNextSetCounter >= 10)
                            {
                                _logger.Warn($"Received {consecutiveEarlyEndsWithNextSetCounter} times a short entry with next set to 'true' in a row. Aborting loading the list..." +
                                             $"\nCommands: {Common.ToHexString((byte) firstEntryCmd)} ({firstEntryCmd}), {Common.ToHexString((byte) furtherEntriesCmd)} ({furtherEntriesCmd})");
                                retryableErrorOccurred = false;
                            }
                        }

                        // A short follow-up is treated as Success, so a list that ends on a short
                        // entry still returns Success.
                        responseErrorCode = ErrorCode.Success;
                    }
                    else if (responseErrorCode == ErrorCode.Cancellation)
                    {
                        // Cancellation ends the loop but keeps the entries already read. After
                        // deduplication the call returns Cancellation with that partial list.
                        retryableErrorOccurred = false;
                        _loggerStableConn.Warn($"{caller} Cancellation of loading list has been requested." +
                                               $"Commands: {Common.ToHexString((byte) firstEntryCmd)} ({firstEntryCmd}), {Common.ToHexString((byte) furtherEntriesCmd)} ({furtherEntriesCmd})");
                    }
                    else
                    {
                        // Any other error repeats the step with a backoff from ApiDefinitions.
                        // Failures 1 to 3 sleep and retry; the fourth failure in a row returns its
                        // code at once with the entries collected so far, without deduplication.
                        retry = true;
                        if (++retryCounter > 3) return responseErrorCode;
                        Thread.Sleep(ApiDefinitions.GetRetryBackoffTime(retryCounter));
                        _loggerStableConn.Info($"{caller} previous entry of type {typeof(T).Name}; Retry {retryCounter}; " +
                                               $"Commands: {Common.ToHexString((byte) firstEntryCmd)} ({firstEntryCmd}), {Common.ToHexString((byte) furtherEntriesCmd)} ({furtherEntriesCmd})");
                    }
                }

                int beforeCount = result.Count;
                // Distinct uses T's equality and keeps the first occurrence of each entry in
                // order, so an entry delivered twice appears once. Example: A, B, B, C becomes A,
                // B, C and logs 1 discarded entry.
                result = result.Distinct().ToList();
                int afterCount = result.Count;
                if (beforeCount != afterCount) _logger.Warn($"Discarded {beforeCount - afterCount} duplicate list entries! " +
                                                            $"Commands: {Common.ToHexString((byte) firstEntryCmd)} ({firstEntryCmd}), {Common.ToHexString((byte) furtherEntriesCmd)} ({furtherEntriesCmd})");
                // Here the code is Success or Cancellation, because short replies were mapped to
                // Success and other errors returned inside the loop.
                return responseErrorCode;
            default:
                return responseErrorCode;
        }
    }

    private ErrorCode GetValuesForCategory(ValueCategory category, IReadOnlyList<(ushort Id, MenuEntryDisplayType Type)> idsAndTypes, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
    {
        // Routes one category group to its reader after a cancellation check.
        if (cancellationToken.IsCancellationRequested)
        {
            responseValues = new List<IValue>(0);
            return ErrorCode.Cancellation;
        }

        // MenuEntry IDs and any category without a reader yield NotSupported with an empty list,
        // which makes GetValues skip that group.
        if (category == ValueCategory.MenuEntry)
        {
            _logger.Error("Tried to request the values of a menu grouping entries (which do not have any actual values)!");
            responseValues = new List<IValue>(0);
            return ErrorCode.NotSupported;
        }

        // CurrentValue and StaticValue share one batched current-values request; Undefined IDs are
        // answered locally without a request.
        if (category == ValueCategory.CurrentValue || category == ValueCategory.StaticValue)
        {
            return RequestCurrentValuesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
        }

        if (category == ValueCategory.Parameter)
        {
            return RequestParameterValuesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
        }

        if (category == ValueCategory.DigitalInput)
        {
            return RequestDigitalInputValuesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
        }

        if (category == ValueCategory.DigitalOutput)
        {
            return RequestDigitalOutputValuesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
        }

        if (category == ValueCategory.DigitalManualOperation)
        {
            return RequestDigitalManualOperationVariablesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
        }

        if (category == ValueCategory.AnalogOutput)
        {
            return RequestAnalogOutputValuesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
        }

        if (category == ValueCategory.HeatingTimes)
        {
            return RequestHeatingTimesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
        }

        if (category == ValueCategory.Undefined)
        {
            return RequestStaticValuesById(idsAndTypes, out responseValues, progressAction, cancellationToken);
        }

        if (category == ValueCategory.OperationMode)
        {
            // Operation modes come from two sources: heating circuit modes and water boiler states
            // are read separately. IDs of any other display type in this group are not requested.
            List<ushort> heatingCircuitIds = idsAndTypes.Where(x => x.Type == MenuEntryDisplayType.HeatingCircuitOperationMode).Select(x => x.Id).ToList();
            ErrorCode hcErrorCode = RequestGetHeatingCircuitStates(heatingCircuitIds, out IReadOnlyCollection<IValue> heatingCircuitValues, progressAction, cancellationToken);
            // A failure of either source discards both, so the whole group reports that code.
            if (hcErrorCode != ErrorCode.Success)
            {
                responseValues = new List<IValue>(0);
                return hcErrorCode;
            }

            List<ushort> boilerIds = idsAndTypes.Where(x => x.Type == MenuEntryDisplayType.ShowOperationalState).Select(x => x.Id).ToList();
            ErrorCode wbErrorCode = RequestWaterBoilerStates(boilerIds, out IReadOnlyCollection<IValue> boilerValues, progressAction, cancellationToken);
            if (wbErrorCode != ErrorCode.Success)
            {
                responseValues = new List<IValue>(0);
                return wbErrorCode;
            }

            // Heating circuit values come first, then water boiler values.
            responseValues = heatingCircuitValues.Concat(boilerValues).ToList();

            return ErrorCode.Success;
        }

        responseValues = new List<IValue>(0);
        _logger.Error($"Tried to request values of category {category}, which is not implemented.");
        return ErrorCode.NotSupported;
    }

    private ErrorCode RequestCurrentValuesById(IReadOnlyList<(ushort Id, MenuEntryDisplayType Type)> idsAndTypes, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(idsAndTypes.Count);
        // Reads all requested current values with one batched request.
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetCurrentValuesById))
        {
            responseValues = resultValues;
            _logger.Warn("Requesting the current values by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        DateTime timestampNow = GetTimestampNow();
        var request = new CurrentValuesByIdCall { IdsAndTypes = idsAndTypes };
        (CurrentValuesReply response, ErrorCode responseErrorCode) = _operationHandler.GetCurrentValues(request, cancellationToken);
        if (responseErrorCode != ErrorCode.Success)
        {
            responseValues = resultValues;
            return responseErrorCode;
        }

        // The reply must hold exactly one raw value per requested ID, in the same order. Otherwise
        // nothing is returned and the code is FormatError.
        int valueCount = idsAndTypes.Count;
        int receivedValuesCount = response.RawValues.Count;
        if (valueCount != receivedValuesCount)
        {
            _logger.Error("Requested " + valueCount + " current values but received " + receivedValuesCount);
            responseValues = resultValues;
            return ErrorCode.FormatError;
        }

        for (int i = 0; i < receivedValuesCount; i++)
        {
            (ushort id, MenuEntryDisplayType type) = request.IdsAndTypes[i];
            CurrentValueRaw rawCurrentValue = response.RawValues[i];
            ValueCategory category = UniqueIdUtil.GetCategory(type);
            // IDs whose display type maps to StaticValue share this request with current values
            // and are accepted here as well.
            if (category != ValueCategory.CurrentValue && category != ValueCategory.StaticValue)
            {
                _logger.Error($"Internal value mapping error while parsing 'current values response'. Expected value category: {ValueCategory.CurrentValue}, Actual: {category}");
                continue;
            }

            // Values that cannot be converted are dropped, so the list may be shorter than the
            // request while the code stays Success.
            IValue? value = ConvertRawValue(type, rawCurrentValue, id, timestampNow);

            if (value is null)
            {
                continue;
            }

            resultValues.Add(value);
            progressAction?.Invoke(value);
        }

        responseValues = resultValues;

        // Always Success at this point, even when every value was dropped.
        return responseErrorCode;
    }

    /// <summary>
    /// Converts one raw current value by display type, with each branch scaling through the
    /// CurrentValue scaling data. Without scaling data, or for a display type with no branch, it
    /// logs and returns null, and callers skip the value.
    /// </summary>
    private IValue? ConvertRawValue(MenuEntryDisplayType type, CurrentValueRaw rawValue, ushort rawId, DateTime timeStamp)
    {
        string valueId = UniqueIdUtil.ToUniqueId(rawId, type);

        if (!_rawValueScalingUtil.HasScalingInformationForId(RawValueScalingInformation.Category.CurrentValue, rawId))
        {
            _logger.Error($"[{nameof(ConvertRawValue)}] Scaling information not found for value with ID {rawId} ({RawValueScalingInformation.Category.CurrentValue})");
            return null;
        }

        if (type.Equals(MenuEntryDisplayType.StringReadonlyRemoteAdjuster))
        {
            // Math.Round uses banker's rounding by default, so a scaled 2.5 becomes 2 and 3.5
            // becomes 4. The offset for the controller type and the connected version is added
            // after rounding.
            int tmp = Convert.ToInt32(Math.Round(_rawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.CurrentValue, rawId, rawValue.Int16Value, RawValueScalingUtil.ValueType.ActualValue)));
            tmp += MessageParserDefs.GetPartySwitchValueOffset(_context.BoilerControllerType, _context.ConnectedBoilerVersion);

            return new IntValue(valueId, timeStamp, tmp, false);
        }

        // Signed path: the raw value is read as Int16. The result is a FloatValue when the scaling
        // data reports decimals, otherwise a rounded IntValue; numberOfDecimals is not used
        // further.
        if (type.Equals(MenuEntryDisplayType.IntegerReadonly) || type.IsStringListDisplayType())
        {
            bool isFloatValue = _rawValueScalingUtil.IsFloatingPointValue(RawValueScalingInformation.Category.CurrentValue, rawId, out int numberOfDecimals);
            double tempValue = _rawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.CurrentValue, rawId, rawValue.Int16Value, RawValueScalingUtil.ValueType.ActualValue);
            if (isFloatValue)
            {
                return new FloatValue(valueId, timeStamp, tempValue, false);
            }

            return new IntValue(valueId, timeStamp, Convert.ToInt32(Math.Round(tempValue)), false);
        }

        // Same as the signed path, but it reads the UInt16 view of the raw value and returns
        // UnsignedIntValue for whole numbers.
        if (type.Equals(MenuEntryDisplayType.IntegerUnsignedReadonly))
        {
            bool isFloatValue = _rawValueScalingUtil.IsFloatingPointValue(RawValueScalingInformation.Category.CurrentValue, rawId, out int numberOfDecimals);
            double tempValue = _rawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.CurrentValue, rawId, rawValue.UInt16Value, RawValueScalingUtil.ValueType.ActualValue);
            if (isFloatValue)
            {
                return new FloatValue(valueId, timeStamp, tempValue, false);
            }

            // Convert.ToUInt32 throws OverflowException if the scaled value rounds below zero.
            return new UnsignedIntValue(valueId, timeStamp, Convert.ToUInt32(Math.Round(tempValue)));
        }

        if (type.Equals(MenuEntryDisplayType.StringReadonly))
        {
            // Always an IntValue, without the floating-point check of the branches above.
            double tempValue = _rawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.CurrentValue, rawId, rawValue.Int16Value, RawValueScalingUtil.ValueType.ActualValue);
            return new IntValue(valueId, timeStamp, Convert.ToInt32(Math.Round(tempValue)), false);
        }

        _logger.Error($"Value interpretation (current value) not implemented for menu entry display type {Common.ToHexString((byte) type)} ({(byte) type}):" +
                      $"\nRaw-ID: {rawId}\nRaw-Value: {rawValue}");

        return null;
    }

    /// <summary>
    /// Reads parameters with one request per ID and checks cancellation before each one.
    /// </summary>
    private ErrorCode RequestParameterValuesById(IReadOnlyList<(ushort Id, MenuEntryDisplayType Type)> idsAndTypes, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(idsAndTypes.Count);
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetParameterValue))
        {
            responseValues = resultValues;
            _logger.Warn("Requesting the parameter values by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        // Stays UnknownError for an empty list. Otherwise it holds the code of the last request
        // and is returned only when no value was converted.
        ErrorCode responseErrorCode = ErrorCode.UnknownError;
        for (int i = 0; i < idsAndTypes.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                responseValues = resultValues;
                return ErrorCode.Cancellation;
            }

            (ushort id, _) = idsAndTypes[i];
            var request = new ParameterByIdCall { ParamId = id };
            (ParameterListEntryReply response, responseErrorCode) = _operationHandler.GetParameterListEntry(request, cancellationToken);

            if (responseErrorCode == ErrorCode.Success)
            {
                // A differing reply ID is only logged, and not at all for string parameters. The
                // value is still stored under the requested ID.
                if ((request.ParamId != response.Id) && !response.IsStringParameter)
                {
                    _logger.Warn($"Received parameter value ID ({response.Id}) does not match the requested one ({request.ParamId}).");
                }

                (ushort rawId, MenuEntryDisplayType type) = idsAndTypes[i];
                ParameterValueRaw rawValue = response.RawValue;
                ValueCategory category = UniqueIdUtil.GetCategory(type);
                // A parameter ID whose display type maps to another category is logged and skipped
                // without stopping the loop.
                if (category != ValueCategory.Parameter)
                {
                    _logger.Error($"Internal value mapping error while trying to parse a parameter by ID. Expected value category: {ValueCategory.Parameter}, Actual: {category}\nMenu entry display type: {type}\nRaw-ID: {rawId}\nRaw-Value: {rawValue}");
                    continue;
                }

                // The requested ID and display type build the value ID; the reply's ID is not
                // used.
                IValue? value = ConvertRawValue(type, rawValue, rawId);

                if (value is not null)
                {
                    resultValues.Add(value);
                    progressAction?.Invoke(value);
                }
            }
        }

        responseValues = resultValues;
        return responseValues.Count != 0 ? ErrorCode.Success : responseErrorCode;
    }

    /// <summary>
    /// Public conversion of a parameter reply. Every numeric branch scales the raw Value through
    /// the Parameter scaling data. Missing scaling data, or a display type with no branch, logs and
    /// returns null.
    /// </summary>
    [SuppressMessage("ReSharper", "RedundantAssignment")]
    public IValue? ConvertRawValue(MenuEntryDisplayType type, ParameterValueRaw rawValue, ushort rawId)
    {
        string valueId = UniqueIdUtil.ToUniqueId(rawId, type);
        // One timestamp per call, taken before any checks.
        DateTime timestamp = GetTimestampNow();

        if (!_rawValueScalingUtil.HasScalingInformationForId(RawValueScalingInformation.Category.Parameter, rawId))
        {
            _logger.Error($"[{nameof(ConvertRawValue)}] Scaling information not found for value with ID {rawId} ({RawValueScalingInformation.Category.Parameter})");
            return null;
        }

        // A FloatValue when the scaling data reports decimals, otherwise a rounded IntValue.
        if (type.Equals(MenuEntryDisplayType.IntegerParameter))
        {
            bool isFloatValue = _rawValueScalingUtil.IsFloatingPointValue(RawValueScalingInformation.Category.Parameter, rawId, out int numberOfDecimals);
            double tempValue = _rawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.Parameter, rawId, rawValue.Value, RawValueScalingUtil.ValueType.ActualValue);
            if (isFloatValue)
            {
                return new FloatValue(valueId, timestamp, tempValue, true);
            }

            return new IntValue(valueId, timestamp, Convert.ToInt32(Math.Round(tempValue)), true);
        }

        if (type.Equals(MenuEntryDisplayType.BooleanParameter))
        {
            // Convert.ToBoolean on the scaled double is true for any non-zero result, so both 1
            // and 2 give true.
            bool boolTemp = Convert.ToBoolean(_rawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.Parameter, rawId, rawValue.Value, RawValueScalingUtil.ValueType.ActualValue));
            return new BooleanValue(valueId, timestamp, boolTemp, true);
        }

        if (type.IsStringListDisplayType())
        {
            double tempValue = _rawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.Parameter, rawId, rawValue.Value, RawValueScalingUtil.ValueType.ActualValue);
            // BoilerSelection packs two numbers into one value: the bits above the low four and
            // the low four bits. Example: scaled 35 gives 35 >> 4 = 2 and 35 & 0x0F = 3, stored
            // with the original 35. Convert.ToInt16 rounds and throws outside the short range.
            if (type.Equals(MenuEntryDisplayType.BoilerSelection))
            {
                short val = Convert.ToInt16(tempValue);
                int left = val >> 4;
                int right = val & 0x0F;
                return new IntTupleValue(valueId, timestamp, left, right, val);
            }

            return new IntValue(valueId, timestamp, Convert.ToInt32(Math.Round(tempValue)), true);
        }

        if (type.Equals(MenuEntryDisplayType.PumpControllerMode))
        {
            // On SPS controllers this parameter is a free-text string taken unscaled from the
            // reply. A missing string becomes an empty StringValue after an error log.
            if (_context.BoilerControllerType == BoilerControllerType.SPS)
            {
                if (rawValue.StringValue is null)
                {
                    _logger.Error("Value interpretation (parameter) expected a free-text string value but it was null." +
                                  $"\nMenu entry display type: {Common.ToHexString((byte) type)} ({(byte) type})" +
                                  $"\nRaw-ID: {rawId}" +
                                  $"\nRaw-Value: {rawValue}");

                    return new StringValue(valueId, timestamp, string.Empty, true);
                }

                return new StringValue(valueId, timestamp, rawValue.StringValue, true);
            }

            // Other controllers treat it as a scaled, rounded number.
            double tempValue1 = _rawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.Parameter, rawId, rawValue.Value, RawValueScalingUtil.ValueType.ActualValue);
            return new IntValue(valueId, timestamp, Convert.ToInt32(Math.Round(tempValue1)), true);
        }

        if (type.Equals(MenuEntryDisplayType.PumpConfigurationMenu) || type.Equals(MenuEntryDisplayType.SensorConfigurationMenu))
        {
            int tempValue = Convert.ToInt32(Math.Round(_rawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.Parameter, rawId, rawValue.Value, RawValueScalingUtil.ValueType.ActualValue)));

            // The rounded number becomes a module configuration through the legacy integer
            // decoding, with the kind chosen from the display type.
            return ModuleConfigurationValue.FromIntegerLegacy(
                valueId, tempValue,
                type == MenuEntryDisplayType.PumpConfigurationMenu ? ModuleConfigurationType.Pump : ModuleConfigurationType.Sensor,
                timestamp,
                true);
        }

        if (type.Equals(MenuEntryDisplayType.TimeParameter))
        {
            // The scaled number is rounded and wrapped as a point in time.
            int value = (int) Math.Round(_rawValueScalingUtil.ConvertFromRawValue(RawValueScalingInformation.Category.Parameter, rawId, rawValue.Value, RawValueScalingUtil.ValueType.ActualValue));
            return new PointOfTimeValue(valueId, timestamp, value, true);
        }

        _logger.Error($"Value interpretation (parameter) not implemented for type {Common.ToHexString((byte) type)} ({(byte) type})." +
                      $"\nRaw-ID: {rawId}\nRaw-Value: {rawValue}");
        return null;
    }

    /// <summary>
    /// Reads each heating circuit's state with its own request. IDs are 1-based and circuit numbers
    /// 0-based, so ID 3 is sent as circuit 2.
    /// </summary>
    private ErrorCode RequestGetHeatingCircuitStates(IReadOnlyList<ushort> heatingCircuitIds, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsList))
        {
            // NotSupported hands out the shared empty collection.
            responseValues = EmptyValueCollection;
            return ErrorCode.NotSupported;
        }

        var resultValues = new List<IValue>(heatingCircuitIds.Count);
        foreach (ushort heatingCircuitId in heatingCircuitIds)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                responseValues = resultValues;
                return ErrorCode.Cancellation;
            }

            int heatingCircuitNumber = heatingCircuitId - 1;
            // IDs outside 1 to 18 are logged and skipped; ID 0 gives -1 and is skipped.
            if (heatingCircuitNumber is < 0 or > 17)
            {
                _logger.Warn("Failed to request heating circuit status. Invalid heating circuit number " + heatingCircuitNumber);
                continue;
            }

            var request = new HeatingCircuitStateCall()
            {
                CircuitNr = Convert.ToByte(heatingCircuitNumber),
            };
            (HeatingCircuitStateReply response, ErrorCode errorCode) = _operationHandler.GetHeatingCircuitState(request, cancellationToken);
            // The first failed request discards everything read so far and returns its code.
            if (errorCode != ErrorCode.Success)
            {
                _loggerStableConn.Error("Failed to request heating circuit status. ErrorCode=" + errorCode +
                                        $"\nCircuit Number: {request.CircuitNr}");
                responseValues = new List<IValue>(0);
                return errorCode;
            }

            // The value ID is rebuilt from the circuit number in the reply plus one, not from the
            // requested ID.
            ushort outputId = Convert.ToUInt16(response.CircuitNr + 1);
            DateTime timeStamp = GetTimestampNow();
            // The state enum is cast to its byte value and stored as a plain integer.
            int rawValue = Convert.ToInt32((byte) response.State);
            var intValue = new IntValue(UniqueIdUtil.ToUniqueId(outputId, MenuEntryDisplayType.HeatingCircuitOperationMode), timeStamp, rawValue, false);
            progressAction?.Invoke(intValue);
            resultValues.Add(intValue);
        }

        responseValues = resultValues;
        return ErrorCode.Success;
    }

    /// <summary>
    /// Same scheme as the heating circuits, with tank IDs 1 to 8 sent as numbers 0 to 7. Progress
    /// is reported before each value is added.
    /// </summary>
    private ErrorCode RequestWaterBoilerStates(IReadOnlyList<ushort> boilerIds, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain))
        {
            responseValues = EmptyValueCollection;
            return ErrorCode.NotSupported;
        }

        var resultValues = new List<IValue>(boilerIds.Count);
        foreach (ushort boilerId in boilerIds)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                responseValues = resultValues;
                return ErrorCode.Cancellation;
            }

            int boilerNumber = boilerId - 1;
            if (boilerNumber is < 0 or > 7)
            {
                _logger.Warn("Failed to request hot water tank status. Invalid hot water tank number " + boilerNumber);
                continue;
            }

            // Same number as the range check above, computed again from the ID.
            var request = new WaterBoilerStateCall()
            {
                BoilerNr = Convert.ToByte(boilerId - 1),
            };
            (WaterBoilerStateReply response, ErrorCode errorCode) = _operationHandler.GetWaterBoilerState(request, cancellationToken);
            if (errorCode != ErrorCode.Success)
            {
                _loggerStableConn.Error("Failed to request hot water tank status. ErrorCode=" + errorCode +
                                        $"\nHot water tank number: {request.BoilerNr}");
                responseValues = new List<IValue>(0);
                return errorCode;
            }

            ushort outputId = Convert.ToUInt16(response.BoilerNr + 1);

            DateTime timeStamp = GetTimestampNow();
            int rawValue = Convert.ToInt32((byte) response.State);
            var intValue = new IntValue(UniqueIdUtil.ToUniqueId(outputId, MenuEntryDisplayType.ShowOperationalState), timeStamp, rawValue, false);
            progressAction?.Invoke(intValue);
            resultValues.Add(intValue);
        }

        responseValues = resultValues;
        return ErrorCode.Success;
    }

    /// <summary>
    /// Reads all digital inputs in one batched request and pairs each reply with its requested ID
    /// by index.
    /// </summary>
    private ErrorCode RequestDigitalInputValuesById(IReadOnlyList<(ushort Id, MenuEntryDisplayType type)> idsAndTypes, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(idsAndTypes.Count);
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetDigitalInputsById))
        {
            responseValues = resultValues;
            _logger.Warn("Requesting the digital input values by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        DateTime timestampNow = GetTimestampNow();
        var request = new DigitalInputValuesByIdsCall
        {
            Ids = idsAndTypes.Select(x => x.Id).ToList()
        };
        (DigitalInputValuesReply response, ErrorCode responseErrorCode) = _operationHandler.GetDigitalInputValues(request, cancellationToken);
        if (responseErrorCode != ErrorCode.Success)
        {
            _loggerStableConn.Error("Failed to request digital input values by ID. ErrorCode=" + responseErrorCode +
                                    $"\nRequest: {request}");
            responseValues = resultValues;
            return responseErrorCode;
        }

        // Parse warnings are only logged; processing continues with the reply.
        if (response.IsParsedWithWarnings)
        {
            _loggerStableConn.Error($"Parsed digital input values by ID with warnings.\nRequest: {request}");
            responseValues = resultValues;
        }

        // A count mismatch returns FormatError with no values, because pairing by index would then
        // be meaningless.
        int valueCount = idsAndTypes.Count;
        int receivedValuesCount = response.Values.Count;
        if (valueCount != receivedValuesCount)
        {
            _logger.Error("Requested " + valueCount + " digital input values but received " + receivedValuesCount);
            responseValues = resultValues;
            return ErrorCode.FormatError;
        }

        for (int i = 0; i < receivedValuesCount; i++)
        {
            ushort id = request.Ids[i];
            DigitalInputValue rawValue = response.Values[i];
            MenuEntryDisplayType menuEntryDisplayType = idsAndTypes[i].type;
            string valueId = UniqueIdUtil.ToUniqueId(id, menuEntryDisplayType);
            ValueCategory category = UniqueIdUtil.GetCategory(menuEntryDisplayType);
            // Entries whose display type maps to another category are logged and skipped, so the
            // result can be shorter than the request.
            if (category != ValueCategory.DigitalInput)
            {
                _logger.Error($"Internal value mapping error while parsing digital input response values. Expected value category: {ValueCategory.DigitalInput}, Actual: {category}\nRaw-ID: {id}\nRaw-Value: {rawValue}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                continue;
            }

            // The reply's automatic flag selects Automatic, otherwise Manual.
            ValueMode valueMode = rawValue.IsAutomaticMode ? ValueMode.Automatic : ValueMode.Manual;
            var value = new DigitalValue(valueId, timestampNow, rawValue.IsTurnedOn, valueMode, true);
            resultValues.Add(value);
            progressAction?.Invoke(value);
        }

        responseValues = resultValues;
        return resultValues.Count > 0 ? ErrorCode.Success : responseErrorCode;
    }

    /// <summary>
    /// Batched like the digital inputs; each reply value is stored unscaled as a percentage
    /// together with its mode.
    /// </summary>
    private ErrorCode RequestAnalogOutputValuesById(IReadOnlyList<(ushort Id, MenuEntryDisplayType type)> idsAndTypes, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(idsAndTypes.Count);
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetAnalogOutputsById))
        {
            responseValues = resultValues;
            _logger.Warn("Requesting the analog output values by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        DateTime timestampNow = GetTimestampNow();
        var request = new AnalogOutputValuesByIdCall
        {
            Ids = idsAndTypes.Select(x => x.Id).ToList()
        };
        (AnalogOutputValuesByIdReply response, ErrorCode responseErrorCode) = _operationHandler.GetAnalogOutputValues(request, cancellationToken);
        if (responseErrorCode != ErrorCode.Success)
        {
            _loggerStableConn.Error("Failed to request analog output values. ErrorCode=" + responseErrorCode +
                                    $"\nRequest: {request}");
            responseValues = resultValues;
            return responseErrorCode;
        }

        int valueCount = idsAndTypes.Count;
        int receivedValuesCount = response.Values.Count;
        if (valueCount != receivedValuesCount)
        {
            _logger.Error("Requested " + valueCount + " analog output values but received " + receivedValuesCount);
            responseValues = resultValues;
            return ErrorCode.FormatError;
        }

        for (int i = 0; i < receivedValuesCount; i++)
        {
            MenuEntryDisplayType menuEntryDisplayType = idsAndTypes[i].type;
            ushort id = request.Ids[i];
            ProtocolImpl.AnalogOutputValue rawValue = response.Values[i];
            string valueId = UniqueIdUtil.ToUniqueId(id, menuEntryDisplayType);
            ValueCategory category = UniqueIdUtil.GetCategory(menuEntryDisplayType);
            if (category != ValueCategory.AnalogOutput)
            {
                _logger.Error($"Internal value mapping error while parsing analog output response values. Expected value category: {ValueCategory.AnalogOutput}, Actual: {category}\nRaw-ID: {id}\nRaw-Value: {rawValue}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                continue;
            }

            ValueMode valueMode = rawValue.IsAutomaticMode ? ValueMode.Automatic : ValueMode.Manual;
            // No scaling data is used for analog outputs; the reply value goes into the result as
            // it is.
            int valueInPercent = rawValue.Value;
            var value = new AnalogOutputValue(valueId, timestampNow, valueInPercent, valueMode, true);
            resultValues.Add(value);
            progressAction?.Invoke(value);
        }

        responseValues = resultValues;
        return resultValues.Count > 0 ? ErrorCode.Success : responseErrorCode;
    }

    /// <summary>
    /// Mirror of the digital input reader, using the digital output command and reply types.
    /// </summary>
    private ErrorCode RequestDigitalOutputValuesById(IReadOnlyList<(ushort Id, MenuEntryDisplayType type)> idsAndTypes, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(idsAndTypes.Count);
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetDigitalOutputsById))
        {
            responseValues = resultValues;
            _logger.Warn("Requesting the digital output values by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        DateTime timestampNow = GetTimestampNow();
        var request = new DigitalOutputValuesByIdCall
        {
            Ids = idsAndTypes.Select(x => x.Id).ToList()
        };
        (DigitalOutputValuesByIdReply response, ErrorCode responseErrorCode) = _operationHandler.GetDigitalOutputValues(request, cancellationToken);
        if (responseErrorCode != ErrorCode.Success)
        {
            _loggerStableConn.Error("Failed to request digital output values. ErrorCode=" + responseErrorCode +
                                    $"\nRequest: {request}");
            responseValues = resultValues;
            return responseErrorCode;
        }

        if (response.IsParsedWithWarnings)
        {
            _loggerStableConn.Error($"Parsed digital output values response with warnings. \nRequest: {request}");
            responseValues = resultValues;
        }

        int valueCount = idsAndTypes.Count;
        int receivedValuesCount = response.Values.Count;
        if (valueCount != receivedValuesCount)
        {
            _logger.Error("Requested " + valueCount + " digital output values but received " + receivedValuesCount);
            responseValues = resultValues;
            return ErrorCode.FormatError;
        }

        for (int i = 0; i < receivedValuesCount; i++)
        {
            ushort id = request.Ids[i];
            DigitalOutputValue rawValue = response.Values[i];
            MenuEntryDisplayType menuEntryDisplayType = idsAndTypes[i].type;
            string valueId = UniqueIdUtil.ToUniqueId(id, menuEntryDisplayType);
            ValueCategory category = UniqueIdUtil.GetCategory(menuEntryDisplayType);
            if (category != ValueCategory.DigitalOutput)
            {
                _logger.Error($"Internal value mapping error while parsing digital input response values. Expected value category: {ValueCategory.DigitalOutput}, Actual: {category}\nRaw-ID: {id}\nRaw-Value: {rawValue}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                continue;
            }

            ValueMode valueMode = rawValue.IsAutomaticMode ? ValueMode.Automatic : ValueMode.Manual;
            var value = new DigitalValue(valueId, timestampNow, rawValue.IsTurnedOn, valueMode, true);
            resultValues.Add(value);
            progressAction?.Invoke(value);
        }

        responseValues = resultValues;
        return resultValues.Count > 0 ? ErrorCode.Success : responseErrorCode;
    }

    /// <summary>
    /// Batched read of manual operation variables. Unlike the other batch readers, an unsupported
    /// command is returned without a log entry.
    /// </summary>
    private ErrorCode RequestDigitalManualOperationVariablesById(IReadOnlyList<(ushort Id, MenuEntryDisplayType Type)> idsAndTypes, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(idsAndTypes.Count);
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetDigitalManualOperationVariablesById))
        {
            responseValues = resultValues;
            return ErrorCode.NotSupported;
        }

        DateTime timestampNow = GetTimestampNow();
        var request = new DigitalManualOperationVariableByIdsCall
        {
            Ids = idsAndTypes.Select(x => x.Id).ToList()
        };
        (DigitalManualOperationValuesReply response, ErrorCode responseErrorCode) = _operationHandler.GetDigitalManualOperationVariables(request, cancellationToken);
        if (responseErrorCode != ErrorCode.Success)
        {
            _loggerStableConn.Error("Failed to request digital manual operations variables by ID. ErrorCode=" + responseErrorCode +
                                    $"\nRequest: {request}");
            responseValues = resultValues;
            return responseErrorCode;
        }

        if (response.IsParsedWithWarnings)
        {
            _loggerStableConn.Error($"Parsed digital manual operation values by ID with warnings.\nRequest: {request}");
            responseValues = resultValues;
        }

        int valueCount = idsAndTypes.Count;
        int receivedValuesCount = response.Values.Count;
        if (valueCount != receivedValuesCount)
        {
            _logger.Error("Requested " + valueCount + " manual operation values but received " + receivedValuesCount);
            responseValues = resultValues;
            return ErrorCode.FormatError;
        }

        for (int i = 0; i < receivedValuesCount; i++)
        {
            ushort id = request.Ids[i];
            DigitalManualOperationValue rawValue = response.Values[i];
            MenuEntryDisplayType menuEntryDisplayType = idsAndTypes[i].Type;
            string valueId = UniqueIdUtil.ToUniqueId(id, menuEntryDisplayType);
            ValueCategory category = UniqueIdUtil.GetCategory(menuEntryDisplayType);
            if (category != ValueCategory.DigitalManualOperation)
            {
                _logger.Error($"Internal value mapping error while parsing digital manual operation variables response. Expected value category: {ValueCategory.DigitalManualOperation}, Actual: {category}\nRaw-ID: {id}\nRaw-Value: {rawValue}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} + ({(byte) menuEntryDisplayType})");
                continue;
            }

            // Only the on/off state is kept; manual operation values carry no mode.
            var value = new ManualOperationValue(valueId, timestampNow, rawValue.IsTurnedOn, true);
            resultValues.Add(value);
            progressAction?.Invoke(value);
        }

        responseValues = resultValues;
        return resultValues.Count > 0 ? ErrorCode.Success : responseErrorCode;
    }

    /// <summary>
    /// Reads heating times with one request per ID, checking cancellation before each.
    /// </summary>
    private ErrorCode RequestHeatingTimesById(IReadOnlyList<(ushort Id, MenuEntryDisplayType Type)> idsAndTypes, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(idsAndTypes.Count);
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetHeatingTimeById))
        {
            responseValues = resultValues;
            _logger.Warn("Requesting the heating time value by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        ErrorCode responseErrorCode = ErrorCode.UnknownError;
        for (int i = 0; i < idsAndTypes.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                responseValues = resultValues;
                return ErrorCode.Cancellation;
            }

            (ushort id, MenuEntryDisplayType type) = idsAndTypes[i];

            // Only IDs of display type TimeScheduleWindowReserved are read from the device. Every
            // other heating time ID gets a StringValue with the text Placeholder, without a
            // request and without a progress callback.
            if (type != MenuEntryDisplayType.TimeScheduleWindowReserved)
            {
                string uniqueId = UniqueIdUtil.ToUniqueId(id, type);
                var placeholderValue = new StringValue(uniqueId, GetTimestampNow(), "Placeholder", true);
                resultValues.Add(placeholderValue);
                continue;
            }

            var request = new HeatingTimeListEntryByIdCall { Id = id };
            (HeatingTimeListEntryReply response, responseErrorCode) = _operationHandler.GetHeatingTimeById(request, cancellationToken);
            // Failed reads are logged and skipped. Placeholders count toward the result, so a mix
            // of placeholders and failed reads still returns Success.
            if (responseErrorCode != ErrorCode.Success)
            {
                _loggerStableConn.Error("Failed to request heating time. ID=" + request.Id + "; ErrorCode=" + responseErrorCode);
                continue;
            }

            MenuEntryDisplayType menuEntryDisplayType = idsAndTypes[i].Type;
            ushort rawId = idsAndTypes[i].Id;
            ValueCategory category = UniqueIdUtil.GetCategory(menuEntryDisplayType);
            if (category != ValueCategory.HeatingTimes)
            {
                _logger.Error($"Internal value mapping error while parsing heating time response. " +
                              $"Expected value category: {ValueCategory.HeatingTimes}, Actual: {category}" +
                              $"\nRaw-ID: {rawId}" +
                              $"\nRaw-Value: {response}" +
                              $"\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                continue;
            }

            TimeScheduleValue timeScheduleValue = ConvertRawValue(rawId, menuEntryDisplayType, response);
            resultValues.Add(timeScheduleValue);
            progressAction?.Invoke(timeScheduleValue);
        }

        responseValues = resultValues;
        // With no values the code of the last request is returned, or UnknownError when no request
        // was made.
        return responseValues.Count != 0 ? ErrorCode.Success : responseErrorCode;
    }

    /// <summary>
    /// Public conversion of a heating time reply: the four fixed phases become four time frames in
    /// order, under the unique ID built from the raw ID and display type.
    /// </summary>
    public TimeScheduleValue ConvertRawValue(ushort rawId, MenuEntryDisplayType menuEntryDisplayType, HeatingTimeListEntryReply receivedValueReply)
    {
        string valueId = UniqueIdUtil.ToUniqueId(rawId, menuEntryDisplayType);

        var timeFrames = new List<TimeFrameLegacy>(4)
        {
            receivedValueReply.Phase1.ToCommonType(),
            receivedValueReply.Phase2.ToCommonType(),
            receivedValueReply.Phase3.ToCommonType(),
            receivedValueReply.Phase4.ToCommonType(),
        };

        return new TimeScheduleValue(valueId, GetTimestampNow(), timeFrames, true);
    }

    /// <summary>
    /// Inverse of the reply conversion. Each frame must be a TimeFrameLegacy, since the cast throws
    /// InvalidCastException otherwise, and the request always carries exactly four phases.
    /// </summary>
    [SuppressMessage("ReSharper", "RedundantAssignment")]
    private SetHeatingTimeCall ConvertToRawValue(ushort rawId, TimeScheduleValue receivedValue)
    {
        List<HeatingTimePhase> timePhases = receivedValue.Value.Select(x => ((TimeFrameLegacy) x).ToLegacyType()).ToList();

        // Extra phases are only logged and the request takes the first four, so with 5 frames the
        // fifth is lost.
        if (timePhases.Count > 4)
        {
            _logger.Warn($"Tried to convert a heating time with more than {4} phases. " +
                         "The legacy API only supports a fixed amount." +
                         $"\nRaw-ID: {rawId}" +
                         $"\nRaw-Value: {receivedValue}");
        }

        // Missing phases are padded with disabled phases from 0 to 0: 2 frames become phases 1 and
        // 2 plus two disabled ones.
        while (timePhases.Count < 4)
        {
            timePhases.Add(new HeatingTimePhase { IsEnabled = false, StartTotalMinutes = 0, EndTotalMinutes = 0 });
        }

        return new SetHeatingTimeCall
        {
            Id = rawId,
            Phase1 = timePhases[0],
            Phase2 = timePhases[1],
            Phase3 = timePhases[2],
            Phase4 = timePhases[3],
        };
    }

    /// <summary>
    /// Answers without any device traffic.
    /// </summary>
    private ErrorCode RequestStaticValuesById(IReadOnlyList<(ushort Id, MenuEntryDisplayType Type)> idsAndTypes, out IReadOnlyCollection<IValue> responseValues, Action<IValue>? progressAction, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(idsAndTypes.Count);

        // Holds the local time from GetTimestampNow and is shared by all values of this call.
        DateTime utcNow = GetTimestampNow();
        for (int i = 0; i < idsAndTypes.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                responseValues = resultValues;
                return ErrorCode.Cancellation;
            }

            (ushort id, MenuEntryDisplayType type) = idsAndTypes[i];

            // Only the four menu display types get a value; any other type is logged and skipped.
            if (!type.Equals(MenuEntryDisplayType.OptionsMenu) && !type.Equals(MenuEntryDisplayType.OptionsMenuIfNoConfiguration) && !type.Equals(MenuEntryDisplayType.MenuSelectionSmallText) && !type.Equals(MenuEntryDisplayType.ConfigurationMenu))
            {
                _logger.Error("Failed to request static value. ID=" + id + "; DisplayType=" + type);
                continue;
            }

            // Each accepted ID gets an empty StringValue.
            var value = new StringValue(UniqueIdUtil.ToUniqueId(id, type), utcNow, string.Empty);
            resultValues.Add(value);
            progressAction?.Invoke(value);
        }

        responseValues = resultValues;
        // Nothing collected yields UnknownError, which also covers an empty input.
        return responseValues.Count != 0 ? ErrorCode.Success : ErrorCode.UnknownError;
    }

    /// <summary>
    /// Routes a group of values to its writer after a cancellation check.
    /// </summary>
    private ErrorCode SetValuesForCategory(ValueCategory category, IReadOnlyList<IValue> valuesForCategory, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            responseValues = new List<IValue>(0);
            return ErrorCode.Cancellation;
        }

        // Unlike the read side, a menu grouping entry throws ArgumentException instead of
        // returning NotSupported.
        if (category == ValueCategory.MenuEntry)
        {
            throw new ArgumentException($"Tried to set the value of a menu grouping entry!", nameof(category));
        }

        // Current and static values are written as counters, and only while forcing is switched
        // on. ExecuteWithForcingEnabled restores the previous forcing state afterwards.
        if (category == ValueCategory.CurrentValue || category == ValueCategory.StaticValue)
        {
            (bool success, (ErrorCode ErrorCode, IReadOnlyCollection<IValue> ResponseValues) response) = ExecuteWithForcingEnabled(() =>
            {
                ErrorCode errorCode = RequestSetCounterValuesById(valuesForCategory, out IReadOnlyCollection<IValue> responseValues, cancellationToken);
                return (errorCode, responseValues);
            });

            // Success is false only when the status flag could not be read. In that case no
            // counter was written and UnknownError is returned.
            if (!success)
            {
                _logger.Error("Could not enable forcing for setting counter values.");
                responseValues = EmptyValueCollection;
                return ErrorCode.UnknownError;
            }

            (ErrorCode errCode, IReadOnlyCollection<IValue> responseValueCollection) = response;
            responseValues = responseValueCollection;
            return errCode;
        }

        if (category == ValueCategory.Parameter)
        {
            return RequestSetParameterValuesById(valuesForCategory, out responseValues, cancellationToken);
        }

        if (category == ValueCategory.DigitalInput)
        {
            return RequestForceDigitalInputValuesById(valuesForCategory, out responseValues, cancellationToken);
        }

        if (category == ValueCategory.DigitalOutput)
        {
            return RequestForceDigitalOutputValuesById(valuesForCategory, out responseValues, cancellationToken);
        }

        if (category == ValueCategory.DigitalManualOperation)
        {
            return RequestForceDigitalManualOperationVariablesById(valuesForCategory, out responseValues, cancellationToken);
        }

        if (category == ValueCategory.AnalogOutput)
        {
            return RequestForceAnalogOutputValuesById(valuesForCategory, out responseValues, cancellationToken);
        }

        if (category == ValueCategory.HeatingTimes)
        {
            return RequestSetHeatingTimesById(valuesForCategory, out responseValues, cancellationToken);
        }

        // Undefined and OperationMode values have no writer and get NotSupported.
        responseValues = new List<IValue>(0);
        _logger.Warn($"Tried to set values of category {category}, which is not implemented.");
        return ErrorCode.NotSupported;
    }

    /// <summary>
    /// Writes parameters with one request each, checking cancellation before each write.
    /// </summary>
    private ErrorCode RequestSetParameterValuesById(IReadOnlyList<IValue> values, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(values.Count);
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.SetParameterValue))
        {
            responseValues = resultValues;
            _logger.Warn("Setting the parameter values by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        ErrorCode responseErrorCode = ErrorCode.UnknownError;
        for (int i = 0; i < values.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                responseValues = new List<IValue>(0);
                return ErrorCode.Cancellation;
            }

            IValue parameterValue = values[i];

            // A value that cannot be converted aborts the whole batch with UnknownError and an
            // empty result, although earlier parameters were already written.
            if (!ConvertToRawParameterValue(parameterValue, out ParameterValueRaw rawValue, out ushort rawId))
            {
                _logger.Error($"Failed to convert parameter to raw value! Value: {parameterValue}");
                responseValues = new List<IValue>(0);
                return ErrorCode.UnknownError;
            }

            var request = new SetParameterCall { ParamId = rawId, RawValue = rawValue };
            (ParameterChangedReply response, responseErrorCode) = _operationHandler.SetParameterValue(request, cancellationToken);
            // A rejected write is logged and skipped, and the loop goes on with the next value.
            if (responseErrorCode != ErrorCode.Success)
            {
                _logger.Warn($"Failed to set parameter. ErrorCode={responseErrorCode}\nRaw-ID: {rawId}\nRaw-Value: {rawValue}");
                continue;
            }

            // The display type comes from the requested value's ID, while the raw ID and raw value
            // come from the reply, so the returned value reflects what the device confirmed.
            UniqueIdUtil.FromUniqueId(parameterValue.Id, out MenuEntryDisplayType type);
            IValue? value = ConvertRawValue(type, response.RawValue, response.ParamId);

            if (value is not null)
            {
                resultValues.Add(value);
            }
        }

        responseValues = resultValues;
        // Success when at least one confirmed value was converted; otherwise the code of the last
        // write.
        return responseValues.Count != 0 ? ErrorCode.Success : responseErrorCode;
    }

    /// <summary>
    /// Writes a prepared raw parameter request without scaling or read-back; only the reply code is
    /// kept.
    /// </summary>
    public ErrorCode RequestSetParameterValueById(SetParameterCall request, CancellationToken cancellationToken)
    {
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.SetParameterValue))
        {
            _logger.Warn("Setting the parameter values by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        ErrorCode responseErrorCode = _operationHandler.SetParameterValue(request, cancellationToken).Item2;
        if (responseErrorCode != ErrorCode.Success)
        {
            _logger.Warn($"Failed to set parameter. ErrorCode={responseErrorCode}\nRaw-ID: {request.ParamId}\nRaw-Value: {request.RawValue}");
        }

        return responseErrorCode;
    }

    /// <summary>
    /// Picks a conversion by display type and then by the value's runtime type. Each numeric path
    /// scales through the Parameter scaling data and narrows with Convert.ToInt16, which rounds to
    /// even and throws OverflowException outside -32768 to 32767. Example: a scaled 12.5 is sent as
    /// 12 and 13.5 as 14.
    /// </summary>
    private bool ConvertToRawParameterValue(IValue parameterValue, out ParameterValueRaw rawValue, out ushort rawId)
    {
        rawId = UniqueIdUtil.FromUniqueId(parameterValue.Id, out MenuEntryDisplayType menuEntryDisplayType);
        _logger.Debug($"Trying to convert [{parameterValue}] to raw parameter value: {rawId}, type: {menuEntryDisplayType}");

        // Without scaling data for the ID, nothing is converted and the raw value is the default.
        if (!_rawValueScalingUtil.HasScalingInformationForId(RawValueScalingInformation.Category.Parameter, rawId))
        {
            _logger.Error($"[{nameof(ConvertToRawParameterValue)}] Scaling information not found for value with ID {rawId} ({RawValueScalingInformation.Category.Parameter})");
            rawValue = default;
            return false;
        }

        // matchFound marks a known display type whose value had the wrong runtime type. It only
        // selects which message is logged at the end.
        bool matchFound = false;

        if (menuEntryDisplayType.Equals(MenuEntryDisplayType.IntegerParameter))
        {
            // Integer parameters accept both IntValue and FloatValue, so a fractional value can be
            // sent for a parameter the device reports as whole-numbered.
            if (parameterValue is IntValue intValue)
            {
                long tempValue = (long) intValue.Value;
                double scaledValue = _rawValueScalingUtil.ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, tempValue);
                rawValue = new ParameterValueRaw { Value = Convert.ToInt16(scaledValue) };
                return true;
            }

            if (parameterValue is FloatValue floatValue)
            {
                double tempValue = floatValue.Value;
                double scaledValue = _rawValueScalingUtil.ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, tempValue);
                rawValue = new ParameterValueRaw { Value = Convert.ToInt16(scaledValue) };
                return true;
            }

            matchFound = true;
        }
        else if (menuEntryDisplayType.Equals(MenuEntryDisplayType.BooleanParameter))
        {
            if (parameterValue is BooleanValue boolValue)
            {
                // Convert.ToInt16 on a bool gives 1 for true and 0 for false before scaling.
                short tempValue = Convert.ToInt16(boolValue.Value);
                double scaledValue = _rawValueScalingUtil.ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, tempValue);
                rawValue = new ParameterValueRaw { Value = Convert.ToInt16(scaledValue) };
                return true;
            }

            matchFound = true;
        }
        else if (menuEntryDisplayType.IsStringListDisplayType())
        {
            if (parameterValue is IntValue intValue)
            {
                short tempValue = Convert.ToInt16(intValue.Value);
                double scaledValue = _rawValueScalingUtil.ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, tempValue);
                rawValue = new ParameterValueRaw { Value = Convert.ToInt16(scaledValue) };
                return true;
            }

            matchFound = true;
        }
        else if (menuEntryDisplayType.Equals(MenuEntryDisplayType.PumpControllerMode))
        {
            // A string value is sent unscaled and accepted only on SPS controllers; other
            // controllers must pass an IntValue.
            if (parameterValue is StringValue stringValue)
            {
                if (_context.BoilerControllerType != BoilerControllerType.SPS)
                {
                    _logger.Error("Tried to parse raw parameter value as string, which should only be for the SPS a free-text string value." +
                                  $"\nRaw-ID: {rawId}" +
                                  $"\nString value: {stringValue}" +
                                  $"\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");

                    rawValue = default;
                    return false;
                }

                rawValue = new ParameterValueRaw { StringValue = stringValue.Value };
                return true;
            }

            if (parameterValue is IntValue intValue)
            {
                double scaledValue = _rawValueScalingUtil.ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, intValue.Value);
                rawValue = new ParameterValueRaw { Value = Convert.ToInt16(scaledValue) };
                return true;
            }

            matchFound = true;
        }
        else if (menuEntryDisplayType.Equals(MenuEntryDisplayType.PumpConfigurationMenu) || menuEntryDisplayType.Equals(MenuEntryDisplayType.SensorConfigurationMenu))
        {
            if (parameterValue is ModuleConfigurationValue configurationValue)
            {
                // The configuration is encoded in its legacy integer form before scaling.
                int tempValue = configurationValue.Value.GetRawLegacyValue();
                double scaledValue = _rawValueScalingUtil.ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, tempValue);
                rawValue = new ParameterValueRaw { Value = Convert.ToInt16(scaledValue) };
                return true;
            }

            matchFound = true;
        }
        else if (menuEntryDisplayType.Equals(MenuEntryDisplayType.TimeParameter))
        {
            // This branch never sets matchFound, so a wrong value type here logs the
            // not-implemented message.
            if (parameterValue is PointOfTimeValue pointOfTimeValue)
            {
                int tempValue = pointOfTimeValue.Value;
                double scaledValue = _rawValueScalingUtil.ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, tempValue);
                rawValue = new ParameterValueRaw { Value = Convert.ToInt16(scaledValue) };
                return true;
            }
        }

        string log = matchFound
            ? "Invalid type match during converting high-level parameter value to legacy raw-value."
            : "Value conversion form high-level parameter to raw-value not implemented.";

        log += $"\nMenu entry display: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})";
        log += $"\nValue type: {parameterValue.GetType().Name}";
        log += $"\nValue: {parameterValue}";

        _logger.Error(log);

        rawValue = default;
        return false;
    }

    /// <summary>
    /// Scales an integer with the parameter's scaling data without any display type check. The same
    /// Int16 narrowing applies.
    /// </summary>
    public bool TryConvertToRawParameterValue(ushort rawId, int intValue, out ParameterValueRaw rawValue)
    {
        if (!_rawValueScalingUtil.HasScalingInformationForId(RawValueScalingInformation.Category.Parameter, rawId))
        {
            _logger.Warn($"[{nameof(TryConvertToRawParameterValue)}] Scaling information not found for value with ID {rawId} ({RawValueScalingInformation.Category.Parameter})");
            rawValue = default;
            return false;
        }

        double scaledValue = _rawValueScalingUtil.ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, intValue);
        rawValue = new ParameterValueRaw { Value = Convert.ToInt16(scaledValue) };
        return true;
    }

    /// <summary>
    /// Float overload of the same conversion, with the same scaling check and narrowing.
    /// </summary>
    public bool TryConvertToRawParameterValue(ushort rawId, float floatValue, out ParameterValueRaw rawValue)
    {
        if (!_rawValueScalingUtil.HasScalingInformationForId(RawValueScalingInformation.Category.Parameter, rawId))
        {
            _logger.Warn($"[{nameof(TryConvertToRawParameterValue)}] Scaling information not found for value with ID {rawId} ({RawValueScalingInformation.Category.Parameter})");
            rawValue = default;
            return false;
        }

        double scaledValue = _rawValueScalingUtil.ConvertToRawValue(RawValueScalingInformation.Category.Parameter, rawId, floatValue);

        rawValue = new ParameterValueRaw { Value = Convert.ToInt16(scaledValue) };
        return true;
    }

    /// <summary>
    /// Writes each counter value and then reads it back through GetValues, so the result holds the
    /// value the controller reports.
    /// </summary>
    private ErrorCode RequestSetCounterValuesById(IReadOnlyList<IValue> values, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(values.Count);
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.GetInternalCounter))
        {
            responseValues = resultValues;
            _logger.Warn("Setting the counter values by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        ErrorCode responseErrorCode = ErrorCode.UnknownError;
        for (int i = 0; i < values.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                responseValues = new List<IValue>(0);
                return ErrorCode.Cancellation;
            }

            IValue counterValue = values[i];

            // A failed conversion aborts the batch with UnknownError and an empty result, even
            // after earlier counters were written.
            if (!ConvertToRawCounterValue(counterValue, out ushort rawValue, out ushort rawId))
            {
                _logger.Error($"Failed to convert counter value to raw value! Value: {counterValue}");
                responseValues = new List<IValue>(0);
                return ErrorCode.UnknownError;
            }

            // Counters with a fixed ID are addressed by their raw ID. All others need the internal
            // counter ID from the lookup table, so SetCounterLookupTableInformation must have run
            // with this code.
            bool usesFixedCounterId = ReservedValueIds.CounterValues.IsFixedIdCounterValue(rawId);
            ushort counterId;
            if (usesFixedCounterId)
            {
                counterId = rawId;
            }
            else
            {
                lock (_internalCountersLookupTableLock)
                {
                    // The lookup runs under the table lock; a missing code aborts the batch like a
                    // failed conversion.
                    if (!_internalCountersLookupTable.TryGetValue(rawId, out byte rawCounterId))
                    {
                        _logger.Error("Could not find internal counter ID for setting a new value. Current value ID: " + rawId);
                        responseValues = new List<IValue>(0);
                        return ErrorCode.UnknownError;
                    }

                    counterId = Convert.ToUInt16(rawCounterId);
                }
            }

            // Fixed-ID counters take their mode from ReservedValueIds, while table-based ones
            // always use CounterArrayValue.
            SetCounterMode mode = usesFixedCounterId ? ReservedValueIds.CounterValues.GetModeForFixedIdCounterValue(rawId) : SetCounterMode.CounterArrayValue;
            if (mode is SetCounterMode.Undefined)
            {
                _logger.Error($"Invalid counter mode for setting a counter value! Value: {counterValue}, Raw ID: {rawId}");
                responseValues = new List<IValue>(0);
                return ErrorCode.UnknownError;
            }

            var request = new SetInternalCounterCall
            {
                CounterId = counterId,
                RawValue = rawValue,
                Mode = mode,
            };

            (SetInternalCounterReply response, responseErrorCode) = _operationHandler.SetInternalCounter(request, cancellationToken);
            // A reply can arrive without a transport error yet report failure. Its Success code is
            // then changed to UnknownError, so the write is not counted as one that went through.
            if (responseErrorCode != ErrorCode.Success || !response.WasSuccessful)
            {
                _logger.Warn($"Failed to set counter value. ErrorCode={responseErrorCode}\nSuccess-Flag: {response.WasSuccessful}\nRaw-ID: {rawId}\nInternal-ID: {counterId}\nRaw-Value: {rawValue}");

                if (responseErrorCode == ErrorCode.Success)
                {
                    responseErrorCode = ErrorCode.UnknownError;
                }

                continue;
            }

            // The read-back re-enters GetValues with the counter's own ID. A failed read-back is
            // only logged, so that counter is missing from the result.
            responseErrorCode = GetValues(new List<string> { counterValue.Id }, out IReadOnlyList<IValue> readValue, cancellationToken);
            if (responseErrorCode == ErrorCode.Success)
            {
                resultValues.AddRange(readValue);
            }
            else
            {
                _logger.Warn("Failed to request current value after setting counter value.");
            }
        }

        responseValues = resultValues;
        // Success when any value was read back; otherwise the last write or read code.
        return responseValues.Count != 0 ? ErrorCode.Success : responseErrorCode;
    }

    /// <summary>
    /// Converts int, unsigned, float and boolean values through the CurrentValue scaling data into
    /// a 16-bit unsigned raw value. Convert.ToUInt16 rounds to even and throws OverflowException
    /// below 0 or above 65535.
    /// </summary>
    private bool ConvertToRawCounterValue(IValue counterValue, out ushort rawValue, out ushort rawId)
    {
        rawId = UniqueIdUtil.FromUniqueId(counterValue.Id, out MenuEntryDisplayType menuEntryDisplayType);
        _logger.Debug($"Trying to convert to raw counter value: {rawId}, type: {menuEntryDisplayType}");

        // rawId is set before this check, so callers get the decoded ID even when conversion
        // fails.
        if (!_rawValueScalingUtil.HasScalingInformationForId(RawValueScalingInformation.Category.CurrentValue, rawId))
        {
            _logger.Error($"[{nameof(ConvertToRawCounterValue)}] Scaling information not found for value with ID {rawId} ({RawValueScalingInformation.Category.CurrentValue})");
            rawValue = 0;
            return false;
        }

        if (counterValue is IntValue intValue)
        {
            long tempValue = (long) intValue.Value;
            double rawCounterValue = _rawValueScalingUtil.ConvertToRawValue(RawValueScalingInformation.Category.CurrentValue, rawId, tempValue);
            rawValue = Convert.ToUInt16(rawCounterValue);
            return true;
        }

        if (counterValue is UnsignedIntValue unsignedIntValue)
        {
            ulong tempValue = unsignedIntValue.Value;
            double rawCounterValue = _rawValueScalingUtil.ConvertToRawValue(RawValueScalingInformation.Category.CurrentValue, rawId, tempValue);
            rawValue = Convert.ToUInt16(rawCounterValue);
            return true;
        }

        if (counterValue is FloatValue floatValue)
        {
            double tempValue = floatValue.Value;
            double rawCounterValue = _rawValueScalingUtil.ConvertToRawValue(RawValueScalingInformation.Category.CurrentValue, rawId, tempValue);
            rawValue = Convert.ToUInt16(rawCounterValue);
            return true;
        }

        if (counterValue is BooleanValue booleanValue)
        {
            // A boolean becomes 1 or 0 before scaling.
            int tempValue = booleanValue.Value ? 1 : 0;
            double rawCounterValue = _rawValueScalingUtil.ConvertToRawValue(RawValueScalingInformation.Category.CurrentValue, rawId, tempValue);
            rawValue = Convert.ToUInt16(rawCounterValue);
            return true;
        }

        // Any other value type logs and returns false with raw value 0.
        string log = "Value conversion form high-level counter value to raw-value not implemented.";

        log += $"\nMenu entry display: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})";
        log += $"\nValue type: {counterValue.GetType().Name}";
        log += $"\nValue: {counterValue}";

        _logger.Error(log);

        rawValue = 0;
        return false;
    }

    /// <summary>
    /// Writes digital inputs one by one and stops at the first problem. It returns the values
    /// written so far with that problem's code; a wrong category or value type gives
    /// FormatErrorRequest.
    /// </summary>
    private ErrorCode RequestForceDigitalInputValuesById(IReadOnlyList<IValue> digitalInputValues, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(digitalInputValues.Count);
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.SetDigitalInputValue))
        {
            responseValues = resultValues;
            _logger.Warn("Setting the digital input values by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        // Starts as Success, so an empty list returns Success with no values.
        var responseErrorCode = ErrorCode.Success;
        for (int i = 0; i < digitalInputValues.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                responseErrorCode = ErrorCode.Cancellation;
                break;
            }

            IValue digitalInputValue = digitalInputValues[i];
            ushort rawId = UniqueIdUtil.FromUniqueId(digitalInputValue.Id, out MenuEntryDisplayType menuEntryDisplayType);
            if (!UniqueIdUtil.GetCategory(menuEntryDisplayType).Equals(ValueCategory.DigitalInput))
            {
                _logger.Error($"Tried to set a digital input value with a value of the category {UniqueIdUtil.GetCategory(menuEntryDisplayType)}." +
                              $"\nRaw-ID: {rawId}" +
                              $"\nValue: {digitalInputValue}");
                responseErrorCode = ErrorCode.FormatErrorRequest;
                break;
            }

            if (digitalInputValue is not DigitalValue castedDigitalValue)
            {
                _logger.Error($"Tried to set a digital input value with a value of type {digitalInputValue.GetType().Name}." +
                              $"\nRaw-ID: {rawId}" +
                              $"\nValue: {digitalInputValue}");
                responseErrorCode = ErrorCode.FormatErrorRequest;
                break;
            }

            // The high-level mode is reduced to the automatic flag of the raw struct.
            var actualDigitalValueInputValue = new DigitalInputValue
            {
                IsTurnedOn = castedDigitalValue.Value.IsTurnedOn,
                IsAutomaticMode = castedDigitalValue.Value.mode == ValueMode.Automatic
            };

            var setDigitalInputCall = new SetDigitalInputCall
            {
                Id = rawId,
                Value = actualDigitalValueInputValue
            };
            (SetDigitalInputReply response, responseErrorCode) = _operationHandler.SetDigitalInput(setDigitalInputCall, cancellationToken);
            if (responseErrorCode != ErrorCode.Success)
            {
                _logger.Error("Failed to set digital input value. ErrorCode=" + responseErrorCode +
                              $"\nRaw-ID: {rawId}" +
                              $"\nRaw-Value: {actualDigitalValueInputValue}");
                break;
            }

            IValue resultValue;
            // When the reply reports automatic mode, the stored value comes from a fresh read of
            // that input. A manual reply is reported directly with Manual mode.
            if (response.Value.IsAutomaticMode)
            {
                (DigitalInputValuesReply reloadValueResult, ErrorCode loadValueErrorCode) = _operationHandler.GetDigitalInputValues(new DigitalInputValuesByIdsCall { Ids = new List<ushort> { rawId } }, cancellationToken);
                // The fresh read must return exactly one value; any other count is turned into
                // UnknownError.
                if (reloadValueResult.Values.Count != 1)
                {
                    _logger.Error($"Failed to load actual digital input value, after setting it to automatic. Unexpected number of received values. Expected: 1, Actual: {reloadValueResult.Values.Count}\nRequested raw-ID: {rawId}\nReceived response: {reloadValueResult}");
                    loadValueErrorCode = ErrorCode.UnknownError;
                }

                if (loadValueErrorCode == ErrorCode.Success)
                {
                    ValueMode valueMode = reloadValueResult.Values[0].IsAutomaticMode ? ValueMode.Automatic : ValueMode.Manual;
                    resultValue = new DigitalValue(digitalInputValue.Id, GetTimestampNow(), reloadValueResult.Values[0].IsTurnedOn, valueMode, true);
                }
                else
                {
                    // A failed fresh read discards all values written earlier in this call and
                    // returns the read's code.
                    _loggerStableConn.Error($"Failed to load actual digital input value, after setting it to automatic. ErrorCode={loadValueErrorCode}\nRaw-ID: {rawId}");
                    responseValues = new List<IValue>(0);
                    return loadValueErrorCode;
                }
            }
            else
            {
                resultValue = new DigitalValue(digitalInputValue.Id, GetTimestampNow(), response.Value.IsTurnedOn, ValueMode.Manual, true);
            }

            // The value is added only after its write, and its read-back when needed, succeeded.
            resultValues.Add(resultValue);
        }

        responseValues = resultValues;
        return responseErrorCode;
    }

    /// <summary>
    /// Same sequence as the digital input writer, using the output commands and reply types.
    /// </summary>
    private ErrorCode RequestForceDigitalOutputValuesById(IReadOnlyList<IValue> digitalOutputValues, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(digitalOutputValues.Count);
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.SetDigitalOutputValue))
        {
            responseValues = resultValues;
            _logger.Warn("Setting the digital output values by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        var responseErrorCode = ErrorCode.Success;
        for (int i = 0; i < digitalOutputValues.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                responseErrorCode = ErrorCode.Cancellation;
                break;
            }

            IValue digitalOutputValue = digitalOutputValues[i];
            ushort rawId = UniqueIdUtil.FromUniqueId(digitalOutputValue.Id, out MenuEntryDisplayType menuEntryDisplayType);
            if (!UniqueIdUtil.GetCategory(menuEntryDisplayType).Equals(ValueCategory.DigitalOutput))
            {
                _logger.Error($"Tried to set a digital output value with a value of the category {UniqueIdUtil.GetCategory(menuEntryDisplayType)}." +
                              $"\nRaw-ID: {rawId}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})" +
                              $"\nValue: {digitalOutputValue}");
                responseErrorCode = ErrorCode.FormatErrorRequest;
                break;
            }

            if (digitalOutputValue is not DigitalValue castedDigitalValue)
            {
                _logger.Error($"Tried to set a digital output value with a value of type {digitalOutputValue.GetType().Name}." +
                              $"\nRaw-ID: {rawId}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})" +
                              $"\nValue: {digitalOutputValue}");
                responseErrorCode = ErrorCode.FormatErrorRequest;
                break;
            }

            var actualDigitalValueInputValue = new DigitalOutputValue
            {
                IsTurnedOn = castedDigitalValue.Value.IsTurnedOn,
                IsAutomaticMode = castedDigitalValue.Value.mode == ValueMode.Automatic
            };

            var setDigitalOutputCall = new SetDigitalOutputCall
            {
                Id = rawId,
                Value = actualDigitalValueInputValue
            };
            (SetDigitalOutputReply response, responseErrorCode) = _operationHandler.SetDigitalOutput(setDigitalOutputCall, cancellationToken);
            if (responseErrorCode != ErrorCode.Success)
            {
                _loggerStableConn.Error($"Failed to set a digital output value. ErrorCode={responseErrorCode}\nRaw-ID: {rawId}\nRaw-Value: {actualDigitalValueInputValue}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                break;
            }

            IValue resultValue;
            if (response.Value.IsAutomaticMode)
            {
                (DigitalOutputValuesByIdReply reloadValueResult, ErrorCode loadValueErrorCode) = _operationHandler.GetDigitalOutputValues(new DigitalOutputValuesByIdCall { Ids = new List<ushort> { rawId } }, cancellationToken);
                if (reloadValueResult.Values.Count != 1)
                {
                    _logger.Error($"Failed to load actual digital output value, after setting it to automatic. Unexpected number of received values. Expected: 1, Actual: {reloadValueResult.Values.Count}\nRequested raw ID: {rawId}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})" +
                                  $"\nResponse: {reloadValueResult}");
                    loadValueErrorCode = ErrorCode.UnknownError;
                }

                if (loadValueErrorCode == ErrorCode.Success)
                {
                    ValueMode valueMode = reloadValueResult.Values[0].IsAutomaticMode ? ValueMode.Automatic : ValueMode.Manual;
                    resultValue = new DigitalValue(digitalOutputValue.Id, GetTimestampNow(), reloadValueResult.Values[0].IsTurnedOn, valueMode, true);
                }
                else
                {
                    _loggerStableConn.Error($"Failed to load actual digital output value, after setting it to automatic. ErrorCode={loadValueErrorCode}\nRequested raw ID: {rawId}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                    responseValues = new List<IValue>(0);
                    return loadValueErrorCode;
                }
            }
            else
            {
                resultValue = new DigitalValue(digitalOutputValue.Id, GetTimestampNow(), response.Value.IsTurnedOn, ValueMode.Manual, true);
            }

            resultValues.Add(resultValue);
        }

        responseValues = resultValues;
        return responseErrorCode;
    }

    /// <summary>
    /// Writes manual operation variables one by one and stops at the first problem. The result is
    /// rebuilt from the on/off state in each reply.
    /// </summary>
    private ErrorCode RequestForceDigitalManualOperationVariablesById(IReadOnlyList<IValue> manualOperationValues, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(manualOperationValues.Count);
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.SetDigitalManualOperationVariable))
        {
            responseValues = resultValues;
            _logger.Warn("Setting the digital manual operation values by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        var responseErrorCode = ErrorCode.Success;
        for (int i = 0; i < manualOperationValues.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                responseErrorCode = ErrorCode.Cancellation;
                break;
            }

            IValue manualOperationValue = manualOperationValues[i];
            ushort rawId = UniqueIdUtil.FromUniqueId(manualOperationValue.Id, out MenuEntryDisplayType menuEntryDisplayType);
            if (!UniqueIdUtil.GetCategory(menuEntryDisplayType).Equals(ValueCategory.DigitalManualOperation))
            {
                _logger.Error($"Tried to set a digital manual operation value with a value of the category {UniqueIdUtil.GetCategory(menuEntryDisplayType)}." +
                              $"\nRaw-ID: {rawId}\nValue: {manualOperationValue}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                responseErrorCode = ErrorCode.FormatErrorRequest;
                break;
            }

            if (manualOperationValue is not ManualOperationValue castedManualOperationValue)
            {
                _logger.Error($"Tried to set a digital manual operation value with a value of type {manualOperationValue.GetType().Name}." +
                              $"\nRaw-ID: {rawId}\nValue: {manualOperationValue}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                responseErrorCode = ErrorCode.FormatErrorRequest;
                break;
            }

            // Only the on/off state is sent; manual operation variables carry no mode.
            var operationValue = new DigitalManualOperationValue
            {
                IsTurnedOn = castedManualOperationValue.Value,
            };

            var setManualOperationCall = new SetManualOperationCall
            {
                Id = rawId,
                Value = operationValue
            };
            (SetManualOperationReply response, responseErrorCode) = _operationHandler.SetManualOperationVariable(setManualOperationCall, cancellationToken);
            if (responseErrorCode != ErrorCode.Success)
            {
                _loggerStableConn.Error($"Failed to set manual operation variable. ErrorCode={responseErrorCode}\nRaw-ID: {rawId}\nValue: {manualOperationValue}\nRaw-Value: {operationValue}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                break;
            }

            var resultValue = new ManualOperationValue(manualOperationValue.Id, GetTimestampNow(), response.Value.IsTurnedOn, true);
            resultValues.Add(resultValue);
        }

        responseValues = resultValues;
        return responseErrorCode;
    }

    /// <summary>
    /// Writes analog outputs one by one, stopping at the first problem, and reports the percentage
    /// and mode from each reply.
    /// </summary>
    private ErrorCode RequestForceAnalogOutputValuesById(IReadOnlyList<IValue> analogOutputValues, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(analogOutputValues.Count);
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.SetAnalogOutputValue))
        {
            responseValues = resultValues;
            _logger.Warn("Setting the analog output values by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        var responseErrorCode = ErrorCode.Success;
        for (int i = 0; i < analogOutputValues.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                responseErrorCode = ErrorCode.Cancellation;
                break;
            }

            IValue analogOutputValue = analogOutputValues[i];
            ushort rawId = UniqueIdUtil.FromUniqueId(analogOutputValue.Id, out MenuEntryDisplayType menuEntryDisplayType);
            if (!UniqueIdUtil.GetCategory(menuEntryDisplayType).Equals(ValueCategory.AnalogOutput))
            {
                _logger.Error($"Tried to set an analog output value with a value of the category {UniqueIdUtil.GetCategory(menuEntryDisplayType)}." +
                              $"\nRaw-ID: {rawId}\nValue: {analogOutputValue}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                responseErrorCode = ErrorCode.FormatErrorRequest;
                break;
            }

            if (analogOutputValue is not AnalogOutputValue castedAnalogOutputValue)
            {
                _logger.Error($"Tried to set an analog output value with a value of type {analogOutputValue.GetType().Name}." +
                              $"\nRaw-ID: {rawId}\nValue: {analogOutputValue}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                responseErrorCode = ErrorCode.FormatErrorRequest;
                break;
            }

            // Convert.ToByte throws OverflowException for percentages outside 0 to 255, before any
            // request is sent.
            var request = new SetAnalogOutputCall
            {
                Id = rawId,
                IsAutomaticMode = castedAnalogOutputValue.ValueMode == ValueMode.Automatic,
                ManualOperationPercentage = Convert.ToByte(castedAnalogOutputValue.Value),
            };
            (SetAnalogOutputReply response, responseErrorCode) = _operationHandler.SetAnalogOutput(request, cancellationToken);
            if (responseErrorCode != ErrorCode.Success)
            {
                _logger.Error($"Failed to set analog output value. ErrorCode={responseErrorCode}\nRaw-ID: {rawId}\nValue: {analogOutputValue}\nRequest: {request}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                break;
            }

            // The result uses the reply's percentage and automatic flag, not the requested ones.
            var resultValue = new AnalogOutputValue(
                analogOutputValue.Id,
                GetTimestampNow(),
                response.ValuePercentage,
                response.IsAutomaticMode ? ValueMode.Automatic : ValueMode.Manual,
                true);
            resultValues.Add(resultValue);
        }

        responseValues = resultValues;
        return responseErrorCode;
    }

    /// <summary>
    /// Converts each schedule into a four-phase request, stopping at the first problem, and returns
    /// the schedules as the device replied.
    /// </summary>
    private ErrorCode RequestSetHeatingTimesById(IReadOnlyList<IValue> heatingTimes, out IReadOnlyCollection<IValue> responseValues, CancellationToken cancellationToken)
    {
        var resultValues = new List<IValue>(heatingTimes.Count);
        if (!IsCommandSupported(MessageBuilderDefs.CommandId.SetHeatingTime))
        {
            responseValues = resultValues;
            _logger.Warn("Setting the heating time values by ID is not supported!");
            return ErrorCode.NotSupported;
        }

        ErrorCode responseErrorCode = ErrorCode.Success;
        for (int i = 0; i < heatingTimes.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                responseErrorCode = ErrorCode.Cancellation;
                break;
            }

            IValue value = heatingTimes[i];
            ushort rawId = UniqueIdUtil.FromUniqueId(value.Id, out MenuEntryDisplayType menuEntryDisplayType);
            if (!UniqueIdUtil.GetCategory(menuEntryDisplayType).Equals(ValueCategory.HeatingTimes))
            {
                _logger.Error($"Tried to set an heating (switching) times value with a value of the category {UniqueIdUtil.GetCategory(menuEntryDisplayType)}." +
                              $"\nRaw-ID: {rawId}\nValue: {value}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                responseErrorCode = ErrorCode.FormatErrorRequest;
                break;
            }

            if (value is not TimeScheduleValue timeScheduleValue)
            {
                _logger.Error($"Tried to set an heating (switching) times value with a value of type {value.GetType().Name}." +
                              $"\nRaw-ID: {rawId}\nValue: {value}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                responseErrorCode = ErrorCode.FormatErrorRequest;
                break;
            }

            // ConvertToRawValue pads or cuts the schedule to four phases before the request is
            // built.
            SetHeatingTimeCall request = ConvertToRawValue(rawId, timeScheduleValue);
            (HeatingTimeListEntryReply response, responseErrorCode) = _operationHandler.SetHeatingTime(request, cancellationToken);
            if (responseErrorCode != ErrorCode.Success)
            {
                _logger.Error($"Failed to set heating time. ErrorCode={responseErrorCode}\nRaw-ID: {rawId}\nValue: {value}\nRaw-Value: {request}\nMenu entry display type: {Common.ToHexString((byte) menuEntryDisplayType)} ({(byte) menuEntryDisplayType})");
                break;
            }

            // The returned schedule is rebuilt from the reply's four phases, so padded disabled
            // phases show up in the result.
            TimeScheduleValue resultValue = ConvertRawValue(rawId, menuEntryDisplayType, response);
            resultValues.Add(resultValue);
        }

        responseValues = resultValues;
        return responseErrorCode;
    }

    /// <summary>
    /// Runs func with forcing switched on and then restores the earlier state. All device calls
    /// here use CancellationToken.None, so the toggling cannot be cancelled.
    /// </summary>
    private (bool Success, T Value) ExecuteWithForcingEnabled<T>(Func<T> func)
    {
        ErrorCode errorCode = RequestGetVisualizationStatusCode(CancellationToken.None, out VisualizationStatusFlagReply visualizationStatusResponse);
        if (errorCode != ErrorCode.Success)
        {
            _logger.Error("Failed to request current status flag.");
            return (false, default!);
        }

        // When ReadoutMode is set, forcing counts as already on and is neither switched on nor off
        // here.
        bool forcingWasAleadyEnabled = visualizationStatusResponse.Status.IsFlagSet(VisualizationStatusFlag.ReadoutMode);

        var returnValue = default(T);
        try
        {
            if (!forcingWasAleadyEnabled)
            {
                _logger.Info("Temporary enable forcing...");
                errorCode = RequestSetForcing(new SetForcingCall { Enabled = true }, CancellationToken.None, out SetForcingReply enableResponse);
                // A failed enable is only logged; func still runs.
                if (errorCode != ErrorCode.Success || !enableResponse.IsEnabled)
                {
                    _logger.Warn($"Forcing could not be enabled. ErrorCode={errorCode}");
                }
            }

            returnValue = func();
        }
        finally
        {
            // This block is in finally, so forcing is switched off even if func throws, but only
            // when this call switched it on.
            if (!forcingWasAleadyEnabled)
            {
                _logger.Info("Disable forcing again...");
                errorCode = RequestSetForcing(new SetForcingCall { Enabled = false }, CancellationToken.None, out SetForcingReply disableResponse);
                if (errorCode != ErrorCode.Success || disableResponse.IsEnabled)
                {
                    _logger.Error($"Forcing could not be disabled. ErrorCode={errorCode}");
                }
            }
        }

        // True only states that the status could be read; the outcome of func is inside the
        // returned value.
        return (true, returnValue);
    }

    /// <summary>
    /// Shared empty result handed out by several methods; callers receive the same instance.
    /// </summary>
    private static readonly IReadOnlyCollection<IValue> EmptyValueCollection = new List<IValue>(0);

    /// <summary>
    /// Unsubscribes the forwarding handler, clears the callback, disposes the handler and drops the
    /// reference. The null checks make a second Dispose do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_operationHandler != null)
        {
            _operationHandler.OnConnectionStatusChanged -= OnOperationHandlerConnectionStatusChanged;
        }

        _operationHandler?.Subscribe(null);
        _operationHandler?.Dispose();
        _operationHandler = null!;
    }
}
