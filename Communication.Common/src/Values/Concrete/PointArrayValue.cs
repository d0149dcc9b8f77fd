/*
 * Holds an array of points with optional axis settings: ranges, increments, step widths and
 * min/max values, serialized under short JSON names. Here EqualsIgnoreTimestamp accepts any
 * PointArrayValue, including subclasses, while Equals(object) still demands the exact type.
 * Equality compares the points pairwise in order, then every axis field through a null-aware
 * helper. Equals also needs identical timestamps, and the hash covers only the points.
 */
namespace Communication.Common.Values.Concrete;

using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Common.Values.Descriptor;

public class PointArrayValue : AbstractValue<Point[]>, IEquatable<PointArrayValue>
{
  [JsonConstructor]
  public PointArrayValue(string id, DateTime timeStamp, Point[] value, bool isEditable)
    : base(id, timeStamp, value, isEditable) { }

  /// <summary>
  /// The init-only axis properties are set through object initializers after construction.
  /// JsonInclude and the renamed keys let the serializer write and read them.
  /// </summary>
  [JsonInclude]
  [JsonPropertyName("XMin")]
  public double? XAxisMin { get; init; }

  [JsonInclude]
  [JsonPropertyName("XMax")]
  public double? XAxisMax { get; init; }

  [JsonInclude]
  [JsonPropertyName("XIncrement")]
  public double? XAxisIncrement { get; init; }

  [JsonInclude]
  [JsonPropertyName("XStep")]
  public double? XAxisStepWidth { get; init; }

  [JsonInclude]
  [JsonPropertyName("YMin")]
  public double? YAxisMin { get; init; }

  [JsonInclude]
  [JsonPropertyName("YMax")]
  public double? YAxisMax { get; init; }

  [JsonInclude]
  [JsonPropertyName("YIncrement")]
  public double? YAxisIncrement { get; init; }

  [JsonInclude]
  [JsonPropertyName("YStep")]
  public double? YAxisStepWidth { get; init; }

  [JsonInclude]
  [JsonPropertyName("XMinValue")]
  public double? XMinValue { get; init; }

  [JsonInclude]
  [JsonPropertyName("XMaxValue")]
  public double? XMaxValue { get; init; }

  [JsonInclude]
  [JsonPropertyName("YMinValue")]
  public double? YMinValue { get; init; }

  [JsonInclude]
  [JsonPropertyName("YMaxValue")]
  public double? YMaxValue { get; init; }

  /// <summary>
  /// Always NaN, so a point array never yields a single trend reading.
  /// </summary>
  public override double AsTrendValue => Double.NaN;

  public override bool EqualsIgnoreTimestamp(IValue other)
  {
    if (other is not PointArrayValue pointArrayValue)
    {
      return false;
    }

    return EqualsValueMembers(pointArrayValue);
  }

  private bool EqualsValueMembers(PointArrayValue other)
  {
    // Both point arrays are dereferenced here, so both must be non-null. The length check rejects
    // arrays of different sizes before the loop indexes into them.
    if (this.Value.Length != other.Value.Length)
    {
      return false;
    }

    for (var i = 0; i < this.Value.Length; i++)
    {
      // Point equality is exact per coordinate, so 1.0 and 1.0000001 differ, while NaN coordinates
      // still match.
      if (!this.Value[i].Equals(other.Value[i]))
      {
        return false;
      }
    }

    if (!Equals(this.XAxisMin, other.XAxisMin) || !Equals(this.XAxisMax, other.XAxisMax) ||
        !Equals(this.XAxisIncrement, other.XAxisIncrement) || !Equals(this.XAxisStepWidth, other.XAxisStepWidth) ||
        !Equals(this.XMinValue, other.XMinValue) || !Equals(this.XMaxValue, other.XMaxValue))
    {
      return false;
    }

    if (!Equals(this.YAxisMin, other.YAxisMin) || !Equals(this.YAxisMax, other.YAxisMax) ||
        !Equals(this.YAxisIncrement, other.YAxisIncrement) || !Equals(this.YAxisStepWidth, other.YAxisStepWidth) ||
        !Equals(this.YMinValue, other.YMinValue) || !Equals(this.YMaxValue, other.YMaxValue))
    {
      return false;
    }

    return true;
  }

  /// <summary>
  /// Two nulls are equal and one null is not. No nonzero difference is smaller than Double.Epsilon,
  /// so the values must be exactly equal: 0.5 matches 0.5, but NaN never matches NaN and infinity
  /// never matches infinity, because their difference is NaN.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static bool Equals(in double? left, in double? right)
  {
    if (left.HasValue != right.HasValue)
    {
      return false;
    }

    return !left.HasValue || (Math.Abs(left.Value - right.Value) < Double.Epsilon);
  }

  public bool Equals(PointArrayValue other)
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

    return this.Equals((PointArrayValue)obj);
  }

  /// <summary>
  /// Axis settings are not hashed. Equal instances still hash alike because they must hold
  /// identical points in the same order.
  /// </summary>
  public override int GetHashCode()
  {
    var hash = new HashCode();
    foreach (var point in this.Value)
    {
      hash.Add(point);
    }

    return hash.ToHashCode();
  }

  /// <summary>
  /// Static object.Equals handles nulls on either side, then calls the Equals(object) override.
  /// </summary>
  public static bool operator ==(PointArrayValue left, PointArrayValue right) => Equals(left, right);

  public static bool operator !=(PointArrayValue left, PointArrayValue right) => !Equals(left, right);
}
