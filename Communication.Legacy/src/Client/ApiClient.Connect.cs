/*
 * Runs the connect handshake with a legacy boiler controller. It reads the version, then sets
 * feature flags from it, loads configuration codes and ids, and may ask the user for a missing id.
 * It then manages the list cache, sets language, time and login, downloads the lists, and loads
 * the first values. The steps share state on _context: the connected version, the clock
 * difference, the feature flags and the initial connect status. Later steps depend on those flags:
 * cache handling reads the id-based flag, and the unit list download reads the unit-list flag.
 * Protocol error codes become ConnectResultCode, with Cancellation always mapped to Cancelled.
 */
using Common;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Service;
using Communication.Common.Values;
using Communication.Legacy.Caching;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.ProtocolImpl.MessageParser.Ltc;
using Communication.Legacy.State;
using Communication.Legacy.Util;
using GalaSoft.MvvmLight.Ioc;
using Permission = Communication.Common.Api.Requests.Permission;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.Client;

/// <summary>
/// The steps of the connect procedure that ApiClient.ConnectAsync.cs runs in order: version, features,
/// boiler type, ids, cache check, text language, time, login, list downloads and initial values.
/// </summary>
internal sealed partial class ApiClient
{
    /// <summary>
    /// Lowest LTC 3200 software this client connects to: the configuration codes are needed for
    /// the boiler type and the visibility of every value.
    /// </summary>
    private static readonly Version MIN_VERSION_LTC3200 = Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_CONFIGURATION_CODES;

    /// <summary>
    /// How many times the version request is sent before the controller counts as not reachable.
    /// </summary>
    private const int CONNECT_VERSION_ATTEMPTS = 3;

    /// <summary>
    /// Asks for the software version (the LTC 3200 answers nothing else before it) and refuses
    /// software that is too old.
    /// </summary>
    private ConnectResultCode ConnectGetVersionAndCheckCompatibility(BoilerControllerType controllerType, CancellationToken cancellationToken, out Version controllerVersion)
    {
        // The out value is set before any return, so callers see ZeroVersion whenever the step
        // fails.
        controllerVersion = Version.ZeroVersion;
        // Starting at UnknownError makes the loop run at least once. It stops at the first Success
        // or after three tries, e.g. two failures then a success give Success.
        var errorCode = ErrorCode.UnknownError;
        VersionAndSystemTimeReply reply = default;
        for (var attempt = 1; attempt <= CONNECT_VERSION_ATTEMPTS && errorCode != ErrorCode.Success; attempt++)
        {
            // Cancellation is checked before every attempt, not only before the first.
            if (cancellationToken.IsCancellationRequested)
            {
                return ConnectResultCode.Cancelled;
            }

            errorCode = _internalApi.RequestGetVersionAndSystemTime(cancellationToken, out reply);
        }

        if (errorCode != ErrorCode.Success)
        {
            _logger.Error($"[{nameof(ConnectGetVersionAndCheckCompatibility)}] No version reply. ErrorCode={errorCode}");
            // Only the error of the last attempt decides between Cancelled and NotReachable.
            return errorCode == ErrorCode.Cancellation ? ConnectResultCode.Cancelled : ConnectResultCode.NotReachable;
        }

        // A missing or zero version is treated as a malformed reply, not as an unreachable
        // controller.
        if (reply.Version == null || reply.Version == Version.ZeroVersion)
        {
            return ConnectResultCode.ProtocolError;
        }

        controllerVersion = reply.Version;
        _context.ConnectedBoilerVersion = reply.Version;
        // Controller time minus local time, e.g. controller 10:00:05 against PC 10:00:00 gives +5
        // s. ConnectSynchronizeTime resets it to zero after setting the clock.
        _context.TimeDifference = reply.SystemTime - DateTime.Now;
        _logger.Info($"Connected controller software version: {reply.Version}");

        // Both sides pass through IgnoreMajorAndMinor, so the comparison uses the same reduced
        // form. Only the LTC 3200 has a minimum version.
        if (controllerType == BoilerControllerType.Ltc3200
            && Ltc3200MessageParser.IgnoreMajorAndMinor(reply.Version) < Ltc3200MessageParser.IgnoreMajorAndMinor(MIN_VERSION_LTC3200))
        {
            return ConnectResultCode.VersionIncompatibleDeviceProtocolOutdated;
        }

        return ConnectResultCode.Success;
    }

