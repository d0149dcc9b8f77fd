/*
 * Drives a PingRequest through a non-blocking RequestCommand and checks the status it ends with. A
 * client answer gives Success, and a request whose token is already cancelled never reaches the
 * client and gives Cancelled. A request with no ApiClient gives ConnectionClosed, and a client
 * that throws IOException or OperationCanceledException gives UnknownError or Cancelled.
 * PingClient implements IApiClient and answers only pings, through a delegate each test sets. Run
 * waits up to ten seconds for the callback, then removes the action registered under a fresh tag
 * from the shared ActionManager.
 */
using Common;
using Communication.Common.Api;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.Reset;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Connection.Proxy;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communicator.Action;
using Communicator.Command;
using Communicator.Response;
using Xunit;
using ResponseState = Communication.Common.Api.Requests.ResponseState;
using Version = Communication.Common.Data.Version;

namespace Communication.Common.Tests
{
    /// <summary>
    /// Requests queued through the communicator (006) as the connection does, against a client
    /// that answers or throws.
    /// </summary>
    public class RequestsTests
    {
        /// <summary>
        /// A client that answers pings with <see cref="Answer"/>; it supports nothing else.
        /// </summary>
        private sealed class PingClient : IApiClient
        {
            /// <summary>
            /// Called on each ping; tests set it to return a pong, to record that the request was
            /// sent, or to throw.
            /// </summary>
            public Func<PongResponse> Answer;

            /// <summary>
            /// The only member that reaches Answer, so a ping is the only request this client can
            /// serve.
            /// </summary>
            public PongResponse ProcessRequest(PingRequest request) => Answer();

            /// <summary>
            /// Reports no feature as supported, and every other request type below throws
            /// NotSupportedException, so only pings can succeed through this client.
            /// </summary>
            public bool IsFeatureSupported(IBoilerApi.ApiFeature feature) => false;
            public LoginResponse ProcessRequest(LoginRequest request) => throw new NotSupportedException();
            public LogoutResponse ProcessRequest(LogoutRequest request) => throw new NotSupportedException();
            public GetComponentsResponse ProcessRequest(GetComponentsRequest request) => throw new NotSupportedException();
            public GetValuesResponse ProcessRequest(GetValuesRequest request) => throw new NotSupportedException();
            public SetValueResponse ProcessRequest(SetValueRequest request) => throw new NotSupportedException();
            public ForceValueResponse ProcessRequest(ForceValueRequest request) => throw new NotSupportedException();
            public EnableForcingResponse ProcessRequest(EnableForcingRequest request) => throw new NotSupportedException();
            public GetLanguageFileResponse ProcessRequest(GetLanguageFileRequest request) => throw new NotSupportedException();
            public GetVersionsResponse ProcessRequest(GetVersionsRequest request) => throw new NotSupportedException();
            public GetCustomerInfoResponse ProcessRequest(GetCustomerInfoRequest request) => throw new NotSupportedException();
            public SetCustomerInfoResponse ProcessRequest(SetCustomerInfoRequest request) => throw new NotSupportedException();
            public GetErrorLogsResponse ProcessRequest(GetErrorLogsRequest request) => throw new NotSupportedException();
            public AcknowledgeErrorResponse ProcessRequest(AcknowledgeErrorRequest request) => throw new NotSupportedException();
            public GetSystemDateTimeResponse ProcessRequest(GetSystemDateTimeRequest request) => throw new NotSupportedException();
            public SetSystemDateTimeResponse ProcessRequest(SetSystemDateTimeRequest request) => throw new NotSupportedException();
            public ResetResponse ProcessRequest(ResetRequest request) => throw new NotSupportedException();
            public SetBoilerLanguageResponse ProcessRequest(SetBoilerLanguageRequest request) => throw new NotSupportedException();
            public RemoteControlResponse ProcessRequest(RemoteControlRequest request) => throw new NotSupportedException();
            public TriggerFunctionResponse ProcessRequest(TriggerFunctionRequest request) => throw new NotSupportedException();
            public SetBoilerReleaseCodeResponse ProcessRequest(SetBoilerReleaseCodeRequest request) => throw new NotSupportedException();
            public GetSystemConfigurationResponse ProcessRequest(GetSystemConfigurationRequest request) => throw new NotSupportedException();
            public SetSystemConfigurationResponse ProcessRequest(SetSystemConfigurationRequest request) => throw new NotSupportedException();
            InternalTaskResponse IBoilerApi.ProcessRequest(InternalTaskRequest request) => throw new NotSupportedException();
            void IApiClient.SetProxy(IConnectionProxy connectionProxy) => throw new NotSupportedException();
            /// <summary>
            /// Declared to satisfy the interface; this class never raises them.
            /// </summary>
            public event EventHandler<NewErrorLogEventArgs> OnNewErrorLog;
            public event EventHandler<ForcingEnabledChangedEventArgs> OnForcingEnabledChanged;
            public event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;
            public event EventHandler<ConfigurationChangedEventArgs> OnConfigurationChanged;
            public Task<ConnectResultCode> ConnectAsync(ConnectArguments arguments, CancellationToken cancellationToken,
                EventHandler<ConnectProgressEventArgs> progressEventHandler = null) => throw new NotSupportedException();
            public void SetInitialConnectProcedureFinished() => throw new NotSupportedException();
            public Task CloseAsync() => throw new NotSupportedException();
            public IValueDataService CreateDataService(TimeSpan initialInterval, string connectionId) => throw new NotSupportedException();
            /// <summary>
            /// Fixed connection state: connected, no version or boiler data, Everyone permission
            /// and every value visible.
            /// </summary>
            public Version BoilerSoftwareVersion => null;
            public BoilerInformation BoilerInformation => null;
            public User CurrentUser => null;
            public Permission CurrentPermission => Permission.Everyone;
            public IValueDescriptor BoilerPlantStatusValue => null;
            public IValueDescriptor BoilerStatusValue => null;
            public Variant<IValueDescriptor, string> BoilerPlantName => null;
            public BoilerControllerType ConnectedControllerType => BoilerControllerType.Unknown;
            public ConnectionStatus ConnectionStatus => ConnectionStatus.Connected;
            public bool IsForcingEnabled => false;
            public BoilerTypeInfo BoilerType => null;
            public TimeSpan TimeDifference => TimeSpan.Zero;
            public CacheKey CacheKey => default;
            public bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission = null) => true;
        }

