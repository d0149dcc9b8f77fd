/*
 * The contract RequestCommunicator needs from a request: run it, and get or swap its response
 * callback.
 */
using System;
using Communicator.Response;

namespace Communicator.Request
{
    public interface IRequest
    {
        void Call();
        void SetActionDelegate(System.Action<IResponse> actionDelegate);
        System.Action<IResponse> GetActionDelegate();
        bool IsBlocking();
    }
}
