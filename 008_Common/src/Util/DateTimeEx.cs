namespace Common.Util;

/// <summary>
/// Conversions between <see cref="DateTime"/> and Unix time. Unix milliseconds are read back as local
/// time (as the trend data is shown); a DateTime without kind counts as local time.
/// </summary>
public static class DateTimeEx
{
    public static long ToUnixMs(this DateTime dateTime)
    {
        return (dateTime.ToUniversalTime() - DateTime.UnixEpoch).Ticks / TimeSpan.TicksPerMillisecond;
    }

    public static DateTime FromUnixMs(in long unixMs)
    {
        return DateTime.UnixEpoch.AddMilliseconds(unixMs).ToLocalTime();
    }

    /// <summary>Unix seconds to a UTC DateTime.</summary>
    public static DateTime DateTimeFromUtcSeconds(this in ulong unixSeconds)
    {
        return DateTime.UnixEpoch.AddSeconds(unixSeconds);
    }

    public static long CurrentUnixMs()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
