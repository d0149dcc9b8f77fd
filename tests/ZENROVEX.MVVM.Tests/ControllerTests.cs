/*
 * Wires a DialogController, NavigationController and BusyController to one RecordingHandler and
 * builds a BaseViewModel on them. The tests check that dialogs, navigation, shutdown, busy mode
 * and command exceptions reach that handler. Each test gets new controllers and a new handler
 * through the constructor, so recorded calls never carry over between tests. TestState decides
 * whether it may be left, which lets a test block a navigation.
 */
using ZENROVEX.MVVM;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Xunit;

namespace ZENROVEX.MVVM.Tests;

/// <summary>
/// Requests of a view model reach the handlers behind its controllers.
/// </summary>
public class ControllerTests
{
    private readonly RecordingHandler _handler = new();
    private readonly DialogController _dialogController = new();
    private readonly NavigationController _navigationController = new();
    private readonly BusyController _busyController = new();
    private readonly TestViewModel _viewModel;

    public ControllerTests()
    {
        // The handlers must be set before use; a controller without one throws
        // InvalidOperationException, as the last test shows.
        _dialogController.Handler = _handler;
        _navigationController.Handler = _handler;
        _busyController.Handler = _handler;
        _viewModel = new TestViewModel(_dialogController, _navigationController, _busyController);
    }

    [Fact]
    public async Task Navigation_ReachesHandler()
    {
        var destination = new TestState(true);

        await _viewModel.NavigationController.NavigateAsync(destination);

        Assert.Same(destination, Assert.Single(_handler.Navigations));
    }

    [Fact]
    public async Task Dialog_ReachesHandler_AndReturnsItsResult()
    {
        var dialog = new TestDialog();

        DialogResult result = await _viewModel.DialogController.ShowDialogAsync(dialog);

        Assert.Same(dialog, _handler.ShownDialog);
        Assert.Equal(DialogResult.Yes, result);
    }

    [Fact]
    public async Task BusyHandle_EntersBusyMode_AndDisposingLeavesItOnce()
    {
        BusyHandle handle = await _viewModel.BusyController.EnterBusyModeAsync();
        Assert.Equal(new[] { "enter" }, _handler.BusyCalls);

        handle.Dispose();
        // The second Dispose must not call LeaveBusyMode again, so the list keeps a single leave.
        handle.Dispose();

        Assert.Equal(new[] { "enter", "leave" }, _handler.BusyCalls);
    }

    [Fact]
    public async Task Command_HandsItsExceptionToTheViewModel_WhichShowsIt()
    {
        var error = new InvalidOperationException("boom");
        var command = new AsyncCommand(() => throw error, _viewModel);

        // Here the view model is the command's error handler and forwards the exception to
        // OnShowExceptionAsync. Execute does not wait for it, so the test waits with a timeout.
        command.Execute(null);

        Assert.Same(error, await _handler.ShownException.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task ShutdownNavigation_SetsIsShuttingDown_AndCallsOnShutdown()
    {
        // A ShutdownNavigationState goes to OnShutdownAsync instead of OnNavigateAsync, so
        // Navigations stays empty.
        await _navigationController.NavigateAsync(new ShutdownNavigationState());

        Assert.True(_navigationController.IsShuttingDown);
        Assert.Equal(1, _handler.ShutdownCalls);
        Assert.Empty(_handler.Navigations);
    }

    [Fact]
    public async Task Navigation_RefusedByCurrentState_DoesNotReachHandler()
    {
        var current = new TestState(false);
        // The first navigation is recorded and makes this state, which refuses to be left, the
        // current one.
        await _navigationController.NavigateAsync(current);

        await _navigationController.NavigateAsync(new TestState(true));

        Assert.Same(current, Assert.Single(_handler.Navigations));
    }

    [Fact]
    public async Task SecondBusyRequest_WaitsUntilFirstHandleIsDisposed()
    {
        BusyHandle first = await _busyController.EnterBusyModeAsync();
        Task<BusyHandle> second = _busyController.EnterBusyModeAsync();
        // The 100 ms pause gives the second request time to complete if busy mode were not
        // exclusive.
        await Task.Delay(100);
        Assert.False(second.IsCompleted);

        first.Dispose();
        (await second.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();

        // The sequence shows that the second enter comes only after the first leave.
        Assert.Equal(new[] { "enter", "leave", "enter", "leave" }, _handler.BusyCalls);
    }

    [Fact]
    public async Task ControllersWithoutHandler_Fail()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => new DialogController().ShowDialogAsync(new TestDialog()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new NavigationController().NavigateAsync(new TestState(true)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new BusyController().EnterBusyModeAsync());
    }

    private sealed class TestViewModel : BaseViewModel
    {
        public TestViewModel(IDialogController dialogController, INavigationController navigationController, IBusyController busyController)
            : base(dialogController, navigationController, busyController)
        {
        }
    }

    private sealed class TestState : INavigationState
    {
        private readonly bool _mayLeave;

        public TestState(bool mayLeave)
        {
            _mayLeave = mayLeave;
        }

        /// <summary>
        /// Returns the flag given at construction as the answer to whether navigation away may go
        /// ahead, whatever the destination.
        /// </summary>
        public Task<bool> HandleNavigateAsync(INavigationState destination)
        {
            return Task.FromResult(_mayLeave);
        }
    }

    private sealed class TestDialog : IDialog
    {
        public TaskCompletionSource<DialogResult> Completion { get; set; }
    }

    /// <summary>
    /// Implements all three handler interfaces, so one object records the calls of every
    /// controller.
    /// </summary>
    private sealed class RecordingHandler : IDialogHandler, INavigationHandler, IBusyHandler
    {
        public List<INavigationState> Navigations { get; } = new();
        public List<string> BusyCalls { get; } = new();
        public IDialog ShownDialog { get; private set; }
        /// <summary>
        /// A TaskCompletionSource lets a test await an exception that arrives after Execute has
        /// returned.
        /// </summary>
        public TaskCompletionSource<Exception> ShownException { get; } = new();
        public int ShutdownCalls { get; private set; }

        public Task<DialogResult> OnShowDialogAsync(IDialog dialog)
        {
            ShownDialog = dialog;
            return Task.FromResult(DialogResult.Ok);
        }

        public Task OnShowExceptionAsync(Exception ex)
        {
            ShownException.TrySetResult(ex);
            return Task.CompletedTask;
        }

        public Task OnNavigateAsync(INavigationState destination)
        {
            Navigations.Add(destination);
            return Task.CompletedTask;
        }

        public Task<int?> OnShutdownAsync()
        {
            ShutdownCalls++;
            return Task.FromResult<int?>(0);
        }

        /// <summary>
        /// Adds to BusyCalls under a lock on the list itself, the same lock that LeaveBusyMode
        /// takes.
        /// </summary>
        public void EnterBusyMode()
        {
            lock (BusyCalls)
            {
                BusyCalls.Add("enter");
            }
        }

        public void LeaveBusyMode()
        {
            lock (BusyCalls)
            {
                BusyCalls.Add("leave");
            }
        }
    }
}
