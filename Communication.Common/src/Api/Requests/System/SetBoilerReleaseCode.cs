/*
 * Sends a BoilerReleaseCode through ApiClient. On success, the response echoes a code with status
 * Success.
 */
using Communicator.Response;
using System.Threading;

namespace Communication.Common.Api.Requests.System
{
    public sealed class SetBoilerReleaseCodeRequest : AbstractRequest
    {
        public BoilerReleaseCode ReleaseCode { get; }

        public SetBoilerReleaseCodeRequest(BoilerReleaseCode releaseCode, CancellationToken cancellationToken = default(CancellationToken)) :
            base(cancellationToken)
        {
            ReleaseCode = releaseCode;
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new SetBoilerReleaseCodeResponse(statusCode);
        }
    }

    public sealed class SetBoilerReleaseCodeResponse : AbstractResponse
    {
        public BoilerReleaseCode ReleaseCode { get; }

        public SetBoilerReleaseCodeResponse(BoilerReleaseCode code) : base(ResponseState.StatusCode.Success)
        {
            ReleaseCode = code;
        }

        /// <summary>
        /// Status-only outcome: ReleaseCode keeps its default value, which means nothing unless the
        /// status is Success.
        /// </summary>
        public SetBoilerReleaseCodeResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
        }
    }
}
