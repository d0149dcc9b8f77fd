/*
 * Handles each high-level client request by turning it into one or more calls on the internal
 * legacy protocol API. After each call the returned ErrorCode is checked, and any failure becomes
 * a response status through EnumConversionUtil. Replies are mapped back to common response types,
 * mostly through enum conversions in both directions. Some handlers also change shared client
 * state: forced values go into a lock-guarded list, forcing changes raise an event, a verified
 * time change stores the boiler's time offset, and values read on demand feed the data service
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common.Util;
using Communication.Common.Api;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Reset;
using Communication.Common.Api.Requests.System;
using Communication.Common.Client;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Configuration;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Legacy.Caching;
using Communication.Legacy.Ibn;
using Communication.Legacy.InternalApi;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.Service;
using Communication.Legacy.State;
using Communication.Legacy.Util;
using log4net;
using AnalogOutputValue = Communication.Common.Values.Concrete.AnalogOutputValue;
using CustomerInformation = Communication.Common.Api.Requests.Info.CustomerInformation;
using DigitalValue = Communication.Common.Values.Concrete.DigitalValue;
using ManualOperationValue = Communication.Common.Values.Concrete.ManualOperationValue;
using Permission = Communication.Common.Api.Requests.Permission;
using TextId = Communication.Common.Data.Text.TextId;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.Client;

internal sealed partial class ApiClient : IApiClient
{
    /// <summary>
    /// Forces one value in three checked stages: feature support, forcing enabled, then value type.
    /// Only after all three pass is the value written. A write that succeeds but comes back with a
    /// different value still counts as success; the response's flag then reports the mismatch.
    /// </summary>
    public ForceValueResponse ProcessRequest(ForceValueRequest request)
    {
        if (!IsFeatureSupported(IBoilerApi.ApiFeature.ValueForcing))
        {
            _logger.Warn("Tried to enable forcing although it is not supported.");
            return new ForceValueResponse(ResponseState.StatusCode.BadRequestValue);
        }

        // The feature check runs first, so a boiler without forcing support reports
        // BadRequestValue even when IsForcingEnabled is false.
        if (!IsForcingEnabled)
        {
            _logger.Warn("Tried to force value, although forcing was not enabled.");
            return new ForceValueResponse(ResponseState.StatusCode.ForcingNotEnabled);
        }

        IValue desiredValue = request.NewValue;
        // Only digital, analog output and manual operation values can be forced; any other IValue
        // type is rejected before anything is sent.
        if (!(desiredValue is DigitalValue || desiredValue is AnalogOutputValue || desiredValue is ManualOperationValue))
        {
            _logger.Error("Tried to force value which is not a forcable value!");
            return new ForceValueResponse(ResponseState.StatusCode.UnexpectedException);
        }

        // On failure, nothing is recorded in _forcedValues and the data service is not notified.
        ErrorCode setValueResult = _internalApi.SetValue(request.NewValue, request.CancellationToken, out IValue forcedValue);
        if (setValueResult != ErrorCode.Ok)
        {
            return new ForceValueResponse(EnumConversionUtil.ToResponseCode(setValueResult));
        }

        // _forcedValues is created lazily and shared with other members, so both its creation and
        // each Add happen under _forcedValuesLock. The requested value is recorded here, not the
        // value the boiler returned.
        lock (_forcedValuesLock)
        {
            if (_forcedValues == null)
            {
                _forcedValues = new List<IValue>();
            }

            _forcedValues.Add(desiredValue);
        }

        // The boiler may return a value that differs from the one sent. The returned value is what
        // gets published and returned.
        bool returnedValueIsSentValue = Equals(request.NewValue, forcedValue);
        if (!returnedValueIsSentValue)
        {
            _logger.Warn("Returned value (force value) differs from sent value.");
        }

        // The data service cache gets the value the boiler returned, so later cached reads match
        // the device.
        _dataService?.OnValueUpdateReceived(forcedValue);

        return new ForceValueResponse(forcedValue, returnedValueIsSentValue);
    }

    /// <summary>
    /// Toggles forcing on the boiler. The local IsForcingEnabled flag follows the state in the
    /// reply, not the state that was requested.
    /// </summary>
    public EnableForcingResponse ProcessRequest(EnableForcingRequest request)
    {
        // Reset forced values first before deactivating.  When the forcing is activated, it
        // doesn't require any further steps from the client though.
        if (!request.ActivateForcing)
        {
            // If the reset fails, the method returns before SetForcing is sent, so forcing stays
            // enabled on the boiler.
            ErrorCode resetResult = ResetForcedValues();
            if (resetResult != ErrorCode.Ok)
            {
                _logger.Warn("Failed to reset values. Forcing will not be disabled.");
                return new EnableForcingResponse(EnumConversionUtil.ToResponseCode(resetResult));
            }
        }

        // Disable or enable the forcing via the SetForcing command.
        SetForcingCall call = new SetForcingCall { Enabled = request.ActivateForcing };
        ErrorCode enableForcingResult = _internalApi.RequestSetForcing(call, request.CancellationToken, out SetForcingReply setForcingReply);
        if (enableForcingResult != ErrorCode.Ok)
        {
            return new EnableForcingResponse(EnumConversionUtil.ToResponseCode(enableForcingResult));
        }

        // The reply's IsEnabled is used because the boiler may not take the requested state. The
        // change event fires only when the local flag actually changes, so repeated requests for
        // the same state raise no event.
        bool isEnabled = setForcingReply.IsEnabled;
        if (IsForcingEnabled != isEnabled)
        {
            IsForcingEnabled = isEnabled;
            OnForcingEnabledChanged?.Invoke(this, new ForcingEnabledChangedEventArgs(isEnabled));
        }

        return new EnableForcingResponse(setForcingReply.IsEnabled);
    }

    public GetLanguageFileResponse ProcessRequest(GetLanguageFileRequest request)
    {
        // Any failure to load the language texts is reported as UnknownError, with no detail from
        // the underlying error.
        if (GetLanguageFileTexts(out Dictionary<TextId, string> texts))
        {
            return new GetLanguageFileResponse(texts);
        }

        return new GetLanguageFileResponse(ResponseState.StatusCode.UnknownError);
    }

    /// <summary>
    /// Reads the main version together with the system time, then probes up to seven touch version
    /// slots, one request per slot id.
    /// </summary>
    public GetVersionsResponse ProcessRequest(GetVersionsRequest request)
    {
        // Slot ids 0 through 6 are queried, and this value also sets the list's initial capacity.
        const int maximumTouchVersionsCount = 7;

        ErrorCode errorCode =
            _internalApi.RequestGetVersionAndSystemTime(request.CancellationToken, out VersionAndSystemTimeReply versionReply);

        if (errorCode != ErrorCode.Ok)
        {
            return new GetVersionsResponse(EnumConversionUtil.ToResponseCode(errorCode));
        }

        List<Version> touchVersions = new List<Version>(maximumTouchVersionsCount);
        // When the boiler doesn't support GetTouchVersion, the main version is returned with an
        // empty default ArraySegment and no touch requests are sent.
        if (!_internalApi.IsCommandSupported(MessageBuilderDefs.CommandId.GetTouchVersion, true))
        {
            return new GetVersionsResponse(versionReply.Version, default(ArraySegment<Version>));
        }

        for (byte touchVersionId = 0; touchVersionId < maximumTouchVersionsCount; touchVersionId++)
        {
            TouchVersionCall touchVersionCall = new TouchVersionCall { TouchId = touchVersionId };
            errorCode = _internalApi.RequestGetTouchVersions(touchVersionCall, request.CancellationToken,
                out TouchVersionReply touchVersionReply);

            // On a timeout the remaining touch versions are skipped, the versions already known are still returned.
            if (errorCode == ErrorCode.Timeout)
            {
                _logger.Warn("Requesting the touch version(s) timed out (not supported although it should be?). Skipping touch versions...");
                break;
            }

            // A zero version marks an empty slot and is left out. For example, if only slots 0 and
            // 2 report versions, the list ends with two entries.
            if (touchVersionReply.Version != Version.ZeroVersion)
            {
                touchVersions.Add(touchVersionReply.Version);
            }
        }

        // Shrinks the capacity of 7 down to the number of versions actually found.
        touchVersions.TrimExcess();

        return new GetVersionsResponse(versionReply.Version, touchVersions);
    }

    /// <summary>
    /// Builds the customer and boiler information from a single ID reply. The customer details
    /// themselves come from RequestCustomerInformation, keyed by the customer number in that reply.
    /// </summary>
    public GetCustomerInfoResponse ProcessRequest(GetCustomerInfoRequest request)
    {
        ErrorCode errorCode = _internalApi.RequestGetCustomerAndBoilerIds(request.CancellationToken,
            out CustomerAndBoilerIdsReply customerAndBoilerIdsReply);

        if (errorCode != ErrorCode.Ok)
        {
            return new GetCustomerInfoResponse(EnumConversionUtil.ToResponseCode(errorCode));
        }

        CustomerInformation customerInformation = RequestCustomerInformation(Convert.ToInt64(customerAndBoilerIdsReply.CustomerNumber));

        BoilerInformation boilerInformation = new BoilerInformation
        {
            BoilerId = Convert.ToInt64(customerAndBoilerIdsReply.BoilerNumber)
        };

        // ManufacturerId is set only when the reply carries an equipment number; otherwise it
        // keeps the BoilerInformation default.
        if (customerAndBoilerIdsReply.IncludesEquipmentNumberSap)
        {
            boilerInformation.ManufacturerId = Convert.ToInt64(customerAndBoilerIdsReply.EquipmentNumberSap);
        }

        return new GetCustomerInfoResponse(customerInformation, boilerInformation);
    }

    /// <summary>
    /// Writes the customer and boiler numbers first, then the customer information. If the second
    /// step fails, the numbers already written on the boiler stay changed.
    /// </summary>
    public SetCustomerInfoResponse ProcessRequest(SetCustomerInfoRequest request)
    {
        SetCustomerInfoCheckArguments(request);

        // A missing CustomerInformation or a customer number of -1 both mean "keep the current
        // number". That number is then read from the boiler so the set call can send it back
        // unchanged.
        long customerNumber = request.CustomerInformation?.CustomerNumber ?? -1;
        if (customerNumber == -1)
        {
            ErrorCode customerAndBoilerIdsResult =
                _internalApi.RequestGetCustomerAndBoilerIds(request.CancellationToken,
                    out CustomerAndBoilerIdsReply customerAndBoilerIdsReply);

            if (customerAndBoilerIdsResult != ErrorCode.Ok)
            {
                _logger.Error("Failed to request current customer number.");
                return new SetCustomerInfoResponse(EnumConversionUtil.ToResponseCode(customerAndBoilerIdsResult));
            }

            customerNumber = customerAndBoilerIdsReply.CustomerNumber;
        }

        // A ManufacturerId of -1 means "none" and is sent as 0. The response path below reverses
        // this by leaving ManufacturerId unset when the reply holds 0.
        long equipmentNumberSap = request.BoilerInformation.ManufacturerId == -1
            ? 0
            : request.BoilerInformation.ManufacturerId;

        // Convert.ToUInt32 throws OverflowException for negative values or values above
        // uint.MaxValue. An out-of-range boiler id, for example, escapes as an exception instead
        // of a status code.
        SetCustomerAndBoilerIdsCall setCustomerAndBoilerIdsCall = new SetCustomerAndBoilerIdsCall
        {
            CustomerNumber = Convert.ToUInt32(customerNumber),
            BoilerNumber = Convert.ToUInt32(request.BoilerInformation.BoilerId),
            EquipmentNumberSap = Convert.ToUInt32(equipmentNumberSap)
        };

        ErrorCode setCustomerAndBoilerIdsResult =
            _internalApi.RequestSetCustomerAndBoilerIds(setCustomerAndBoilerIdsCall, request.CancellationToken,
                out CustomerAndBoilerIdsReply reply);

        if (setCustomerAndBoilerIdsResult != ErrorCode.Ok)
        {
            return new SetCustomerInfoResponse(EnumConversionUtil.ToResponseCode(setCustomerAndBoilerIdsResult));
        }

        ErrorCode setCustomerInformationResult = SetCustomerInformation(request.CustomerInformation);
        if (setCustomerInformationResult != ErrorCode.Ok)
        {
            return new SetCustomerInfoResponse(EnumConversionUtil.ToResponseCode(setCustomerInformationResult));
        }

        // The response customer information carries only the number echoed by the boiler, not the
        // other fields from the request.
        CustomerInformation responseCustomerInformation = new CustomerInformation();
        responseCustomerInformation.CustomerNumber = Convert.ToInt64(reply.CustomerNumber);

        BoilerInformation responseBoilerInformation = new BoilerInformation
        {
            BoilerId = Convert.ToInt64(reply.BoilerNumber)
        };

        if (reply.EquipmentNumberSap != 0)
        {
            responseBoilerInformation.ManufacturerId = Convert.ToInt64(reply.EquipmentNumberSap);
        }

        return new SetCustomerInfoResponse(responseCustomerInformation, responseBoilerInformation);
    }

    /// <summary>
    /// Serves error log entries only from the cache and never queries the boiler. Cancellation is
    /// checked once, up front.
    /// </summary>
    public GetErrorLogsResponse ProcessRequest(GetErrorLogsRequest request)
    {
        if (request.CancellationToken.IsCancellationRequested)
        {
            _logger.Debug("Processing error log entries was cancelled.");
            return new GetErrorLogsResponse(EnumConversionUtil.ToResponseCode(ErrorCode.Cancellation));
        }

        // An empty cache is a valid result and yields an empty list. This is kept apart from the
        // case below, where entries were reported but could not be read.
        if (!_cacheDao.HasLogEntries())
        {
            return new GetErrorLogsResponse(new List<ErrorLogEntry>(0));
        }

        if (!_cacheDao.TryGetLogEntries(out IList<ErrorLogEntry> logEntries))
        {
            _logger.Error("Error log entries cache was unexpected empty");
            return new GetErrorLogsResponse(EnumConversionUtil.ToResponseCode(ErrorCode.UnknownError));
        }

        // ToList copies the entries, so the response does not share the cached list instance.
        return new GetErrorLogsResponse(logEntries.ToList());
    }

    /// <summary>
    /// Converts raw error list replies into ErrorLogEntry objects. The group and severity are
    /// decoded from the area/type flags, and the event flags from the status byte.
    /// </summary>
    private IReadOnlyList<ErrorLogEntry> GetLogsEntries(IList<ErrorListEntryReply> entries)
    {
        List<ErrorLogEntry> responseEntries = new List<ErrorLogEntry>(entries.Count);
        for (int i = 0; i < entries.Count; ++i)
        {
            ErrorListEntryReply errorListEntry = entries[i];

            bool wasGroupExtractionSuccessful = _internalApi.TryGetGroupFromAreaTypeFlags(errorListEntry.AreaTypeFlags, out ErrorGroup group);
            bool wasSeverityExtractionSuccessful = _internalApi.TryGetSeverityFromAreaTypeFlags(errorListEntry.AreaTypeFlags, out Severity severity);
            bool wasEventFlagsExtractionSuccessful = Rs232ProtocolApi.TryGetEventFlagsFromAreaTypeFlags(errorListEntry.Status, out ErrorLogEventFlags eventFlags);
            // A failed decode is only logged; the entry is still added, using whatever value the
            // out parameter holds.
            if (!wasGroupExtractionSuccessful || !wasSeverityExtractionSuccessful || !wasEventFlagsExtractionSuccessful)
            {
                _logger.Warn($"Error log entry conversion error. Group: {wasGroupExtractionSuccessful}, Severity: {severity}, Event Flags: {wasEventFlagsExtractionSuccessful}" +
                             $"\nArea/Type flags: {((byte)errorListEntry.AreaTypeFlags).ToHexString()}" +
                             $"\nEvent: {((byte)errorListEntry.Status).ToHexString()}" +
                             $"\nError-Nr: {errorListEntry.ErrorNr}" +
                             $"\nTimestamp: {errorListEntry.ErrorTimeStamp}" +
                             $"\nError-Text: {errorListEntry.ErrorText}");
            }

            // Only the Gone status marks an entry solved and only Ack marks it acknowledged. Any
            // other status leaves both flags false.
            bool isSolved = errorListEntry.Status == ErrorEvent.Gone;
            bool isAcknowledged = errorListEntry.Status == ErrorEvent.Ack;
            Error error = new Error(new ErrorEntryKey { Group = group, Id = (int)errorListEntry.ErrorNr }, severity,
                errorListEntry.ErrorTimeStamp, isSolved, isAcknowledged);
            ErrorLogEntry responseEntry = new ErrorLogEntry(error, errorListEntry.ErrorTimeStamp,
                eventFlags, errorListEntry.ErrorText);

            responseEntries.Add(responseEntry);
        }

        return responseEntries;
    }

    /// <summary>
    /// Acknowledges one error on the boiler. An ErrorKey outside the ushort range throws
    /// ArgumentException instead of returning an error status.
    /// </summary>
    public AcknowledgeErrorResponse ProcessRequest(AcknowledgeErrorRequest request)
    {
        if (request.ErrorKey == null || request.ErrorKey.Id < 0 || request.ErrorKey.Id > ushort.MaxValue)
        {
            throw new ArgumentException($"Error key was null or key was outside the range [{ushort.MinValue}-{ushort.MaxValue}]!");
        }

        // The protocol field is a signed short, so the id is first narrowed to ushort and then
        // reinterpreted bit for bit. For example, id 40000 is sent as -25536, while ids up to
        // 32767 pass through unchanged.
        AcknowledgeErrorCall call = new AcknowledgeErrorCall { ErrorId = unchecked((short)(ushort)request.ErrorKey.Id) };

        ErrorCode requestResult = _internalApi.RequestAcknowledgeError(call, request.CancellationToken, out AcknowledgeErrorReply reply);
        if (requestResult != ErrorCode.Ok)
        {
            return new AcknowledgeErrorResponse(EnumConversionUtil.ToResponseCode(requestResult));
        }

        // The acknowledgement counts as successful only when the boiler echoes the same id that
        // was sent.
        return new AcknowledgeErrorResponse(reply.ErrorId == call.ErrorId);
    }

    public GetSystemDateTimeResponse ProcessRequest(GetSystemDateTimeRequest request)
    {
        // Uses the same request as GetVersions, so the version read here is ignored and only the
        // system time is used.
        ErrorCode result =
            _internalApi.RequestGetVersionAndSystemTime(request.CancellationToken,
                out VersionAndSystemTimeReply reply);

        if (result != ErrorCode.Ok)
        {
            return new GetSystemDateTimeResponse(EnumConversionUtil.ToResponseCode(result));
        }

        return new GetSystemDateTimeResponse(reply.SystemTime);
    }

    public SetSystemDateTimeResponse ProcessRequest(SetSystemDateTimeRequest request)
    {
        SetSystemTimeCall call = new SetSystemTimeCall
        {
            SystemTime = request.NewTime
        };

        // Sets the boiler clock, then reads it back to confirm the change. The reply to the set
        // call is discarded.
        ErrorCode result = _internalApi.RequestSetSystemTime(call, request.CancellationToken, out _);
        if (result != ErrorCode.Ok)
        {
            return new SetSystemDateTimeResponse(EnumConversionUtil.ToResponseCode(result));
        }

        // We are now trying to verify that the time of the boiler has been changed.  Due to an
        // (unknown) delay between the acceptance of the time change and the actual change, we are
        // querying the boiler in a loop for his time until we (1) can verify the change, (2) cannot
        // verify the change within the time limit.  If the change is done, the loop is exited,
        // otherwise if the requests fail, then the request failed and an error will be returned to
        // the client code.
        const int retries = 7;
        GetSystemDateTimeResponse dateTimeResponse;
        int i = 0;
        bool changeVerified = false;

        do
        {
            // Wait a short until querying for the updated time.
            Thread.Sleep(500);
            // Each retry goes through the public GetSystemDateTime handler with the caller's
            // cancellation token. The loop runs at most 7 times with a 500 ms pause before each
            // read, about 3.5 seconds in total.
            dateTimeResponse = ProcessRequest(new GetSystemDateTimeRequest(request.CancellationToken));

            if (dateTimeResponse.StatusCode == ResponseState.StatusCode.Ok)
            {
                // If the time of the boiler is within 5 seconds of the time that was sent, we
                // assume the time of the controller has been changed
                if (Math.Abs(dateTimeResponse.DateTime.Subtract(request.NewTime).TotalSeconds) <= 5)
                {
                    changeVerified = true;
                    // TimeDifference is only updated when the change is verified; an unverified
                    // attempt leaves the earlier value in place.
                    _context.TimeDifference = dateTimeResponse.DateTime.Subtract(request.NewTime);
                }
            }

            i++;
        }
        while (!changeVerified && i < retries);

        // Only the last read decides the outcome. If it succeeded but never came within 5 seconds,
        // the boiler's current time is returned with an Ok status.
        if (dateTimeResponse.StatusCode != ResponseState.StatusCode.Ok)
        {
            return new SetSystemDateTimeResponse(dateTimeResponse.StatusCode);
        }

        return new SetSystemDateTimeResponse(dateTimeResponse.DateTime);
    }

    /// <summary>
    /// Asks the boiler to restore defaults with the chosen method, mapped to the legacy enum.
    /// </summary>
    public ResetResponse ProcessRequest(ResetRequest request)
    {
        SetDefaultValuesCall call = new SetDefaultValuesCall
        {
            Method = EnumConversionUtil.ToLegacyType(request.Method)
        };

        ErrorCode result = _internalApi.RequestSetToDefaultValues(call, request.CancellationToken, out SetDefaultValuesReply reply);
        if (result != ErrorCode.Ok)
        {
            return new ResetResponse(EnumConversionUtil.ToResponseCode(result));
        }

        // Defaults may change the boiler configuration, so a configuration check is scheduled
        // after every successful call, even when the reply reports the reset as not accepted.
        ScheduleCheckForUpdatedConfiguration(false, false);
        // The method in the reply, not the one in the request, is reported back, along with the
        // boiler's acceptance flag.
        return new ResetResponse(EnumConversionUtil.ToCommonType(reply.Method), reply.WasAccepted);
    }

    /// <summary>
    /// Changes the boiler's text language. A transport failure becomes a status code, while a
    /// refusal by the boiler is returned through WasSuccessful.
    /// </summary>
    public SetBoilerLanguageResponse ProcessRequest(SetBoilerLanguageRequest request)
    {
        SetControllerLanguageCall call = new SetControllerLanguageCall
        {
            Language = EnumConversionUtil.ToLegacyType(request.Language)
        };

        ErrorCode result = _internalApi.RequestSetTextsLanguage(call, request.CancellationToken, out SetControllerLanguageReply reply);
        if (result != ErrorCode.Ok)
        {
            return new SetBoilerLanguageResponse(EnumConversionUtil.ToResponseCode(result));
        }
        // The language is taken from the reply, so the caller sees the language the boiler
        // actually reports.
        return new SetBoilerLanguageResponse(EnumConversionUtil.ToCommonType(reply.Language), reply.WasSuccessful);
    }

    /// <summary>
    /// Switches the boiler on or off remotely. The response reports the system state the boiler
    /// returns, which may differ from the requested one.
    /// </summary>
    public RemoteControlResponse ProcessRequest(RemoteControlRequest request)
    {
        BoilerRemoteControlCall boilerRemoteControlCall = new BoilerRemoteControlCall
        {
            OnOff = EnumConversionUtil.ToLegacyType(request.State)
        };

        ErrorCode boilerRemoteControlResult = _internalApi.RequestRemoteControl(boilerRemoteControlCall,
            request.CancellationToken, out BoilerRemoteControlReply boilerRemoteControlReply);
        if (boilerRemoteControlResult != ErrorCode.Ok)
        {
            return new RemoteControlResponse(EnumConversionUtil.ToResponseCode(boilerRemoteControlResult));
        }

        return new RemoteControlResponse(EnumConversionUtil.ToCommonType(boilerRemoteControlReply.SystemState));
    }

    /// <summary>
    /// Simulates a master display button press for the chosen function and returns the function the
    /// boiler echoes.
    /// </summary>
    public TriggerFunctionResponse ProcessRequest(TriggerFunctionRequest request)
    {
        TriggerMasterDisplayButtonCall triggerMasterDisplayButtonCall = new TriggerMasterDisplayButtonCall
        {
            Function = EnumConversionUtil.ToLegacyType(request.Function)
        };

        ErrorCode triggerMasterDisplayButtonResult = _internalApi.RequestTriggerButton(
            triggerMasterDisplayButtonCall, request.CancellationToken,
            out TriggerMasterDisplayButtonReply triggerMasterDisplayButtonReply);

        if (triggerMasterDisplayButtonResult != ErrorCode.Ok)
        {
            return new TriggerFunctionResponse(EnumConversionUtil.ToResponseCode(triggerMasterDisplayButtonResult));
        }

        return new TriggerFunctionResponse(EnumConversionUtil.ToCommonType(triggerMasterDisplayButtonReply.Function));
    }

    /// <summary>
    /// Sends a release code, mapped to the legacy enum, and returns the code from the reply
    /// converted back.
    /// </summary>
    public SetBoilerReleaseCodeResponse ProcessRequest(SetBoilerReleaseCodeRequest request)
    {
        SetBoilerReleaseCall setBoilerReleaseCall = new SetBoilerReleaseCall
        {
            Code = EnumConversionUtil.ToLegacyType(request.ReleaseCode)
        };

        ErrorCode setBoilerReleaseResult = _internalApi.RequestSetReleaseCode(setBoilerReleaseCall,
            request.CancellationToken, out SetBoilerReleaseReply setBoilerReleaseReply);

        if (setBoilerReleaseResult != ErrorCode.Ok)
        {
            return new SetBoilerReleaseCodeResponse(EnumConversionUtil.ToResponseCode(setBoilerReleaseResult));
        }

        return new SetBoilerReleaseCodeResponse(EnumConversionUtil.ToCommonType(setBoilerReleaseReply.Code));
    }

    /// <summary>
    /// Builds the commissioning configuration from four sources: configuration codes and heating
    /// times from the boiler, value descriptors from the cache, and the parsed language file. The
    /// first source that fails ends the request.
    /// </summary>
    public GetSystemConfigurationResponse ProcessRequest(GetSystemConfigurationRequest request)
    {
        ErrorCode result = _internalApi.RequestConfigurationCodes(request.CancellationToken,
            out BoilerConfigurationReply boilerConfigurationReply);
        if (result != ErrorCode.Ok)
        {
            _logger.Error("[GetSystemConfiguration] Failed to request configuration codes.");
            return new GetSystemConfigurationResponse(EnumConversionUtil.ToResponseCode(result));
        }

        // The heating times request runs with CancellationToken.None, so cancelling the request
        // does not interrupt this step.
        result = _internalApi.RequestHeatingTimesList(CancellationToken.None, out List<HeatingTimeListEntryReply> heatingTimes);
        if (result != ErrorCode.Ok)
        {
            _logger.Error("[GetSystemConfiguration] Could not load heating times.");
            return new GetSystemConfigurationResponse(ResponseState.StatusCode.UnknownError);
        }

        if (!_cacheDao.TryGetValueDescriptors(out TreeNode<ValueDescriptorLegacyWrapper> valueDescriptors))
        {
            _logger.Error("[GetSystemConfiguration] Value descriptors were unexpectedly not available anymore.");
            return new GetSystemConfigurationResponse(ResponseState.StatusCode.UnknownError);
        }

        if (!GetLanguageFileTexts(out Dictionary<TextId, string> parsedLanguageFile))
        {
            _logger.Error("[GetSystemConfiguration] Could not load language file.");
            return new GetSystemConfigurationResponse(ResponseState.StatusCode.UnknownError);
        }

        // The builder resolves value ids through GetValueForIbnConfig, which can trigger more
        // boiler reads while menus are added or built.
        IbnConfigurationBuilder builder = new IbnConfigurationBuilder(_context.BoilerControllerType, GetValueForIbnConfig, _logger);
        // Menus are added for all three permission levels combined, so no menu is filtered out by
        // permission.
        builder.AddMenus(valueDescriptors, Permission.Administrator | Permission.User | Permission.Boss, parsedLanguageFile);
        builder.AddConfigurationCodes(boilerConfigurationReply.BoilerConfigurationCodes);
        builder.AddHeatingTimes(heatingTimes);

        // Build is the only step wrapped in a try block; an exception there becomes UnknownError,
        // while exceptions from the Add calls propagate.
        try
        {
            return new GetSystemConfigurationResponse(builder.Build());
        }
        catch (Exception e)
        {
            _logger.Error("[GetSystemConfiguration] Failed to build IBN configuration.", e);
            return new GetSystemConfigurationResponse(ResponseState.StatusCode.UnknownError);
        }
    }

    /// <summary>
    /// Resolves a single value for the configuration builder. The data service cache is tried
    /// first, and only on a miss is the value read from the boiler.
    /// </summary>
    private IValue GetValueForIbnConfig(string valueId)
    {
        // Blank ids yield null without any lookup, and the builder has to handle null results.
        if (string.IsNullOrWhiteSpace(valueId))
        {
            return null;
        }

        _dataService.TryGetCachedValue(valueId, out IValue value);
        if (value != null)
        {
            return value;
        }

        // Only the first returned value is used, since exactly one id was requested.
        ErrorCode errorCode = _internalApi.GetValues(new List<string> { valueId }, out IReadOnlyList<IValue> values, CancellationToken.None);
        if (errorCode == ErrorCode.Ok && values != null && values.Count > 0)
        {
            value = values[0];
            if (value != null)
            {
                // Values fetched here go into the data service cache, so a later request for the
                // same id is served from the cache.
                _dataService.OnValueUpdateReceived(value);
                return value;
            }
        }

        // Reaching this point means the read failed or returned nothing; the failure is not logged
        // here and shows up only as null.
        return null;
    }
}
