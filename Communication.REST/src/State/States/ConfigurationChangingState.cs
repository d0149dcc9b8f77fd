/*
 * Reloads the UI structure after a configuration change. OnEnterAsync raises a reloading
 * notification and starts a background task. That task polls until OnModelApiEvent stores a
 * UI-structure-available event, rebuilds the cache from the event payload (or, if that fails, from
 * a REST request), and then posts ConfigurationReloaded or StateTransitionError. OnExitAsync
 * cancels any pending wait, awaits the task and raises the final reloaded-or-failed notification.
 * The event handler and the polling loop share the received-event fields across tasks.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests.System;
using Communication.Common.Client;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.RestApi.Shared.Requests;
using Communication.REST.Service;
using Common.Util;

namespace Communication.REST.State.States
{
    internal class ConfigurationChangingState : AbstractState, IDisposable
    {
        /// <summary>Time in seconds.</summary>
        private const int WAITING_FOR_UI_STRUCTURE_READY_TIMEOUT_SEC = 60;
        /// <summary>Time in milliseconds.</summary>
        private const int WAITING_FOR_UI_STRUCTURE_READY_POLLING_MS = 250;

        /// <summary>
        /// First bounds the 60-second wait for the event. It is then replaced by a source without a
        /// timeout for the reload itself, and OnExitAsync cancels whichever one is current.
        /// </summary>
        private CancellationTokenSource? _timeoutCancellationTokenSource;
        /// <summary>
        /// Awaited in OnExitAsync, so the final notification reflects the finished reload.
        /// </summary>
        private Task? _reloadTask;
        /// <summary>
        /// Set by OnModelApiEvent and read by the polling loop on another task.
        /// </summary>
        private bool _didReceiveUiStructureAvailableEvent;
        private ModelApiEvent? _receivedUiStructureEvent;
        /// <summary>
        /// Read by OnExitAsync. It stays false when the wait times out or is cancelled.
        /// </summary>
        private bool _wasSuccessful;

        public ConfigurationChangingState(Context context) : base(context)
        {
        }


        public override State State => State.ConfigurationChanging;

        public override async Task OnEnterAsync()
        {
            await base.OnEnterAsync().ConfigureAwait(false);
            #pragma warning disable 4014
            Context.RaiseOnConfigurationChanged(new ConfigurationChangedEventArgs(EventReason.ConfigurationReloading));
            // "Background" Task
            _reloadTask = Task.Run(async () =>
            {
                // Wait for UI structure available event from boiler API
                _timeoutCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(WAITING_FOR_UI_STRUCTURE_READY_TIMEOUT_SEC));
                // False on timeout, on cancellation from OnExitAsync, or on an error. Each of
                // these posts StateTransitionError.
                var isUiStructureReady = await WaitForUiStructureAvailableEventAsync(_timeoutCancellationTokenSource.Token).ConfigureAwait(false);
                if (!isUiStructureReady)
                {
                    Logger.Warn($"[ConfigurationChangingState.OnEnterAsync] Did not receive the UI structure available event in time.");
                    Context.PostEvent(Event.StateTransitionError);
                    return;
                }
                _timeoutCancellationTokenSource.SafeDispose();
                // The reload has no time limit, but this fresh source still lets OnExitAsync
                // cancel the REST fallback.
                _timeoutCancellationTokenSource = new CancellationTokenSource();
                // Reload the configuration
                _wasSuccessful = ReloadComponentsFromEvent(_receivedUiStructureEvent);
                if (!_wasSuccessful)
                {
                    _wasSuccessful = ReloadUiStructure(_timeoutCancellationTokenSource.Token);
                }
                if (!_wasSuccessful)
                {
                    Logger.Error($"[ConfigurationChangingState.OnEnterAsync] Failed to reload the components.");
                    Context.PostEvent(Event.StateTransitionError);
                    return;
                }
                // Update properties based on UI structure contents
                UpdateUiStructureBasedContextProperties();
                Context.PostEvent(Event.ConfigurationReloaded);
            });
            #pragma warning restore 4014
        }

        public override async Task OnExitAsync()
        {
            await base.OnExitAsync().ConfigureAwait(false);
            // Cancelling ends the polling loop early. The task then posts StateTransitionError and
            // finishes, so the await below returns.
            _timeoutCancellationTokenSource?.Cancel(); // Cancel waiting for WebSocket event
            if (_reloadTask != null)
            {
                await _reloadTask.ConfigureAwait(false);
            }
            // The task has completed by this point, so _wasSuccessful holds its final outcome.
            var reason = _wasSuccessful ? EventReason.ConfigurationReloaded : EventReason.ConfigurationReloadingFailed;
            Context.RaiseOnConfigurationChanged(new ConfigurationChangedEventArgs(reason));
        }

        public override bool OnModelApiEvent(ModelApiEvent modelApiEvent)
        {
            if (modelApiEvent == null) return false;
            // This will ALWAYS be called from a "background" Task.
            if (modelApiEvent.EventCode == ModelApiEventCode.UiStructureAvailable)
            {
                _receivedUiStructureEvent = modelApiEvent;
                _didReceiveUiStructureAvailableEvent = true;
                Logger.Debug($"[ConfigurationChangingState.OnModelApiEvent] UI structure available event received.");
                return true;
            }
            
            return false;
        }

        private Task<bool> WaitForUiStructureAvailableEventAsync(CancellationToken cancellationToken)
        {
            // A token that is already cancelled returns false without starting the poll.
            if (cancellationToken.IsCancellationRequested) return Task.FromResult(false);
            return Task.Run(async () =>
            {
                try
                {
                    // The flag is checked before each 250 ms delay, so an event is noticed within
                    // about one interval. The 60-second timeout allows roughly 240 polls.
                    do
                    {
                        if (_didReceiveUiStructureAvailableEvent) return true;
                        await Task.Delay(WAITING_FOR_UI_STRUCTURE_READY_POLLING_MS, cancellationToken).ConfigureAwait(false);
                    } while (!cancellationToken.IsCancellationRequested);
                    // Reached only if cancellation occurs just after a delay completes. The flag
                    // gets one last check in that case.
                    return _didReceiveUiStructureAvailableEvent;
                }
                catch (OperationCanceledException)
                {
                    Logger.Warn($"[ConfigurationChangingState.WaitForUiStructureAvailableEventAsync] Cancelled.");
                    return false;
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[ConfigurationChangingState.WaitForUiStructureAvailableEventAsync] An error occurred.", ex);
                    return false;
                }
            });
        }

        private bool ReloadComponentsFromEvent(ModelApiEvent? uiStructureAvailableEvent)
        {
            // Only the first payload element is used. A null event, a null payload or an empty
            // payload returns false, which triggers the REST fallback.
            var uiStructurePayload = uiStructureAvailableEvent?.Payload?.FirstOrDefault();
            Logger.Debug($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadComponentsFromEvent)}] Payload available: {uiStructurePayload != null}");
            if (uiStructurePayload == null) return false;
            try
            {
                // Process the event received from the ModelApi implementation
                var converter = Context.ModelApiImpl.DtoConverter;
                if (converter == null)
                {
                    Logger.Error($"[ConfigurationChangingState.ReloadComponentsFromEvent] DTO converter was null.");
                    return false;
                }
                // Apply the new template
                var messageTimestamp = uiStructureAvailableEvent!.MessageTimestamp;
                // Timestamps in 1970 or earlier, such as a default DateTime with year 1, are
                // rejected so that the REST fallback runs.
                if (messageTimestamp.Year <= DateTime.UnixEpoch.Year)
                {
                    Logger.Error($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadComponentsFromEvent)}] Invalid message timestamp: {messageTimestamp}. Attempt to reload UI structure manually.");
                    return false;
                }

                var uiStructureJObject = uiStructurePayload.ToJObject();
                // Anything thrown by validation or parsing is caught below and returns false.
                converter.ValidateUiTemplateJson(uiStructureJObject);
                var languageFile = Context.Cache.GetLanguageFileCache();
                var uiStructure = converter.ParseUiStructureJson(uiStructureJObject, messageTimestamp, languageFile);
                if (uiStructure == null)
                {
                    Logger.Error($"[ConfigurationChangingState.ReloadComponentsFromEvent] Parsed UI structure was null.");
                    return false;
                }
                var hasComponents = uiStructure.Components != null && uiStructure.Components.Count > 0;
                var hasHwComponents = uiStructure.HardwareComponents != null && uiStructure.HardwareComponents.Count > 0;
                // Needs at least one component or hardware component, and separately at least one
                // initial value. An empty structure is never stored.
                if (!hasComponents && !hasHwComponents)
                {
                    Logger.Warn($"[ConfigurationChangingState.ReloadComponentsFromEvent] No (hardware) components received.");
                    return false;
                }
                var hasInitialValues = uiStructure.InitialValues != null && uiStructure.InitialValues.Count > 0;
                if (!hasInitialValues)
                {
                    Logger.Warn($"[ConfigurationChangingState.ReloadComponentsFromEvent] No initial values received.");
                    return false;
                }
                Logger.Debug($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadComponentsFromEvent)}] Received {uiStructure.InitialValues!.Count} initial values.");
                // The data service cache is cleared before the new structure is stored, so values
                // cached under the old structure are dropped.
                Context.DataService.ClearCache();
                Context.Cache.UpdateUiStructureCache(Context, uiStructure);
                return true;
            }
            catch (TemplateParserException tpe)
            {
                Logger.Fatal($"[ConfigurationChangingState.ReloadComponentsFromEvent] Parsing the UI templated failed!", tpe);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[ConfigurationChangingState.ReloadComponentsFromEvent] An error occurred.", ex);
                return false;
            }
        }

        private bool ReloadUiStructure(CancellationToken cancellationToken)
        {
            Logger.Debug($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadUiStructure)}]");
            if (cancellationToken.IsCancellationRequested) return false;
            try
            {
                // The request runs synchronously with the token. A cancellation ends in the
                // OperationCanceledException handler, and a null RestApiImpl ends in the general
                // handler; both return false.
                var structResponse = Context.RestApiImpl!.ProcessRequest(new GetUiStructureRequest(cancellationToken));
                if (!structResponse.WasSuccessful)
                {
                    Logger.Error($"[{nameof(ConfigurationChangingState)}.{nameof(ReloadUiStructure)}] Failed to reload UI structure. Response code: {structResponse.StatusCode}");
                    return false;
                }
                var uiStructure = structResponse.UiStructure;
                if (uiStructure == null)
                {
                    Logger.Error($"[ConfigurationChangingState.ReloadUiStructure] UI structure was null.");
                    return false;
                }
                Context.DataService.ClearCache();
                Context.Cache.UpdateUiStructureCache(Context, uiStructure);
                return true;
            }
            catch (OperationCanceledException)
            {
                Logger.Warn($"[ConfigurationChangingState.ReloadUiStructure] Cancelled.");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[ConfigurationChangingState.ReloadUiStructure] An error occurred.", ex);
                return false;
            }
        }

        /// <summary>
        /// Does not wait for the reload task. It only releases the token source and drops the task
        /// reference.
        /// </summary>
        public void Dispose()
        {
            _timeoutCancellationTokenSource?.SafeDispose();
            _reloadTask = null;
        }
    }
}
