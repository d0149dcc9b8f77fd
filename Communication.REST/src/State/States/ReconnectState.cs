/*
 * Runs one reconnect attempt per state instance. OnEnterAsync reports Connecting and starts a
 * background task that pauses and then calls ReconnectAsync, which rebuilds the session step by
 * step from what the Context saved and ends by opening the WebSocket. The task and OnExitAsync
 * share one cancellation token source. Exiting cancels the source and waits for the task, so no
 * attempt goes on changing the Context after the state machine has moved on. Failures are posted
 * as an event rather than thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Util;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using Communication.REST.Client;
using Communication.REST.ModelApi.Protocol.Shared.Dto;

namespace Communication.REST.State.States
{
    /// <summary>
    /// Entered when a connected session loses its WebSocket, is refused (401) or times out
    /// repeatedly. After a pause it runs the connect sequence again, in the background, with the
    /// arguments saved at the first connect and the saved user credentials, on the same device
    /// only; then it reconnects the WebSocket, whose connected event leads back to Connected. A
    /// failed attempt posts StateTransitionError, which enters a new Reconnect state and so tries
    /// again.
    /// </summary>
    internal sealed class ReconnectState : AbstractConnectState, IDisposable
    {
        /// <summary>Pause before an attempt, in milliseconds.</summary>
        private const int RECONNECT_DELAY_MS = 3000;

        /// <summary>
        /// Cancelled by OnExitAsync to stop the pause or the step in progress; it belongs to this
        /// instance and is released in Dispose.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        /// <summary>
        /// Held so OnExitAsync can wait for the attempt to end; it is null until OnEnterAsync has
        /// run.
        /// </summary>
        private Task _reconnectTask;

        public ReconnectState(Context context)
            : base(context)
        {
        }

        public override State State => State.Reconnect;

        public override async Task OnEnterAsync()
        {
            await base.OnEnterAsync().ConfigureAwait(false);

            Context.UpdateConnectionStatus(ConnectionStatus.Connecting, 0.0);
            CancellationToken cancellationToken = _cancellationTokenSource.Token;
            // Runs off the caller, so OnEnterAsync returns at once and the state machine is not
            // held for the pause and the whole connect sequence.
            _reconnectTask = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(RECONNECT_DELAY_MS, cancellationToken).ConfigureAwait(false);

                    ConnectResultCode result = await ReconnectAsync(cancellationToken).ConfigureAwait(false);
                    // A failure is posted only while this state is still active; after
                    // cancellation the machine has already left, and an error posted then would
                    // start a stray new attempt.
                    if (result != ConnectResultCode.Success && !cancellationToken.IsCancellationRequested)
                    {
                        Logger.Warn($"[{nameof(ReconnectState)}.{nameof(OnEnterAsync)}] Reconnect failed: {result}");
                        Context.PostEvent(Event.StateTransitionError);
                    }
                }
                catch (OperationCanceledException)
                {
                    Logger.Debug($"[{nameof(ReconnectState)}.{nameof(OnEnterAsync)}] Cancelled.");
                }
                catch (Exception e)
                {
                    // Any other exception is handled like a failed result code.
                    Logger.Error($"[{nameof(ReconnectState)}.{nameof(OnEnterAsync)}] Reconnect failed.", e);
                    Context.PostEvent(Event.StateTransitionError);
                }
            });
        }

        public override async Task OnExitAsync()
        {
            await base.OnExitAsync().ConfigureAwait(false);

            // Cancel first, so the awaited task stops at its next cancellation check instead of
            // running every step to the end.
            _cancellationTokenSource.Cancel();
            if (_reconnectTask != null)
            {
                await _reconnectTask.ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            _cancellationTokenSource.SafeDispose();
        }

        /// <summary>
        /// Each step runs only when every earlier one returned Success, and the first other code is
        /// returned unchanged without opening the WebSocket. For example, a failed time sync skips
        /// the language file and UI structure and returns the sync's code.
        /// </summary>
        private async Task<ConnectResultCode> ReconnectAsync(CancellationToken cancellationToken)
        {
            ConnectArguments reconnectArgumentsBase = Context.ReconnectArgumentsBase;
            if (reconnectArgumentsBase == null)
            {
                Logger.Fatal($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] No reconnect arguments saved.");
                return ConnectResultCode.Error;
            }

            // Captured before the connect steps so they can be compared with what the controller
            // reports, and put back into the Context if another device answers.
            string deviceId = Context.DeviceId;
            long facilityId = Context.BoilerInformation.ManufacturerId;
            LoginCredentials credentials = Context.GetSavedUserCredentials();
            // The cast lets credentials that are null or not IDisposable pass; disposable ones are
            // released when the block ends, on every return path.
            using (credentials as IDisposable)
            {
                ConnectArguments arguments = reconnectArgumentsBase.GetInitializedBuilder().SetLoginCredentials(credentials).Build();

                // The old socket is closed first; a Disconnect asked for by the client is not
                // reported to the status listener, so it raises no state event.
                Context.WebSocket?.Disconnect("Reconnecting.");

                ConnectResultCode result = await ConnectInitializeApiClientAsync(arguments, null, cancellationToken).ConfigureAwait(false);
                if (result == ConnectResultCode.Success)
                {
                    result = ConnectGetDeviceAndManufacturerId(null, cancellationToken, out long manufacturerId);
                    // A Success that names a different device or manufacturer id still ends the
                    // attempt; restoring the saved ids makes the next attempt check against the
                    // same device.
                    if (result == ConnectResultCode.Success && (manufacturerId != facilityId || Context.DeviceId != deviceId))
                    {
                        Logger.Error($"[{nameof(ReconnectState)}.{nameof(ReconnectAsync)}] Another device answers: '{Context.DeviceId}'/'{manufacturerId}' instead of '{deviceId}'/'{facilityId}'.");
                        Context.DeviceId = deviceId;
                        Context.BoilerInformation.ManufacturerId = facilityId;
                        return ConnectResultCode.Error;
                    }
                }

                if (result == ConnectResultCode.Success)
                {
                    result = PairOrAuthenticateRestClient(arguments, null, cancellationToken);
                }

                if (result == ConnectResultCode.Success)
                {
                    // The credentials this step used are released at once if they are disposable;
                    // only the result code is kept.
                    result = ConnectAuthenticateUser(arguments, null, cancellationToken, out LoginCredentials usedCredentials);
                    (usedCredentials as IDisposable)?.Dispose();
                }

                if (result == ConnectResultCode.Success)
                {
                    result = ConnectSynchronizeTime(arguments, null, cancellationToken);
                }

                if (result == ConnectResultCode.Success)
                {
                    result = ConnectLoadLanguageFile(arguments, null, cancellationToken);
                }

                if (result == ConnectResultCode.Success)
                {
                    result = ConnectLoadUiStructure(null, cancellationToken, out UiStructure _);
                }

                if (result != ConnectResultCode.Success)
                {
                    return result;
                }

                UpdateUiStructureBasedContextProperties();

                var endpointInfo = Context.WebSocketEndpointInfo;
                // The URI is built from the arguments, the endpoint port and secure flag held in
                // the Context, and the training-center backend.
                string webSocketUri = EndpointConfiguration.GetWebsocketEndpoint(arguments, endpointInfo.Port, endpointInfo.IsSecureWebSocket, Context.TrainingCenterBackend);

                // The connected event of the WebSocket leads back to the Connected state.
                return Context.WebSocket.Connect(new Uri(webSocketUri, UriKind.Absolute), 7000)
                    ? ConnectResultCode.Success
                    : ConnectResultCode.WebSocketInitializationFailed;
            }
        }
    }
}
