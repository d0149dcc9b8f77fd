/*
 * Represents an on/off operation as a timestamped boolean that is editable by default. For
 * trending, true maps to 1.0 and false to 0.0, and an invalid value gives NaN. Equality compares
 * only the boolean, with the exact runtime type required, and Equals adds the timestamp check.
 */
namespace Communication.Common.Values.Concrete;

using System;
using Common.Values.Descriptor;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

[Serializable]
public class ManualOperationValue : AbstractValue<bool>, IEquatable<ManualOperationValue>
{
  private const double TREND_VALUE_IS_ON = 1.0;
  private const double TREND_VALUE_IS_OFF = 0.0;

  [JsonConstructor]
  public ManualOperationValue(string id, DateTime timeStamp, bool value, bool isEditable = true)
    : base(id, timeStamp, value, isEditable) { }

  [JsonIgnore]
  public override double AsTrendValue => this.IsValid ? this.Value ? TREND_VALUE_IS_ON : TREND_VALUE_IS_OFF : Double.NaN;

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

    return EqualsValueMembers((ManualOperationValue)other);
  }

  public bool Equals(ManualOperationValue other)
  {
    if (other is null)
    {
      return false;
    }

    if (ReferenceEquals(this, other))
    {
      return true;
    }

    return this.Timestamp == other.Timestamp && EqualsValueMembers(other);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private bool EqualsValueMembers(ManualOperationValue other)
  {
    return this.Value == other.Value;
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

    return Equals((ManualOperationValue)obj);
  }

  /// <summary>
  /// Only two hash codes are possible, one for each boolean state.
  /// </summary>
  public override int GetHashCode() => this.Value.GetHashCode();

  public static bool operator ==(ManualOperationValue left, ManualOperationValue right) => Equals(left, right);

  public static bool operator !=(ManualOperationValue left, ManualOperationValue right) => !Equals(left, right);
}
