/*
 * Implements part of the legacy API client: teardown, resetting forced values, queuing routine and
 * configuration-check tasks through the connection proxy, detecting changes in configuration codes
 * and software version, mapping a configuration code to a boiler type, and serving ping, login,
 * logout, component, value-read and value-write requests. Most work goes through _internalApi,
 * whose ErrorCode result is turned into a response status with ToResponseCode. Two pieces of state
 * are shared across threads: _forcedValues under _forcedValuesLock and _boilerConfiguration under
 * _boilerConfigurationLock. Queued tasks run through Task.Run and log their exceptions instead of
 * throwing. Values the controller reports back after a write are passed to _dataService.
 */
using Communication.Common;
using Communication.Common.Api;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;
using Communication.Common.Connection.Proxy;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using AnalogOutputValue = Communication.Common.Values.Concrete.AnalogOutputValue;
using ResponseState = Communication.Common.Api.Requests.ResponseState;
using Communication.Legacy.Caching;
using Communication.Legacy.InternalApi;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.Service;
using Communication.Legacy.State;
using Communication.Legacy.Util;
using Common;
using Common.Util;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using MessageBuilderDefs = Communication.Legacy.ProtocolImpl.MessageBuilder.Common.MessageBuilderDefs;

namespace Communication.Legacy.Client;

