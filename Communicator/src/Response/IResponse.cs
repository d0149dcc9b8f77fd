/*
 * Every response exposes a ResponseState that holds its code and completion.
 */
namespace Communicator.Response
{
    public interface IResponse
    {
        ResponseState State { get; }
    }
}
