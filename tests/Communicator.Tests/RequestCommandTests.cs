/*
 * Queues requests through RequestCommand and checks their order, cancellation and answers. Each
 * test uses a new Guid as its tag, which gives it its own action in the ActionManager singleton,
 * and removes that action at the end. GatedRequest stays inside ProcessRequest until it is
 * released, so a test can hold one request in execution and watch what happens to the others.
 * Answers arrive on other threads and are recorded per request in a ConcurrentDictionary.
 */
using System.Collections.Concurrent;
using Communicator.Action;
using Communicator.Command;
using Communicator.Request;
using Communicator.Response;
using Xunit;
using static Communicator.Response.ResponseState;

namespace Communicator.Tests
{
    /// <summary>
    /// Requests queued through RequestCommand on the default RequestCommunicator action.
    /// </summary>
    public class RequestCommandTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// A request whose answer waits until the test releases it.
        /// </summary>
        private sealed class GatedRequest : IRequestDecorator
        {
            public readonly ManualResetEventSlim Started = new();

            public readonly ManualResetEventSlim Release = new();

            /// <summary>
            /// Started reports that processing has begun. Release.Wait gives up after Timeout, so
            /// an unreleased request still answers after 10 seconds.
            /// </summary>
            public IResponse ProcessRequest()
            {
                Started.Set();
                Release.Wait(Timeout);
                return new BaseResponse(new ResponseState(NoError));
            }
        }

        private static void Execute(RequestCommand.RunType runType, IRequestDecorator request, string tag, ConcurrentDictionary<IRequestDecorator, CompletionType> answers)
        {
            // The callback stores only the completion type, keyed by the request instance, so two
            // answers need two distinct requests.
            new RequestCommand(runType, request, response => answers[request] = response.State.Completion, tag).Execute();
        }

        private static void WaitFor(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, Timeout));
        }

        [Fact]
        public void BlockingRequestHoldsLaterOnesUntilAnswered()
        {
            var tag = Guid.NewGuid().ToString();
            var answers = new ConcurrentDictionary<IRequestDecorator, CompletionType>();
            var blocking = new GatedRequest();
            var later = new GatedRequest();
            // Released in advance, so this request answers at once when it runs.
            later.Release.Set();

            Execute(RequestCommand.RunType.BLOCKING, blocking, tag, answers);
            Execute(RequestCommand.RunType.NON_BLOCKING, later, tag, answers);

            Assert.True(blocking.Started.Wait(Timeout));
            // It has not started after 300 ms, so the non-blocking request is queued behind the
            // blocking one.
            Assert.False(later.Started.Wait(300));

            blocking.Release.Set();

            WaitFor(() => answers.Count == 2);
            Assert.Equal(CompletionType.Executed, answers[blocking]);
            Assert.Equal(CompletionType.Executed, answers[later]);
            Assert.True(ActionManager.Instance.RemoveAction(tag));
        }

        [Fact]
        public void CancelAnswersRunningAndPendingRequestsAsCancelled()
        {
            var tag = Guid.NewGuid().ToString();
            var answers = new ConcurrentDictionary<IRequestDecorator, CompletionType>();
            var running = new GatedRequest();
            var pending = new GatedRequest();

            // The running request must have started before the second one is queued, so the
            // pending request is certainly waiting when Cancel comes.
            Execute(RequestCommand.RunType.Blocking, running, tag, answers);
            Assert.True(running.Started.Wait(Timeout));
            Execute(RequestCommand.RunType.NonBlocking, pending, tag, answers);

            ActionManager.Instance.GetAction(tag).Cancel();

            WaitFor(() => answers.Count == 2);
            // The running request is answered as cancelled directly, while the queued one is
            // answered without ever running.
            Assert.Equal(CompletionType.CancelledWhileExecutionDirectResponse, answers[running]);
            Assert.Equal(CompletionType.CancelledWithoutExecution, answers[pending]);
            Assert.False(pending.Started.IsSet);

            // Lets the request that is still blocked return now instead of after Timeout.
            running.Release.Set();
            Assert.True(ActionManager.Instance.RemoveAction(tag));
        }

        [Fact]
        public void SameCommandExecutedTwiceIsAnsweredTwice()
        {
            var tag = Guid.NewGuid().ToString();
            var request = new GatedRequest();
            request.Release.Set();
            var answers = 0;
            var command = new RequestCommand(RequestCommand.RunType.NonBlocking, request, _ => Interlocked.Increment(ref answers), tag);

            command.Execute();
            WaitFor(() => answers == 1);
            // Runs again only after the first answer, so the two runs cannot overlap.
            command.Execute();

            WaitFor(() => answers == 2);
            Assert.True(ActionManager.Instance.RemoveAction(tag));
        }
    }
}
