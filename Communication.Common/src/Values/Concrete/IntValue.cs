/*
 * Wraps a 64-bit integer together with an IntType tag. The number trends as a double when the
 * value is valid. Equality looks only at the number, plus the timestamp for Equals. The Type tag,
 * Id and IsEditable take no part.
 */
namespace Communication.Common.Values.Concrete;

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Common.Values.Descriptor;

[Serializable]
public class IntValue : AbstractValue<long>, IEquatable<IntValue>
{
  /// <summary>
  /// JsonInclude lets this get-only property be written. WhenWritingDefault drops it from output
  /// when it equals the enum's zero value. On reading, a missing property falls back to the
  /// constructor parameter's Int32T default.
  /// </summary>
  [DefaultValue(IntType.Int32T)]
  [JsonInclude]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
  public IntType Type { get; }

  [JsonConstructor]
  public IntValue(string id, DateTime timeStamp, long value, bool isEditable, IntType type = IntType.Int32T)
    : base(id, timeStamp, value, isEditable)
  {
    this.Type = type;
  }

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

    return EqualsValueMembers((IntValue)other);
  }

  public bool Equals(IntValue other)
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
  private bool EqualsValueMembers(IntValue other)
  {
    // Only the number is compared, so values with different ids or types but the same number count
    // as equal.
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

    return Equals((IntValue)obj);
  }

  public override int GetHashCode() => this.Value.GetHashCode();

  public static bool operator ==(IntValue left, IntValue right) => Equals(left, right);

  public static bool operator !=(IntValue left, IntValue right) => !Equals(left, right);
}
