using Communication.Common.Api.Requests.Errors;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communicator.Response;

namespace Communication.Common.Api.Requests
{
    /// <summary>
    /// Base of every controller response: the status code (Success unless given) plus the
    /// message, debug message and severity the controller or the connection attach to it.
    /// </summary>
    public abstract class AbstractResponse : IResponse
    {
        protected AbstractResponse() : this(ResponseState.StatusCode.Success)
        {
        }

        protected AbstractResponse(ResponseState.StatusCode statusCode)
        {
            StatusCode = statusCode;
            State = new ResponseState(statusCode);
        }

        public Communicator.Response.ResponseState State { get; }

        public ResponseState.StatusCode StatusCode { get; }

        public bool WasSuccessful => StatusCode == ResponseState.StatusCode.Success;

        /// <summary>
        /// Text from the controller, resolved against the language file of <see cref="MessageCacheKey"/>.
        /// </summary>
        public ITextId Message { get; set; }

        public string DebugMessage { get; set; }

        /// <summary>
        /// 0 when the controller gave no request specific code.
        /// </summary>
        public int RequestSpecificErrorCode { get; set; }

        public Severity Severity { get; set; }

        public CacheKey MessageCacheKey { get; set; }

        public bool DoShowDebugMessage { get; set; }
    }
}
