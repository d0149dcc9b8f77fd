/*
 * Writes a whole system configuration through ApiClient and reports integer progress to an
 * optional callback. The response lists text entries describing configuration entries that could
 * not be applied.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Communication.Common.Data.Configuration;
using Communicator.Response;

namespace Communication.Common.Api.Requests.System
{
    public sealed class SetSystemConfigurationRequest : AbstractRequest
    {
        public ISystemConfiguration Configuration { get; }

        public Action<int> ProgressUpdateAction { get; }

        /// <summary>
        /// Configuration is required. progressListener is not checked and may be null, so any code
        /// that invokes ProgressUpdateAction must allow for that.
        /// </summary>
        public SetSystemConfigurationRequest(ISystemConfiguration configuration, Action<int> progressListener, CancellationToken cancellationToken = default) :
            base(cancellationToken)
        {
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            ProgressUpdateAction = progressListener;
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new SetSystemConfigurationResponse(statusCode);
        }
    }

    public sealed class SetSystemConfigurationResponse : AbstractResponse
    {
        public IReadOnlyList<string> FailedConfigurationEntryInfos { get; }

        /// <summary>
        /// A call with only a status code binds here rather than to the overload with an optional
        /// list, because C# prefers the candidate without omitted optional arguments. Both
        /// overloads produce an empty list.
        /// </summary>
        public SetSystemConfigurationResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            FailedConfigurationEntryInfos = new List<string>(0);
        }

        public SetSystemConfigurationResponse(ResponseState.StatusCode responseCode,
            IReadOnlyList<string> failedConfigurationEntryInfos = null) : base(responseCode)
        {
            // Never null: a missing list becomes an empty one.
            FailedConfigurationEntryInfos = failedConfigurationEntryInfos ?? new List<string>(0);
        }
    }
}
