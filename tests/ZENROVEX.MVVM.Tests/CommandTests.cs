/*
 * Checks where exceptions go. AsyncCommand passes them to its IErrorHandler, ExecuteAsync rethrows
 * them when no handler is given, and FireAndForgetSafeAsync reports a faulted task to the handler.
 */
using ZENROVEX.MVVM.Command;
using Xunit;

namespace ZENROVEX.MVVM.Tests;

/// <summary>
/// Where the exceptions of commands and fire-and-forget tasks go.
/// </summary>
public class CommandTests
{
    [Fact]
    public async Task GenericCommand_HandsItsExceptionToItsErrorHandler()
    {
        var handler = new RecordingErrorHandler();
        var command = new AsyncCommand<int>(value => throw new ArgumentException(value.ToString()), handler);

        command.Execute(7);

        // Execute returns without awaiting the work, so the test waits up to five seconds for the
        // handler. The message 7 shows that the parameter reached the delegate.
        Assert.Equal("7", (await handler.Received.Task.WaitAsync(TimeSpan.FromSeconds(5))).Message);
    }

    [Fact]
    public async Task ExecuteAsync_WithoutErrorHandler_ThrowsToTheCaller()
    {
        var command = new AsyncCommand(async () =>
        {
            await Task.Yield();
            throw new InvalidOperationException();
        }, null);

        await Assert.ThrowsAsync<InvalidOperationException>(() => command.ExecuteAsync());
    }

    [Fact]
    public async Task FireAndForgetSafeAsync_HandsAFaultToTheHandler()
    {
        var handler = new RecordingErrorHandler();
        var error = new TimeoutException();

        Task.FromException(error).FireAndForgetSafeAsync(handler);

        Assert.Same(error, await handler.Received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    private sealed class RecordingErrorHandler : IErrorHandler
    {
        public TaskCompletionSource<Exception> Received { get; } = new();

        public Task HandleErrorAsync(Exception ex)
        {
            // TrySetResult keeps only the first exception; later ones are ignored instead of
            // throwing.
            Received.TrySetResult(ex);
            return Task.CompletedTask;
        }
    }
}
