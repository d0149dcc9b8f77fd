using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Communication.Common.Values.Concrete;

/// <summary>
///     An implementation of the value type in <see cref="AbstractValue{TValue}" /> with a TValue of an
///     <see langword="bool" /> aka. a boolean value. This is used as a base for e.g. <see cref="DigitalValue" /> and
///     <see cref="Programs.ReadProgramValue" /> which extend the base value with metadata.
/// </summary>
[Serializable]
public class BooleanValue : AbstractValue<bool>, IEquatable<BooleanValue>
{
    /// <summary>
    /// The on and off states map to 1 and 0 so they can be plotted on the same numeric axis as
    /// analog trends.
    /// </summary>
    private const float TREND_VALUE_TRUE = 1f;
    private const float TREND_VALUE_FALSE = 0f;

    /// <summary>
    ///     Creates a new boolean value.
    /// </summary>
    [JsonConstructor]
    public BooleanValue(string id, DateTime timeStamp, bool value, bool isEditable) : base(id, timeStamp, value, isEditable)
    {
    }

    /// <inheritdoc />
    [JsonIgnore]
    public override double AsTrendValue => IsValid
        ? (Value ? TREND_VALUE_TRUE : TREND_VALUE_FALSE)
        : double.NaN;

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

        // An exact runtime type match is required, so derived value types never compare equal to a
        // plain BooleanValue.
        if (other.GetType() != GetType())
        {
            return false;
        }

        return EqualsValueMembers((BooleanValue)other);
    }

    /// <inheritdoc />
    public bool Equals(BooleanValue? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Two values with the same state but different timestamps are equal only through
        // EqualsIgnoreTimestamp.
        return Timestamp == other.Timestamp && EqualsValueMembers(other);
    }

    /// <summary>
    ///     Helper function to handle equals for all equatable members.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool EqualsValueMembers(BooleanValue other) => Value == other.Value;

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

        return Equals((BooleanValue)obj);
    }

    /// <inheritdoc />
    public override int GetHashCode() => Value.GetHashCode();

    /// <summary>
    ///     Checks to <see cref="BooleanValue" />s for equality.
    /// </summary>
    public static bool operator ==(BooleanValue? left, BooleanValue? right)
    {
        return Equals(left, right);
    }

    /// <summary>
    ///     Checks to <see cref="BooleanValue" />s for inequality.
    /// </summary>
    public static bool operator !=(BooleanValue? left, BooleanValue? right)
    {
        return !Equals(left, right);
    }
}
