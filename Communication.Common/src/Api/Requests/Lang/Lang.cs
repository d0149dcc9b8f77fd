/*
 * Request that changes the boiler's display language, and its response reporting the language and
 * whether it changed.
 */
using System.Threading;
using Communication.Common.Data;
using Communicator.Response;

namespace Communication.Common.Api.Requests.Lang {
    public sealed class SetBoilerLanguageRequest : AbstractRequest {
        public Language Language {
            get;
        }
        
        public SetBoilerLanguageRequest(Language language, CancellationToken cancellationToken=default)
            : base(cancellationToken) {
            Language = language;
        }
        
        protected override IResponse Process() => ApiClient.ProcessRequest(this);
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode) 
            => new SetBoilerLanguageResponse(statusCode);
    }

    public sealed class SetBoilerLanguageResponse : AbstractResponse {
        public Language Language {
            get;
        }
        
        public bool LanguageChanged {
            get;
        }
        
        /// <summary>
        /// Status is set to Success even when success is false, so a call that completed without
        /// changing the language reports LanguageChanged false with a Success status.
        /// </summary>
        public SetBoilerLanguageResponse(Language language, bool success) : base(ResponseState.StatusCode.Success) {
            Language = language;
            LanguageChanged = success;
        }
        
        public SetBoilerLanguageResponse(ResponseState.StatusCode responseCode) : base(responseCode) {
            // With only a status code, the response falls back to Language.Default and reports no
            // change.
            Language = Language.Default;
            LanguageChanged = false;
        }
    }
}
