/*
 * Sends an IbnConfiguration to the boiler in three passes: configuration codes, then parameter
 * values, then heating-time windows. Each entry goes through a transfer helper that returns a
 * StatusCode, with up to four attempts while the result is Timeout. ProcessRequest turns forcing
 * on for the configuration-code pass when needed and turns it off again in its finally block. It
 * then logs a sent/total summary, schedules a configuration check, and clears the data service
 * caches once transfer has started. Parameter text is converted by trying a time, a module-port, a
 * comma-decimal and an integer format, in that order. The same partial class also dispatches
 * internal tasks by number, reads customer name and address values from the data service cache
 * before asking the device, and range-checks the identifiers of a customer-info request.
 */
using Common.Services.Versioning;
using Common.Util;
using Communication.Common.Api;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Api.Requests.System;
using Communication.Common.Client;
using Communication.Common.Data.Configuration;
using Communication.Common.Values.Descriptor;
using Communication.Common.Values.Service;
using Communication.Legacy.Caching;
using Communication.Legacy.Ibn.Data;
using Communication.Legacy.InternalApi;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.Service;
using Communication.Legacy.State;
using Communication.Legacy.Util;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using static Communication.Common.Api.Requests.ResponseState;
using Communication.Common.Values;
using Permission = Communication.Common.Api.Requests.Permission;

