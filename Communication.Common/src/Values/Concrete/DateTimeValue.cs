using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Communication.Common.Values.Concrete;

/// <summary>
///     An implementation of the value type in <see cref="AbstractValue{TValue}" /> with a TValue of a
///     <see cref="DateTimeOffset" /> aka. a point in time.
/// </summary>
[Serializable]
public class DateTimeValue : AbstractValue<DateTimeOffset>, IEquatable<DateTimeValue>
{
    /// <summary>
    ///     Creates a new date time value.
    /// </summary>
    [JsonConstructor]
    public DateTimeValue(string id, DateTime timestamp, DateTimeOffset value, bool isEditable)
        : base(id, timestamp, value, isEditable)
    {
    }

    /// <inheritdoc />
    [JsonIgnore]
    public override double AsTrendValue
    {
        get
        {
            if (!IsValid)
            {
                return double.NaN;
            }

            // Fractional seconds are dropped. For example, an instant 90.9 s after the Unix epoch
            // gives 90. The offset does not matter because the conversion goes through UTC.
            return Value.ToUnixTimeSeconds();
        }
    }

    /// <inheritdoc />
    public override bool EqualsIgnoreTimestamp(IValue? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (other.GetType() != GetType())
        {
            return false;
        }

        // DateTimeOffset equality compares UTC instants, so the same moment written with different
        // offsets is equal.
        return EqualsValueMembers((DateTimeValue)other);
    }

    /// <inheritdoc />
    public bool Equals(DateTimeValue? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Both Value and Timestamp are compared here, unlike EqualsIgnoreTimestamp.
        return Value.Equals(other.Value) && Timestamp.Equals(other.Timestamp);
    }

    /// <summary>
    ///     Helper function to handle equals for all equatable members.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool EqualsValueMembers(DateTimeValue other) => Value == other.Value;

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

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((DateTimeValue)obj);
    }

    /// <inheritdoc />
    public override int GetHashCode() => Value.GetHashCode();

    /// <summary>
    ///     Checks to <see cref="DateTimeValue" />s for equality.
    /// </summary>
    public static bool operator ==(DateTimeValue? left, DateTimeValue? right)
    {
        return Equals(left, right);
    }

    /// <summary>
    ///     Checks to <see cref="DateTimeValue" />s for inequality.
    /// </summary>
    public static bool operator !=(DateTimeValue? left, DateTimeValue? right)
    {
        return !Equals(left, right);
    }
}
