/*
 * Holds an integer and a string as one timestamped pair value, and exposes each half as a computed
 * property over the stored tuple. Equality has two levels. EqualsIgnoreTimestamp needs the exact
 * same runtime type and matching members. Equals also needs identical timestamps. Both go through
 * EqualsValueMembers, so the member rules live in one place.
 */
namespace Communication.Common.Values.Concrete;

using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

[Serializable]
public sealed class IntStringPairValue : AbstractValue<(int, string)>, IEquatable<IntStringPairValue>
{
  /// <summary>
  /// Convenience constructor that packs the two parts into the tuple; JSON reading uses the tuple
  /// constructor below instead.
  /// </summary>
  public IntStringPairValue(string id, DateTime timeStamp, int integerValue, string stringValue,
    bool isEditable = false)
    : base(id, timeStamp, (integerValue, stringValue), isEditable) { }

  [JsonConstructor]
  public IntStringPairValue(string id, DateTime timeStamp, (int, string) value, bool isEditable = false)
    : base(id, timeStamp, value, isEditable) { }

  [JsonIgnore]
  public int IntegerValue => this.Value.Item1;

  [JsonIgnore]
  public string StringValue => this.Value.Item2;

  [JsonIgnore]
  public override double AsTrendValue => this.IsValid ? this.IntegerValue : Double.NaN;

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

    return EqualsValueMembers((IntStringPairValue)other);
  }

  public bool Equals(IntStringPairValue other)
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
  private bool EqualsValueMembers(IntStringPairValue other)
  {
    // String == is ordinal and case-sensitive. IsEditable also counts, so two pairs that differ
    // only in editability are unequal.
    return this.IntegerValue == other.IntegerValue && this.StringValue == other.StringValue &&
           this.IsEditable == other.IsEditable;
  }

  public override bool Equals(object obj)
  {
    if (ReferenceEquals(this, obj))
    {
      return true;
    }

    return obj is IntStringPairValue other && this.Equals(other);
  }

  /// <summary>
  /// IsEditable is left out of the hash, which still keeps equal instances hashing alike because
  /// equality is the stricter test.
  /// </summary>
  public override int GetHashCode() => HashCode.Combine(this.IntegerValue, this.StringValue);

  /// <summary>
  /// Static object.Equals treats two nulls as equal and one null as unequal before it calls the
  /// Equals(object) override.
  /// </summary>
  public static bool operator ==(IntStringPairValue left, IntStringPairValue right) => Equals(left, right);

  public static bool operator !=(IntStringPairValue left, IntStringPairValue right) => !Equals(left, right);
}
