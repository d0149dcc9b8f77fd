/*
 * Models a float value that runs in automatic or manual mode. It keeps the measured Value, a
 * separately set ManualValue and the current Mode. The two factories build the usual starting
 * states and set whichever number the mode does not use to 0. Equality starts with FloatValue's
 * own member comparison, then adds Mode and a tolerance check on ManualValue. Equals also needs
 * identical timestamps.
 */
using System.Runtime.CompilerServices;

namespace Communication.Common.Values.Concrete;

using System;
using System.Text.Json.Serialization;
using Common.Values.Descriptor;

[Serializable]
public class ManualFloatValue : FloatValue, IEquatable<ManualFloatValue>
{
  [JsonConstructor]
  public ManualFloatValue(string id, DateTime timestamp, double value, double manualValue, ValueMode mode, bool isEditable)
    : base(id, timestamp, value, isEditable, FloatType.Double)
  {
    this.ManualValue = manualValue;
    this.Mode = mode;
  }

  public static ManualFloatValue CreateAutomaticValue(string id, DateTime timeStamp, bool isEditable = true)
  {
    // Both Value and ManualValue start at 0, so only the mode and editability set this state
    // apart.
    return new ManualFloatValue(id, timeStamp, 0, 0, ValueMode.Automatic, isEditable);
  }

  public static ManualFloatValue CreateManualValue(string id, DateTime timeStamp, double value, bool isEditable = true)
  {
    // Value is set to 0 here. While such an instance is valid it therefore trends as 0, because
    // AsTrendValue reads Value, not ManualValue.
    return new ManualFloatValue(id, timeStamp, 0, value, ValueMode.Manual, isEditable);
  }

  public double ManualValue { get; }

  public ValueMode Mode { get; }

  [JsonIgnore]
  public override double AsTrendValue => this.IsValid ? this.Value : Double.NaN;

  public override bool EqualsIgnoreTimestamp(IValue other)
  {
    if (other is null)
    {
      return false;
    }

    if (ReferenceEquals(this, other))
    {
      return true;
    }

    if (other.GetType() != this.GetType())
    {
      return false;
    }

    return EqualsValueMembers((ManualFloatValue)other);
  }

  public bool Equals(ManualFloatValue other)
  {
    if (other is null)
    {
      return false;
    }

    if (ReferenceEquals(this, other))
    {
      return true;
    }

    return this.Timestamp == other.Timestamp && this.EqualsValueMembers(other);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private bool EqualsValueMembers(ManualFloatValue other)
  {
    // VALUE_COMPARE_TOLERANCE is inherited, and the difference may equal it. So 1.0 and 1.0 plus
    // the tolerance still compare equal, while anything further apart does not.
    return base.EqualsValueMembers(other) && this.Mode == other.Mode &&
           Math.Abs(this.ManualValue - other.ManualValue) <= VALUE_COMPARE_TOLERANCE;
  }

  public override bool Equals(object obj)
  {
    if (obj is null)
    {
      return false;
    }

    if (ReferenceEquals(this, obj))
    {
      return true;
    }

    if (obj.GetType() != this.GetType())
    {
      return false;
    }

    return Equals((ManualFloatValue)obj);
  }

  /// <summary>
  /// The hash uses only Value, so instances that differ only in mode or manual value share a hash.
  /// </summary>
  public override int GetHashCode() => this.Value.GetHashCode();

  public static bool operator ==(ManualFloatValue left, ManualFloatValue right) => Equals(left, right);

  public static bool operator !=(ManualFloatValue left, ManualFloatValue right) => !Equals(left, right);
}
