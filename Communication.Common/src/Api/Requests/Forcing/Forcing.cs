/*
 * Requests that switch forcing mode on or off and force a single value. Each request dispatches
 * itself through ApiClient.ProcessRequest and builds its response type from a status code when
 * only that is known.
 */
using System.Threading;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Values;
using Communicator.Response;

namespace Communication.Common.Api.Requests.Forcing {
    public sealed class EnableForcingRequest : AbstractRequest {
        public bool ActivateForcing {
            get;
        }
        
        public EnableForcingRequest(bool enable, CancellationToken cancellationToken=default)
            : base(cancellationToken) {
            ActivateForcing = enable;
        }
        
        protected override IResponse Process() => ApiClient.ProcessRequest(this);
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new EnableForcingResponse(statusCode);
    }

    public sealed class EnableForcingResponse : AbstractResponse {
        public bool Enabled {
            get;
        }
        
        public EnableForcingResponse(bool enabled) {
            Enabled = enabled;
        }
        
        public EnableForcingResponse(ResponseState.StatusCode responseCode) : base(responseCode) {
            // A status-code-only response reports forcing as not enabled.
            Enabled = false;
        }
    }

    /// <summary>
    /// The value and token are handled by SetValueRequest, so this type differs only in the request
    /// it dispatches and the response it builds.
    /// </summary>
    public sealed class ForceValueRequest : SetValueRequest { 
        public ForceValueRequest(IValue value, CancellationToken cancellationToken=default)
            : base(value, cancellationToken) {
        }
        
        /// <summary>
        /// Here `this` has the static type ForceValueRequest, so overload resolution sees the
        /// derived type rather than SetValueRequest.
        /// </summary>
        protected override IResponse Process() => ApiClient.ProcessRequest(this);
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
            => new ForceValueResponse(statusCode);
    }
}