namespace Communication.Legacy.Client
{
    internal sealed partial class ApiClient : IApiClient, IBoilerApi, IBoilerTriggeredMessageCallback, IDisposable
    {
        public SetSystemConfigurationResponse ProcessRequest(SetSystemConfigurationRequest request)
        {
            // Both flags are read in the finally block, so every exit, including the catch, turns
            // off forcing that this call turned on. Once transfer has started, every exit also
            // reloads the caches.
            var wasSuccessful = false;
            var wasForcingEnabled = false;
            try
            {
                // Returns Forbidden or BadRequest before any entry is sent, so neither flag is set
                // and the finally block does nothing.
                if (CurrentPermission < Permission.Extended)
                {
                    _logger.Warn("[SetSystemConfiguration] Permission not sufficient.");
                    return new SetSystemConfigurationResponse(StatusCode.Forbidden);
                }

                // A null Configuration also fails this pattern and is logged with an empty type
                // name, because the null-conditional yields null in the concatenation.
                if (!(request.Configuration is IbnConfiguration ibnConfiguration))
                {
                    _logger.Warn("[SetSystemConfiguration] Unexpected configuration type " + request.Configuration?.GetType().Name);
                    return new SetSystemConfigurationResponse(StatusCode.BadRequest);
                }

                // Keeps every entry that is not an IbnFileValueEntry. It drops value entries with
                // no InternalId, and those whose InternalId is only the word Group or Window in
                // any case. The kept entries are then separated into configuration-code entries
                // and the rest.
                ibnConfiguration.ConfigurationEntries
                    .Where(x =>
                    {
                        if (!(x is IbnFileValueEntry valueEntry))
                        {
                            return true;
                        }

                        if (valueEntry.InternalId == null)
                        {
                            return false;
                        }

                        return !valueEntry.InternalId.Equals("Group", StringComparison.InvariantCultureIgnoreCase)
                               && !valueEntry.InternalId.Equals("Window", StringComparison.InvariantCultureIgnoreCase);
                    })
                    .ToList()
                    .Fork(x => x is IbnFileConfigurationCodeEntry, out var allConfigCodeEntries, out var allValueEntries);

                // The remainder is separated again into heating-time entries and the plain value
                // entries that the parameter pass sends.
                allValueEntries.Fork(x => x is IbnFileHeatingTimeEntry, out var allHeatingTimeEntries, out allValueEntries);

                var updateProgressAction = request.ProgressUpdateAction;
                var cancellationToken = request.CancellationToken;
                // One progress count spans all three passes, so the callback sees 1, 2, 3 across
                // codes, values and times. It advances only for entries whose transfer did not end
                // in Timeout, and never for skipped heating-time entries.
                var progressCounter = 0;

                // Each all*Counter is raised on every attempt and lowered again after a Timeout,
                // so it is both the log index and the summary total. It counts only entries that
                // finished without a timeout. Example: an entry that times out twice and then
                // succeeds is logged three times with the same index, and its counter rises by
                // one.
                var sentConfigCodesCounter = 0;
                var allConfigCodesCounter = 0;
                var sentValuesCounter = 0;
                var allValuesCounter = 0;
                var valueConversionErrors = 0;
                var valuesNotExistingCounter = 0;
                var sentHeatingTimesCounter = 0;
                var allHeatingTimesCounter = 0;

                // Gathers one description per entry whose transfer ended in a status other than
                // Success or Timeout; the list is returned to the caller with the Success
                // response.
                var sentContent = new List<string>();

                // Configuration codes are sent only when the device supports the command;
                // otherwise the pass is skipped and its counters stay at zero.
                if (_internalApi.IsCommandSupported(MessageBuilderDefs.CommandId.SetBoilerConfiguration))
                {
                    // Send IBN configuration codes
                    _logger.Info("Starting sending configuration codes...");

                    // Forcing is switched on only when the device offers it and it is not already
                    // on. wasForcingEnabled then records that this call turned it on, so the
                    // finally block turns off only what was turned on here. Forcing stays on
                    // through the value and heating-time passes too.
                    if (IsFeatureSupported(IBoilerApi.ApiFeature.DeviceForcing) && !IsForcingEnabled)
                    {
                        _logger.Info("Enable forcing for sending IBN configuration codes...");
                        var forcingRequest = new EnableForcingRequest(true, request.CancellationToken);
                        var forcingResponse = ProcessRequest(forcingRequest);
                        if (!forcingResponse.WasSuccessful)
                        {
                            _logger.Error("Failed to enable forcing for sending IBN configuration codes.");
                            // wasForcingEnabled and wasSuccessful are still false here, so the
                            // finally block neither turns forcing off nor clears caches.
                            return new SetSystemConfigurationResponse(forcingResponse.StatusCode);
                        }

                        wasForcingEnabled = true;
                    }

                    foreach (IbnFileConfigurationCodeEntry configCodeEntry in allConfigCodeEntries)
                    {
                        // Cancellation is checked once per entry, before its first attempt, and
                        // not between retries or during the backoff sleeps.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            _logger.Warn("Request cancelled. Aborting sending configuration.");
                            return new SetSystemConfigurationResponse(StatusCode.Cancelled);
                        }

                        var attempt = 0;
                        StatusCode transferResult;
                        // The loop repeats while the result is Timeout and attempt is at most 3,
                        // giving at most four attempts. The backoff sleep, whose length comes from
                        // GetRetryBackoffTime for the attempt number, also runs after the fourth
                        // timeout, just before the loop ends.
                        do
                        {
                            attempt++;
                            transferResult = TransferIbnConfigurationEntry(configCodeEntry, allConfigCodesCounter++, cancellationToken);

                            if (transferResult == StatusCode.Timeout)
                            {
                                Thread.Sleep(ApiDefinitions.GetRetryBackoffTime(attempt));
                                allConfigCodesCounter--;
                            }
                        }
                        while (transferResult == StatusCode.Timeout && attempt <= 3);

                        // A Timeout that outlasts the retries aborts the whole request; any other
                        // failed status is recorded and the pass continues with the next entry.
                        if (transferResult == StatusCode.Success)
                        {
                            sentConfigCodesCounter++;
                        }
                        else if (transferResult == StatusCode.Timeout)
                        {
                            return new SetSystemConfigurationResponse(StatusCode.Timeout);
                        }
                        else
                        {
                            var errorMsg = $"{configCodeEntry.ConfigurationGroup}: {configCodeEntry.ConfigurationCodeHex}, {configCodeEntry.OptionCodeHex}";
                            sentContent.Add(errorMsg);
                        }

                        // Set after each finished configuration code, so a cancellation or timeout
                        // later in this pass still makes the finally block clear caches.
                        wasSuccessful = true;
                        updateProgressAction?.Invoke(++progressCounter);
                    }
                }

                // Also reached when the code pass is skipped, so from here on every exit,
                // including cancellation, timeout or an exception, triggers the cache reload.
                wasSuccessful = true;

                // Send IBN values
                _logger.Info("Starting sending parameters...");

                // Unlike the other two passes, parameter values are sent without a command-support
                // check. The two counters passed by ref collect, for the summary, why a value
                // could not be sent.
                foreach (IbnFileValueEntry valueEntry in allValueEntries)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.Warn("Request cancelled. Aborting sending configuration.");
                        return new SetSystemConfigurationResponse(StatusCode.Cancelled);
                    }

