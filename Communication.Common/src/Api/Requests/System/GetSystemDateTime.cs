/*
 * Asks ApiClient for the system's current date and time; the response holds the reported value.
 */
using System;
using System.Threading;
using Communicator.Response;

namespace Communication.Common.Api.Requests.System
{
    public sealed class GetSystemDateTimeRequest : AbstractRequest
    {
        public GetSystemDateTimeRequest(CancellationToken cancellationToken = default(CancellationToken)) : base(cancellationToken)
        {
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new GetSystemDateTimeResponse(statusCode);
        }
    }

    public sealed class GetSystemDateTimeResponse : AbstractResponse
    {
        public DateTime DateTime { get; }

        public GetSystemDateTimeResponse(DateTime dateTime)
        {
            DateTime = dateTime;
        }

        public GetSystemDateTimeResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            // DateTime.MinValue marks that no time was received; callers should check the status
            // rather than compare against it.
            DateTime = DateTime.MinValue;
        }
    }
}
