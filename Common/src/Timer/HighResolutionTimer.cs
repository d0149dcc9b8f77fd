namespace Common.Timer;

public class HighResolutionTimer : HighResolutionTimerBase
{
    public HighResolutionTimer(float interval,
        Mode mode = Mode.Balanced,
        string? threadName = null)
        : base(interval, mode, threadName) { }

    public event EventHandler<HighResolutionTimerElapsedEventArgs>? Elapsed;

    /// <summary>
    /// Handlers run synchronously before this returns. With no subscribers it only returns a
    /// completed task.
    /// </summary>
    protected override IAsyncResult OnElapsed(object? sender, HighResolutionTimerElapsedEventArgs eventArgs)
    {
        Elapsed?.Invoke(sender, eventArgs);

        // HighResolutionTimer has to return an IAsyncResult but there is no operation in progress so return a completed Task as a dummy value.
        return Task.CompletedTask;
    }
}
