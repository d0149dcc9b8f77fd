/*
 * A timer whose tick calls a lock-protected list of asynchronous callbacks and hands the base loop
 * a single IAsyncResult to wait on before the next tick is scheduled.
 */
namespace Common.Timer;

public class HighResolutionTimerAsync : HighResolutionTimerBase
{
    private readonly object _callbacksLock = new();
    private readonly List<Func<object?, HighResolutionTimerElapsedEventArgs, Task<IAsyncResult>>> _callbacks;

    public HighResolutionTimerAsync(float interval, 
        Mode mode = Mode.Balanced, 
        string? threadName = null)
        : base(interval, mode, threadName)
    {
        _callbacks = new List<Func<object?, HighResolutionTimerElapsedEventArgs, Task<IAsyncResult>>>(1);
    }

    /// <summary>
    /// A single callback returns its own task directly; otherwise WhenAll combines them, and with
    /// no callbacks it yields an already completed task so the loop keeps going. Callbacks are
    /// invoked while the lock is held.
    /// </summary>
    protected override IAsyncResult OnElapsed(object? sender, HighResolutionTimerElapsedEventArgs eventArgs)
    {
        lock (_callbacksLock)
        {
            if (_callbacks.Count == 1)
            {
                return _callbacks[0].Invoke(sender, eventArgs);
            }

            return Task.WhenAll(_callbacks.Select(x => x.Invoke(sender, eventArgs)));
        }
    }

    public void SubscribeElapsed(Func<object?, HighResolutionTimerElapsedEventArgs, Task<IAsyncResult>> callback)
    {
        lock (_callbacksLock)
        {
            _callbacks.Add(callback);
        }
    }

    public void UnsubscribeElapsed(Func<object?, HighResolutionTimerElapsedEventArgs, Task<IAsyncResult>> callback)
    {
        lock (_callbacksLock)
        {
            _callbacks.Remove(callback);
        }
    }
}
