/*
 * Sets the system clock through ApiClient. The response carries the time it was given.
 */
using System;
using System.Threading;
using Communicator.Response;

namespace Communication.Common.Api.Requests.System
{
    public sealed class SetSystemDateTimeRequest : AbstractRequest
    {
        public DateTime NewTime { get; }

        public SetSystemDateTimeRequest(DateTime newTime, CancellationToken cancellationToken = default(CancellationToken)) : base(cancellationToken)
        {
            // Stored as given, including its Kind; no conversion to local time or UTC happens
            // here.
            NewTime = newTime;
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new SetSystemDateTimeResponse(statusCode);
        }
    }

    public sealed class SetSystemDateTimeResponse : AbstractResponse
    {
        public DateTime DateTime { get; }

        public SetSystemDateTimeResponse(DateTime dateTime)
        {
            DateTime = dateTime;
        }

        public SetSystemDateTimeResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            // DateTime.MinValue means no time was received; the status, not this value, shows
            // whether the call succeeded.
            DateTime = DateTime.MinValue;
        }
    }
}
