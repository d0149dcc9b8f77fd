using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Communication.Common.Values.Descriptor;

namespace Communication.Common.Values.Concrete;

/// <summary>
///     An custom implementation of the <see cref="ManualFloatValue"/> value type in <see cref="AbstractValue{TValue}" />
///     with a TValue of
///     a <see cref="double" />. Furthermore it has the option to include a direction manual command, e.g. for positions.
///     This can be used to show a plethora of different values, e.g. actual and commanded temperature.
/// </summary>
[Serializable]
public class DirectionalManualFloatValue : ManualFloatValue, IEquatable<DirectionalManualFloatValue>
{
    /// <summary>
    ///     Which command direction mode is the value.
    /// </summary>
    public ManualValueDirectionMode ManualDirection { get; }

    /// <summary>
    ///     Creates a new directional manual float value.
    /// </summary>
    [JsonConstructor]
    public DirectionalManualFloatValue(string id, DateTime timestamp, double value, double manualValue, ValueMode mode, ManualValueDirectionMode manualDirection, bool isEditable)
        : base(id, timestamp, value, manualValue, mode, isEditable)
    {
        ManualDirection = manualDirection;
    }
    /// <summary>
    ///     Creates a new directional manual float value, based on an <see cref="ManualFloatValue"/>.
    /// </summary>
    public DirectionalManualFloatValue(ManualFloatValue @base, ManualValueDirectionMode directionMode)
        : base(@base.Id, @base.Timestamp, @base.Value, @base.ManualValue, @base.Mode, @base.IsEditable)
    {
        ManualDirection = directionMode;
    }

    /// <summary>
    ///     Utility function which creates a new automatic value.
    /// </summary>
    public static DirectionalManualFloatValue CreateAutomaticValue(string id, DateTime timeStamp, bool isEditable = true)
    {
        // An automatic value starts with both values at 0 and the direction set to Stop.
        return new DirectionalManualFloatValue(id: id, timestamp: timeStamp, value: 0, manualValue: 0, mode: ValueMode.Automatic,
            manualDirection: ManualValueDirectionMode.Stop, isEditable: isEditable);
    }

    /// <summary>
    ///     Utility function which creates a new manual value
    /// </summary>
    public static DirectionalManualFloatValue CreateManualValue(string id, DateTime timeStamp, ManualValueDirectionMode directionMode, bool isEditable = true)
    {
        // TargetPosition is refused here, because this factory has no target value to carry.
        // TargetPositionManualFloatValue is meant for that mode. The exception is thrown before
        // any instance is created.
        if (directionMode == ManualValueDirectionMode.TargetPosition)
        {
            throw new ArgumentException("Use the TargetPositionManualFloatValue for the TargetPosition mode!");
        }
            
        // The manual command is carried by the direction alone, so value and manualValue are both
        // 0.
        return new DirectionalManualFloatValue(id: id, timestamp: timeStamp, value: 0, manualValue: 0, mode: ValueMode.Manual, 
            manualDirection: directionMode, isEditable: isEditable);
    }

    /// <inheritdoc />
    [JsonIgnore]
    public override double AsTrendValue => IsValid ? Value : double.NaN;

    /// <inheritdoc />
    public bool Equals(DirectionalManualFloatValue? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // The cast picks the ManualFloatValue equality, so all inherited members are compared
        // first and the direction is checked after them.
        return base.Equals((ManualFloatValue)other) && ManualDirection == other.ManualDirection;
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

        // An exact type match is required, so a DirectionalManualFloatValue is never equal to a
        // plain ManualFloatValue with the same numbers.
        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((DirectionalManualFloatValue)obj);
    }

    /// <inheritdoc />
    [SuppressMessage(
        "Sonar Code Smell",
        "S2328:\"GetHashCode\" should not reference mutable fields",
        Justification = "We checked, all necessary fields are readonly")]
    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), (int)ManualDirection);

    /// <summary>
    ///     Checks to <see cref="DirectionalManualFloatValue" />s for equality.
    /// </summary>
    public static bool operator ==(DirectionalManualFloatValue? left, DirectionalManualFloatValue? right)
    {
        return Equals(left, right);
    }

    /// <summary>
    ///     Checks to <see cref="DirectionalManualFloatValue" />s for inequality.
    /// </summary>
    public static bool operator !=(DirectionalManualFloatValue? left, DirectionalManualFloatValue? right)
    {
        return !Equals(left, right);
    }
}
