/*
 * Carries a response's fixed result code and a mutable Completion, which RequestCommunicator sets
 * to tell executed responses from cancelled ones. Its event lets code hear about a real response
 * that arrives after Cancel has already answered the request.
 */
using System;

namespace Communicator.Response
{
    public class ResponseState
    {
        public const int NoError = 0;
        public const int UnknownError = 1;

        public enum CompletionType
        {
            None,
            Executed,
            CancelledWithoutExecution,
            CancelledWhileExecutionInProgressResponse,
            CancelledWhileExecutionDirectResponse,
            // Spelling used by callers for a request that was executed and answered.
            Ok = Executed
        }

        public CompletionType Completion { get; set; } = CompletionType.None;

        public int Code { get; }

        /// <summary>
        /// Raised on the late response's own state, not on the one Cancel delivered, so only
        /// handlers attached to that object hear it.
        /// </summary>
        public event System.Action<IResponse> CancelledRequestCompleted;

        public ResponseState(int code)
        {
            Code = code;
        }

        public void RaiseCancelledRequestCompletedEvent(IResponse response)
        {
            CancelledRequestCompleted?.Invoke(response);
        }
    }
}