    /// <summary>
    /// Sets the protocol features that the connected software offers.
    /// </summary>
    private void EnableFeaturesForController(ConnectArguments arguments, Version controllerVersion)
    {
        // Computed for every controller type; the SPS branch below and DeleteCacheIfNecessary both
        // read it, so this method must run first.
        _context.IsIdBasedProtocolEnabled = LegacyProtocolDefinitions.IsIdBasedProtocol(ConnectedControllerType, controllerVersion);
        if (ConnectedControllerType == BoilerControllerType.Ltc3200)
        {
            var version = Ltc3200MessageParser.IgnoreMajorAndMinor(controllerVersion);
            // Each feature is on when the reduced connected version is at least the reduced
            // minimum for that feature.
            bool Has(Version min) => version >= Ltc3200MessageParser.IgnoreMajorAndMinor(min);
            _context.IsUnitListsSupported = Has(Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_UNITS_LIST);
            _context.IsSapEquipmentNumberSupported = Has(Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP);
            _context.IsHeatingCircuitStatusSupported = Has(Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_HEATING_CIRCUIT_STATE);
            _context.IsHotWaterTankStatusSupported = Has(Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_WATER_BOILER_STATE);
            _context.IsDigitalManualOperationValuesSupported = Has(Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_MANUAL_OPERATION_VALUES);
        }
        else
        {
            // The SPS 4000 sends units as a list and answers 0x83/0x84 with its configuration list.
            _context.IsUnitListsSupported = true;
            // On the SPS the SAP number is available exactly when the id-based protocol is.
            _context.IsSapEquipmentNumberSupported = _context.IsIdBasedProtocolEnabled;
            _context.IsDigitalManualOperationValuesSupported = true;
        }

        _logger.Debug($"Features of {ConnectedControllerType} {controllerVersion}: id based={_context.IsIdBasedProtocolEnabled}, unit lists={_context.IsUnitListsSupported}, SAP number={_context.IsSapEquipmentNumberSupported}");
    }

    /// <summary>
    /// Loads the configuration codes; group 0 tells the boiler type.
    /// </summary>
    private ConnectResultCode ConnectGetBoilerType(BoilerControllerType controllerType, out BoilerTypeInfo boilerTypeInfo, EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken)
    {
        boilerTypeInfo = null;
        if (cancellationToken.IsCancellationRequested)
        {
            return ConnectResultCode.Cancelled;
        }

        var configurationCodes = GetBoilerConfigurationCodes();
        // Without any configuration code the boiler type cannot be told, so a null or empty list
        // is a protocol error.
        if (configurationCodes == null || configurationCodes.Count == 0)
        {
            return ConnectResultCode.ProtocolError;
        }

        // FirstOrDefault yields null when there is no group 0, and GetBoilerType receives that
        // null together with the controller type.
        var group0 = configurationCodes.FirstOrDefault(x => x.Group == 0);
        boilerTypeInfo = new BoilerTypeInfo(GetBoilerType(group0, controllerType));
        return ConnectResultCode.Success;
    }

