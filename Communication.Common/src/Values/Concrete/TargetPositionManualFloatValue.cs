using System.Text.Json.Serialization;
using Communication.Common.Values.Descriptor;

namespace Communication.Common.Values.Concrete;

/// <summary>
///     A <see cref="DirectionalManualFloatValue" /> whose manual value is a target position (e.g. of a
///     valve), together with whether the output has reached it.
/// </summary>
[Serializable]
public class TargetPositionManualFloatValue : DirectionalManualFloatValue
{
    /// <summary>
    ///     Whether the output has reached the target position.
    /// </summary>
    public bool IsTargetPositionReached { get; }

    /// <summary>
    ///     Creates a new target position value.
    /// </summary>
    [JsonConstructor]
    public TargetPositionManualFloatValue(string id, DateTime timestamp, double value, double manualValue, ValueMode mode,
        ManualValueDirectionMode manualDirection, bool isEditable, bool isTargetPositionReached)
        : base(id, timestamp, value, manualValue, mode, manualDirection, isEditable)
    {
        IsTargetPositionReached = isTargetPositionReached;
    }

    /// <summary>
    ///     Creates a new target position value, based on an <see cref="DirectionalManualFloatValue" />.
    /// </summary>
    public TargetPositionManualFloatValue(DirectionalManualFloatValue @base, bool isTargetPositionReached)
        : this(@base.Id, @base.Timestamp, @base.Value, @base.ManualValue, @base.Mode, @base.ManualDirection, @base.IsEditable,
            isTargetPositionReached)
    {
        IsValid = @base.IsValid;
    }

    /// <summary>
    ///     Utility function which creates a new automatic value.
    /// </summary>
    public static new TargetPositionManualFloatValue CreateAutomaticValue(string id, DateTime timeStamp, bool isEditable = true)
    {
        return new TargetPositionManualFloatValue(DirectionalManualFloatValue.CreateAutomaticValue(id, timeStamp, isEditable), false);
    }

    /// <summary>
    ///     Utility function which creates a new manual value; <paramref name="targetPosition" /> is carried as the
    ///     manual value.
    /// </summary>
    public static TargetPositionManualFloatValue CreateManualValue(string id, DateTime timeStamp,
        ManualValueDirectionMode directionMode, double targetPosition, bool isEditable = true)
    {
        return new TargetPositionManualFloatValue(id, timeStamp, 0, targetPosition, ValueMode.Manual, directionMode, isEditable, false);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        return base.Equals(obj) && IsTargetPositionReached == ((TargetPositionManualFloatValue)obj).IsTargetPositionReached;
    }

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), IsTargetPositionReached);
}
