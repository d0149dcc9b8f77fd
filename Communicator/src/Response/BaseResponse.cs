/*
 * A response that only carries a ResponseState; the state object itself stays mutable.
 */
namespace Communicator.Response
{
    public class BaseResponse : IResponse
    {
        public BaseResponse(ResponseState state)
        {
            State = state;
        }

        public ResponseState State { get; }
    }
}