    /// <summary>
    /// Reads customer, boiler and manufacturer ids. When the id the cache is keyed by is missing,
    /// the user is asked for the ids (the link is kept alive meanwhile) and they are written to the
    /// controller.
    /// </summary>
    private ConnectResultCode ConnectGetBoilerAndCustomerInfo(Version controllerVersion, EventHandler<ConnectProgressEventArgs> progressEventHandler, out BoilerInformation boilerInformation, out CustomerInformation customerInformation, CancellationToken cancellationToken)
    {
        boilerInformation = null;
        customerInformation = null;
        // Controllers without this command are refused before anything is requested.
        if (!_internalApi.IsCommandSupported(MessageBuilderDefs.CommandId.GetCustomerAndBoilerIds))
        {
            return ConnectResultCode.VersionIncompatibleDeviceProtocolOutdated;
        }

        var errorCode = _internalApi.RequestGetCustomerAndBoilerIds(cancellationToken, out var reply);
        if (errorCode != ErrorCode.Success)
        {
            return errorCode == ErrorCode.Cancellation ? ConnectResultCode.Cancelled : ConnectResultCode.ConnectionLost;
        }

        boilerInformation = new BoilerInformation { BoilerId = reply.BoilerNumber };
        // The SAP number is used only when the reply carries it and it is non-zero; otherwise
        // ManufacturerId is not assigned here.
        if (reply.IncludesEquipmentNumberSap && reply.EquipmentNumberSap != 0)
        {
            boilerInformation.ManufacturerId = reply.EquipmentNumberSap;
        }

        customerInformation = new CustomerInformation { CustomerNumber = reply.CustomerNumber };

        // Dev3 controllers running SPS 4000 PP65 software key the cache by boiler id; every other
        // controller keys it by manufacturer id.
        var isKeyedByBoilerId = ConnectedControllerType == BoilerControllerType.Dev3 && LegacySoftwareVersionDeviceTypesMapping.IsSps4000Pp65(controllerVersion);
        var keyId = isKeyedByBoilerId ? boilerInformation.BoilerId : boilerInformation.ManufacturerId;
        // A positive key id means nothing has to be asked.
        if (keyId > 0)
        {
            return ConnectResultCode.Success;
        }

        progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.WaitingForCustomerAndBoilerInformation));
        // Only the key id is marked required, and the dialog accepts ids from 1 to uint.MaxValue.
        var request = new GetCustomerAndBoilerInformationRequest(boilerInformation.ManufacturerId, boilerInformation.BoilerId, customerInformation.CustomerNumber,
            isManufacturerIdRequired: !isKeyedByBoilerId, isBoilerIdRequired: isKeyedByBoilerId)
        {
            IdMinValue = 1,
            IdMaxValue = uint.MaxValue,
        };
        // The async prompt is awaited synchronously, so this step blocks until the user answers.
        var result = ConnectAskUserForRequiredIds(request, cancellationToken).GetAwaiter().GetResult();
        // A missing answer or a skipped dialog ends the connect with MissingDeviceId.
        if (result == null || result.HasSkipped)
        {
            return ConnectResultCode.MissingDeviceId;
        }

        // Math.Max clamps negative entries to 0 before the conversion, e.g. -5 becomes 0.
        var call = new SetCustomerAndBoilerIdsCall
        {
            CustomerNumber = Convert.ToUInt32(Math.Max(result.CustomerId, 0)),
            BoilerNumber = Convert.ToUInt32(Math.Max(result.BoilerId, 0)),
            EquipmentNumberSap = Convert.ToUInt32(Math.Max(result.ManufacturerId, 0)),
        };
        errorCode = _internalApi.RequestSetCustomerAndBoilerIds(call, cancellationToken, out reply);
        if (errorCode != ErrorCode.Success)
        {
            return errorCode == ErrorCode.Cancellation ? ConnectResultCode.Cancelled : ConnectResultCode.ConnectionLost;
        }

        // Boiler and customer numbers come from the controller's reply, while the manufacturer id
        // comes from the user's answer.
        boilerInformation = new BoilerInformation { BoilerId = reply.BoilerNumber, ManufacturerId = result.ManufacturerId };
        customerInformation = new CustomerInformation { CustomerNumber = reply.CustomerNumber };
        return ConnectResultCode.Success;
    }

    /// <summary>
    /// Drops the cached lists when asked to, or when the stored software version or configuration
    /// differs from the connected one. A mismatch of an existing index-based cache is reported, as
    /// the ids it holds may now name other values.
    /// </summary>
    private bool DeleteCacheIfNecessary(ConnectArguments arguments, Version controllerVersion, CachedBoilerConfiguration currentConfiguration, out bool deletedCache, out bool newIndexBasedCacheCreated, int maxTries, int backoffMs)
    {
        deletedCache = false;
        newIndexBasedCacheCreated = false;

        var storedConfiguration = _cacheDao.GetStoredCacheConfiguration();
        // A missing stored configuration counts as outdated.
        var isOutdated = storedConfiguration == null || !storedConfiguration.Equals(currentConfiguration);
        if (!arguments.DoDeleteCache && !isOutdated)
        {
            // When the cache matches and no deletion was requested, only the value descriptor
            // caches are dropped and the downloaded lists are kept for reuse.
            _cacheDao.DeleteValueDescriptorCaches();
            return true;
        }

        // True only when an old cache existed, differs from the connected configuration, and the
        // protocol is index-based.
        newIndexBasedCacheCreated = storedConfiguration != null && isOutdated && !_context.IsIdBasedProtocolEnabled;
        _logger.Info($"[{nameof(DeleteCacheIfNecessary)}] Deleting caches. Requested={arguments.DoDeleteCache}, outdated={isOutdated}, version={controllerVersion}");
        // Up to maxTries deletions, sleeping backoffMs between tries but not after the last. With
        // 3 tries and 200 ms that is at most 400 ms of sleep; if all tries fail, false is returned
        // and deletedCache stays false.
        for (var attempt = 1; attempt <= maxTries; attempt++)
        {
            if (_cacheDao.DeleteCaches())
            {
                deletedCache = true;
                return true;
            }

            if (attempt < maxTries)
            {
                Thread.Sleep(backoffMs);
            }
        }

        return false;
    }

    /// <summary>
    /// Asks the controller to send its texts in the language of the connection.
    /// </summary>
    private ConnectResultCode ConnectSetTextLanguage(ConnectArguments arguments, CancellationToken cancellationToken)
    {
        if (!_internalApi.IsCommandSupported(MessageBuilderDefs.CommandId.SetRequestedTextsLanguage, false))
        {
            // A controller without this command keeps its own text language, and the connect goes
            // on.
            return ConnectResultCode.Success;
        }

        var call = new SetRequestedTextsLanguageCall { Index = arguments.Language.ToLegacyType() };
        var errorCode = _internalApi.RequestSetTextsLanguage(call, cancellationToken, out _);
        return errorCode switch
        {
            ErrorCode.Success => ConnectResultCode.Success,
            ErrorCode.Cancellation => ConnectResultCode.Cancelled,
            _ => ConnectResultCode.ConnectionLost,
        };
    }

    /// <summary>
    /// Sets the controller clock to the PC's when asked to; otherwise only the difference measured
    /// with the version reply is kept.
    /// </summary>
    private ConnectResultCode ConnectSynchronizeTime(ConnectArguments arguments, EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken)
    {
        // Only SyncTimeOfController writes the clock; every other option leaves it alone.
        if (arguments.SynchronizeTime != ConnectArguments.TimeSyncOption.SyncTimeOfController)
        {
            return ConnectResultCode.Success;
        }

        progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.SynchronizeTime));
        var errorCode = _internalApi.RequestSetSystemTime(new SetSystemTimeCall { SystemTime = DateTime.Now }, cancellationToken, out _);
        if (errorCode == ErrorCode.Cancellation)
        {
            return ConnectResultCode.Cancelled;
        }

        // A failed time write does not stop the connect; the difference measured earlier is kept.
        if (errorCode == ErrorCode.Success)
        {
            _context.TimeDifference = TimeSpan.Zero;
        }

        return ConnectResultCode.Success;
    }

    /// <summary>
    /// Logs in with the user code of the arguments. Without credentials, or with refused ones when
    /// they may be ignored, the connection goes on with the lowest permission.
    /// </summary>
    private ConnectResultCode ConnectLoginUser(ConnectArguments arguments, EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken, out Permission resultPermission)
    {
        // The default is the lowest permission, so every early return leaves it in place.
        resultPermission = Permission.Everyone;
        if (arguments.LoginCredentials is not UserCodeCredentials credentials)
        {
            return ConnectResultCode.Success;
        }

        progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.Authenticate));
        // The access rights call takes a short, so a code outside its range, e.g. 40000, is
        // rejected or ignored without asking the controller.
        if (credentials.UserCode is > short.MaxValue or < short.MinValue)
        {
            return arguments.DoIgnoreInvalidCredentials ? ConnectResultCode.Success : ConnectResultCode.InvalidLoginCredentials;
        }

        var errorCode = _internalApi.RequestGetAccessRights(new GetAccessRightsCall { Code = (short)credentials.UserCode }, cancellationToken, out var reply);
        if (errorCode != ErrorCode.Success)
        {
            return errorCode == ErrorCode.Cancellation ? ConnectResultCode.Cancelled : ConnectResultCode.ConnectionLost;
        }

        // A Nobody reply means the code was refused.
        if (reply.Permission == ProtocolImpl.Permission.Nobody)
        {
            return arguments.DoIgnoreInvalidCredentials ? ConnectResultCode.Success : ConnectResultCode.InvalidLoginCredentials;
        }

        resultPermission = reply.Permission.ToCommonType();
        return ConnectResultCode.Success;
    }

    /// <summary>
    /// Downloads the lists the client is built from, each only when it is not cached, plus the
    /// parameter list (it carries the current parameter values), the error log and the counter
    /// table.
    /// </summary>
    private ConnectResultCode ConnectLoadRequiredData(EventHandler<ConnectProgressEventArgs> progressEventHandler, out IReadOnlyList<ParameterListEntryReply> allParameterValues, CancellationToken cancellationToken)
    {
        allParameterValues = null;

        progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.LoadMenu));
        // Each LoadList call skips the download when the cache already holds that list.
        var result = LoadList(_cacheDao.HasMenuEntries, (out List<MenuListEntryReply> x) => _internalApi.RequestMenuEntryList(cancellationToken, out x), _cacheDao.TrySetMenuEntries, cancellationToken);
        if (result != ConnectResultCode.Success)
        {
            return result;
        }

        progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.LoadValueInformation));
        // Unlike the other lists, the parameter list is requested whether or not it is cached.
        var errorCode = _internalApi.RequestParameterMetaInfoList(cancellationToken, out var parameterEntries);
        if (errorCode != ErrorCode.Success || !_cacheDao.TrySetParameterEntries(parameterEntries))
        {
            return ToConnectResult(errorCode);
        }

        // The internal API is told which parameter ids hold free text.
        _internalApi.SetFreeTextStringParameterIdsHint(parameterEntries.Where(x => x.IsStringParameter).Select(x => x.Id).ToList());
        allParameterValues = parameterEntries;

        // Each later list is loaded only while every earlier one succeeded, and unit texts only
        // when the controller supports unit lists.
        result = LoadList(_cacheDao.HasCurrentValuesEntries, (out List<CurrentValuesListEntryReply> x) => _internalApi.RequestCurrentValuesMetaInfoList(cancellationToken, out x), _cacheDao.TrySetCurrentValueEntries, cancellationToken);
        if (result == ConnectResultCode.Success)
        {
            result = LoadList(_cacheDao.HasStringParameterTexts, (out List<StringParameterTextsListEntryReply> x) => _internalApi.RequestStringParameterTextsList(cancellationToken, out x), _cacheDao.TrySetStringParameterTexts, cancellationToken);
        }

        if (result == ConnectResultCode.Success)
        {
            result = LoadList(_cacheDao.HasInfoTexts, (out List<InfoTextListEntryReply> x) => _internalApi.RequestInfoTextsList(cancellationToken, out x), _cacheDao.TrySetInfoTexts, cancellationToken);
        }

        if (result == ConnectResultCode.Success && _context.IsUnitListsSupported)
        {
            result = LoadList(_cacheDao.HasUnitTexts, (out List<UnitTextsListEntryReply> x) => _internalApi.RequestUnitTextsList(cancellationToken, out x), _cacheDao.TrySetUnitTexts, cancellationToken);
        }

        if (result != ConnectResultCode.Success)
        {
            return result;
        }

        // The counter table is optional: a failed request is logged, and the connect goes on.
        if (_internalApi.IsCommandSupported(MessageBuilderDefs.CommandId.GetInternalCounter, false))
        {
            errorCode = _internalApi.RequestGetCountersArray(new GetCountersArrayCall(), cancellationToken, out var counters);
            if (errorCode == ErrorCode.Success)
            {
                _internalApi.SetCounterLookupTableInformation(counters.IdMappings.Select(x => (x.Id, x.RawValue)).ToList());
            }
            else
            {
                _logger.Warn($"[{nameof(ConnectLoadRequiredData)}] Counter table not loaded. ErrorCode={errorCode}");
            }
        }

        progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.LoadLogs));
        // The error log is required: a failed request ends the step.
        errorCode = _internalApi.RequestErrorsList(cancellationToken, out var errorEntries);
        if (errorCode != ErrorCode.Success)
        {
            return ToConnectResult(errorCode);
        }

        _cacheDao.TrySetLogEntries(GetLogsEntries(errorEntries).ToList());
        return ConnectResultCode.Success;
    }

    /// <summary>
    /// A delegate is needed because Func cannot declare an out parameter.
    /// </summary>
    private delegate ErrorCode ListRequest<T>(out List<T> entries);

    /// <summary>
    /// A cached list returns Success with no request. A failed request is mapped through
    /// ToConnectResult, and a failed store gives UnknownError. Cancellation is checked only after
    /// the list was stored.
    /// </summary>
    private ConnectResultCode LoadList<T>(Func<bool> isCached, ListRequest<T> request, Func<List<T>, bool> store, CancellationToken cancellationToken)
    {
        if (isCached())
        {
            return ConnectResultCode.Success;
        }

        var errorCode = request(out var entries);
        if (errorCode != ErrorCode.Success)
        {
            return ToConnectResult(errorCode);
        }

        if (!store(entries))
        {
            _logger.Error($"Failed to cache the downloaded {typeof(T).Name} list.");
            return ConnectResultCode.UnknownError;
        }

        return cancellationToken.IsCancellationRequested ? ConnectResultCode.Cancelled : ConnectResultCode.Success;
    }

    /// <summary>
    /// Timeout counts as a lost connection and any other failure as a protocol error, e.g.
    /// UnknownError maps to ProtocolError.
    /// </summary>
    private static ConnectResultCode ToConnectResult(ErrorCode errorCode) => errorCode switch
    {
        ErrorCode.Success => ConnectResultCode.Success,
        ErrorCode.Cancellation => ConnectResultCode.Cancelled,
        ErrorCode.Timeout => ConnectResultCode.ConnectionLost,
        _ => ConnectResultCode.ProtocolError,
    };

    /// <summary>
    /// Every value the user can see is loaded once at the connect.
    /// </summary>
    private IReadOnlyList<string> ConnectGetInitialValueIdsToLoad()
    {
        // The lock guards the descriptor list, which may be replaced meanwhile; while it is null,
        // nothing is loaded.
        lock (_availableValuesDescriptorsLock)
        {
            return _availableValueDescriptors?.Select(x => x.Id).ToList() ?? new List<string>(0);
        }
    }

    /// <summary>
    /// Parameter values come from the downloaded parameter list; the rest is requested. The values
    /// go into the data service cache.
    /// </summary>
    private ConnectResultCode ConnectLoadInitialValues(EventHandler<ConnectProgressEventArgs> progressEventHandler, IReadOnlyList<string> valueIdsToLoad, IReadOnlyList<ParameterListEntryReply> allParameterValues, CancellationToken cancellationToken)
    {
        progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.LoadValues));
        // Grouping by id and keeping the first entry stops duplicate parameter ids from throwing
        // in ToDictionary.
        var parameters = allParameterValues?.GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First()) ?? new Dictionary<ushort, ParameterListEntryReply>();
        var values = new List<IValue>(valueIdsToLoad.Count);
        var idsToRequest = new List<string>(valueIdsToLoad.Count);
        foreach (var id in valueIdsToLoad)
        {
            // The parameter list supplies a value only when the id parses, its category is
            // Parameter, the id is in the list, and the conversion yields a value; any other id is
            // requested.
            if (UniqueIdUtil.TryGetFromUniqueId(id, out var displayType, out var rawId)
                && UniqueIdUtil.GetCategory(displayType) == ValueCategory.Parameter
                && parameters.TryGetValue(rawId, out var parameter)
                && _internalApi.ConvertRawValue(displayType, parameter.RawValue, rawId) is { } value)
            {
                values.Add(value);
            }
            else
            {
                idsToRequest.Add(id);
            }
        }

        if (idsToRequest.Count > 0)
        {
            var errorCode = _internalApi.GetValues(idsToRequest, out var requestedValues, cancellationToken);
            // Cancellation and timeout abort the connect. Other errors are only logged, and the
            // values gathered so far are still used.
            if (errorCode is ErrorCode.Cancellation or ErrorCode.Timeout)
            {
                return ToConnectResult(errorCode);
            }

            if (errorCode == ErrorCode.Success)
            {
                values.AddRange(requestedValues);
            }
            else
            {
                _logger.Warn($"[{nameof(ConnectLoadInitialValues)}] Not every initial value was loaded. ErrorCode={errorCode}");
            }
        }

        // Even a partial set of values reaches the data service cache, if a data service exists.
        _dataService?.OnValueUpdatesReceived(values);
        lock (_context.SyncRoot)
        {
            // Only Started moves to AfterInitialize; any other state is left as it is.
            if (_context.InitialConnectStatus == InitialConnectStates.Started)
            {
                _context.InitialConnectStatus = InitialConnectStates.AfterInitialize;
            }
        }

        return ConnectResultCode.Success;
    }
}
