using System.Diagnostics;

namespace Common.Timer;

public abstract class HighResolutionTimerBase
{
    public enum Mode
    {
        MostAccurate,
        Balanced
    }

    public static readonly double TICK_LENGTH = 1000f / Stopwatch.Frequency;
    public static readonly double FREQUENCY = Stopwatch.Frequency;
    public static readonly bool IS_HIGH_RESOLUTION = Stopwatch.IsHighResolution;

    private readonly string? _threadName;

    private volatile float _interval;
    private volatile bool _intervalChanged;
    private volatile bool _isRunning;
    private volatile bool _raiseEarlyFlag;

    private Thread? _thread;
    private readonly Mode _mode;

    protected HighResolutionTimerBase(float interval, 
        Mode mode = Mode.Balanced,
        string? threadName = null)
    {
        _mode = mode;
        Interval = interval;
        _threadName = threadName;
    }

    private void ExecuteTimer()
    {
        var nextTargetTime = 0d;
        var lastElapsedTotalMilliSeconds = 0d;

        var stopwatch = new Stopwatch();
        stopwatch.Start();

        while (_isRunning)
        {
            // next timer tick should happen at this time
            nextTargetTime += _interval;

            double totalElapsedMs;
            double actualTickTime;

            double sleepTime;
            do
            {
                totalElapsedMs = stopwatch.ElapsedTicks * TICK_LENGTH;
                // only sleep when there is left over time that we actual have to sleep
                sleepTime = nextTargetTime - totalElapsedMs;
                if (sleepTime <= 0d)
                {
                    /* Timer will fire */
                    break;
                }

                if (_raiseEarlyFlag)
                {
                    _raiseEarlyFlag = false;
                    break;
                }

                if (sleepTime < 1f)
                {
                    Thread.SpinWait(10);
                }
                else if (sleepTime < 5f)
                {
                    Thread.SpinWait(100);
                }
                else if (sleepTime < 16f)
                {
                    if (_mode == Mode.Balanced)
                    {
                        Thread.Sleep(1);
                    }
                    else
                    {
                        Thread.SpinWait(100);
                    }
                }
                else
                {
                    Thread.Sleep(10);
                }
            } while (_isRunning);

            if (!_isRunning)
                break;

            actualTickTime = totalElapsedMs - nextTargetTime;

            // calculate delay in the last interval:
            //   totalElapsedMs - lastElapsedTime: actual elapsed time in the loop, e.g. 0.15625
            //   _interval: the desired interval time,e.g. 0.125
            //   delay: e.g. 0.15625 - 0.125 = ~0.03
            var delay = totalElapsedMs - lastElapsedTotalMilliSeconds - _interval;

            lastElapsedTotalMilliSeconds = totalElapsedMs;

            // WaitOne since the elapsed args contain properties that have to be set prior to callback
            var result = OnElapsed(this, new(delay, actualTickTime));
            result.AsyncWaitHandle.WaitOne();

            // interval changed? restart timer.
            // also restart after one 1 hour has elapsed;
            // otherwise precision might decrease due to accumulated rounding errors
            if (!_isRunning)
                break;

            if (_intervalChanged || stopwatch.Elapsed.TotalHours >= 1)
            {
                _intervalChanged = false;
                stopwatch.Restart();
                nextTargetTime = 0f;
                lastElapsedTotalMilliSeconds = 0d;
            }
        }

        stopwatch.Stop();
    }

    public float Interval
    {
        get
        {
            return _interval;
        }
        set
        {
            if (value < 0 || float.IsNaN(value))
                throw new ArgumentOutOfRangeException(nameof(value));

            _interval = value;
            _intervalChanged = true;
        }
    }

    public bool IsRunning
    {
        get { return _isRunning; }
    }

    public bool UseHighPriorityThread
    {
        get;
        set;
    }

    public void Start()
    {
        if (_isRunning)
            return;

        _isRunning = true;

        // Init thread only if necessary.
        _thread = new Thread(ExecuteTimer)
        {
            IsBackground = true,
            Name = string.IsNullOrEmpty(_threadName) ? nameof(HighResolutionTimerBase) + "-ThreadLoop" : _threadName
        };

        if (UseHighPriorityThread)
            _thread.Priority = ThreadPriority.Highest;

        _thread.Start();
    }

    public void Stop()
    {
        _isRunning = false;

        // The thread can wait for a long time so raise the elapsed event early so it exits quickly.
        RequestRaiseTimerElapsedEarly();

        _thread!.Join();
    }

    public void RequestRaiseTimerElapsedEarly()
    {
        _raiseEarlyFlag = true;
    }

    protected abstract IAsyncResult OnElapsed(object? sender, HighResolutionTimerElapsedEventArgs eventArgs);
}

public class HighResolutionTimerElapsedEventArgs : EventArgs
{
    internal HighResolutionTimerElapsedEventArgs(double delay, double totalDelay)
    {
        DelayMs = delay;
        TotalDelayMs = totalDelay;
    }
    public double DelayMs { get; }
    public double TotalDelayMs { get; }
}
