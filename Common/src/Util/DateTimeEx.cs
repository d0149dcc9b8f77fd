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

    /// <summary>The time with milliseconds, e.g. 2024-01-05 08:30:00.125.</summary>
    public static string ToStringWithMs(this DateTime dateTime)
    {
        return dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static long CurrentUnixMs()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
