/*
 * Holds a pair of integers plus a separate EncodedValue integer, and never produces a trend
 * reading. The public four-argument constructor leaves EncodedValue at -1, while the internal and
 * JSON constructors set it. Equality compares EncodedValue and both integers, Equals adds the
 * timestamp, and the hash is EncodedValue itself.
 */
namespace Communication.Common.Values.Concrete;

using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

[Serializable]
public class IntTupleValue : AbstractValue<(int, int)>, IEquatable<IntTupleValue>
{
  public IntTupleValue(string id, DateTime timeStamp, int firstValue, int secondValue)
    : base(id, timeStamp, (firstValue, secondValue)) { }

  /// <summary>
  /// Lets code in the same assembly supply the encoded value alongside the pair.
  /// </summary>
  internal IntTupleValue(string id, DateTime timeStamp, int firstValue, int secondValue, int encodedValue)
    : base(id, timeStamp, (firstValue, secondValue))
  {
    this.EncodedValue = encodedValue;
  }

  [JsonConstructor]
  public IntTupleValue(string id, DateTime timeStamp, (int, int) value, int encodedValue) : base(id, timeStamp, value)
  {
    this.EncodedValue = encodedValue;
  }

  /// <summary>
  /// -1 is what instances built by the public four-argument constructor keep, since that
  /// constructor never assigns it.
  /// </summary>
  public int EncodedValue { get; } = -1;

  [JsonIgnore]
  public override double AsTrendValue => Double.NaN;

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

    // Exact runtime type match, so an instance of a subclass never equals an IntTupleValue here.
    if (other.GetType() != this.GetType())
    {
      return false;
    }

    return EqualsValueMembers((IntTupleValue)other);
  }

  public bool Equals(IntTupleValue other)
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
  private bool EqualsValueMembers(IntTupleValue other)
  {
    return this.EncodedValue == other.EncodedValue && this.Value.Item1 == other.Value.Item1 &&
           this.Value.Item2 == other.Value.Item2;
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

    return Equals((IntTupleValue)obj);
  }

  /// <summary>
  /// Equal instances share EncodedValue, so using it directly as the hash is consistent. For
  /// example, pairs (1,2) and (3,4) both built with the public constructor hash to -1.
  /// </summary>
  public override int GetHashCode() => this.EncodedValue;

  public static bool operator ==(IntTupleValue left, IntTupleValue right) => Equals(left, right);

  public static bool operator !=(IntTupleValue left, IntTupleValue right) => !Equals(left, right);
}
