using Communication.Common.Api.Requests;

namespace Communication.REST.State
{
    /// <summary>
    /// What the <see cref="Context"/> forwards to the session manager: events for the state
    /// machine and the status code of each answered request.
    /// </summary>
    internal interface IContextManager
    {
        bool PostEvent(Event eventToPost);

        void ReportResponseStatusCode(ResponseState.StatusCode responseStatusCode);
    }
}
