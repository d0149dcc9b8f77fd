/*
 * Tracks a trend view's time window as an end timestamp plus a fixed duration, so the start is
 * always derived and the width stays constant while the end moves. In continuous mode, each
 * GetCurrentRange call moves the end forward by the wall-clock time since the previous call.
 * OverrideCurrentRange replaces the end and the duration, but only while overrides are allowed.
 * Range reads and overrides share one lock.
 */
using System;
using Common.Data;

namespace Visualization.App.Model.TrendSystem.Config;

internal sealed class HorizontalRangeConfig
{
    private bool _doAllowOverride;
    /// <summary>
    /// Width of the window. Start is end minus this value, so a range of 10:00 to 10:05 is stored
    /// as end 10:05 plus five minutes.
    /// </summary>
    private TimeSpan _visibleDuration;
    private DateTime _visibleRangeEnd;
    private UpdateMode _updateMode;

    private readonly object _rangeLock = new object();
    /// <summary>
    /// MinValue means no continuous tracking is running. Continuous mode needs a real timestamp
    /// here, or GetCurrentRange returns the null range.
    /// </summary>
    private DateTime _lastContinuousUpdateTimestamp = DateTime.MinValue;

    public HorizontalRangeConfig(TimeStampRange initialRange, bool doAllowOverride)
    {
        _visibleRangeEnd = initialRange.End;
        _visibleDuration = initialRange.End.Subtract(initialRange.Start);
        _doAllowOverride = doAllowOverride;
    }

    public void EnableRangeOverride(bool doEnable)
    {
        _doAllowOverride = doEnable;
    }

    public void EnableContinuousUpdateMode(bool doEnable)
    {
        if (doEnable && _updateMode != UpdateMode.Continuous)
        {
            // Seeding the clock now means the first GetCurrentRange advances only by the time
            // passed after enabling.
            _lastContinuousUpdateTimestamp = DateTime.Now;
            _updateMode = UpdateMode.Continuous;
        }
        else if (!doEnable && _updateMode == UpdateMode.Continuous)
        {
            // Reading first advances the end one last time, so the window freezes where it was
            // last shown. The override then stores that range and keeps the timestamp at MinValue.
            var newRange = GetCurrentRange();
            _updateMode = UpdateMode.None;
            _lastContinuousUpdateTimestamp = DateTime.MinValue;
            OverrideCurrentRange(newRange);
        }
    }

    public TimeStampRange GetCurrentRange()
    {
        lock (_rangeLock)
        {
            if (_updateMode == UpdateMode.Continuous)
            {
                var currentTimestamp = DateTime.Now;
                var lastUpdateTimestamp = _lastContinuousUpdateTimestamp;
                if (lastUpdateTimestamp == DateTime.MinValue)
                {
                    // Should never happen
                    return TimeStampRange.NULL_RANGE;
                }

                // Example: stored range 10:00 to 10:05 and 2 s since the last call gives 10:00:02
                // to 10:05:02. The next call measures from this moment.
                var timePassed = currentTimestamp.Subtract(lastUpdateTimestamp);
                _visibleRangeEnd = _visibleRangeEnd.Add(timePassed);
                _lastContinuousUpdateTimestamp = currentTimestamp;
            }

            return new TimeStampRange(_visibleRangeEnd.Subtract(_visibleDuration), _visibleRangeEnd);
        }
    }

    public void OverrideCurrentRange(TimeStampRange range)
    {
        if (!_doAllowOverride)
        {
            return;
        }

        lock (_rangeLock)
        {
            // In continuous mode the clock restarts at the override, so the new end advances from
            // now. Otherwise MinValue keeps tracking off.
            _lastContinuousUpdateTimestamp = _updateMode == UpdateMode.Continuous
                ? DateTime.Now
                : DateTime.MinValue;
            _visibleRangeEnd = range.End;
            _visibleDuration = range.End.Subtract(range.Start);
        }
    }

    private enum UpdateMode
    {
        None = 0,
        Continuous = 1
    }
}
