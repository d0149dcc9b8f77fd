/*
 * Internal request that runs a task chosen by a numeric id, with named parameters attached in a
 * dictionary. The response repeats the task id so a result can be matched to its request.
 */
using System.Collections.Generic;
using System.Threading;
using Communicator.Response;

namespace Communication.Common.Api.Requests.Internal {
    internal sealed class InternalTaskRequest : AbstractRequest {
        public int TaskId {
            get;
        }
        
        /// <summary>
        /// Each request gets its own empty dictionary; callers add parameters after construction,
        /// before dispatch.
        /// </summary>
        public Dictionary<string, object> Params { get; } = new Dictionary<string, object>();
        
        public InternalTaskRequest(int taskId, CancellationToken cancellationToken=default)
            : base(cancellationToken) {
            TaskId = taskId;
        }
        
        protected override IResponse Process() => ApiClient.ProcessRequest(this);
        /// <summary>
        /// TaskId is copied into the status-code response so even a failed result names its task.
        /// </summary>
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode) 
            => new InternalTaskResponse(TaskId, statusCode);
    }

    internal class InternalTaskResponse : AbstractResponse {
        public int TaskId {
            get;
        }
        
        public InternalTaskResponse(int taskId, ResponseState.StatusCode responseCode) : base(responseCode) {
            TaskId = taskId;
        }
    }
}
