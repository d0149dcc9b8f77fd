using System;
using System.Threading;

namespace Common.Timer;

public sealed class TimerWithArgument : IDisposable
{
    private volatile System.Threading.Timer? _timer;
    private volatile bool _requestStop;
    private readonly object _argument;
    public event EventHandler<object?> Elapsed;

    public TimerWithArgument(object param)
    {
        _argument = param;
        _timer = new System.Threading.Timer(ElapsedWrapperWithParam);
    }

    public void Stop()
    {
        // Stop the timer firing. If it fires while dispose is running the timer callback can't be waited on until dispose is completed
        // Since the timer callback uses the dispose object
        _requestStop = true;
        if (_timer != null)
        {
            try
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                _timer.Dispose();
                _timer = null;
            }
            catch (ObjectDisposedException)
            {
                //Ignore exception to be able to call stop multiple times
            }
        }
    }

    public bool StartOrUpdate(TimeSpan dueTime, TimeSpan interval)
    {
        _requestStop = false;
        var timer = _timer ??= new System.Threading.Timer(ElapsedWrapperWithParam);
        return timer.Change(dueTime, interval);
    }

    private void ElapsedWrapperWithParam(object? state)
    {
        if (_requestStop == false)
        {
            Elapsed?.Invoke(this, _argument);
        }
    }

    /// <summary> Disposes this instance. </summary>
    public void Dispose() => Stop();
}
