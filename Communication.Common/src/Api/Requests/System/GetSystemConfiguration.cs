/*
 * Requests the system configuration from ApiClient. The response carries the configuration, or
 * null on the status-code path.
 */
using System;
using System.Threading;
using Communication.Common.Data.Configuration;
using Communicator.Response;

namespace Communication.Common.Api.Requests.System
{
    public sealed class GetSystemConfigurationRequest : AbstractRequest
    {
        public GetSystemConfigurationRequest(CancellationToken cancellationToken = default(CancellationToken)) : base(cancellationToken)
        {
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new GetSystemConfigurationResponse(statusCode);
        }
    }

    public sealed class GetSystemConfigurationResponse : AbstractResponse
    {
        public ISystemConfiguration SystemConfiguration { get; }

        /// <summary>
        /// Rejects null, so a response built from data always holds a configuration; the status
        /// comes from the base default constructor.
        /// </summary>
        public GetSystemConfigurationResponse(ISystemConfiguration systemConfiguration)
        {
            SystemConfiguration = systemConfiguration ?? throw new ArgumentNullException(nameof(systemConfiguration));
        }

        public GetSystemConfigurationResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            // Null here, so callers must check the status before using SystemConfiguration.
            SystemConfiguration = null;
        }
    }
}
