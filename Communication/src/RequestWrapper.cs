/*
 * Turns a callback-based RequestCommand into an awaitable task. The command runs with the given
 * run type and action tag, and its response callback completes the returned task.
 */
using Communication.Common.Api.Requests;
using Communicator;
using Communicator.Command;
using Communicator.Request;
using Communicator.Response;
using ResponseState = Communication.Common.Api.Requests.ResponseState;

namespace Communication;

public static class RequestWrapper
{
    public static Task<T> RunCommandAsync<T>(AbstractRequest request, string actionTag,
        RequestCommand.RunType runType = RequestCommand.RunType.Initial)
        where T : IResponse
    {
        // RunContinuationsAsynchronously keeps code awaiting the task from running inline inside
        // the response callback that completes it.
        var run = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        new RequestCommand(
            runType,
            request,
            response =>
            {
                // A non-Ok completion resolves the task instead of faulting it. The caller gets a
                // response that the request builds with Timeout status, so callers must check the
                // response state.
                if (response.State.Completion == Communicator.Response.ResponseState.CompletionType.Ok)
                    run.TrySetResult((T) response);
                else
                {
                    var errorResponse =
                        request.CreateResponse(ResponseState.StatusCode.Timeout);
                    run.TrySetResult((T) errorResponse);
                }
            },
            actionTag
        ).Execute();
        return run.Task;
    }
}