                    var attempt = 0;
                    StatusCode transferResult;
                    do
                    {
                        attempt++;
                        transferResult = TransferIbnParamEntry(valueEntry, allValuesCounter++, ref valueConversionErrors, ref valuesNotExistingCounter, cancellationToken);

                        if (transferResult == StatusCode.Timeout)
                        {
                            allValuesCounter--;
                            Thread.Sleep(ApiDefinitions.GetRetryBackoffTime(attempt));
                        }
                    }
                    while (transferResult == StatusCode.Timeout && attempt <= 3);

                    if (transferResult == StatusCode.Success)
                    {
                        sentValuesCounter++;
                    }
                    else if (transferResult == StatusCode.Timeout)
                    {
                        return new SetSystemConfigurationResponse(StatusCode.Timeout);
                    }
                    else
                    {
                        var errorMsg = $"{valueEntry.ValueCaption}: {valueEntry.InternalId}={valueEntry.Value}";
                        sentContent.Add(errorMsg);
                    }

                    updateProgressAction?.Invoke(++progressCounter);
                }

                // Heating times are sent only when the device supports SetHeatingTime; otherwise
                // they are neither sent nor counted.
                if (_internalApi.IsCommandSupported(MessageBuilderDefs.CommandId.SetHeatingTime))
                {
                    // Send IBN heating times
                    _logger.Info("Starting sending heating times...");

                    foreach (IbnFileHeatingTimeEntry heatingTimeEntry in allHeatingTimeEntries)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            _logger.Warn("Request cancelled. Aborting sending configuration.");
                            return new SetSystemConfigurationResponse(StatusCode.Cancelled);
                        }

