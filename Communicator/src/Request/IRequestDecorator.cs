/*
 * The work a request performs; the response it returns is passed to the request's callback.
 */
using Communicator.Response;

namespace Communicator.Request
{
    public interface IRequestDecorator
    {
        IResponse ProcessRequest();
    }
}
