using System.Globalization;

namespace Common.Util;

/// <summary>
/// Culture helpers.
/// </summary>
public static class CultureInfoExtensions
{
    /// <summary>True when the culture's short time pattern shows 24-hour time ("HH:mm" rather than "h:mm tt").</summary>
    public static bool Is24HourCulture(this CultureInfo culture)
    {
        return culture.DateTimeFormat.ShortTimePattern.Contains('H');
    }
}
