using System;
using System.Globalization;
using Trend.Db.Poco;

namespace Visualization.App.Model.TrendSystem.Service.Data
{
    /// <summary>
    /// Struct represeting a line along with a time-stamp.
    /// </summary>
    internal readonly struct TrendLineValue : IEquatable<TrendLineValue>
    {
        /// <summary>
        /// A 0 value for both value and timestamp indicating a invalid/virtual trend line value.
        /// </summary>
        public static readonly TrendLineValue UNDEFINED = new TrendLineValue(0, 0, false);

        /// <summary>
        /// The time at which the value has been passed.
        /// </summary>
        public long Timestamp { get; }

        /// <summary>
        /// The value passed at the defined timestamp.
        /// </summary>
        public float Value { get; }

        /// <summary>
        /// Indicates if the value passed is interpolated.
        /// </summary>
        public bool IsInterpolated { get; }

        /// <summary>
        /// Possible string value passed at the defined timestamp.
        /// </summary>
        public string StringValue { get; }

        public TrendLineValue(TrendValue trendValue)
        {
            this.Timestamp = trendValue.TimeStampMs;
            this.Value = trendValue.Value;
            // Readings built from a TrendValue are never interpolated.
            IsInterpolated = false;

            // Only a TrendStringValue carries text. Other readings get a null StringValue.
            if (trendValue is TrendStringValue tsv)
            {
                this.StringValue = tsv.StringValue;
            }
            else
            {
                this.StringValue = null;
            }
        }

        /// <summary>
        /// Creates a new instance containing all defined values passed.
        /// </summary>
        /// <param name="timestamp">The time at which the value has been passed.</param>
        /// <param name="value">The value passed at the defined timestamp.</param>
        /// <param name="isInterpolated">Indicates if the value passed is interpolated.</param>
        public TrendLineValue(long timestamp, float value, bool isInterpolated, string stringValue = null)
        {
            this.Timestamp = timestamp;
            this.Value = value;
            this.IsInterpolated = isInterpolated;
            this.StringValue = stringValue;
        }

        public override string ToString()
        {
            // A zero Timestamp marks an undefined value, so "--" is printed even if Value is
            // non-zero.
            var valueString = Timestamp == 0 ? "--" : Value.ToString("N2", CultureInfo.InvariantCulture);
            // Copied to a local because FromUnixMs takes its argument by ref, and a property
            // cannot be passed by ref.
            var timestamp = Timestamp;
            var timestampString = Timestamp != 0 ? global::Common.Util.DateTimeEx.FromUnixMs(ref timestamp).ToString("dd.MM.yy HH:mm:ss.fff", CultureInfo.InvariantCulture) : "--";
            // Invariant culture keeps the text independent of the thread culture, e.g. 1234.5
            // prints as "1,234.50".
            return $"{{{nameof(TrendLineValue)}: Timestamp={timestampString}; Value={valueString}}}" + (IsInterpolated ? " (interpolated)" : "");
        }

        public bool Equals(TrendLineValue other)
        {
            // float.Equals treats NaN as equal to NaN, unlike ==, so a NaN reading still equals
            // itself.
            return this.Timestamp == other.Timestamp &&
                   this.Value.Equals(other.Value) &&
                   this.IsInterpolated == other.IsInterpolated &&
                   this.StringValue == other.StringValue;
        }

        public override bool Equals(object obj)
        {
            return obj is TrendLineValue other && Equals(other);
        }

        public override int GetHashCode()
        {
            // StringValue is left out of the hash. Values that differ only in text share a hash,
            // but equal values still hash alike.
            return HashCode.Combine(Timestamp, IsInterpolated, Value);
        }

        public static bool operator ==(TrendLineValue left, TrendLineValue right) => left.Equals(right);
        public static bool operator !=(TrendLineValue left, TrendLineValue right) => !left.Equals(right);
    }
}
