/*
 * Pairs a request to run a reset with a given method and its response, which echoes the method and
 * reports whether the reset succeeded.
 */
using System.Threading;
using Communicator.Response;

namespace Communication.Common.Api.Requests.Reset
{
    public sealed class ResetRequest : AbstractRequest
    {
        public ResetMethod Method { get; }

        public ResetRequest(ResetMethod method, CancellationToken cancellationToken = default(CancellationToken)) : base(cancellationToken)
        {
            Method = method;
        }


        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new ResetResponse(statusCode);
        }
    }

    public sealed class ResetResponse : AbstractResponse
    {
        public ResetMethod Method { get; }

        public bool ResetSuccessful { get; }

        public ResetResponse(ResetMethod method, bool resetSuccess) : base(ResponseState.StatusCode.Success)
        {
            Method = method;
            ResetSuccessful = resetSuccess;
        }

        /// <summary>
        /// Status-only outcome: Method keeps its enum default and ResetSuccessful is false. On the
        /// data path the status is Success even when ResetSuccessful is false, so callers must
        /// check both.
        /// </summary>
        public ResetResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
        }
    }
}
