/*
 * A PingRequest sent through ApiClient comes back as a PongResponse with no payload, so only its
 * status carries information.
 */
using System.Threading;
using Communicator.Response;

namespace Communication.Common.Api.Requests.System
{
    public sealed class PingRequest : AbstractRequest
    {
        public PingRequest(CancellationToken cancellationToken = default(CancellationToken)) : base(cancellationToken)
        {
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new PongResponse(statusCode);
        }
    }

    public sealed class PongResponse : AbstractResponse
    {
        /// <summary>
        /// Takes its status from the base default constructor.
        /// </summary>
        public PongResponse()
        {
        }

        public PongResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
        }
    }
}
