/*
 * Runs the first connection to a server when the state machine enters the initial-connect state
 * and records the outcome in ResultCode. OnEnterAsync wraps ConnectAsync in a retry loop. The loop
 * retries once after an invalid API key, and again whenever a failed new-key pairing is followed
 * by a confirmed unpair. ConnectAsync runs its stages in a fixed order and stops at the first
 * result that is not Successful: endpoint, API client, device ID, pairing, user login, target
 * check, time sync, language file, UI structure, then WebSocket. Results are written into the
 * shared Context. Any unsuccessful outcome reached inside the try posts CloseRequested.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Communication.Common.Api.Requests.System;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.REST.Client;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.RestApi.Shared;
using Communication.REST.Utils;
using Communication.REST.WebSocket;
using log4net;
using Logging;

namespace Communication.REST.State.States
{
    /// <summary>
    /// The stage helpers it calls, such as ConnectInitializeApiClientAsync, ConnectAuthenticateUser
    /// and ConvertResponseCodeToConnectResult, are not declared here and come through
    /// AbstractConnectState.
    /// </summary>
    internal class InitialConnectState : AbstractConnectState
    {
        private readonly ConnectArguments _connectArguments;

        /// <summary>
        /// Captured once at construction and checked at entry and between stages. A cancelled token
        /// turns into UserAbortedConnect rather than an exception.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        public InitialConnectState(ConnectArguments connectArguments, Context context, CancellationToken cancellationToken)
            : base(context)
        {
            _connectArguments = connectArguments ?? throw new ArgumentNullException(nameof(connectArguments));
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// eventHandler for connecting-Progress
        /// </summary>
        public EventHandler<ConnectProgressEventArgs> ProgressListener { get; set; }

        /// <summary>
        /// Only OnEnterAsync writes this, so it holds the enum's default value until the state has
        /// been entered.
        /// </summary>
        public ConnectResultCode ResultCode { get; private set; }

        public override State State => State.InitialConnect;

        public override async Task OnEnterAsync()
        {
            await base.OnEnterAsync().ConfigureAwait(false);

            // This return happens before the try block, so the finally below does not run and no
            // CloseRequested is posted for a cancel that arrives before the first attempt.
            if (_cancellationToken.IsCancellationRequested)
            {
                ResultCode = ConnectResultCode.UserAbortedConnect;
                return;
            }

            try
            {
                bool shouldRetry;
                // Never reset inside the loop, so each entry allows at most one retry caused by
                // InvalidKeyException.
                bool retriedAfterInvalidKey = false;
                do
                {
                    shouldRetry = false;
                    try
                    {
                        ResultCode = await ConnectAsync(_connectArguments, ProgressListener, _cancellationToken).ConfigureAwait(false);

                        // Only this result asks ConfirmUnpairDeviceAsync. Its answer decides
                        // whether a whole new ConnectAsync run starts; on false the failed code
                        // stays in ResultCode.
                        if (ResultCode == ConnectResultCode.CloudPairingFailedNewKeyAuthenticationFailed)
                        {
                            shouldRetry = await ConfirmUnpairDeviceAsync(_connectArguments).ConfigureAwait(false);
                        }
                    }
                    catch (Org.BouncyCastle.Security.InvalidKeyException e)
                    {
                        Logger.Fatal($"[{nameof(InitialConnectState)}.{nameof(OnEnterAsync)}] Invalid API key.", e);
                        // A second invalid key is rethrown. The outer catch then turns it into
                        // UnexpectedErrorOccurred.
                        if (retriedAfterInvalidKey)
                        {
                            throw;
                        }

                        Logger.Info($"[{nameof(InitialConnectState)}.{nameof(OnEnterAsync)}] Retry with a new pairing run.");
                        shouldRetry = true;
                        retriedAfterInvalidKey = true;
                    }
                }
                while (shouldRetry);
            }
            catch (Exception e)
            {
                // Catches every other exception from the loop, including the rethrown invalid key,
                // so the caller always gets a result code instead of a fault.
                Logger.Fatal($"[{nameof(InitialConnectState)}.{nameof(OnEnterAsync)}] An exception was thrown.", e);
                ResultCode = ConnectResultCode.UnexpectedErrorOccurred;
            }
            finally
            {
                // Runs for every non-successful code, including ones ConnectAsync returns normally
                // such as UserAbortedConnect or AlreadyConnected.
                if (ResultCode != ConnectResultCode.Successful)
                {
                    Context.PostEvent(Event.CloseRequested);
                }
            }
        }

        /// <summary>
        /// Attempts to connect to the server.
        /// </summary>
        private async Task<ConnectResultCode> ConnectAsync(ConnectArguments arguments, EventHandler<ConnectProgressEventArgs> progressEventHandler,
            CancellationToken cancellationToken)
        {
            // Detection uses the connection string built with ToConnectionString(false).
            // Context.TrainingCenterBackend is only assigned on a match, so otherwise it keeps
            // whatever value it already had.
            if (TrainingCenterUtil.IsTrainingCenterTarget(arguments.ToConnectionString(false), out var trainingCenterType))
            {
                Context.TrainingCenterBackend = trainingCenterType;

                Logger.Info($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] Training center backend detected: {trainingCenterType}");
            }

            // Here the endpoint is only checked and logged. A null or empty value ends the attempt
            // with UnexpectedErrorOccurred.
            var targetEndpoint = EndpointConfiguration.GetApiEndpoint(arguments, Context.TrainingCenterBackend);
            if (string.IsNullOrEmpty(targetEndpoint))
            {
                Logger.Fatal($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] Failed to define target endpoint.");
                return ConnectResultCode.UnexpectedErrorOccurred;
            }

            Logger.Info($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] Target: " + targetEndpoint);

            var resultCode = await ConnectInitializeApiClientAsync(arguments, progressEventHandler, cancellationToken)
                .ConfigureAwait(false);

            if (resultCode != ConnectResultCode.Successful)
            {
                Logger.Error($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] API initialization failed: " + resultCode);
                return resultCode;
            }

            resultCode = ConnectGetDeviceAndManufacturerId(progressEventHandler, cancellationToken, out long manufacturerId);

            if (resultCode != ConnectResultCode.Successful)
            {
                Logger.Error($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] Fetching device ID failed: " + resultCode);
                return resultCode;
            }

            // A negative manufacturer ID skips the duplicate check. Example: ID 42 with a blocked
            // cache key of type ControlModule and ID 42 returns AlreadyConnected.
            if (manufacturerId >= 0L
                && arguments.BlockedCacheKeys.Any(x => x.ControllerType == BoilerControllerType.ControlModule && x.ManufacturerId == manufacturerId))
            {
                Logger.Error($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] Already connected to a device with the same manufacturer ID.");
                return ConnectResultCode.AlreadyConnected;
            }

            // Failures from pairing are returned without logging at this level.
            resultCode = PairOrAuthenticateRestClient(arguments, progressEventHandler, cancellationToken);

            if (resultCode != ConnectResultCode.Successful)
            {
                return resultCode;
            }

            resultCode = ConnectAuthenticateUser(arguments, progressEventHandler, cancellationToken, out var credentials);
            // The `as` cast yields null when credentials do not implement IDisposable, and using
            // accepts null. Disposal happens on every return below.
            using (credentials as IDisposable)
            {
                if (resultCode != ConnectResultCode.Successful)
                {
                    Logger.Error($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] User authentication failed: " + resultCode);
                    return resultCode;
                }

                Context.SaveUserCredentials(credentials);

                // This stage fills Context.BoilerInformation, which the facility ID check further
                // down depends on, so it must run first.
                resultCode = await ConnectVerifyAllowedTargetAsync(arguments, progressEventHandler, cancellationToken);
                if (resultCode != ConnectResultCode.Successful)
                {
                    Logger.Error($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] Verification of allowed target ID failed: " + resultCode);
                    return resultCode;
                }

                resultCode = ConnectSynchronizeTime(arguments, progressEventHandler, cancellationToken);
                if (resultCode != ConnectResultCode.Successful)
                {
                    Logger.Error($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] Time synchronization failed: " + resultCode);
                    return resultCode;
                }

                resultCode = ConnectLoadLanguageFile(arguments, progressEventHandler, cancellationToken);
                if (resultCode != ConnectResultCode.Successful)
                {
                    Logger.Error($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] Fetching language file failed: " + resultCode);
                    return resultCode;
                }

                resultCode = ConnectLoadUiStructure(progressEventHandler, cancellationToken, out UiStructure fetchedUiStructure);
                if (resultCode != ConnectResultCode.Successful)
                {
                    Logger.Error($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] Fetching components failed: " + resultCode);
                    return resultCode;
                }

                // FacilityId must be non-blank and parse as an invariant-culture long. A value
                // like "12a" fails the parse and gives UnexpectedErrorOccurred rather than
                // InvalidFacilityId.
                if (string.IsNullOrWhiteSpace(fetchedUiStructure.FacilityId))
                {
                    Logger.Error($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] Facility ID was null or empty!");
                    return ConnectResultCode.InvalidFacilityId;
                }

                if (!long.TryParse(fetchedUiStructure.FacilityId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var facilityId))
                {
                    Logger.Error($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] Facility ID '{fetchedUiStructure.FacilityId}' could not be parsed as long!");
                    return ConnectResultCode.UnexpectedErrorOccurred;
                }

                // A negative manufacturer ID from the REST API skips this check. Example: 1001
                // from the API against 1002 in the UI structure is rejected.
                if (Context.BoilerInformation.ManufacturerId >= 0L && Context.BoilerInformation.ManufacturerId != facilityId)
                {
                    Logger.Error($"[{nameof(InitialConnectState)}.{nameof(ConnectAsync)}] Facility ID in the UI structure ({facilityId}) " +
                                 $"did not match the facility ID from the REST API ({Context.BoilerInformation.ManufacturerId})!");
                    return ConnectResultCode.UnexpectedErrorOccurred;
                }

                UpdateUiStructureBasedContextProperties();

                progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.FinishingConnection));
                var (webSocket, webSocketEndpointInfo) = (Context.WebSocket, Context.WebSocketEndpointInfo);
                var targetWebSocketUri = EndpointConfiguration.GetWebsocketEndpoint(arguments, webSocketEndpointInfo.Port,
                    webSocketEndpointInfo.IsSecureWebSocket, Context.TrainingCenterBackend);
                // Connect returning false ends the attempt with WebSocketInitializationFailed.
                if (!webSocket.Connect(new Uri(targetWebSocketUri, UriKind.Absolute), 7000))
                {
                    return ConnectResultCode.WebSocketInitializationFailed;
                }

                // Checked after the WebSocket step, so a cancel during the final stage still
                // reports UserAbortedConnect and the reconnect arguments are not saved.
                if (cancellationToken.IsCancellationRequested)
                {
                    return ConnectResultCode.UserAbortedConnect;
                }

                // Reached only after every stage has succeeded.
                SaveReconnectArguments(arguments);

                return ConnectResultCode.Successful;
            }
        }

        /// <summary>
        /// Loads version and customer information through Context.RestApiImpl, with a cancellation
        /// check between the two requests. A failed request maps its status code through
        /// ConvertResponseCodeToConnectResult with false. The licensing callback is optional; when
        /// it is null the target counts as allowed.
        /// </summary>
        private async Task<ConnectResultCode> ConnectVerifyAllowedTargetAsync(
            ConnectArguments arguments,
            EventHandler<ConnectProgressEventArgs> progressEventHandler,
            CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return ConnectResultCode.UserAbortedConnect;
            }

            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.CheckingIfControllerIdIsAllowed));

            var restApiImpl = Context.RestApiImpl;

            var versionInformationRequest = new GetVersionsRequest(cancellationToken);
            var versionsResponse = restApiImpl.ProcessRequest(versionInformationRequest);

            if (!versionsResponse.WasSuccessful)
            {
                Logger.Error($"[{nameof(InitialConnectState)}.{nameof(ConnectVerifyAllowedTargetAsync)}] Failed to load version information.");
                return ConvertResponseCodeToConnectResult(versionsResponse.StatusCode, false);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return ConnectResultCode.UserAbortedConnect;
            }

            var customerInformationRequest = new Communication.Common.Api.Requests.Info.GetCustomerInfoRequest(cancellationToken);
            var customerInformationResponse = restApiImpl.ProcessRequest(customerInformationRequest);

            if (!customerInformationResponse.WasSuccessful)
            {
                Logger.Error($"[{nameof(InitialConnectState)}.{nameof(ConnectVerifyAllowedTargetAsync)}] Failed to load customer information.");
                return ConvertResponseCodeToConnectResult(customerInformationResponse.StatusCode, false);
            }

            // Both Context values are written only after both requests have succeeded, so a
            // failure leaves the earlier values in place.
            Context.BoilerSoftwareVersion = versionsResponse.BoilerSoftwareVersion;
            Context.BoilerInformation = customerInformationResponse.BoilerInformation;

            if (arguments.IsControllerIdLicensedCallbackAsync != null)
            {
                bool isAllowed = await arguments.IsControllerIdLicensedCallbackAsync(
                    customerInformationResponse.BoilerInformation,
                    customerInformationResponse.CustomerInformation);

                if (!isAllowed)
                {
                    return ConnectResultCode.ControllerIdNotAllowed;
                }
            }

            return ConnectResultCode.Successful;
        }

        /// <summary>
        /// Builds the arguments used for later reconnects from a copy of the current ones. Login
        /// credentials are cleared, invalid credentials are ignored, and the licensing callback is
        /// removed. Because the callback is null, ConnectVerifyAllowedTargetAsync skips the licence
        /// check on reconnect.
        /// </summary>
        private void SaveReconnectArguments(ConnectArguments arguments)
        {
            var reconnectArgumentsBuilder = arguments.GetInitializedBuilder();
            reconnectArgumentsBuilder.SetLoginCredentials(null);
            reconnectArgumentsBuilder.SetDoIgnoreInvalidCredentials(true);
            reconnectArgumentsBuilder.SetCheckIfControllerIsAllowedCallback(null);
            var reconnectArguments = reconnectArgumentsBuilder.Build();

            Context.ReconnectArgumentsBase = reconnectArguments;
        }
    }
}
