using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Communication.Common.Values.Descriptor;

namespace Communication.Common.Values.Concrete;

/// <summary>
///     An implementation of the analog output value type in <see cref="AbstractValue{TValue}" /> with a TValue of an
///     <see langword="int" /> and an additional <see cref="ValueMode" />-parameter. This can be used to show
///     e.g. whether this analog output is operated automatically or manually.
/// </summary>
[Serializable]
public class AnalogOutputValue : AbstractValue<int>, IEquatable<AnalogOutputValue>
{
    /// <summary>
    ///     The mode (automatic or manual) of this analog output.
    /// </summary>
    public ValueMode ValueMode { get; }

    /// <summary>
    ///     Creates a new analog output value.
    /// </summary>
    [JsonConstructor]
    public AnalogOutputValue(string id, DateTime timeStamp, int value, ValueMode valueMode, bool isEditable)
    : base(id, timeStamp, value, isEditable)
    {
        // Unknown is rejected at construction, so every instance carries either a real mode or
        // whatever other member ValueMode defines.
        if (valueMode == ValueMode.Unknown)
        {
            throw new ArgumentException("A value mode needs to be specified!", nameof(valueMode));
        }

        ValueMode = valueMode;
    }

    /// <summary>
    ///     Utility function which creates a new automatic value.
    /// </summary>
    public static AnalogOutputValue CreateAutomaticValue(string id, DateTime timeStamp, bool isEditable = true)
    {
        // An automatic value always starts at 0. The controller's own output is not known at this
        // point.
        return new AnalogOutputValue(id: id, timeStamp: timeStamp, value: 0, valueMode: ValueMode.Automatic, isEditable: isEditable);
    }

    /// <summary>
    ///     Utility function which creates a new manual value
    /// </summary>
    public static AnalogOutputValue CreateManualValue(string id, DateTime timeStamp, int value, bool isEditable = true)
    {
        return new AnalogOutputValue(id: id, timeStamp: timeStamp, value: value, valueMode: ValueMode.Manual, isEditable: isEditable);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // A percent sign follows the base text, for example "Manual - <base text>%".
        return $"{ValueMode} - {base.ToString()}%";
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

        // The runtime types must match exactly. Beyond that, only mode and value are compared, and
        // Timestamp is ignored.
        if (other.GetType() != GetType())
        {
            return false;
        }

        return EqualsValueMembers((AnalogOutputValue)other);
    }

    /// <inheritdoc />
    public bool Equals(AnalogOutputValue? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Full equality also requires identical timestamps, so the same reading taken at two
        // different times is not equal.
        return Timestamp == other.Timestamp && EqualsValueMembers(other);
    }

    /// <summary>
    ///     Helper function to handle equals for all equatable members.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool EqualsValueMembers(AnalogOutputValue other) => ValueMode == other.ValueMode && Value == other.Value;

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

        return Equals((AnalogOutputValue)obj);
    }

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine((int)ValueMode, Value);

    /// <summary>
    ///     Checks to <see cref="AnalogOutputValue" />s for equality.
    /// </summary>
    public static bool operator ==(AnalogOutputValue? left, AnalogOutputValue? right)
    {
        return Equals(left, right);
    }

    /// <summary>
    ///     Checks to <see cref="AnalogOutputValue" />s for inequality.
    /// </summary>
    public static bool operator !=(AnalogOutputValue? left, AnalogOutputValue? right)
    {
        return !Equals(left, right);
    }
}
