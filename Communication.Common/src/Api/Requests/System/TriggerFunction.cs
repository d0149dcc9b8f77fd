/*
 * Asks ApiClient to trigger one Function on the system. A successful response echoes that function
 * with status Success.
 */
using Communicator.Response;
using System.Threading;

namespace Communication.Common.Api.Requests.System
{
    public sealed class TriggerFunctionRequest : AbstractRequest
    {
        public Function Function { get; }

        public TriggerFunctionRequest(
            Function function,
            CancellationToken cancellationToken = default(CancellationToken)) : base(cancellationToken)
        {
            Function = function;
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new TriggerFunctionResponse(statusCode);
        }
    }

    public sealed class TriggerFunctionResponse : AbstractResponse
    {
        public Function Function { get; }

        public TriggerFunctionResponse(Function function) : base(ResponseState.StatusCode.Success)
        {
            Function = function;
        }

        /// <summary>
        /// Status-only outcome: Function stays at its default, so read it only after checking the
        /// status.
        /// </summary>
        public TriggerFunctionResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
        }
    }
}
