using Communication.Common.Client;
using Communicator.Request;
using Communicator.Response;
using Logging;

namespace Communication.Common.Api.Requests
{
    /// <summary>
    /// Base of every controller request. The communicator (006) runs it through
    /// <see cref="ProcessRequest"/>, which hands it to the <see cref="ApiClient"/> the connection
    /// assigned and turns cancellation, a missing client and exceptions into failure responses.
    /// </summary>
    public abstract class AbstractRequest : IRequestDecorator
    {
        protected AbstractRequest(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
        }

        public CancellationToken CancellationToken { get; }

        /// <summary>
        /// The client the request runs on; set by the connection before the request is queued.
        /// </summary>
        public IApiClient ApiClient { get; set; }

        /// <summary>
        /// Sends the request through the matching <see cref="IBoilerApi"/> overload.
        /// </summary>
        protected abstract IResponse Process();

        /// <summary>
        /// Builds the failure response of this request type for the given status.
        /// </summary>
        internal abstract IResponse CreateResponse(ResponseState.StatusCode statusCode);

        public IResponse ProcessRequest()
        {
            if (CancellationToken.IsCancellationRequested)
            {
                return CreateResponse(ResponseState.StatusCode.Cancelled);
            }

            if (ApiClient == null)
            {
                Logger.Default().Warn($"[{GetType().Name}.{nameof(ProcessRequest)}] No client assigned.");
                return CreateResponse(ResponseState.StatusCode.ConnectionClosed);
            }

            try
            {
                return Process();
            }
            catch (OperationCanceledException)
            {
                return CreateResponse(ResponseState.StatusCode.Cancelled);
            }
            catch (Exception ex)
            {
                Logger.Default().Error($"[{GetType().Name}.{nameof(ProcessRequest)}] Processing failed.", ex);
                return CreateResponse(ResponseState.StatusCode.UnknownError);
            }
        }
    }
}
