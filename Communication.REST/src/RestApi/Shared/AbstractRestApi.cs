/*
 * Versions implement the abstract ProcessRequest overloads and the exception mapping. State that
 * every request shares lives here: the Context, the last ApiConfiguration and a one-way shutdown
 * flag. ExecuteRequest turns every outcome of a request, whether a result or an exception, into a
 * TResponse. Until EnterShutdownPhase is called, that response's status reaches
 * Context.ReportResponseStatusCode. After shutdown starts, requests still run and return, but they
 * no longer report. UpdateUserAndDeactivateForcingIfNecessary may send an EnableForcingRequest
 * back through this same instance, and the virtual overloads at the end answer the requests REST
 * controllers lack.
 */
using System;
using Communication.Common.Api;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.Reset;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.RestApi.Shared.Requests;
using Communication.REST.State;
using log4net;
using StatusCode = Communication.Common.Api.Requests.ResponseState.StatusCode;

namespace Communication.REST.RestApi.Shared
{
    /// <summary>
    /// Base of the REST API versions: runs each request through <see cref="ExecuteRequest{TRequest,TResponse}"/>
    /// (exceptions become status codes, every status feeds the state machine's connection quality,
    /// an unauthorized call asks it to reconnect) and answers the requests REST controllers don't
    /// support.
    /// </summary>
    internal abstract class AbstractRestApi : IRestApi
    {
        /// <summary>
        /// EnterShutdownPhase writes this flag, and the end of every ExecuteRequest reads it,
        /// possibly on different threads; volatile makes the write visible without a lock. Nothing
        /// clears it, so an instance stays in shutdown once it enters it.
        /// </summary>
        private volatile bool _isShuttingDown;