                        // An entry whose WindowId is only the word Window, in any case, carries no
                        // number and is skipped. The skip changes no counter and no progress
                        // value.
                        if (!heatingTimeEntry.WindowId.Equals("Window", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var attempt = 0;
                            StatusCode transferResult;
                            do
                            {
                                attempt++;
                                transferResult = TransferIbnHeatingTimesEntry(heatingTimeEntry, allHeatingTimesCounter++, cancellationToken);

                                if (transferResult == StatusCode.Timeout)
                                {
                                    allHeatingTimesCounter--;
                                    Thread.Sleep(ApiDefinitions.GetRetryBackoffTime(attempt));
                                }
                            }
                            while (transferResult == StatusCode.Timeout && attempt <= 3);

                            if (transferResult == StatusCode.Success)
                            {
                                sentHeatingTimesCounter++;
                            }
                            else if (transferResult == StatusCode.Timeout)
                            {
                                return new SetSystemConfigurationResponse(StatusCode.Timeout);
                            }
                            else
                            {
                                var errorMsg = $"{heatingTimeEntry.WindowId}: {heatingTimeEntry.Phase1}, {heatingTimeEntry.Phase2}, {heatingTimeEntry.Phase3}, {heatingTimeEntry.Phase4}";
                                sentContent.Add(errorMsg);
                            }

                            updateProgressAction?.Invoke(++progressCounter);
                        }
                    }
                }

                // The failed-parameters line appears only when a value was missing on the device
                // or could not be converted.
                var builder = new StringBuilder();
                builder.AppendLine("-------------------------------------------------");
                builder.AppendLine("Transfer of IBN configuration finished.");
                builder.AppendLine("Sent config codes: " + sentConfigCodesCounter + "/" + allConfigCodesCounter);
                builder.AppendLine("Sent parameters:   " + sentValuesCounter + "/" + allValuesCounter);
                if (valuesNotExistingCounter != 0 || valueConversionErrors != 0)
                {
                    builder.AppendLine("Failed parameters: " + valuesNotExistingCounter + " not existing, " + valueConversionErrors + " could not be converted");
                }

                builder.AppendLine("Sent times:        " + sentHeatingTimesCounter + "/" + allHeatingTimesCounter);
                builder.AppendLine("-------------------------------------------------");
                _logger.Info(builder.ToString());

                // Trigger internal check afterwards for config version to start requesting all important values
                ScheduleCheckForUpdatedConfiguration(doEnqueueRequest: true, doCheckVersion: true);

                // The response is Success even when some entries failed with a non-timeout status;
                // those failures are listed in sentContent, which is empty if all went through.
                return new SetSystemConfigurationResponse(StatusCode.Success, sentContent);
            }
            catch (Exception e)
            {
                // Any exception ends here, for example a group or window number that does not fit
                // its type, or a comma value that float.Parse cannot read. The finally block still
                // runs afterwards.
                _logger.Error("[SetSystemConfiguration] An error occurred.", e);
                return new SetSystemConfigurationResponse(StatusCode.InternalServerError);
            }
            finally
            {
                // Make sure to disable forcing if it was enabled
                if (wasForcingEnabled)
                {
                    // A failure to turn forcing off is only logged and does not change the
                    // response already chosen.
                    var forcingResponse = ProcessRequest(new EnableForcingRequest(false, request.CancellationToken));
                    if (!forcingResponse.WasSuccessful)
                    {
                        _logger.Error("Failed to disable forcing for sending IBN configuration codes.");
                    }
                }

                if (wasSuccessful)
                {
                    // With no data service, nothing is cleared.
                    _dataService?.ClearCachesAndTriggerReload();
                }
            }
        }

        /// <summary>
        /// Strips a leading Group prefix in any case, so Group12 and 12 both give group byte 12.
        /// Convert.ToByte throws on text that is not a number from 0 to 255, and the caller's catch
        /// turns that into InternalServerError.
        /// </summary>
        private StatusCode TransferIbnConfigurationEntry(IbnFileConfigurationCodeEntry entry, int logCounter, CancellationToken token)
        {
            _logger.Info($"[{logCounter}] Sending IBN file entry: " + RemoveLineBreaks(entry.ToString()));

            var groupNoStr = entry.ConfigurationGroup;
            if (groupNoStr.StartsWith("Group", StringComparison.InvariantCultureIgnoreCase))
            {
                groupNoStr = groupNoStr.Substring("Group".Length, groupNoStr.Length - "Group".Length);
            }

            var groupNo = Convert.ToByte(groupNoStr, CultureInfo.InvariantCulture);
            var optionCodeSet = Convert.ToUInt32(entry.OptionCode);
            // OptionClear is the bitwise complement of OptionSet, so every option bit not set is
            // cleared: an OptionCode of 5 gives OptionSet 0x00000005 and OptionClear 0xFFFFFFFA.
            var optionCodeClear = ~optionCodeSet;

            var request = new SetBoilerConfigurationCall
            {
                ConfigurationCode = Convert.ToUInt32(entry.ConfigurationCode),
                ConfigurationGroup = groupNo,
                OptionClear = optionCodeClear,
                OptionSet = optionCodeSet,
            };

            // The call's out result is discarded; only its error code, mapped to a StatusCode, is
            // returned, and Timeout there drives the caller's retry.
            var result = _internalApi.RequestSetBoilerConfigurationCode(request, token, out var _);
            return result.ToResponseCode();
        }

        /// <summary>
        /// Returns BadRequest without a retry for a missing id, an id that is not an unsigned
        /// 16-bit number, or a parameter with no known scaling information. The last two cases also
        /// raise the matching ref counter. Otherwise the value text is converted to a raw value and
        /// sent.
        /// </summary>
        private StatusCode TransferIbnParamEntry(IbnFileValueEntry entry, int logCounter, ref int conversionErrors, ref int valueNotExistingCounter, CancellationToken token)
        {
            _logger.Info($"[{logCounter}] Sending IBN file entry: " + RemoveLineBreaks(entry.ToString()));
            if (string.IsNullOrWhiteSpace(entry.InternalId))
            {
                _logger.Warn("Tried to send IBN entry without a value ID.");
                return StatusCode.BadRequest;
            }

            // An id such as 70000 or 12a fails here, because it must parse as an unsigned 16-bit
            // integer in invariant culture.
            var parameterIdParsed = ushort.TryParse(entry.InternalId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parameterId);
            if (!parameterIdParsed)
            {
                _logger.Warn("Failed to parse IBN entry value id.");
                conversionErrors++;
                return StatusCode.BadRequest;
            }

            if (!_internalApi.HasScalingInformationForParameterId(parameterId))
            {
                _logger.Warn("Scaling information for value not present. It cannot be sent.");
                valueNotExistingCounter++;
                return StatusCode.BadRequest;
            }

            // The formats are tried in a fixed order and the first one that matches decides. If
            // its conversion then fails, rawValue stays null and no later format is tried.
            var ibnValue = entry.Value.Trim();
            ParameterValueRaw? rawValue = null;
#pragma warning disable IDE0045
            // Time values are sent as a count of minutes: parts 06 and 30 give 6 * 60 + 30 = 390.
            if (IbnTimeWindowValueRegex().IsMatch(ibnValue))
            {
                var parts = ibnValue.Split(':');
                var hours = int.Parse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture);
                var minutes = int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture);
                var totalMinutes = hours * 60 + minutes;
                if (_internalApi.TryConvertToRawParameterValue(parameterId, totalMinutes, out var rawParameterValue))
                {
                    rawValue = rawParameterValue;
                }
            }
            else if (TryParseIbnModulePortConfigurationValue(ibnValue, out var moduleConfig))
            {
                // Module-port values are checked before the comma test, so -1.0 and dotted pairs
                // are never read as plain numbers. The configuration is converted from its legacy
                // raw value.
                var rawConfig = moduleConfig.GetRawLegacyValue();
                if (_internalApi.TryConvertToRawParameterValue(parameterId, rawConfig, out var rawParameterValue))
                {
                    rawValue = rawParameterValue;
                }
            }
            else if (ibnValue.Contains(',', StringComparison.Ordinal))
            {
                var floatCultureInfo = new CultureInfo("de-DE"); // force German culture for IBN decimal separator when parsing as floating point
                // float.Parse throws on text it cannot read; that ends in the caller's catch as
                // InternalServerError rather than as a counted conversion error.
                var floatValue = float.Parse(ibnValue, NumberStyles.Float, floatCultureInfo);
                if (_internalApi.TryConvertToRawParameterValue(parameterId, floatValue, out var rawParameterValue))
                {
                    rawValue = rawParameterValue;
                }
            }
            else
            {
                // Whatever is left must be a plain integer in invariant culture; other text leaves
                // rawValue null.
                if (int.TryParse(ibnValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue)
                    && _internalApi.TryConvertToRawParameterValue(parameterId, intValue, out var rawParameterValue))
                {
                    rawValue = rawParameterValue;
                }
            }
