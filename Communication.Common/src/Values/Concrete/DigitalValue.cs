using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Communication.Common.Values.Descriptor;

namespace Communication.Common.Values.Concrete;

/// <summary>
///     An implementation of the digital value (aka. on/off state) type in <see cref="AbstractValue{TValue}" /> with a
///     TValue
///     of
///     <see langword="( bool IsTurnedOn, ValueMode mode )" />. It not only represents whether something is on or off, but
///     also
///     includes the information about whether this was done automatically or manually.
/// </summary>
[Serializable]
public class DigitalValue : AbstractValue<(bool IsTurnedOn, ValueMode mode)>,
                            IEquatable<DigitalValue>
{
    /// <summary>
    /// Only the on/off part feeds the trend, as 1 or 0. The mode is not plotted.
    /// </summary>
    private const float TREND_VALUE_IS_ON = 1f;
    private const float TREND_VALUE_IS_OFF = 0f;

    /// <summary>
    ///     Creates a new digital value.
    /// </summary>
    public DigitalValue(string id, DateTime timeStamp, bool isTurnedOn, ValueMode mode, bool isEditable)
        : base(id, timeStamp, (isTurnedOn, mode), isEditable)
    {
    }

    /// <summary>
    ///     Utility function which creates a new automatic value.
    /// </summary>
    public static DigitalValue CreateAutomaticValue(
        string id,
        DateTime timeStamp,
        bool isEditable = true)
    {
        // An automatic value is created as off. The real state is expected from the controller.
        return new DigitalValue(id: id, timeStamp: timeStamp, isTurnedOn: false, mode: ValueMode.Automatic, isEditable: isEditable);
    }

    /// <summary>
    ///     Utility function which creates a new manual value
    /// </summary>
    public static DigitalValue CreateManualValue(
        string id,
        DateTime timeStamp,
        bool isTurnedOn,
        bool isEditable = true)
    {
        return new DigitalValue(id: id, timeStamp: timeStamp, isTurnedOn: isTurnedOn, mode: ValueMode.Manual, isEditable: isEditable);
    }

    /// <summary>
    ///     Creates a new digital value.
    /// </summary>
    [JsonConstructor]
    public DigitalValue(string id, DateTime timeStamp, (bool IsTurnedOn, ValueMode mode) value, bool isEditable)
        : base(id, timeStamp, value, isEditable)
    {
    }

    /// <inheritdoc />
    [JsonIgnore]
    public override double AsTrendValue => IsValid
        ? (Value.IsTurnedOn ? TREND_VALUE_IS_ON : TREND_VALUE_IS_OFF)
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

        if (other.GetType() != GetType())
        {
            return false;
        }

        // Both the on/off state and the mode must match. An automatic ON is not equal to a manual
        // ON.
        return EqualsValueMembers((DigitalValue)other);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // The text takes the form "Manual - ON" or "Automatic - OFF".
        string val = Value.IsTurnedOn ? "ON" : "OFF";
        return $"{Value.mode} - {val}";
    }

    /// <inheritdoc />
    public bool Equals(DigitalValue? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Full equality additionally requires identical timestamps.
        return Timestamp == other.Timestamp && EqualsValueMembers(other);
    }

    /// <summary>
    ///     Helper function to handle equals for all equatable members.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool EqualsValueMembers(DigitalValue other) =>
        Value.IsTurnedOn == other.Value.IsTurnedOn && Value.mode == other.Value.mode;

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

        return Equals((DigitalValue)obj);
    }

    /// <inheritdoc />
    public override int GetHashCode() => Value.GetHashCode();

    /// <summary>
    ///     Checks to <see cref="DigitalValue" />s for equality.
    /// </summary>
    public static bool operator ==(DigitalValue? left, DigitalValue? right)
    {
        return Equals(left, right);
    }

    /// <summary>
    ///     Checks to <see cref="DigitalValue" />s for inequality.
    /// </summary>
    public static bool operator !=(DigitalValue? left, DigitalValue? right)
    {
        return !Equals(left, right);
    }
}
