/*
 * Extends the selection value with a manually chosen option and an automatic or manual Mode. The
 * factories produce the two usual starting states with no selectable keys, meaning a null array.
 * This class has its own private comparison, which checks the selected value, the manual option
 * and the key arrays. Equals adds the timestamp check.
 */
namespace Communication.Common.Values.Concrete;

using System;
using Common.Values.Descriptor;
using System.Text.Json.Serialization;

[Serializable]
public class ManualStringSelectionValue : StringSelectionValue,
  IEquatable<ManualStringSelectionValue>
{
  /// <summary>
  /// selectableValueKeys goes to the base constructor, which stores that array reference.
  /// </summary>
  [JsonConstructor]
  public ManualStringSelectionValue(string id, DateTime timeStamp, int value, int manualValue,
    ValueMode mode, bool isEditable, int[] selectableValueKeys = null)
    : base(id, timeStamp, value, isEditable, selectableValueKeys)
  {
    this.ManualValue = manualValue;
    this.Mode = mode;
  }

  public static ManualStringSelectionValue CreateAutomaticValue(string id, DateTime timeStamp, bool isEditable = true)
  {
    return new ManualStringSelectionValue(id, timeStamp, 0, 0, ValueMode.Automatic, isEditable);
  }

  public static ManualStringSelectionValue CreateManualValue(string id, DateTime timeStamp, int optionId, bool isEditable = true)
  {
    // optionId goes into ManualValue, while Value stays 0.
    return new ManualStringSelectionValue(id, timeStamp, 0, optionId, ValueMode.Manual, isEditable);
  }

  public int ManualValue { get; }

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

    return EqualsValueMembers((ManualStringSelectionValue)other);
  }

  public bool Equals(ManualStringSelectionValue other)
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

  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
  private bool EqualsValueMembers(ManualStringSelectionValue other)
  {
    // StructuralEqualityComparer compares the arrays element by element in order. Two nulls are
    // equal, and null against an array is not. For example, keys {1,2} and {2,1} differ.
    return this.Value == other.Value && this.ManualValue == other.ManualValue && System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(this.SelectableValueKeys, other.SelectableValueKeys);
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

    // The cast picks this class's Equals overload rather than the base one, so ManualValue is
    // compared too.
    return Equals((ManualStringSelectionValue)obj);
  }

  /// <summary>
  /// The hash comes only from the key array contents, so instances with the same keys but different
  /// selections share a hash.
  /// </summary>
  public override int GetHashCode() => System.Collections.StructuralComparisons.StructuralEqualityComparer.GetHashCode(this.SelectableValueKeys);

  public static bool operator ==(ManualStringSelectionValue left, ManualStringSelectionValue right) => Equals(left, right);

  public static bool operator !=(ManualStringSelectionValue left, ManualStringSelectionValue right) => !Equals(left, right);
}