        /// <summary>
        /// Executes the request the way the connection does and returns its typed response, with
        /// tag and action cleanup handled per call.
        /// </summary>
        private static PongResponse Run(AbstractRequest request)
        {
            // A fresh GUID per call keeps each command's tag distinct, so the finally block
            // removes only this run's action.
            string tag = Guid.NewGuid().ToString();
            // Completed from the command's callback; TrySetResult ignores a second response
            // instead of throwing.
            var answer = new TaskCompletionSource<IResponse>();
            try
            {
                // The response arrives through the callback, so completion is awaited below rather
                // than assumed when Execute returns.
                new RequestCommand(RequestCommand.RunType.NonBlocking, request, response => answer.TrySetResult(response), tag).Execute();
                // Fails the test if no response arrives within ten seconds, instead of hanging.
                Assert.True(answer.Task.Wait(TimeSpan.FromSeconds(10)));
                // Failures also come back as a PongResponse that carries their status, rather than
                // as an exception.
                return Assert.IsType<PongResponse>(answer.Task.Result);
            }
            finally
            {
                // Runs even when an assertion fails, so the singleton ActionManager does not keep
                // this action for later tests.
                ActionManager.Instance.RemoveAction(tag);
            }
        }

        [Fact]
        public void RequestIsAnsweredByItsClient()
        {
            var request = new PingRequest { ApiClient = new PingClient { Answer = () => new PongResponse() } };

            PongResponse response = Run(request);

            Assert.True(response.WasSuccessful);
            // Success is checked both through WasSuccessful and as the integer code in State.
            Assert.Equal((int)ResponseState.StatusCode.Success, response.State.Code);
        }

        [Fact]
        public void CancelledRequestIsNotSent()
        {
            bool wasSent = false;
            // The token is created already cancelled, so the cancellation is visible before the
            // client would be called.
            var request = new PingRequest(new CancellationToken(true))
            {
                ApiClient = new PingClient { Answer = () => { wasSent = true; return new PongResponse(); } }
            };

            Assert.Equal(ResponseState.StatusCode.Cancelled, Run(request).StatusCode);
            // Proves Answer never ran.
            Assert.False(wasSent);
        }

        [Fact]
        public void RequestWithoutClientFails()
        {
            // No ApiClient is set on the request, which is reported as ConnectionClosed.
            Assert.Equal(ResponseState.StatusCode.ConnectionClosed, Run(new PingRequest()).StatusCode);
        }

        [Fact]
        public void FailingClientGivesUnknownErrorOrCancelled()
        {
            var failing = new PingRequest { ApiClient = new PingClient { Answer = () => throw new IOException("line broken") } };
            var cancelled = new PingRequest { ApiClient = new PingClient { Answer = () => throw new OperationCanceledException() } };

            // An exception other than cancellation maps to UnknownError, while
            // OperationCanceledException maps to Cancelled.
            Assert.Equal(ResponseState.StatusCode.UnknownError, Run(failing).StatusCode);
            Assert.Equal(ResponseState.StatusCode.Cancelled, Run(cancelled).StatusCode);
        }
    }
}
