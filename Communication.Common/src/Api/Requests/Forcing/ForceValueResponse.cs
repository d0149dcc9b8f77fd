using Communication.Common.Api.Requests.Values;
using Communication.Common.Values;

namespace Communication.Common.Api.Requests.Forcing
{
    /// <summary>
    /// Answer to a <see cref="ForceValueRequest"/>; carries the forced value like a set response.
    /// </summary>
    public sealed class ForceValueResponse : SetValueResponse
    {
        public ForceValueResponse(IValue value, bool changed) : base(value, changed)
        {
        }

        public ForceValueResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
        }
    }
}
