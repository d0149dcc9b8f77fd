/*
 * Wraps a ModulePortConfiguration object as a timestamped value that never trends. Equality defers
 * to the configuration's own Equals and handles a null configuration on this side. Equals also
 * needs matching timestamps. An internal factory turns a raw integer and a configuration type into
 * a configuration through ModulePortConfiguration.FromIntegerLegacy, then wraps the result.
 */
namespace Communication.Common.Values.Concrete;

using System;
using System.Runtime.CompilerServices;
using Common.Values.Descriptor;
using System.Text.Json.Serialization;
using Data.Configuration;

[Serializable]
public class ModuleConfigurationValue : AbstractValue<ModulePortConfiguration>, IEquatable<ModuleConfigurationValue>
{
  [JsonConstructor]
  public ModuleConfigurationValue(string id, DateTime timeStamp, ModulePortConfiguration value, bool isEditable)
    : base(id, timeStamp, value, isEditable) { }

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

    if (other.GetType() != this.GetType())
    {
      return false;
    }

    return EqualsValueMembers((ModuleConfigurationValue)other);
  }

  public bool Equals(ModuleConfigurationValue other)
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
  private bool EqualsValueMembers(ModuleConfigurationValue other)
  {
    // A null configuration here equals only a null on the other side. A null only on the other
    // side is left to the configuration's Equals.
    if (this.Value is null)
    {
      return other.Value is null;
    }

    return this.Value.Equals(other.Value);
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

    return Equals((ModuleConfigurationValue)obj);
  }

  /// <summary>
  /// A null configuration hashes to 0, which matches the rule that null equals null.
  /// </summary>
  public override int GetHashCode() => this.Value?.GetHashCode() ?? 0;

  public static bool operator ==(ModuleConfigurationValue left, ModuleConfigurationValue right) => Equals(left, right);

  public static bool operator !=(ModuleConfigurationValue left, ModuleConfigurationValue right) => !Equals(left, right);

  /// <summary>
  /// Doubled braces are literal, so the text is "ModuleConfigurationValue {" followed by the
  /// configuration's text and "}".
  /// </summary>
  public override string ToString() => $"ModuleConfigurationValue {{{this.Value}}}";

  /// <summary>
  /// The caller's id and timestamp are used directly. How the raw integer is read depends wholly on
  /// ModulePortConfiguration.FromIntegerLegacy and the given type.
  /// </summary>
  internal static ModuleConfigurationValue FromIntegerLegacy(string id, int rawValue,
    ModuleConfigurationType type, DateTime timeStamp,
    bool isEditable)
  {
    var modulePortConfiguration = ModulePortConfiguration.FromIntegerLegacy(rawValue, type);
    return new ModuleConfigurationValue(id, timeStamp, modulePortConfiguration, isEditable);
  }
}
