/*
 * Asks ApiClient to switch the system to a given PowerState. On success, the response carries the
 * state it was given.
 */
using Communicator.Response;
using System.Threading;

namespace Communication.Common.Api.Requests.System
{
    public sealed class RemoteControlRequest : AbstractRequest
    {
        public PowerState State { get; }

        public RemoteControlRequest(PowerState state, CancellationToken cancellationToken = default(CancellationToken)) :
            base(cancellationToken)
        {
            State = state;
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new RemoteControlResponse(statusCode);
        }
    }

    public sealed class RemoteControlResponse : AbstractResponse
    {
        public PowerState State { get; }

        public RemoteControlResponse(PowerState state) : base(ResponseState.StatusCode.Success)
        {
            State = state;
        }

        /// <summary>
        /// Status-only outcome: State stays at its enum default, which says nothing about whether a
        /// switch happened, so check the status first.
        /// </summary>
        public RemoteControlResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
        }
    }
}
