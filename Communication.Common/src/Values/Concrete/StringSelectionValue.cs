/*
 * Holds a selected integer key plus an optional array of the keys offered for selection, with the
 * selected integer as its trend reading. Equality checks the selection, then compares the key
 * arrays element by element, and Equals adds the timestamp. The hash uses only the key array, so
 * it stays consistent with equality.
 */
namespace Communication.Common.Values.Concrete;

using System;
using Common.Values.Descriptor;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

[Serializable]
public class StringSelectionValue : AbstractValue<int>, IEquatable<StringSelectionValue>
{
  [JsonConstructor]
  public StringSelectionValue(string id, DateTime timeStamp, int value, bool isEditable,
    int[] selectableValueKeys = null)
    : base(id, timeStamp, value, isEditable)
  {
    // The array reference is stored as passed, not copied, so later changes the caller makes to
    // that array show through this value.
    this.SelectableValueKeys = selectableValueKeys;
  }

  [JsonIgnore]
  public override double AsTrendValue => this.IsValid ? this.Value : Double.NaN;

  public int[] SelectableValueKeys { get; }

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

    // Exact runtime type match, so a ManualStringSelectionValue never equals a
    // StringSelectionValue here.
    if (other.GetType() != this.GetType())
    {
      return false;
    }

    return EqualsValueMembers((StringSelectionValue)other);
  }

  public bool Equals(StringSelectionValue other)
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
  private bool EqualsValueMembers(StringSelectionValue other)
  {
    // Arrays match only with the same length and elements in the same order, and two null arrays
    // count as equal. For example, selection 3 with keys {1,3} equals selection 3 with a separate
    // array {1,3}.
    return this.Value == other.Value && System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(this.SelectableValueKeys, other.SelectableValueKeys);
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

    return Equals((StringSelectionValue)obj);
  }

  /// <summary>
  /// Only the key array is hashed, so values with the same keys but different selections share a
  /// hash.
  /// </summary>
  public override int GetHashCode() => System.Collections.StructuralComparisons.StructuralEqualityComparer.GetHashCode(this.SelectableValueKeys);

  public static bool operator ==(StringSelectionValue left, StringSelectionValue right) => Equals(left, right);

  public static bool operator !=(StringSelectionValue left, StringSelectionValue right) => !Equals(left, right);
}