        protected AbstractRestApi(Context context)
        {
            // Rejecting null here lets every member use Context without its own check.
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        protected Context Context { get; }

        protected ILog Logger => Context.Logger;

        public abstract Version Version { get; }

        /// <summary>
        /// Null until the first UpdateConfiguration call.
        /// </summary>
        public ApiConfiguration ApiConfiguration { get; private set; }

        public void UpdateConfiguration(ApiConfiguration configuration)
        {
            // A null configuration throws before anything changes, so the previous one stays in
            // place. The property is stored before the hook runs, so UpdateConfigurationInternal
            // and anything it calls already read the new configuration.
            ApiConfiguration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            UpdateConfigurationInternal(configuration);
        }

        public void EnterShutdownPhase()
        {
            _isShuttingDown = true;
        }

        public abstract bool IsFeatureSupported(IBoilerApi.ApiFeature feature);

        protected abstract void UpdateConfigurationInternal(ApiConfiguration configuration);

        /// <summary>
        /// Maps an exception of the version's REST client to a status code and a log text.
        /// </summary>
        /// <returns>False if the exception is not one of the client's.</returns>
        protected abstract bool TryHandleApiException(Exception ex, out StatusCode errorCode, out string logMessage);

        /// <summary>
        /// Runs <paramref name="process"/>; a thrown exception becomes the request's failure response.
        /// The status is reported to the state machine, and a call refused as not logged in (HTTP 401)
        /// posts <see cref="Event.RestApiAuthError"/>.
        /// </summary>
        protected TResponse ExecuteRequest<TRequest, TResponse>(Func<TRequest, TResponse> process, TRequest request)
            where TRequest : AbstractRequest
            where TResponse : AbstractResponse
        {
            TResponse response;
            bool isAuthError = false;
            try
            {
                // A request cancelled before it starts never reaches process. It ends with a
                // Cancelled response and is reported like any other.
                request.CancellationToken.ThrowIfCancellationRequested();
                response = process(request);
            }
            catch (OperationCanceledException) when (request.CancellationToken.IsCancellationRequested)
            {
                // The when filter limits this to the request's own token. An
                // OperationCanceledException raised while that token is not cancelled falls to the
                // general catch. The cast needs CreateResponse to return TResponse for this
                // request type; a mismatch throws InvalidCastException out of ExecuteRequest.
                response = (TResponse)request.CreateResponse(StatusCode.Cancelled);
            }
            catch (Exception ex)
            {
                if (TryHandleApiException(ex, out StatusCode errorCode, out string logMessage))
                {
                    Logger.Error($"[{GetType().Name}.{typeof(TRequest).Name}] {logMessage}");
                    // Of the mapped codes, only NotLoggedIn triggers the auth event below; every
                    // other code is logged and reported like any failure.
                    isAuthError = errorCode == StatusCode.NotLoggedIn;
                }
                else
                {
                    // Unmapped exceptions are logged with their stack trace and reported as
                    // UnexpectedError.
                    Logger.Error($"[{GetType().Name}.{typeof(TRequest).Name}] An exception occurred.", ex);
                    errorCode = StatusCode.UnexpectedError;
                }

                response = (TResponse)request.CreateResponse(errorCode);
            }

            // During shutdown the caller still gets the response, but neither the status nor the
            // auth event reaches the state machine.
            if (!_isShuttingDown)
            {
                // Successes are reported too, not only failures.
                Context.ReportResponseStatusCode(response.StatusCode);
                if (isAuthError)
                {
                    // This is posted after the NotLoggedIn status has been reported, so the state
                    // machine receives the two in that order.
                    Context.PostEvent(Event.RestApiAuthError);
                }
            }

            return response;
        }

        /// <summary>
        /// The session's ModelApi protocol, which the ModelApi requests need.
        /// </summary>
        protected bool EnsureModelApi(out IModelApiProtocol modelApi, string requestName)
        {
            // Context.ModelApiImpl is read fresh on each call. On false, modelApi is null and the
            // caller must build its own failure response.
            modelApi = Context.ModelApiImpl;
            if (modelApi == null)
            {
                Logger.Fatal($"[{GetType().Name}.{requestName}] Model API was not set.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the user of a login/logout. Forcing was enabled by the previous user; it ends
        /// (and the forced values are reset) when the user's permission changes.
        /// </summary>
        protected void UpdateUserAndDeactivateForcingIfNecessary(User user)
        {
            // The previous user must be read before it is overwritten, because the permission
            // comparison needs both users.
            User previousUser = Context.CurrentUser;
            Context.CurrentUser = user;

            // The null-conditional comparison counts a logout as a change. A previous permission X
            // against a null user compares X with null and disables forcing, while two null users
            // compare equal. When forcing is already off, the comparison is skipped.
            if (Context.IsForcingEnabled && user?.CurrentPermission != previousUser?.CurrentPermission)
            {
                Logger.Info($"[{GetType().Name}.{nameof(UpdateUserAndDeactivateForcingIfNecessary)}] User permission changed to {user?.CurrentPermission}; disabling forcing.");
                // This runs through this instance's own EnableForcingRequest overload, after
                // CurrentUser already holds the new user. Its response is discarded.
                ProcessRequest(new EnableForcingRequest(false));
            }
        }

        #region Requests of the versions

        public abstract GetSystemVersionsResponse ProcessRequest(GetSystemVersionsRequest request);

        public abstract GetDeviceIdResponse ProcessRequest(GetDeviceIdRequest request);

        public abstract PairDeviceResponse ProcessRequest(PairDeviceRequest request);

        public abstract RestClientLoginResponse ProcessRequest(RestClientLoginRequest request);

        public abstract RestClientLogoutResponse ProcessRequest(RestClientLogoutRequest request);

        public abstract GetUiStructureResponse ProcessRequest(GetUiStructureRequest request);

        public abstract LoginResponse ProcessRequest(LoginRequest request);

        public abstract LogoutResponse ProcessRequest(LogoutRequest request);

        public abstract GetValuesResponse ProcessRequest(GetValuesRequest request);

        public abstract SetValueResponse ProcessRequest(SetValueRequest request);

        public abstract ForceValueResponse ProcessRequest(ForceValueRequest request);

        public abstract EnableForcingResponse ProcessRequest(EnableForcingRequest request);

        public abstract GetLanguageFileResponse ProcessRequest(GetLanguageFileRequest request);

        public abstract GetVersionsResponse ProcessRequest(GetVersionsRequest request);

        public abstract GetErrorLogsResponse ProcessRequest(GetErrorLogsRequest request);

        public abstract AcknowledgeErrorResponse ProcessRequest(AcknowledgeErrorRequest request);

        public abstract GetSystemDateTimeResponse ProcessRequest(GetSystemDateTimeRequest request);

        public abstract SetSystemDateTimeResponse ProcessRequest(SetSystemDateTimeRequest request);

        public abstract GetSystemConfigurationResponse ProcessRequest(GetSystemConfigurationRequest request);

        public abstract SetSystemConfigurationResponse ProcessRequest(SetSystemConfigurationRequest request);

        #endregion

        #region Requests answered here

        /// <summary>
        /// The REST API carries no customer data: the boiler is identified by the facility id the
        /// device reported (<see cref="GetDeviceIdRequest"/>), the customer stays unset.
        /// </summary>
        public virtual GetCustomerInfoResponse ProcessRequest(GetCustomerInfoRequest request)
        {
            // Only ManufacturerId is filled: from the context's boiler information, or
            // NOT_SET_VALUE when none is known. The customer information stays empty.
            var boilerInformation = new BoilerInformation { ManufacturerId = Context.BoilerInformation?.ManufacturerId ?? BoilerInformation.NOT_SET_VALUE };
            return new GetCustomerInfoResponse(new CustomerInformation(), boilerInformation);
        }

        /// <summary>
        /// These overloads are virtual, so a version whose controller does serve one of them can
        /// override it.
        /// </summary>
        public virtual SetCustomerInfoResponse ProcessRequest(SetCustomerInfoRequest request) => NotSupported<SetCustomerInfoResponse>(request);

        public virtual PongResponse ProcessRequest(PingRequest request) => NotSupported<PongResponse>(request);

        public virtual ResetResponse ProcessRequest(ResetRequest request) => NotSupported<ResetResponse>(request);

        public virtual SetBoilerLanguageResponse ProcessRequest(SetBoilerLanguageRequest request) => NotSupported<SetBoilerLanguageResponse>(request);

        public virtual RemoteControlResponse ProcessRequest(RemoteControlRequest request) => NotSupported<RemoteControlResponse>(request);

        public virtual TriggerFunctionResponse ProcessRequest(TriggerFunctionRequest request) => NotSupported<TriggerFunctionResponse>(request);

        public virtual SetBoilerReleaseCodeResponse ProcessRequest(SetBoilerReleaseCodeRequest request) => NotSupported<SetBoilerReleaseCodeResponse>(request);

        public virtual InternalTaskResponse ProcessRequest(InternalTaskRequest request) => NotSupported<InternalTaskResponse>(request);

        private TResponse NotSupported<TResponse>(AbstractRequest request)
            where TResponse : AbstractResponse
        {
            // This warns on every call. Its responses are not reported to the state machine, and
            // the cast has the same CreateResponse requirement as in ExecuteRequest.
            Logger.Warn($"[{GetType().Name}] {request.GetType().Name} is not supported by REST controllers.");
            return (TResponse)request.CreateResponse(StatusCode.NotSupported);
        }

        #endregion
    }
}
