namespace Common;

/// <summary>
/// Units of a duration, smallest first, as used when formatting durations.
/// </summary>
public enum DurationUnit
{
    Microseconds,
    Milliseconds,
    Seconds,
    Minutes,
    Hours,
    Days,
    Years,

    Minute = Minutes,
}