#pragma warning restore IDE0045

            // Only a converted value is sent. Its device result decides the status, Timeout
            // included, which lets the caller retry.
            if (rawValue.HasValue)
            {
                var request = new SetParameterCall
                {
                    ParamId = parameterId,
                    RawValue = rawValue.Value,
                };

                var result = _internalApi.RequestSetParameterValueById(request, token);
                return result.ToResponseCode();
            }
            else
            {
                _logger.Warn("Failed to convert IBN parameter value '" + ibnValue + "'");
                conversionErrors++;
                // NotFound is not Timeout, so the caller records the entry as failed and continues
                // without a retry.
                return StatusCode.NotFound;
            }
        }

        /// <summary>
        /// Returns true only when a configuration was built. The exact text -1.0 gives the
        /// configuration from CreatePumpHkp0. Text matching the module-port pattern gives a Pump
        /// configuration from its first two dot-separated numbers. Empty or other text gives null
        /// and false.
        /// </summary>
        private static bool TryParseIbnModulePortConfigurationValue(string ibnValue, out ModulePortConfiguration configuration)
        {
            if (string.IsNullOrEmpty(ibnValue))
            {
                configuration = null;
            }
            else if ("-1.0".Equals(ibnValue, StringComparison.Ordinal))
            {
                configuration = ModulePortConfiguration.CreatePumpHkp0();
            }
            else if (IbnModulePortConfigurationRegex().IsMatch(ibnValue))
            {
                // range: x.y where both are numbers
                var firstDotParts = ibnValue.Split('.');
                var firstResult = int.Parse(firstDotParts[0], NumberStyles.Integer, CultureInfo.InvariantCulture);
                var secondResult = int.Parse(firstDotParts[1], NumberStyles.Integer, CultureInfo.InvariantCulture);
                configuration = new ModulePortConfiguration(firstResult, secondResult, ModuleConfigurationType.Pump);
            }
            else
            {
                configuration = null;
            }

            return configuration != null;
        }

        /// <summary>
        /// Strips a leading Window prefix in any case, so Window3 gives id 3. Convert.ToUInt16
        /// throws on text that is not a number from 0 to 65535. All four phases are sent in every
        /// call, with unconfigured or unreadable phases sent as disabled.
        /// </summary>
        private StatusCode TransferIbnHeatingTimesEntry(IbnFileHeatingTimeEntry entry, int logCounter, CancellationToken token)
        {
            _logger.Info($"[{logCounter}] Sending IBN file entry: " + RemoveLineBreaks(entry.ToString()));

            var windowIdStr = entry.WindowId;
            if (windowIdStr.StartsWith("Window", StringComparison.InvariantCultureIgnoreCase))
            {
                windowIdStr = windowIdStr.Substring("Window".Length, windowIdStr.Length - "Window".Length);
            }

            var windowId = Convert.ToUInt16(windowIdStr, CultureInfo.InvariantCulture);

            var request = new SetHeatingTimeCall
            {
                Id = windowId,
                Phase1 = ConvertHeatingTimePhase(entry.Phase1),
                Phase2 = ConvertHeatingTimePhase(entry.Phase2),
                Phase3 = ConvertHeatingTimePhase(entry.Phase3),
                Phase4 = ConvertHeatingTimePhase(entry.Phase4),
            };

            var result = _internalApi.RequestSetHeatingTime(request, token, out var _);
            return result.ToResponseCode();
        }

        /// <summary>
        /// Spaces are removed before comparing, so the unconfigured placeholder matches with or
        /// without spacing. The flag starts true only for that placeholder and is later set by a
        /// format error. Whenever it is true the phase comes back disabled with 0 minutes, so a bad
        /// phase is only logged and never fails the transfer.
        /// </summary>
        private HeatingTimePhase ConvertHeatingTimePhase(string input)
        {
            var normalized = input.Replace(" ", string.Empty, StringComparison.InvariantCultureIgnoreCase);
            var expectedUnconfigured = "--:-- - --:--".Replace(" ", string.Empty, StringComparison.InvariantCultureIgnoreCase);

            // verify timestamp / format
            var success = string.Equals(normalized, expectedUnconfigured, StringComparison.InvariantCultureIgnoreCase);
            if (!success && !IbnHeatingTimesValueRegex().IsMatch(normalized))
            {
                _logger.Error("Failed to convert IBN heating time entry: " + input);
                success = true;
            }

            if (success)
            {
                return new HeatingTimePhase
                {
                    IsEnabled = false,
                    StartTotalMinutes = 0,
                    EndTotalMinutes = 0,
                };
            }

            // The normalized text is split at every '-', so a usable phase yields exactly a start
            // and an end. With any other count the error is logged and the disabled phase at the
            // end is returned.
            var phases = normalized.Split('-');
            if (phases.Length != 2)
            {
                _logger.Error("Failed to convert IBN heating time entry (invalid amount of phases): " + input);
            }
            else
            {
                var startSplit = phases[0].Split(':');
                var endSplit = phases[1].Split(':');
                if (startSplit.Length != 2 || endSplit.Length != 2)
                {
                    _logger.Error("Failed to convert IBN heating time entry (invalid time format): " + input);
                    success = true;
                }

                if (!int.TryParse(startSplit[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var sHour))
                {
                    _logger.Error("Failed to convert IBN heating time entry (invalid start hour): " + input);
                    success = true;
                }

                if (!int.TryParse(startSplit[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var sMinute))
                {
                    _logger.Error("Failed to convert IBN heating time entry (invalid start minute): " + input);
                    success = true;
                }

                if (!int.TryParse(endSplit[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var eHour))
                {
                    _logger.Error("Failed to convert IBN heating time entry (invalid end hour): " + input);
                    success = true;
                }

                if (!int.TryParse(endSplit[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var eMinute))
                {
                    _logger.Error("Failed to convert IBN heating time entry (invalid end minute): " + input);
                    success = true;
                }

                // Enabled only when all four numbers parsed: 06:00 - 22:30 normalizes to
                // 06:00-22:30 and gives start 360 and end 1350 minutes.
                if (!success)
                {
                    return new HeatingTimePhase
                    {
                        IsEnabled = true,
                        StartTotalMinutes = sHour * 60 + sMinute,
                        EndTotalMinutes = eHour * 60 + eMinute,
                    };
                }
            }

            return new HeatingTimePhase
            {
                IsEnabled = false,
                StartTotalMinutes = 0,
                EndTotalMinutes = 0,
            };
        }

        /// <summary>
        /// \r\n is replaced first, so a Windows line break becomes one space rather than two and
        /// each entry stays on one log line.
        /// </summary>
        private static string RemoveLineBreaks(string input)
        {
            return input.Replace("\r\n", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Replace("\r", " ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Dispatches on TaskId; any id other than 1, 2 or 3 returns NotFound. Tasks 2 and 3 pass
        /// the token on and map the returned error code to a StatusCode.
        /// </summary>
        InternalTaskResponse IBoilerApi.ProcessRequest(InternalTaskRequest request)
        {
            if (request.TaskId == 3)
            {
                var errorCode = _internalApi.ExecuteRoutineRequests(request.CancellationToken);
                return new InternalTaskResponse(request.TaskId, errorCode.ToResponseCode());
            }
            else if (request.TaskId == 1)
            {
                // The version check stays off unless the task parameters hold
                // INTERNAL_TASK_PARAM_CHECK_SW_VERSION with a bool value; a missing entry or one
                // of another type is ignored.
                var checkStoredConfigVersion = false;
                {
                    if (request.Params.TryGetValue(INTERNAL_TASK_PARAM_CHECK_SW_VERSION, out var queryStringAsBool)
                        && queryStringAsBool is bool queryString)
                    {
                        checkStoredConfigVersion = queryString;
                    }
                }
                // Passes false where the configuration transfer passes doEnqueueRequest: true, and
                // reports Success once the check is scheduled.
                ScheduleCheckForUpdatedConfiguration(false, checkStoredConfigVersion);
                return new InternalTaskResponse(request.TaskId, StatusCode.Success);
            }
            else if (request.TaskId == 2)
            {
                var errorCode = _internalApi.NotifyReceivedErrorDuplicates(request.CancellationToken);
                return new InternalTaskResponse(request.TaskId, errorCode.ToResponseCode());
            }

            return new InternalTaskResponse(request.TaskId, StatusCode.NotFound);
        }

        /// <summary>
        /// Returns an object carrying the given customer number in every case. Names and address
        /// are filled only for descriptors present in the value references and values that could be
        /// read. Address stays null unless a street, postal code or city value arrives.
        /// </summary>
        private CustomerInformation RequestCustomerInformation(long customerId)
        {
            var resultInfo = new CustomerInformation
            {
                CustomerNumber = customerId,
            };

            var valueCache = _context.ValueReferences;
            var internalValueIds = new List<string>(5);

            internalValueIds.AddRangeIfNotNull(valueCache.CustomerLastName?.Id, valueCache.CustomerFirstName?.Id,
                valueCache.CustomerAddressStreet?.Id, valueCache.CustomerAddressPostalCode?.Id, valueCache.CustomerAddressCity?.Id);

            // With no descriptor ids collected there is nothing to request, so only the customer
            // number is returned.
            if (internalValueIds.Count == 0)
            {
                return resultInfo;
            }

            var values = GetValuesPreferCache(internalValueIds);

            Address address = null;
            // Values are matched back to their descriptor by id, because GetValuesPreferCache does
            // not keep the request order and may return fewer values than ids.
            foreach (var value in values)
            {
                if (value.Id == valueCache.CustomerLastName?.Id)
                {
                    resultInfo.LastName = ResolveTextValue(valueCache.CustomerLastName, value);
                }
                else if (value.Id == valueCache.CustomerFirstName?.Id)
                {
                    resultInfo.FirstName = ResolveTextValue(valueCache.CustomerFirstName, value);
                }
                else if (value.Id == valueCache.CustomerAddressStreet?.Id)
                {
                    address ??= new Address();
                    address.Street = ResolveTextValue(valueCache.CustomerAddressStreet, value);
                }
                else if (value.Id == valueCache.CustomerAddressPostalCode?.Id)
                {
                    address ??= new Address();
                    address.ZipCode = ResolveTextValue(valueCache.CustomerAddressPostalCode, value);
                }
                else if (value.Id == valueCache.CustomerAddressCity?.Id)
                {
                    address ??= new Address();
                    address.City = ResolveTextValue(valueCache.CustomerAddressCity, value);
                }
                else
                {
                    _logger.Warn($"[{nameof(ApiClient)}.{nameof(RequestCustomerInformation)}] Unexpected value ID: {value.Id}");
                }
            }

            resultInfo.Address = address;
            return resultInfo;
        }

        /// <summary>
        /// Serves ids from the data service cache first and requests only the rest. The result
        /// therefore lists cached values, in reverse of their position in valueIds, before fetched
        /// ones. The passed list is changed: ids found in the cache are removed from it.
        /// </summary>
        private IReadOnlyList<IValue> GetValuesPreferCache(List<string> valueIds)
        {
            var result = new List<IValue>();

            // check the cache
            var dataService = _dataService;
            // The field is read once into a local, so the same instance or null is used for the
            // cache lookup and for the update below. Without a data service, every id is requested
            // from the device.
            if (dataService != null)
            {
                // Walking backwards keeps RemoveAt from shifting the indices not yet visited.
                for (var i = valueIds.Count - 1; i >= 0; i--)
                {
                    var id = valueIds[i];
                    if (dataService.TryGetCachedValue(id, out var value))
                    {
                        result.Add(value);
                        valueIds.RemoveAt(i);
                    }
                }
            }

            // Request non-cached values
            if (valueIds.Count > 0)
            {
                var errorCode = _internalApi.GetValues(valueIds, out var values, CancellationToken.None);
                // On failure only the cached values found so far are returned, so callers can get
                // fewer values than ids requested.
                if (errorCode != ErrorCode.Ok || values == null)
                {
                    _logger.Error($"[{nameof(ApiClient)}.{nameof(GetValuesPreferCache)}] Failed to request values: {errorCode}");
                    return result;
                }

                result.AddRange(values);
                // Fetched values are handed to the data service so that later calls can be served
                // from its cache.
                dataService?.OnValueUpdatesReceived(values);
            }

            return result;
        }

        /// <summary>
        /// Resolves the conversion util from SimpleIoc on each call and formats the value with its
        /// descriptor and this client's CacheKey. It returns null, and so leaves the customer field
        /// null, when no util is registered.
        /// </summary>
        private string ResolveTextValue(IValueDescriptor descriptor, IValue value)
        {
            if (SimpleIoc.Default.IsRegistered<IValueConversionUtil>())
            {
                var conversionUtil = SimpleIoc.Default.GetInstance<IValueConversionUtil>();
                var param = new ValueAndDescriptor(descriptor, CacheKey, value);
                return conversionUtil.ToString(ref param);
            }

            _logger.Error("[ApiClient.ResolveTextValue] Value conversion util was not registered!");
            return null;
        }

        /// <summary>
        /// Throws an ArgumentException naming request when a check fails. Boiler information is
        /// required, and its BoilerId must lie in 0 to uint.MaxValue, so 4294967296 and -1 are both
        /// rejected.
        /// </summary>
        private static void SetCustomerInfoCheckArguments(SetCustomerInfoRequest request)
        {
            if (request.BoilerInformation == null || request.BoilerInformation.BoilerId == -1L || request.BoilerInformation.BoilerId > uint.MaxValue || request.BoilerInformation.BoilerId < 0)
            {
                throw new ArgumentException("Boiler information was null or boiler number was outside the allowed range [" + 0u.ToString(CultureInfo.InvariantCulture) + "-" + uint.MaxValue.ToString(CultureInfo.InvariantCulture) + "]", nameof(request));
            }

            // A ManufacturerId or CustomerNumber of -1 skips its check, as does null customer
            // information; any other value must also fit in 0 to uint.MaxValue.
            if (request.BoilerInformation != null && request.BoilerInformation.ManufacturerId != -1L)
            {
                if (request.BoilerInformation.ManufacturerId > uint.MaxValue || request.BoilerInformation.ManufacturerId < 0)
                {
                    throw new ArgumentException("The manufacturer ID (SAP equipment number) was outside the allowed range [" + 0u.ToString(CultureInfo.InvariantCulture) + "-" + uint.MaxValue.ToString(CultureInfo.InvariantCulture) + "]", nameof(request));
                }
            }

            if (request.CustomerInformation != null && request.CustomerInformation.CustomerNumber != -1L)
            {
                if (request.CustomerInformation.CustomerNumber > uint.MaxValue || request.CustomerInformation.CustomerNumber < 0)
                {
                    throw new ArgumentException("Customer information was null or customer number was outside the allowed range [" + 0u.ToString(CultureInfo.InvariantCulture) + "-" + uint.MaxValue.ToString(CultureInfo.InvariantCulture) + "]", nameof(request));
                }
            }
        }
    }
}