internal sealed partial class ApiClient :
    IApiClient,
    IBoilerTriggeredMessageCallback
{
    /// <inheritdoc />
    public void Dispose()
    {
        // The handler is detached before the internal API is disposed, so status changes raised
        // during or after its teardown are not delivered to this client.
        if (_internalApi != null)
        {
            _internalApi.OnConnectionStatusChanged -= OnInternalApiConnectionStatusChanged;
        }

        _internalApi?.SafeDispose();
        // Each member is set to null after disposal, so a second Dispose call skips it through the
        // null-conditional calls.
        _internalApi = null;

        _cacheDao?.SafeDispose();
        _cacheDao = null;

        try
        {
            // The timer is stopped before it is disposed. A failure here is only logged, so the
            // timer and the connection proxy are still disposed.
            _scheduleRoutineRequestsTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
        catch (Exception ex)
        {
            _logger.Error("[Dispose] Failed to dispose the internal routine requests timer.", ex);
        }

        _scheduleRoutineRequestsTimer?.SafeDispose();
        _scheduleRoutineRequestsTimer = null;

        _connectionProxy?.SafeDispose();
        _connectionProxy = null;
    }

    /// <summary>
    /// Resets all forced values, stops forcing.
    /// </summary>
    /// <returns>The error code. Success if everything worked or if all values were already reset.</returns>
    private ErrorCode ResetForcedValues()
    {
        // When not connected, the method returns Timeout before reading the list, so every forced
        // value stays recorded.
        if (ConnectionStatus != ConnectionStatus.Connected)
        {
            return ErrorCode.Timeout;
        }

        List<IValue> forcedValuesCopy;
        lock (_forcedValuesLock)
        {
            if (_forcedValues == null || _forcedValues.Count == 0)
            {
                return ErrorCode.Success;
            }

            // The list is copied under the lock and reduced to one entry per Id, so each value is
            // reset once and the controller calls below run without holding the lock.
            forcedValuesCopy = _forcedValues
                .DistinctBy(x => x.Id)
                .ToList();
        }

        // Only a warning is logged; the reset continues even when forcing is disabled.
        if (!IsForcingEnabled)
        {
            _logger.Warn("Trying to reset forced values with disabled forcing.");
        }

        var resetValueIds = new List<string>(forcedValuesCopy.Count);

        for (var i = 0; i < forcedValuesCopy.Count; i++)
        {
            var value = forcedValuesCopy[i];
            // A fresh timestamp is taken for each value, so every reset value carries the time of
            // its own request.
            var timestampNow = _internalApi!.GetTimestampNow();

            // Only digital, analog output and manual operation values have a reset form: an
            // automatic value, or a manual operation value built with false and true. Any other
            // type yields null.
            IValue? resetValue = value switch
            {
                DigitalValue => DigitalValue.CreateAutomaticValue(value.Id, timestampNow, true),
                AnalogOutputValue => AnalogOutputValue.CreateAutomaticValue(value.Id, timestampNow, true),
                ManualOperationValue => new ManualOperationValue(value.Id, timestampNow, false, true),
                _ => null
            };

            // A value with no reset form is still added to the removal list, so it is dropped from
            // _forcedValues instead of being retried on every call.
            if (resetValue == null)
            {
                _logger.Warn("Tried to reset non-forcable value.");
                resetValueIds.Add(value.Id);
                continue;
            }

            _logger.Debug($"Resetting forced value {i + 1}/{forcedValuesCopy.Count}");
            // The call waits for the controller and cannot be cancelled, because
            // CancellationToken.None is passed.
            ErrorCode errorCode = _internalApi.SetValue(
                resetValue,
                CancellationToken.None,
                out IValue? actualResetValue);

            // Only a successful write marks the value for removal, and the value the controller
            // reports back is forwarded to the data service.
            if (errorCode == ErrorCode.Success)
            {
                if (actualResetValue != null)
                {
                    _dataService?.OnValueUpdateReceived(actualResetValue);
                }

                resetValueIds.Add(resetValue.Id);
            }
            else if (errorCode == ErrorCode.Timeout)
            {
                // A timeout stops the whole reset and returns before the removal block, so values
                // reset earlier in this call stay in _forcedValues. Any other error skips only
                // that value. For example, with three values where the second fails with a
                // non-timeout error, the first and third are removed, the second stays, and
                // Success is returned.
                _logger.Warn("Failed to reset value. Request timed out.");
                return ErrorCode.Timeout;
            }
        }

        // No value was reset, so the list is left as it is.
        if (resetValueIds.Count == 0)
        {
            return ErrorCode.Success;
        }

        lock (_forcedValuesLock)
        {
            // Removal is by Id, so every duplicate entry of a reset value is dropped, including
            // entries that were skipped by the DistinctBy copy.
            _forcedValues.RemoveAll(x => resetValueIds.Contains(x.Id));
            if (_forcedValues.Count == 0)
            {
                // An empty list is stored as null, which the early check at the top treats the
                // same as empty.
                _forcedValues = null;
                _logger.Debug("Reset all forced values.");
            }
        }

        return ErrorCode.Success;
    }

    /// <summary>
    /// The (object? c) signature suits a timer callback, and the argument is ignored. The internal
    /// task is started without being awaited, and the method returns at once.
    /// </summary>
    private void ScheduleRoutineRequest(object? c)
    {
        try
        {
            var request = new InternalTaskRequest(InternalTask.RoutineRequestsForControllers);
            // The task is discarded, so exceptions inside it are handled only by the inner catch
            // and never reach the caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ((IConnectionProxy)_connectionProxy!).ExecuteInternalTaskAsync(request).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Error("[ScheduleRoutineRequest] An error occurred for scheduled task.", ex);
                }
            });
        }
        catch (Exception ex)
        {
            // This outer catch covers failures while creating the request or starting the task,
            // before the proxy call runs.
            _logger.Error($"[ScheduleRoutineRequest] An error occurred: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Schedules the check for checking for an updated boiler configuration.
    /// </summary>
    /// <param name="doEnqueueRequest">
    /// If this parameter is true, the check will be scheduled before it is executed.
    /// If false, the check is executed directly.
    /// </param>
    /// <param name="doCheckVersion">
    /// If this parameter is true, the boiler controller's software version will be checked, too.
    /// If false, only the configuration codes will be checked.
    /// </param>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void ScheduleCheckForUpdatedConfiguration(
        bool doEnqueueRequest,
        bool doCheckVersion)
    {
        try
        {
            // The method is marked Synchronized, so on one instance only one thread at a time runs
            // it. On the direct path the whole check runs inside that lock, while the queued path
            // leaves the lock as soon as the task has been started.
            if (doEnqueueRequest)
            {
                var request = new InternalTaskRequest(InternalTask.CheckForUpdatedConfiguration);
                // The version flag travels with the queued task in its parameter dictionary under
                // INTERNAL_TASK_PARAM_CHECK_SW_VERSION.
                request.Params.Add(INTERNAL_TASK_PARAM_CHECK_SW_VERSION, doCheckVersion);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await ((IConnectionProxy)_connectionProxy!).ExecuteInternalTaskAsync(request).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("[ScheduleCheckForUpdatedConfiguration] An error occurred for scheduled task.", ex);
                    }
                });
                // The queued path returns without waiting for the check, so the caller gets no
                // result and does not see failures.
                return;
            }

            // On the direct path, exceptions from the check are caught and logged below, never
            // rethrown.
            DoCheckForUpdatedConfiguration(doCheckVersion);
        }
        catch (Exception ex)
        {
            _logger.Error("[ScheduleCheckForUpdatedConfiguration] An error occurred.", ex);
        }
    }

    /// <summary>
    /// Performs the check for updated boiler configuration.
    /// </summary>
    /// <param name="doCheckVersion">
    /// If this parameter is true, the boiler controller's software version will be checked, too.
    /// If false, only the configuration codes will be checked.
    /// </param>
    private void DoCheckForUpdatedConfiguration(
        bool doCheckVersion)
    {
        // The version known before this check is the baseline; if the version is not re-read
        // below, it is compared with itself and counts as unchanged.
        var swVersion = _context.ConnectedBoilerVersion;
        // The old codes come from the cache or, if the cache is empty, from a fresh controller
        // request. A null result is logged, but the check goes on.
        var oldConfigurationCodes = GetBoilerConfigurationCodes();
        if (oldConfigurationCodes == null)
        {
            _logger.Error("[DoCheckForUpdatedConfiguration] Cached config was null.");
        }

        var newSoftwareVersion = swVersion;
        if (doCheckVersion)
        {
            ErrorCode softwareVersionErrorCode = _internalApi!.RequestGetVersionAndSystemTime(
                CancellationToken.None,
                out VersionAndSystemTimeReply versionAndSystemTimeReply);

            // Success and NotSupported both count as a usable reply, and the version is taken from
            // the reply in both cases.
            bool wasVersionUpdated =
                softwareVersionErrorCode == ErrorCode.Success ||
                softwareVersionErrorCode == ErrorCode.NotSupported;

            // If the version request fails while connected, another check with a version check is
            // queued. This run still goes on with the old version, so the configuration codes are
            // compared anyway. When disconnected, the failure is only logged and no retry is
            // queued.
            if (wasVersionUpdated == false &&
                ConnectionStatus == ConnectionStatus.Connected)
            {
                _logger.Warn($"[{nameof(DoCheckForUpdatedConfiguration)}] Failed to get software version. ErrorCode={softwareVersionErrorCode}. Rescheduling check.");
                ScheduleCheckForUpdatedConfiguration(true, true);
            }
            else if (wasVersionUpdated == false)
            {
                _logger.Warn($"[{nameof(DoCheckForUpdatedConfiguration)}] Failed to get software version. ErrorCode={softwareVersionErrorCode}.");
            }
            else
            {
                newSoftwareVersion = versionAndSystemTimeReply.Version;
            }
        }

        ErrorCode configurationCodesErrorCode = _internalApi!.RequestConfigurationCodes(
            CancellationToken.None,
            out BoilerConfigurationReply boilerConfigurationReply);

        IReadOnlyList<BoilerConfigurationEntry> newConfigurationCodes;
        if (configurationCodesErrorCode == ErrorCode.Success)
        {
            // The new codes are sorted by Group, the same order GetBoilerConfigurationCodes uses
            // for the cache. A null list from the controller becomes an empty list.
            newConfigurationCodes = boilerConfigurationReply.BoilerConfigurationCodes?
                                        .OrderBy(x => x.Group)
                                        .ToList()
                                    ?? new List<BoilerConfigurationEntry>(0);
        }
        else
        {
            _logger.Warn($"[{nameof(DoCheckForUpdatedConfiguration)}] Failed to update configuration codes. ErrorCode={configurationCodesErrorCode}");
            // If the request fails, the old codes are reused, so the comparison below finds no
            // change in the codes.
            newConfigurationCodes = oldConfigurationCodes
                                    ?? new List<BoilerConfigurationEntry>(0);
        }

        var oldConfiguration = new CachedBoilerConfiguration(swVersion, oldConfigurationCodes);
        var newConfiguration = new CachedBoilerConfiguration(newSoftwareVersion, newConfigurationCodes);
        // EqualsGetDetailedDiff returns true when the two configurations are equal. Its out flags
        // tell the version change apart from the code change, and the diff text is only logged.
        bool isChanged = !oldConfiguration.EqualsGetDetailedDiff(
            newConfiguration,
            ConnectedControllerType,
            out bool isSwVersionChanged,
            out bool isConfigurationChanged,
            out string configurationDiff);

        if (isChanged)
        {
            _logger.Info($"[DoCheckForUpdatedConfiguration] Configuration has changed. See details in the next line(s)\n{configurationDiff}");
        }

        lock(_boilerConfigurationLock)
        {
            // The cache is overwritten even when nothing changed, so later reads see the latest
            // reply or the fallback list.
            _boilerConfiguration = newConfigurationCodes;
        }

        if (isSwVersionChanged || isConfigurationChanged)
        {
            // A version change takes precedence: if both the version and the codes changed, the
            // event reason is SoftwareVersionChanged. Only that reason carries the old and new
            // version.
            ConfigurationChangedEventArgs eventArgs = isSwVersionChanged
                ? new ConfigurationChangedEventArgs(EventReason.SoftwareVersionChanged) { OldSoftwareVersion = swVersion, NewSoftwareVersion = newSoftwareVersion }
                : new ConfigurationChangedEventArgs(EventReason.ConfigurationCodesChanged);

            // When this check is reached through the direct path of
            // ScheduleCheckForUpdatedConfiguration, event handlers run while that method's lock is
            // held.
            OnConfigurationChanged?.Invoke(this, eventArgs);
        }
        else
        {
            _logger.Debug($"[{nameof(DoCheckForUpdatedConfiguration)}] No configuration changes.");
        }
    }

    /// <summary>
    /// Returns the cached codes if any exist; an empty cached list is treated like a missing one
    /// and causes a new request. Returns null when that request fails.
    /// </summary>
    private IReadOnlyList<BoilerConfigurationEntry>? GetBoilerConfigurationCodes()
    {
        lock (_boilerConfigurationLock)
        {
            if (_boilerConfiguration != null && _boilerConfiguration.Count > 0)
            {
                return _boilerConfiguration;
            }
        }

        _logger.Debug("[GetBoilerConfigurationCodes] Fetching configuration codes.");
        // The request runs outside the lock, so other readers are not blocked while the controller
        // answers.
        ErrorCode errorCode = _internalApi!.RequestConfigurationCodes(
                CancellationToken.None,
                out BoilerConfigurationReply boilerConfigurationReply);

        if (errorCode != ErrorCode.Success)
        {
            _logger.Error($"[{nameof(GetBoilerConfigurationCodes)}] Failed to fetch configuration codes. ErrorCode={errorCode}");
            return null;
        }

        lock (_boilerConfigurationLock)
        {
            // The fetched codes are sorted by Group before caching, so
            // DoCheckForUpdatedConfiguration compares lists in the same order.
            _boilerConfiguration = boilerConfigurationReply.BoilerConfigurationCodes
                .OrderBy(x => x.Group)
                .ToList();
            return _boilerConfiguration;
        }
    }

    /// <summary>
    /// Only the entry of group 0 holds the boiler type; any other group gives Unknown with a
    /// warning.
    /// </summary>
    private BoilerType GetBoilerType(BoilerConfigurationEntry boilerConfiguration, BoilerControllerType controllerType)
    {
        if (boilerConfiguration.Group != 0)
        {
            _logger.Warn("[GetBoilerType] Passed configuration code for invalid group!");
            return Communication.Common.Data.BoilerType.Unknown;
        }

        uint code = boilerConfiguration.Code;

        // The masks are tested in order and the first match wins; the trailing comments name the
        // bit positions each mask covers. Example: a code with only bit 17 set matches the first
        // mask and gives ERS. A code with bits 0 and 24 set misses the masks for bits 16–21, 7 and
        // 1–5, then matches bit 0 and gives CondensingHigh. A code with only bit 26 set matches no
        // mask and falls through to Unknown.
        if (controllerType == BoilerControllerType.Direct)
        {
            if ((code & 0b0000_0000_0000_0011_0000_0000_0000_0000) > 0) // (16 | 17)
            {
                return Communication.Common.Data.BoilerType.ERS;
            }

            if ((code & 0b0000_0000_0000_1100_0000_0000_0000_0000) > 0) // (18 | 19)
            {
                return Communication.Common.Data.BoilerType.LTS;
            }

            if ((code & 0b0000_0000_0011_0000_0000_0000_0000_0000) > 0) // (20 | 21)
            {
                return Communication.Common.Data.BoilerType.HTS1;
            }

            if ((code & 0b0000_0000_0000_0000_0000_0000_1000_0000) > 0) // 7
            {
                return Communication.Common.Data.BoilerType.HighEfficiency;
            }

            if ((code & 0b0000_0000_0000_0000_0000_0000_0011_1110) > 0) // (1 | 2 | 3 | 4 | 5)
            {
                return Communication.Common.Data.BoilerType.CondensingLow;
            }

            if ((code & 0b0000_0000_0000_0000_0000_0000_0000_0001) > 0) // 0
            {
                return Communication.Common.Data.BoilerType.CondensingHigh;
            }

            if ((code & 0b0000_0001_0000_0000_0000_0000_0000_0001) > 0) // (0 | 24)
            {
                return Communication.Common.Data.BoilerType.Modulating;
            }

            if ((code & 0b0000_0010_0000_0000_0000_0000_0000_0000) > 0) // 25
            {
                return Communication.Common.Data.BoilerType.CondensingHigh;
            }

            if ((code & 0b0000_0000_0000_0000_0011_0011_0000_0000) > 0) // (8 | 9 | 12 | 13)
            {
                return Communication.Common.Data.BoilerType.HTS2;
            }

            if ((code & 0b0000_0000_0000_0000_0100_1100_0000_0000) > 0) // (10 | 11 | 14)
            {
                return Communication.Common.Data.BoilerType.HTS3;
            }

            if ((code & 0b0000_0000_0000_0000_0000_0000_0100_0000) > 0) // 6
            {
                return Communication.Common.Data.BoilerType.LNT2;
            }

            if ((code & 0b0001_0000_0000_0000_0000_0000_0000_0000) > 0) // 28
            {
                return Communication.Common.Data.BoilerType.CondensingRelayBoard;
            }

            if ((code & 0b0010_0000_0000_0000_0000_0000_0000_0000) > 0) // 29
            {
                return Communication.Common.Data.BoilerType.ModulatingRelayBoard;
            }

            if ((code & 0b0000_0000_0000_0000_1000_0000_0000_0000) > 0) // 15
            {
                return Communication.Common.Data.BoilerType.HTS4;
            }

            if ((code & 0b0000_0000_1000_0000_0000_0000_0000_0000) > 0) // 23
            {
                return Communication.Common.Data.BoilerType.CondensingMedium;
            }

            if ((code & 0b0000_1011_0000_0000_0000_0000_0000_0000) > 0) // (24 | 25 | 27)
            {
                return Communication.Common.Data.BoilerType.Min;
            }
        }
        else if (controllerType == BoilerControllerType.Ems)
        {
            // A code with only bit 7 or 8 set reaches EmsEfficiency, because bits 4 and 5 are
            // already taken by the check before it. A code with only bit 3 or bit 6 set matches
            // nothing and gives Unknown.
            if ((code & 0b0000_0000_0000_0000_0000_0000_0000_0111) > 0) // (0 | 1 | 2)
            {
                return Communication.Common.Data.BoilerType.EmsSystem;
            }

            if ((code & 0b0000_0000_0000_0000_0000_0000_0011_0000) > 0) // (4 | 5)
            {
                return Communication.Common.Data.BoilerType.EmsStandard;
            }

            if ((code & 0b0000_0000_0000_0000_0000_0001_1011_0000) > 0) // (4 | 5 | 7 | 8)
            {
                return Communication.Common.Data.BoilerType.EmsEfficiency;
            }
        }
        else
        {
            // A controller type other than Direct or Ems is treated as a caller error and throws,
            // instead of giving Unknown.
            throw new ArgumentOutOfRangeException(nameof(controllerType),
                "Invalid controller type used for legacy!");
        }

        // Reached when no mask matched for a Direct or Ems controller.
        _logger.Warn($"[GetBoilerType] Unknown boiler type. Controller type is {controllerType}");
        return Communication.Common.Data.BoilerType.Unknown;
    }

    /// <summary>
    /// Matches one or two digits, a colon and one or two digits, for example "7:30". It rejects
    /// "123:4" and any surrounding text.
    /// </summary>
    [GeneratedRegex("^[0-9]{1,2}\\:[0-9]{1,2}$")]
    private static partial Regex IbnTimeWindowValueRegex();
    /// <summary>
    /// Same shape as the pattern above with a period as the separator, for example "3.12".
    /// </summary>
    [GeneratedRegex("^[0-9]{1,2}\\.[0-9]{1,2}$")]
    private static partial Regex IbnModulePortConfigurationRegex();
    /// <summary>
    /// Matches two colon-separated pairs joined by a hyphen, for example "6:00-22:30", with no
    /// spaces allowed.
    /// </summary>
    [GeneratedRegex("^\\d{1,2}\\:\\d{1,2}-\\d{1,2}\\:\\d{1,2}$")]
    private static partial Regex IbnHeatingTimesValueRegex();

    #region IApiClient

    /// <inheritdoc />
    public bool IsFeatureSupported(IBoilerApi.ApiFeature feature)
    {
        // The features in the first group are always reported as supported. NoAuthentication
        // depends only on the controller type. The remaining listed features are reported by
        // asking the internal API whether the connected controller supports a given command, and
        // any feature not listed gives false.
        switch (feature)
        {
            case IBoilerApi.ApiFeature.Ping:
            case IBoilerApi.ApiFeature.Login:
            case IBoilerApi.ApiFeature.GetComponents:
            case IBoilerApi.ApiFeature.GetValues:
            case IBoilerApi.ApiFeature.SetValue:
            case IBoilerApi.ApiFeature.RegisterTriggers:
            case IBoilerApi.ApiFeature.GetConfigurationCodes:
            case IBoilerApi.ApiFeature.Reset:
            case IBoilerApi.ApiFeature.IbnModulePortConfiguration:
            case IBoilerApi.ApiFeature.IbnTimeWindowConfiguration:
            case IBoilerApi.ApiFeature.IbnHeatingCurveValue:
            case IBoilerApi.ApiFeature.IbnInformationValue:
            case IBoilerApi.ApiFeature.IbnSaveConfiguration:
            case IBoilerApi.ApiFeature.IbnProcedureIdValue:
            case IBoilerApi.ApiFeature.IbnHeatingTimes:
            case IBoilerApi.ApiFeature.IbnBoilerType:
                return true;
            
            case IBoilerApi.ApiFeature.NoAuthentication:
                return ConnectedControllerType == BoilerControllerType.Direct;

            case IBoilerApi.ApiFeature.ErrorAcknowledge:
                return _internalApi!.IsCommandSupported(MessageBuilderDefs.CommandId.ExternalSubCommandAckError, false);
            case IBoilerApi.ApiFeature.ValueForcing:
            case IBoilerApi.ApiFeature.TestWarnings:
                return _internalApi!.IsCommandSupported(MessageBuilderDefs.CommandId.SetForcing, false);
            case IBoilerApi.ApiFeature.ZenrovexMachinesAndConfigurations:
                return _internalApi!.IsCommandSupported(MessageBuilderDefs.CommandId.GetCustomerAndBoilerIds, false);
            case IBoilerApi.ApiFeature.GetZenrovexMachines:
                return _internalApi!.IsCommandSupported(MessageBuilderDefs.CommandId.GetCustomerAndBoilerIds, false);
            case IBoilerApi.ApiFeature.UserCodeManagement:
                return _internalApi!.IsCommandSupported(MessageBuilderDefs.CommandId.ResetToDefaultValues, false);
            
            default:
                return false;
        }
    }

    /// <inheritdoc />
    public PongResponse ProcessRequest(PingRequest request)
    {
        // The ping result is passed through: a successful ping gives a default PongResponse, and
        // any other code becomes its response status.
        ErrorCode errorCode = _internalApi!.RequestPing(request.CancellationToken);
        return errorCode == ErrorCode.Success
            ? new PongResponse()
            : new PongResponse(errorCode.ToResponseCode());
    }
    
    /// <inheritdoc />
    public LoginResponse ProcessRequest(LoginRequest request)
    {
        // Only user-code credentials are accepted. The type tag is checked first and the cast
        // second, so a tag that does not match the object's class throws InvalidCastException.
        if (request.Credentials.Type != LoginCredentials.CredentialsType.UserCode)
        {
            throw new ArgumentException("The legacy API only supports user code login credentials!", nameof(request));
        }

        if (request.Credentials is not UserCodeCredentials credentials)
        {
            throw new InvalidCastException($"Login credentials type was {LoginCredentials.CredentialsType.UserCode}, but the credentials could not be cast to {nameof(UserCodeCredentials)}!");
        }

        // The controller uses a 16-bit signed integer
        if (credentials.UserCode > short.MaxValue || credentials.UserCode < short.MinValue)
        {
            // An out-of-range code is rejected as invalid credentials without contacting the
            // controller, for example 40000, which exceeds 32767. Because of this check,
            // Convert.ToInt16 below always receives a value that fits.
            return new LoginResponse(LoginFailureReason.InvalidCredentials);
        }
        
        var userCode = new GetAccessRightsCall
        {
            Code = Convert.ToInt16(credentials.UserCode)
        };

        // A communication failure is returned as its response code, not as invalid credentials.
        ErrorCode errorCode = _internalApi!.RequestGetAccessRights(userCode, request.CancellationToken, out GetAccessRightsReply reply);
        if (errorCode != ErrorCode.Success)
        {
            return new LoginResponse(errorCode.ToResponseCode());
        }

        // A successful reply with the Nobody permission means the code was not accepted, so it
        // counts as invalid credentials.
        if (reply.Permission == Permission.Nobody)
        {
            return new LoginResponse(LoginFailureReason.InvalidCredentials);
        }

        var permission = reply.Permission.ToCommonType();
        // The permission is stored only after a successful login; failed attempts leave
        // CurrentPermission unchanged.
        CurrentPermission = permission;

        return new LoginResponse(permission);
    }

    /// <inheritdoc />
    public LogoutResponse ProcessRequest(LogoutRequest request)
    {
        // Logout sends an access-rights request with code -1. The reply is discarded and only the
        // error code is used.
        var userCode = new GetAccessRightsCall
        {
            Code = -1
        };

        ErrorCode errorCode = _internalApi!.RequestGetAccessRights(userCode, request.CancellationToken, out GetAccessRightsReply _);

        if (errorCode != ErrorCode.Success)
        {
            return new LogoutResponse(errorCode.ToResponseCode());
        }

        // The permission is cleared only if the request succeeded, so after a failed logout
        // CurrentPermission keeps its earlier value.
        CurrentPermission = default;
        return new LogoutResponse();
    }

    /// <inheritdoc />
    public GetComponentsResponse ProcessRequest(GetComponentsRequest request)
    {
        // The lock is held during the controller request, so other readers of _boilerConfiguration
        // wait until the cache has been filled.
        lock (_boilerConfigurationLock)
        {
            // Normally _boilerConfiguration should never be null, but let's check it to be safe.
            if (_boilerConfiguration == null || _boilerConfiguration.Count == 0)
            {
                ErrorCode errorCode = _internalApi!.RequestConfigurationCodes(
                    request.CancellationToken,
                    out BoilerConfigurationReply boilerConfigurationReply);

                if (errorCode != ErrorCode.Success)
                {
                    _logger.Error($"Failed to load boiler configuration codes (GetComponents). ErrorCode={errorCode}; Controller Type={_context.BoilerControllerType}");
                    return new GetComponentsResponse(errorCode.ToResponseCode());
                }

                // Here the reply is cached as returned, without the Group ordering applied
                // elsewhere.
                _boilerConfiguration = boilerConfigurationReply.BoilerConfigurationCodes;
            }
        }

        // The components are read from the cache DAO rather than from the configuration codes. If
        // they are missing, the result is InternalError.
        if (!_cacheDao!.TryGetComponents(out List<Component> components))
        {
            _logger.Error($"Components were unexpectedly not available anymore (GetComponents).");
            return new GetComponentsResponse(ResponseState.StatusCode.InternalError);
        }

        return new GetComponentsResponse(components, null);
    }

    /// <inheritdoc />
    public GetValuesResponse ProcessRequest(GetValuesRequest request)
    {
        // A null or empty id list is rejected before the controller is contacted.
        if (request.ValueIds == null || request.ValueIds.Count == 0)
        {
            return new GetValuesResponse(ResponseState.StatusCode.RequestedValueIdsEmpty);
        }

        ErrorCode errorCode = _internalApi!.GetValues(request.ValueIds, out IReadOnlyList<IValue> values, request.CancellationToken);
        return errorCode != ErrorCode.Success
            ? new GetValuesResponse(errorCode.ToResponseCode())
            : new GetValuesResponse(values);
    }

    /// <inheritdoc />
    public SetValueResponse ProcessRequest(SetValueRequest request)
    {
        IValue newValue = request.NewValue;
        _logger.Info("SetValueRequest: " + request.NewValue);

        ErrorCode errorCode;
        IValue? actualNewValue;
        try
        {
            // An OverflowException from SetValue is reported as a request format error instead of
            // propagating to the caller.
            errorCode = _internalApi!.SetValue(newValue, request.CancellationToken, out actualNewValue);
        }
        catch (System.OverflowException ex)
        {
            _logger.Warn("[ProcessRequest(SetValueRequest)] " + ex.Message);
            errorCode = ErrorCode.FormatErrorRequest;
            actualNewValue = null;
        }

        if (errorCode != ErrorCode.Success)
        {
            return new SetValueResponse(errorCode.ToResponseCode());
        }

        _logger.Info("SetValueRequest: Received value=" + actualNewValue);
        // The value the controller reports back, not the requested value, is forwarded to the data
        // service.
        if (actualNewValue != null)
        {
            _dataService?.OnValueUpdateReceived(actualNewValue);
        }

        // The second argument tells whether the controller stored exactly the requested value,
        // compared with the requested value's Equals.
        return new SetValueResponse(actualNewValue, newValue.Equals(actualNewValue));
    }

    #endregion
}
