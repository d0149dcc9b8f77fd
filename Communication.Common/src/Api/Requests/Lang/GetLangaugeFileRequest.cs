/*
 * Defines the request that asks ApiClient for the text table of one language, and the response
 * that returns it as a read-only map from text ID to string. The request passes itself to
 * ApiClient, and CreateResponse builds a response that holds only a status code.
 */
using System.Collections.Generic;
using System.Threading;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communicator.Response;

namespace Communication.Common.Api.Requests.Lang
{
    public sealed class GetLanguageFileRequest : AbstractRequest
    {
        public GetLanguageFileRequest(Language language, CancellationToken cancellationToken = default(CancellationToken)) :
            base(cancellationToken)
        {
            Language = language;
        }

        public Language Language { get; }

        protected override IResponse Process()
        {
            // Overload resolution on the static type of this picks ApiClient's handler for this
            // request type.
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new GetLanguageFileResponse(statusCode);
        }
    }

    public sealed class GetLanguageFileResponse : AbstractResponse
    {
        public IReadOnlyDictionary<TextId, string> Texts { get; }

        public GetLanguageFileResponse(IReadOnlyDictionary<TextId, string> texts)
        {
            Texts = texts;
        }

        public GetLanguageFileResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            // On the status-code path Texts is an empty map rather than null, so callers can
            // enumerate it or look up IDs without a null check.
            Texts = new Dictionary<TextId, string>(0);
        }
    }
}
