using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Communication.Common.Values.Descriptor;

/// <summary>
///     Defines a time window of a schedule for a specific day of the week.
/// </summary>
[Serializable]
public class TimeScheduleWindow : IEquatable<TimeScheduleWindow>
{
    /// <summary>
    ///     The day of the week this time window is for.
    /// </summary>
    public DayOfWeek Day { get; }
    /// <summary>
    ///     The id of the time window for this day of the week. 
    /// </summary>
    public string WindowId { get; }

    /// <summary>
    /// Created a new <see cref="TimeScheduleWindow"/>.
    /// </summary>
    [JsonConstructor]
    public TimeScheduleWindow(DayOfWeek day, string windowId)
    {
        Day = day;
        WindowId = windowId;
    }

    /// <inheritdoc />
    public override string ToString() => $"{Day} ({WindowId})";

    /// <inheritdoc />
    public bool Equals(TimeScheduleWindow? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // WindowId is compared with string ==, which is ordinal and case-sensitive, so "A" and "a"
        // are different windows.
        return Day == other.Day
               && WindowId == other.WindowId;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // A derived type never matches, even with the same Day and WindowId.
        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((TimeScheduleWindow)obj);
    }

    /// <inheritdoc />
    [SuppressMessage(
        "Sonar Code Smell",
        "S2328:\"GetHashCode\" should not reference mutable fields",
        Justification = "We checked, all necessary fields are readonly")]
    public override int GetHashCode() => HashCode.Combine((int)Day, WindowId);

    /// <summary>
    ///     Checks to <see cref="TimeScheduleWindow" />s for equality.
    /// </summary>
    public static bool operator ==(TimeScheduleWindow? left, TimeScheduleWindow? right) => Equals(left, right);

    /// <summary>
    ///     Checks to <see cref="TimeScheduleWindow" />s for inequality.
    /// </summary>
    public static bool operator !=(TimeScheduleWindow? left, TimeScheduleWindow? right) => !Equals(left, right);
}
