/*
 * Builds a request from a decorator and a callback, choosing Request or BlockingRequest by run
 * type. On Execute it passes the request to the IAction registered under the tag in ActionManager.
 * With the default RequestCommunicator, Execute only queues the request, and the callback runs
 * later on another thread.
 */
using System;
using Communicator.Action;
using Communicator.Request;
using Communicator.Response;

namespace Communicator.Command
{
    public class RequestCommand : BaseCommand
    {
        public enum RunType
        {
            NonBlocking,
            Blocking,
            // Spellings used by callers; Initial is the default (first) run type.
            NON_BLOCKING = NonBlocking,
            BLOCKING = Blocking,
            Initial = NonBlocking
        }

        private readonly IRequest mRequest;

        /// <summary>
        /// The action is looked up when the command is built: a null tag means the "default"
        /// action, and later ActionManager changes do not affect this command.
        /// </summary>
        public RequestCommand(RunType runType, IRequestDecorator function, System.Action<IResponse> callback, string actionTag) : base(ActionManager.Instance.GetAction(actionTag))
        {
            // The alias members share values with NonBlocking and Blocking, so they reach these
            // same cases.
            switch (runType)
            {
                case RunType.NonBlocking:
                    mRequest = new Request.Request(function);
                    break;
                case RunType.Blocking:
                    mRequest = new BlockingRequest(function);
                    break;
            }
            // A null callback is allowed; the request still runs, but its response is dropped.
            mRequest.SetActionDelegate(callback);
        }

        public RequestCommand(RunType runType, IRequestDecorator function, System.Action<IResponse> callback) : this(runType, function, callback, null) {}
        public RequestCommand(RunType runType, IRequestDecorator function, string actionTag) : this(runType, function, null, actionTag) {}
        public RequestCommand(RunType runType, IRequestDecorator function) : this(runType, function, null, null) {}

        public override void Execute()
        {
            if (mRequest != null)
            {
                mAction?.Call(mRequest);
            }
        }
    }
}
