using System.Text.Json.Serialization;
using Communication.Common.Api.Requests;

namespace Communication.Common.Values.Concrete;

/// <summary>
///     A schedule: the time frames in which something (e.g. heating) is on. It has no single number, so it
///     never trends.
/// </summary>
[Serializable]
public class TimeScheduleValue : AbstractValue<IReadOnlyList<AbstractTimeFrame>>, IEquatable<TimeScheduleValue>
{
    /// <summary>
    ///     Creates a new time schedule value.
    /// </summary>
    [JsonConstructor]
    public TimeScheduleValue(string id, DateTime timeStamp, IReadOnlyList<AbstractTimeFrame> value, bool isEditable = false)
        : base(id, timeStamp, value, isEditable)
    {
    }

    /// <inheritdoc />
    [JsonIgnore]
    public override double AsTrendValue => double.NaN;

    /// <inheritdoc />
    public override bool EqualsIgnoreTimestamp(IValue? other)
    {
        return other is not null && other.GetType() == GetType() && EqualsValueMembers((TimeScheduleValue)other);
    }

    /// <inheritdoc />
    public bool Equals(TimeScheduleValue? other)
    {
        return other is not null && Timestamp == other.Timestamp && EqualsValueMembers(other);
    }

    /// <summary>
    ///     The frames are compared in order and by their type, so a deserialized copy equals the original.
    /// </summary>
    private bool EqualsValueMembers(TimeScheduleValue other)
    {
        if (Value is null || other.Value is null)
        {
            return Value is null && other.Value is null;
        }

        return Value.SequenceEqual(other.Value);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is not null && obj.GetType() == GetType() && Equals((TimeScheduleValue)obj);

    /// <inheritdoc />
    public override int GetHashCode() => Value?.Count ?? 0;

    /// <inheritdoc />
    public override string ToString() => Value is null ? string.Empty : string.Join(", ", Value);
}
