/*
 * Asks ApiClient for software versions: one for the boiler and a collection for the displays. The
 * using alias makes Version mean Communication.Common.Data.Version, not System.Version.
 */
using System.Collections.Generic;
using System.Threading;
using Communication.Common.Data;
using Communicator.Response;
using Version = Communication.Common.Data.Version;

namespace Communication.Common.Api.Requests.System
{
    public sealed class GetVersionsRequest : AbstractRequest
    {
        public GetVersionsRequest(CancellationToken cancellationToken = default(CancellationToken)) : base(cancellationToken)
        {
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new GetVersionsResponse(statusCode);
        }
    }

    public sealed class GetVersionsResponse : AbstractResponse
    {
        public Version BoilerSoftwareVersion { get; }

        public IReadOnlyCollection<Version> DisplaySoftwareVersions { get; }

        /// <summary>
        /// Neither argument is checked, so a null passed here reaches callers unchanged.
        /// </summary>
        public GetVersionsResponse(Version boilerSoftwareVersion, IReadOnlyCollection<Version> displaySoftwareVersions)
        {
            BoilerSoftwareVersion = boilerSoftwareVersion;
            DisplaySoftwareVersions = displaySoftwareVersions;
        }

        /// <summary>
        /// Failure defaults are Version.ZeroVersion and an empty list, so callers can read both
        /// without null checks.
        /// </summary>
        public GetVersionsResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            BoilerSoftwareVersion = Version.ZeroVersion;
            DisplaySoftwareVersions = new List<Version>(0);
        }
    }
}
