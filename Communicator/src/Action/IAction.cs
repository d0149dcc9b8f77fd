/*
 * Anything that accepts requests to run and can cancel the ones it holds.
 */
using Communicator.Request;

namespace Communicator.Action
{
    public interface IAction
    {
        void Call(IRequest request);
        void Cancel();
    }
}
