/*
 * Runs queued requests in order on a dedicated consumer thread, doing each request's work on its
 * own extra thread. The consumer wraps each request's callback so the response passes through
 * DoReceive, and it records the request in mRequestsInCall. For a blocking request it waits until
 * DoReceive or Cancel releases it before taking the next one. Cancel answers queued requests as
 * cancelled without running them and answers in-flight ones as cancelled at once. Their later real
 * responses go to the state's CancelledRequestCompleted event instead of the callback. Dispose
 * cancels, closes the queue and waits for the consumer to end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Communicator.Request;
using Communicator.Response;

namespace Communicator.Action
{
    internal class RequestCommunicator : IAction, IDisposable
    {
        private readonly Thread mConsumer;

        private readonly BlockingCollection<IRequest> mOperationQueue = new BlockingCollection<IRequest>();
        /// <summary>
        /// Keyed by request, each entry holds three things: the caller's original callback, the
        /// event that frees the consumer from a blocking wait, and the event DoReceive waits on
        /// until the consumer has moved past that wait.
        /// </summary>
        private readonly IDictionary<IRequest, (System.Action<IResponse> callback, ManualResetEvent blockingExecutionResetEvent, ManualResetEvent waitCompletedResetEvent)> mRequestsInCall = new Dictionary<IRequest, (System.Action<IResponse>, ManualResetEvent, ManualResetEvent)>();
        /// <summary>
        /// The event the consumer is blocked on right now, so that Cancel can release it; it is
        /// null when the consumer is not waiting.
        /// </summary>
        private ManualResetEvent mCurrentBlockingWaitEvent;
        /// <summary>
        /// Starts set; Cancel resets it while draining, so a consumer that finishes a request
        /// pauses until the draining ends.
        /// </summary>
        private readonly ManualResetEvent mCancellingEvent = new ManualResetEvent(true);

        private readonly object mObjectLock = new object();
        private readonly object mBlockingWaitLock = new object();

        public RequestCommunicator()
        {
            mConsumer = new Thread(DoConsume);
            mConsumer.Start();
        }

        public void Call(IRequest request)
        {
            lock (mObjectLock)
            {
                // Once Dispose has completed adding, new requests are dropped without any
                // callback.
                if (!mOperationQueue.IsAddingCompleted)
                {
                    mOperationQueue.Add(request);
                }
            }
        }

        public void Cancel()
        {
            lock (mObjectLock)
            {
                mCancellingEvent.Reset();
                while (mOperationQueue.Count > 0)
                {
                    if (mOperationQueue.TryTake(out var rq))
                    {
                        // Callbacks run on thread-pool tasks, so caller code never runs while
                        // Cancel holds its locks.
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            var response = new BaseResponse(new ResponseState(ResponseState.NoError){Completion = ResponseState.CompletionType.CancelledWithoutExecution});
                            // Queued requests still carry the caller's own callback here, because
                            // the consumer only wraps it when it takes the request.
                            rq.GetActionDelegate()?.Invoke(response);
                        });
                    }
                }
                mCancellingEvent.Set();
                lock (mRequestsInCall)
                {
                    foreach (var item in mRequestsInCall)
                    {
                        // Releases the consumer even if it had not yet published its blocking wait
                        // event, since the late answer no longer finds the entry to release it.
                        item.Value.blockingExecutionResetEvent.Set();
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            var response = new BaseResponse(new ResponseState(ResponseState.NoError){Completion = ResponseState.CompletionType.CancelledWhileExecutionDirectResponse});
                            item.Value.callback?.Invoke(response);
                        });
                    }
                    mRequestsInCall.Clear();
                }
                lock (mBlockingWaitLock)
                {
                    // Unblocks a consumer waiting on a blocking request so it can move on to the
                    // next item.
                    mCurrentBlockingWaitEvent?.Set();
                }
            }
        }

        public void Dispose()
        {
            lock (mObjectLock)
            {
                Cancel();
                // Ends GetConsumingEnumerable once the queue is empty, which lets Join return.
                // Monitor locks are reentrant, so Cancel retaking mObjectLock does not deadlock.
                mOperationQueue.CompleteAdding();
                mConsumer.Join();
            }
        }

        private void DoConsume()
        {
            foreach (var request in mOperationQueue.GetConsumingEnumerable())
            {
                // We capture completed action and then set ours so that
                // we can set up events to return from requests that could be
                // completed after execution of Cancel.
                var requestAction = request.GetActionDelegate();
                // The wrapper restores the original callback before calling DoReceive, leaving the
                // request as the caller set it. For example, queuing the same request again wraps
                // the caller's callback, not the previous wrapper.
                request.SetActionDelegate(response => { request.SetActionDelegate(requestAction); DoReceive(request, response); });
                var blockingExecutionResetEvent = new ManualResetEvent(false);
                var waitCompletedResetEvent = new ManualResetEvent(false);
                // The entry is registered on the worker thread just before request.Call, so it
                // exists when the response reaches DoReceive unless Cancel has cleared it.
                new Thread(() =>
                {
                    lock (mRequestsInCall)
                    {
                        mRequestsInCall.Add(request, (requestAction, blockingExecutionResetEvent, waitCompletedResetEvent));
                    }
                    request.Call();
                }).Start();
                // Non-blocking requests do not wait here, so several can run at once while the
                // consumer keeps taking items.
                if (request.IsBlocking())
                {
                    lock (mBlockingWaitLock)
                    {
                        mCurrentBlockingWaitEvent = blockingExecutionResetEvent;
                    }
                    blockingExecutionResetEvent.WaitOne();
                    lock (mBlockingWaitLock)
                    {
                        mCurrentBlockingWaitEvent = null;
                    }
                }
                // Lets DoReceive return; for a blocking request this happens only after the
                // consumer has cleared mCurrentBlockingWaitEvent.
                waitCompletedResetEvent.Set();
                // Holds the next request back while Cancel is draining the queue.
                mCancellingEvent.WaitOne();
            }
        }

        private void DoReceive(IRequest request, IResponse response)
        {
            (System.Action<IResponse> callback, ManualResetEvent blockingExecutionResetEvent, ManualResetEvent waitCompletedResetEvent) requestState;
            bool inCall;
            lock (mRequestsInCall)
            {
                // Taking the entry out here keeps Cancel from answering this request as well.
                inCall = mRequestsInCall.TryGetValue(request, out requestState) && mRequestsInCall.Remove(request);
            }

            if (inCall)
            {
                response.State.Completion = ResponseState.CompletionType.Executed;
                requestState.callback?.Invoke(response);
                requestState.blockingExecutionResetEvent.Set();
                // Waits for the consumer to pass its blocking stage before returning.
                requestState.waitCompletedResetEvent.WaitOne();
            }
            else
            {
                // Cancel already gave the callback a cancellation response, so the real result
                // goes only to handlers on this response's state.
                response.State.Completion = ResponseState.CompletionType.CancelledWhileExecutionInProgressResponse;
                response.State.RaiseCancelledRequestCompletedEvent(response);
            }
        }
    }
}
