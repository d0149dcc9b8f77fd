/*
 * Holds an immutable record of a byte group, a uint code and three uint option values, serialised
 * to JSON under short property names and rebuilt through the attributed constructor. Equals,
 * GetHashCode and the == and != operators all compare the same five values. Two instances built
 * from identical numbers are therefore interchangeable, including as dictionary keys.
 */
using System;
using System.Text;
using System.Text.Json.Serialization;

namespace Communication.Common.Values
{
    [Serializable]
    public sealed class ConfigurationInfo : IEquatable<ConfigurationInfo>
    {
        /// <summary>
        /// The JSON names differ from the property names; System.Text.Json binds each constructor
        /// parameter to the property whose name it matches, then reads that property's JSON name.
        /// </summary>
        [JsonPropertyName("Group")] 
        public byte ConfigurationGroup { get; }
        
        [JsonPropertyName("Code")] 
        public uint ConfigurationCode { get; }
        
        [JsonPropertyName("Set")] 
        public uint OptionSet { get; }
        
        [JsonPropertyName("And")] 
        public uint OptionAnd { get; }
        
        [JsonPropertyName("Clear")] 
        public uint OptionClear { get; }
        
        [JsonConstructor]
        public ConfigurationInfo(byte configurationGroup, uint configurationCode, uint optionSet, uint optionAnd, uint optionClear)
        {
            ConfigurationGroup = configurationGroup;
            ConfigurationCode = configurationCode;
            OptionSet = optionSet;
            OptionAnd = optionAnd;
            OptionClear = optionClear;
        }

        /// <summary>
        /// Produces a multi-line dump with the group in decimal and the other four values as
        /// eight-digit uppercase hex, so a code of 255 prints as 0x000000FF.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("ConfigurationInfo").AppendLine(": ");
            sb.AppendLine("{ ");
            sb.Append(nameof(ConfigurationGroup)).Append('=').Append(ConfigurationGroup).AppendLine(" ");
            sb.Append(nameof(ConfigurationCode)).Append('=').Append($"0x{ConfigurationCode:X8}").AppendLine(" ");
            sb.Append(nameof(OptionSet)).Append('=').Append($"0x{OptionSet:X8}").AppendLine(" ");
            sb.Append(nameof(OptionAnd)).Append('=').Append($"0x{OptionAnd:X8}").AppendLine(" ");
            sb.Append(nameof(OptionClear)).Append('=').Append($"0x{OptionClear:X8}").AppendLine(" ");
            sb.AppendLine("}");
            return sb.ToString();
        }

        #region Equality Methods

        public bool Equals(ConfigurationInfo other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Compares exactly the five fields fed to HashCode.Combine, which keeps equal
            // instances hashing alike.
            return ConfigurationGroup == other.ConfigurationGroup && ConfigurationCode == other.ConfigurationCode && OptionSet == other.OptionSet && OptionAnd == other.OptionAnd && OptionClear == other.OptionClear;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // The pattern match also rejects null, and because the class is sealed no subtype
            // instance can reach the typed Equals.
            return obj is ConfigurationInfo info && Equals(info);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ConfigurationGroup, ConfigurationCode, OptionSet, OptionAnd, OptionClear);
        }

        public static bool operator ==(ConfigurationInfo left, ConfigurationInfo right)
        {
            // The static object.Equals returns true for two nulls and false for a single null
            // before calling the override, so neither operand needs its own null check.
            return Equals(left, right);
        }

        public static bool operator !=(ConfigurationInfo left, ConfigurationInfo right)
        {
            return !Equals(left, right);
        }

        #endregion
    }
}
