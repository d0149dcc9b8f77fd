/*
 * Holds an immutable trendline setting made of two endpoint values, an offset, a line thickness
 * and an optional integer colour, serialised to JSON under short names. GetDefault builds one from
 * the public constants: 100 and 0 for the endpoints, 0 for the offset, thickness 1 and no colour.
 * Equality and hashing cover all five values, and both handle the null colour explicitly.
 */
using System;
using System.Text.Json.Serialization;

namespace Communication.Common.Values
{
    [Serializable]
    public class TrendlineConfig : IEquatable<TrendlineConfig>
    {
        public const double VALUE_AT_0_DEFAULT = 0.0;
        public const double VALUE_AT_100_DEFAULT = 100.0;
        public const double OFFSET_DEFAULT = 0.0;
        public const double THICKNESS_DEFAULT = 1.0;

        [JsonPropertyName("At100")] 
        public double ValueAt100Percent { get; }
        
        [JsonPropertyName("At0")]
        public double ValueAt0Percent { get; }
        
        [JsonPropertyName("Offset")]
        public double Offset { get; }
        
        [JsonPropertyName("Thickness")]
        public double LineThickness { get; }
        
        [JsonPropertyName("Color")]
        public int? ColorHex { get; }
        
        /// <summary>
        /// The 100-percent value comes before the 0-percent value, so positional callers must keep
        /// that order, as GetDefault does. Thickness and colour are optional and default to 1.0 and
        /// null.
        /// </summary>
        [JsonConstructor]
        public TrendlineConfig(double valueAt100Percent, double valueAt0Percent, double offset, double lineThickness = THICKNESS_DEFAULT, int? colorHex = default)
        {
            ValueAt100Percent = valueAt100Percent;
            ValueAt0Percent = valueAt0Percent;
            Offset = offset;
            LineThickness = lineThickness;
            ColorHex = colorHex;
        }

        public static TrendlineConfig GetDefault()
        {
            return new TrendlineConfig(VALUE_AT_100_DEFAULT, VALUE_AT_0_DEFAULT, OFFSET_DEFAULT);
        }

        #region Equality members

        public bool Equals(TrendlineConfig other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // double.Equals treats NaN as equal to NaN, unlike ==, so a config holding NaN still
            // equals itself. Two null colours compare equal through the nullable ==.
            return ValueAt100Percent.Equals(other.ValueAt100Percent) 
                   && ValueAt0Percent.Equals(other.ValueAt0Percent) 
                   && Offset.Equals(other.Offset) 
                   && LineThickness.Equals(other.LineThickness) 
                   && ColorHex == other.ColorHex;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The class is not sealed, so the runtime types must match exactly and a derived
            // instance never equals a base one.
            if (obj.GetType() != GetType()) return false;
            return Equals((TrendlineConfig)obj);
        }
        
        public override int GetHashCode()
        {
            // A null colour hashes as -1 and so collides with an explicit colour of -1, while
            // Equals still tells the two apart.
            return HashCode.Combine(
                ValueAt100Percent,
                ValueAt0Percent,
                Offset,
                LineThickness,
                ColorHex ?? -1);
        }

        public static bool operator ==(TrendlineConfig left, TrendlineConfig right)
        {
            // object.Equals settles null operands before calling the override, so two nulls are
            // equal and a single null is not.
            return Equals(left, right);
        }

        public static bool operator !=(TrendlineConfig left, TrendlineConfig right)
        {
            return !Equals(left, right);
        }

        #endregion
    }
}
