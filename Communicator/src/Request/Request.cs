/*
 * The default, non-blocking request: Call runs the decorator synchronously on the calling thread
 * and hands its response to whichever callback is set at that moment.
 */
using System;
using Communicator.Response;

namespace Communicator.Request
{
    internal class Request : IRequest
    {
        private System.Action<IResponse> mActionDelegate;

        private readonly IRequestDecorator mRequestDecorator;

        public Request(IRequestDecorator function)
        {
            mRequestDecorator = function;
        }

        public void Call()
        {
            // Without a callback, the decorator still runs and its response is discarded.
            mActionDelegate?.Invoke(mRequestDecorator.ProcessRequest());
        }

        public void SetActionDelegate(System.Action<IResponse> actionDelegate)
        {
            mActionDelegate = actionDelegate;
        }

        public System.Action<IResponse> GetActionDelegate()
        {
            return mActionDelegate;
        }

        public virtual bool IsBlocking()
        {
            return false;
        }
    }
}
