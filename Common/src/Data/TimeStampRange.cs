using Common.Util;

namespace Common.Data;

/// <summary>
/// A mutable time range with millisecond resolution (Unix ms). Bounds are inclusive. Two ranges are
/// equal when both bounds are equal; <see cref="NULL_RANGE"/> (start = end = Unix epoch) stands for
/// "no range" and is handed out as a fresh instance, so trimming or moving one never changes another.
/// </summary>
public class TimeStampRange : IEquatable<TimeStampRange>
{
    public static TimeStampRange NULL_RANGE => new TimeStampRange(0L, 0L);

    public TimeStampRange(DateTime start, DateTime end)
        : this(start.ToUnixMs(), end.ToUnixMs())
    {
    }

    public TimeStampRange(long start, long end)
    {
        StartMs = start;
        EndMs = end;
    }

    public long StartMs { get; set; }

    public long EndMs { get; set; }

    public DateTime Start
    {
        get => DateTimeEx.FromUnixMs(StartMs);
        set => StartMs = value.ToUnixMs();
    }

    public DateTime End
    {
        get => DateTimeEx.FromUnixMs(EndMs);
        set => EndMs = value.ToUnixMs();
    }

    public TimeSpan TotalTimeSpan => TimeSpan.FromMilliseconds(EndMs - StartMs);

    private bool IsNull => StartMs == 0L && EndMs == 0L;

    /// <summary>True when both ranges share at least one instant (touching bounds count).</summary>
    public bool Overlaps(TimeStampRange other)
    {
        return other is not null && StartMs <= other.EndMs && other.StartMs <= EndMs;
    }

    /// <summary>True when <paramref name="other"/> lies completely within this range.</summary>
    public bool Contains(TimeStampRange other)
    {
        return other is not null && StartMs <= other.StartMs && other.EndMs <= EndMs;
    }

    /// <summary>
    /// Cuts this range down to the part that lies within <paramref name="inclusiveRange"/>. Without a
    /// common part, this range becomes the null range.
    /// </summary>
    public void Trim(TimeStampRange inclusiveRange)
    {
        if (IsNull)
        {
            return;
        }

        if (!Overlaps(inclusiveRange))
        {
            StartMs = 0L;
            EndMs = 0L;
            return;
        }

        StartMs = Math.Max(StartMs, inclusiveRange.StartMs);
        EndMs = Math.Min(EndMs, inclusiveRange.EndMs);
    }

    /// <summary>Moves both bounds by <paramref name="timeSpan"/>.</summary>
    public void Add(TimeSpan timeSpan)
    {
        var ms = (long)timeSpan.TotalMilliseconds;
        StartMs += ms;
        EndMs += ms;
    }

    public bool Equals(TimeStampRange other)
    {
        return other is not null && StartMs == other.StartMs && EndMs == other.EndMs;
    }

    public override bool Equals(object obj) => Equals(obj as TimeStampRange);

    public override int GetHashCode() => HashCode.Combine(StartMs, EndMs);

    public static bool operator ==(TimeStampRange left, TimeStampRange right)
    {
        return left is null ? right is null : left.Equals(right);
    }

    public static bool operator !=(TimeStampRange left, TimeStampRange right) => !(left == right);

    public override string ToString()
    {
        return IsNull ? "[NULL_RANGE]" : $"[{Start:yyyy-MM-dd HH:mm:ss.fff} - {End:yyyy-MM-dd HH:mm:ss.fff}]";
    }
}
