/*
 * Request/response pairs for acknowledging one error entry and for fetching the error log list.
 * Each request hands its cancellation token to the base class and dispatches itself through
 * ApiClient.ProcessRequest. CreateResponse builds a response from only a status code, which fills
 * defaults: not acknowledged, or an empty log list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Communicator.Response;

namespace Communication.Common.Api.Requests.Errors {
    public sealed class AcknowledgeErrorRequest : AbstractRequest {
        public ErrorEntryKey ErrorKey {
            get;
        }
        
        public AcknowledgeErrorRequest(ErrorEntryKey errorKey, CancellationToken cancellationToken=default)
            : base(cancellationToken) {
            // A null key is rejected here, so every AcknowledgeErrorRequest carries a key.
            ErrorKey = errorKey ?? throw new ArgumentNullException(nameof(errorKey));
        }
        
        protected override IResponse Process() => ApiClient.ProcessRequest(this);
        /// <summary>
        /// With only a status code to go on, the response reports Acknowledged as false.
        /// </summary>
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new AcknowledgeErrorResponse(statusCode);
    }

    public sealed class AcknowledgeErrorResponse : AbstractResponse {
        public bool Acknowledged {
            get;
        }
        
        public AcknowledgeErrorResponse(bool acknowledged) {
            Acknowledged = acknowledged;
        }
        
        public AcknowledgeErrorResponse(ResponseState.StatusCode responseCode) : base(responseCode) {
            Acknowledged = false;
        }
    }
    
    public sealed class GetErrorLogsRequest : AbstractRequest {
        public GetErrorLogsRequest(CancellationToken cancellationToken=default)
            : base(cancellationToken) {
        }
        
        protected override IResponse Process() => ApiClient.ProcessRequest(this);
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new GetErrorLogsResponse(statusCode);
    }
    
    public sealed class GetErrorLogsResponse : AbstractResponse {
        public IReadOnlyCollection<ErrorLogEntry> ErrorLogs {
            get;
        }
        
        /// <summary>
        /// The collection is stored as given, with no null check or copy.
        /// </summary>
        public GetErrorLogsResponse(IReadOnlyCollection<ErrorLogEntry> errorLogs) {
            ErrorLogs = errorLogs;
        }
        
        public GetErrorLogsResponse(ResponseState.StatusCode responseCode) : base(responseCode) {
            // An empty list rather than null lets callers enumerate ErrorLogs on failure without a
            // null check.
            ErrorLogs = new List<ErrorLogEntry>(0);
        }
    }
}
