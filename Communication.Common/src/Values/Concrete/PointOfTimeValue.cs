/*
 * Stores a timestamped integer that trends as its own number when valid and as NaN otherwise.
 * Equality compares only the integer, and both EqualsIgnoreTimestamp and Equals(object) need the
 * exact runtime type. Equals also needs identical timestamps.
 */
namespace Communication.Common.Values.Concrete;

using System;
using Common.Values.Descriptor;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

[Serializable]
public class PointOfTimeValue : AbstractValue<int>, IEquatable<PointOfTimeValue>
{
  [JsonConstructor]
  public PointOfTimeValue(string id, DateTime timeStamp, int value, bool isEditable)
    : base(id, timeStamp, value, isEditable) { }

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

    return EqualsValueMembers((PointOfTimeValue)other);
  }

  public bool Equals(PointOfTimeValue other)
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
  private bool EqualsValueMembers(PointOfTimeValue other)
  {
    // Id and IsEditable are not compared, so two instances with different ids but the same number
    // and timestamp are equal.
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

    return Equals((PointOfTimeValue)obj);
  }

  public override int GetHashCode() => this.Value.GetHashCode();

  public static bool operator ==(PointOfTimeValue left, PointOfTimeValue right) => Equals(left, right);

  public static bool operator !=(PointOfTimeValue left, PointOfTimeValue right) => !Equals(left, right);
}
