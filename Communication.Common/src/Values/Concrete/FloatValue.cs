using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Communication.Common.Values.Descriptor;

namespace Communication.Common.Values.Concrete;

/// <summary>
///     The basic implementation of the a floating point (sometimes also called decimal) value type in <see cref="AbstractValue{TValue}" />
///     with a TValue of
///     <see langword="double" /> .
/// </summary>
[Serializable]
public class FloatValue : AbstractValue<double>, IEquatable<FloatValue>
{
    /// <summary>
    /// This is an absolute tolerance of 1e-16. It is smaller than the spacing of doubles near 1
    /// (about 2.2e-16), so for magnitudes of 1 or more the comparison is effectively exact.
    /// </summary>
    protected const double VALUE_COMPARE_TOLERANCE = 0.0000000000000001;

    /// <summary>
    ///     What type of float is the value originally represented as.
    /// </summary>
    [DefaultValue(FloatType.Double)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public FloatType FloatType { get; }

    /// <summary>
    ///     Creates a new float value.
    /// </summary>
    [JsonConstructor]
    public FloatValue(string id, DateTime timeStamp, double value, bool isEditable, FloatType floatType = FloatType.Double)
    : base(id, timeStamp, value, isEditable)
    {
        FloatType = floatType;
    }

    /// <inheritdoc />
    [JsonIgnore]
    public override double AsTrendValue => IsValid ? Value : double.NaN;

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

        return EqualsValueMembers((FloatValue)other);
    }

    /// <inheritdoc />
    public bool Equals(FloatValue? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Full equality also needs identical timestamps. FloatType is not compared in either
        // equality.
        return Timestamp == other.Timestamp && EqualsValueMembers(other);
    }

    /// <summary>
    ///     Helper function to handle equals for all equatable members.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected bool EqualsValueMembers(FloatValue other) => Math.Abs(Value - other.Value) <= VALUE_COMPARE_TOLERANCE; 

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

        return Equals((FloatValue)obj);
    }

    /// <inheritdoc />
    public override int GetHashCode() => Value.GetHashCode();

    /// <summary>
    ///     Checks to <see cref="FloatValue" />s for equality.
    /// </summary>
    public static bool operator ==(FloatValue? left, FloatValue? right)
    {
        return Equals(left, right);
    }

    /// <summary>
    ///     Checks to <see cref="FloatValue" />s for inequality.
    /// </summary>
    public static bool operator !=(FloatValue? left, FloatValue? right)
    {
        return !Equals(left, right);
    }
}
