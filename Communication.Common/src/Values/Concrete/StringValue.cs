using System.Text.Json.Serialization;

namespace Communication.Common.Values.Concrete;

/// <summary>
///     An implementation of the value type in <see cref="AbstractValue{TValue}" /> with a TValue of a
///     <see langword="string" />. A text has no number, so it never trends.
/// </summary>
[Serializable]
public class StringValue : AbstractValue<string>, IEquatable<StringValue>
{
    /// <summary>
    ///     Creates a new string value.
    /// </summary>
    [JsonConstructor]
    public StringValue(string id, DateTime timeStamp, string value, bool isEditable = false)
        : base(id, timeStamp, value, isEditable)
    {
    }

    /// <inheritdoc />
    [JsonIgnore]
    public override double AsTrendValue => double.NaN;

    /// <inheritdoc />
    public override bool EqualsIgnoreTimestamp(IValue? other)
    {
        // The runtime types must match exactly, so a TextValue never equals a plain StringValue.
        return other is not null && other.GetType() == GetType() && EqualsValueMembers((StringValue)other);
    }

    /// <inheritdoc />
    public bool Equals(StringValue? other)
    {
        return other is not null && Timestamp == other.Timestamp && EqualsValueMembers(other);
    }

    /// <summary>
    ///     Ordinal comparison of the texts; derived values add their own members.
    /// </summary>
    protected virtual bool EqualsValueMembers(StringValue other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is not null && obj.GetType() == GetType() && Equals((StringValue)obj);

    /// <inheritdoc />
    public override int GetHashCode() => Value?.GetHashCode() ?? 0;
}
