/*
 * A mutable two-dimensional coordinate of doubles with value equality, hashing, deconstruction and
 * readable text output.
 */
namespace Communication.Common.Values.Concrete;

using System;
using System.Collections.Generic;

public struct Point : IEquatable<Point>
{
  public Point(double X, double Y)
  {
    this.X = X;
    this.Y = Y;
  }

  public double X { get; set; }

  public double Y { get; set; }

  /// <summary>
  /// Produces text such as "Point { X = 1.5, Y = 2 }", with the doubles formatted in the current
  /// culture.
  /// </summary>
  public override readonly string ToString()
  {
    var builder = new System.Text.StringBuilder();
    builder.Append("Point");
    builder.Append(" { ");
    if (this.PrintMembers(builder))
    {
      builder.Append(' ');
    }

    builder.Append('}');
    return builder.ToString();
  }

  private readonly bool PrintMembers(System.Text.StringBuilder builder)
  {
    builder.Append("X = ");
    builder.Append(this.X.ToString());
    builder.Append(", Y = ");
    builder.Append(this.Y.ToString());
    // Always returns true, so ToString always adds the space before the closing brace.
    return true;
  }

  public static bool operator !=(Point left, Point right) => !(left == right);

  public static bool operator ==(Point left, Point right) => left.Equals(right);

  /// <summary>
  /// Multiply-and-add mixing in unchecked arithmetic, so overflow wraps, and swapping X and Y
  /// normally changes the hash.
  /// </summary>
  public override readonly int GetHashCode() => 
    EqualityComparer<double>.Default.GetHashCode(X) * -1521134295 +
      EqualityComparer<double>.Default.GetHashCode(Y);

  public override readonly bool Equals(object obj) => obj is Point other && this.Equals(other);

  /// <summary>
  /// The default double comparer uses double.Equals, which treats NaN as equal to NaN, unlike == on
  /// doubles.
  /// </summary>
  public readonly bool Equals(Point other) =>
    EqualityComparer<double>.Default.Equals(X, other.X) &&
      EqualityComparer<double>.Default.Equals(Y, other.Y);

  public readonly void Deconstruct(out double X, out double Y)
  {
    X = this.X;
    Y = this.Y;
  }
}
