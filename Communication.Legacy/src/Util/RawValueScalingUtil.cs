using System;
using System.Collections.Generic;

using Communication.Legacy.ProtocolImpl;

namespace Communication.Legacy.Util
{
    /// <summary>
    /// Utility class for holding and using current value and parameter scaling information received from a Legacy controller.
    /// </summary>
    internal class RawValueScalingInformation
    {
        /// <summary>
        /// The raw ID of the entry the holds scaling information.
        /// </summary>
        public ushort RawId { get; }

        /// <summary>
        /// The kind of the value (current value or parameter) an instance of this class was provided for.
        /// </summary>
        public enum Category
        {
            CurrentValue = 0,
            Parameter = 1
        }

        /// <summary>
        /// The kind of the value (current value or parameter) an instance of this class was provided for.
        /// </summary>
        public Category ValueCategory { get; }

        /// <summary>
        /// The scaling of the value as is was in the firmware.
        /// To retrieve the "actual" value, a conversion is necessary.
        /// </summary>
        public short Scaling { get; }

        /// <summary>
        /// The decimal information of the value as it was in the firmware.
        /// The specified value points out, how many digits of the raw value are decimal digits.
        /// </summary>
        public short Decimals { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RawValueScalingInformation"/> class. 
        /// </summary>
        /// <param name="rawId">
        /// The raw ID of the value in the firmware.
        /// </param>
        /// <param name="valueCategory">
        /// The value category (<see cref="Category"/>) of the value with the given ID.
        /// </param>
        /// <param name="scaling">
        /// The scaling of the value with the given <paramref name="rawId"/>.
        /// </param>
        /// <param name="decimals">
        /// The decimal count of the value with the given <paramref name="rawId"/>.
        /// </param>
        public RawValueScalingInformation(ushort rawId, Category valueCategory, short scaling, short decimals)
        {
            RawId = rawId;
            ValueCategory = valueCategory;
            Scaling = scaling;
            Decimals = decimals;
        }
    }

    /// <summary>
    /// Utility class for holding and using current value and parameter scaling information received from a Legacy controller.
    /// </summary>
    internal class RawValueScalingUtil
    {
        private readonly Dictionary<int, RawValueScalingInformation> _currentValueScalingInformation;

        private readonly Dictionary<int, RawValueScalingInformation> _parameterScalingInformation;

        public RawValueScalingUtil()
        {
            _currentValueScalingInformation = new Dictionary<int, RawValueScalingInformation>();
            _parameterScalingInformation = new Dictionary<int, RawValueScalingInformation>();
        }

        public enum ValueType
        {
            ActualValue,
            Minimum,
            Maximum,
            DefaultValue,
        }

        /// <summary>
        /// Stores the provided scaling information for later conversions.
        /// A scaling of 0 is stored as a scaling of 1.
        /// </summary>
        /// <param name="information">
        /// The scaling information of a current value or parameter.
        /// </param>
        public void AddConversionInformation(RawValueScalingInformation information)
        {
            // Current values and parameters use separate maps, so the same raw ID can exist once
            // in each category.
            var relevantMap = information.ValueCategory == RawValueScalingInformation.Category.CurrentValue
                                  ? _currentValueScalingInformation
                                  : _parameterScalingInformation;
            // A duplicate ID in the same category throws instead of overwriting the earlier entry.
            if (relevantMap.ContainsKey(information.RawId))
            {
                throw new ArgumentException($"A conversion information with the provided ID ({information.RawId}) already exists for the type {information.ValueCategory}!");
            }

            // A scaling of 0 is stored as 1 so that the division in ConvertFromRawValue can never
            // divide by zero.
            if (information.Scaling == 0)
            {
                information = new RawValueScalingInformation(information.RawId, information.ValueCategory, 1, information.Decimals);
            }

            relevantMap.Add(information.RawId, information);
        }

        /// <summary>
        /// Reduces the memory used by the stored scaling information.
        /// </summary>
        public void TrimExcess()
        {
            _currentValueScalingInformation.TrimExcess();
            _parameterScalingInformation.TrimExcess();
        }

        /// <summary>
        /// Convert a raw decimal value (that is missing its' floating point) to an according
        /// "real" value using the scaling information of the value with the provided <paramref name="rawId"/>.
        /// </summary>
        /// <remarks>
        /// The value for <paramref name="rawId"/> must have been provided earlier by calling <seealso cref="AddConversionInformation"/>.
        /// </remarks>
        /// <param name="category">
        /// The kind (type) of the value - this decides e.g. which scaling information to pick.
        /// </param>
        /// <param name="rawId">
        /// THe raw ID of the value of the firmware (e.g. 1).
        /// </param>
        /// <param name="rawValue">
        /// The raw decimal value of the value from the firmware.
        /// </param>
        /// <returns>
        /// The converted value (double).
        /// </returns>
        public double ConvertFromRawValue(RawValueScalingInformation.Category category, int rawId, double rawValue, ValueType type = ValueType.ActualValue)
        {
            var isCurrentValueCategory = category == RawValueScalingInformation.Category.CurrentValue;
            var relevantMap = isCurrentValueCategory ? _currentValueScalingInformation : _parameterScalingInformation;
            if (!relevantMap.TryGetValue(rawId, out var scalingInformation))
            {
                throw new MissingScalingInformationException($"No conversion information for the given ID ({rawId}) was found.", rawId, isCurrentValueCategory);
            }

            switch (type)
            {
                case ValueType.ActualValue:
                    // Actual values are divided by the scaling and rounded to Decimals places,
                    // e.g. raw 235 with scaling 10 and 1 decimal gives 23.5.
                    return Math.Round(rawValue / scalingInformation.Scaling, scalingInformation.Decimals);
                case ValueType.Minimum:
                case ValueType.Maximum:
                case ValueType.DefaultValue:
                    // Limits and defaults ignore the scaling and only shift the decimal point,
                    // e.g. raw 235 with 1 decimal gives 23.5, and with 2 decimals gives 2.35.
                    return rawValue / Math.Pow(10, scalingInformation.Decimals);
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Conversion not implemented for this type.");
            }
        }

        /// <summary>
        /// Throws MissingScalingInformationException for an unknown ID instead of returning false.
        /// </summary>
        public bool IsFloatingPointValue(RawValueScalingInformation.Category category, int rawId, out int decimals)
        {
            var isCurrentValueCategory = category == RawValueScalingInformation.Category.CurrentValue;
            var relevantMap = isCurrentValueCategory ? _currentValueScalingInformation : _parameterScalingInformation;
            if (!relevantMap.TryGetValue(rawId, out var scalingInformation))
            {
                throw new MissingScalingInformationException($"No conversion information for the given ID ({rawId}) was found.", rawId, isCurrentValueCategory);
            }

            decimals = scalingInformation.Decimals;
            // A decimal count of 0 or less means the value is treated as an integer.
            return decimals > 0;
        }

        /// <summary>
        /// Convert a "real" value to an according raw value of the firmware
        /// (scaling-conversion without decimals) using the scaling information of the value with the provided <paramref name="rawId"/>.
        /// </summary>
        /// <remarks>
        /// The value for <paramref name="rawId"/> must have been provided earlier by calling <seealso cref="AddConversionInformation"/>.
        /// </remarks>
        /// <param name="category">
        /// The kind (type) of the value - this decides e.g. which scaling information to pick.
        /// </param>
        /// <param name="rawId">
        /// The raw ID of the value of the firmware (e.g. 1).
        /// </param>
        /// <param name="value">
        /// The value to convert.
        /// </param>
        /// <returns>
        /// The converted (raw) value from the firmware (scaled but without decimals).
        /// </returns>
        public double ConvertToRawValue(RawValueScalingInformation.Category category, int rawId, double value)
        {
            var isCurrentValueCategory = category == RawValueScalingInformation.Category.CurrentValue;
            var relevantMap = isCurrentValueCategory ? _currentValueScalingInformation : _parameterScalingInformation;
            if (!relevantMap.TryGetValue(rawId, out var scalingInformation))
            {
                throw new MissingScalingInformationException($"No conversion information for the given ID ({rawId}) was found.", rawId, isCurrentValueCategory);
            }

            // Only the scaling is applied here, with no rounding, e.g. 23.5 with scaling 10 gives
            // 235; the result can still have a fractional part.
            return value * scalingInformation.Scaling;
        }

        /// <summary>
        /// Lets callers check an ID first instead of catching MissingScalingInformationException.
        /// </summary>
        public bool HasScalingInformationForId(RawValueScalingInformation.Category category, int rawId)
        {
            var isCurrentValueCategory = category == RawValueScalingInformation.Category.CurrentValue;
            var relevantMap = isCurrentValueCategory ? _currentValueScalingInformation : _parameterScalingInformation;
            return relevantMap.ContainsKey(rawId);
        }

        /// <summary>
        /// Clears all stored scaling information.
        /// </summary>
        public void Clear()
        {
            _currentValueScalingInformation?.Clear();
            _parameterScalingInformation?.Clear();
        }

        /// <summary>
        /// Calculates the default trend axis full scale value (100 %) of a current value list entry.
        /// </summary>
        /// <param name="listEntry">
        /// The list entry with the information about the current value.
        /// </param>
        /// <returns>
        /// The trend axis full scale value, or <c>null</c> if the entry has no scale.
        /// </returns>
        public static double? GetDefaultTrendScaleValueAt100Percent(in CurrentValuesListEntryReply listEntry)
        {
            // A scale of 0 means no trend scale can be computed. Otherwise VisuScale 50 with Scale
            // 200 gives 25 as the 100 % value.
            return listEntry.Scale.Equals(0)
                       ? (double?) null
                       : listEntry.VisuScale * 100d / listEntry.Scale;
        }
        
        /// <summary>
        /// Convert a raw decimal value (that is missing its' floating point) to an according
        /// "real" value using the provided scaling information (scaling and decimals).
        /// </summary>
        /// <param name="rawValue">
        /// The raw decimal value of the value from the firmware.
        /// </param>
        /// <param name="scaling">
        /// The scaling of the value.
        /// </param>
        /// <param name="decimals">
        /// The decimal count of the value.
        /// </param>
        /// <param name="type">
        /// The kind (type) of the value (real value, min, max, default).
        /// </param>
        /// <returns>
        /// The <paramref name="rawValue"/> converted to a floating point value.
        /// </returns>
        public static double ConvertFromRawValue(double rawValue, double scaling, int decimals, ValueType type = ValueType.ActualValue)
        {
            switch (type)
            {
                case ValueType.ActualValue:
                    // Same rules as the instance overload, but a scaling of 0 is not replaced by 1
                    // here, so a 0 scaling yields infinity or NaN.
                    return Math.Round(rawValue / scaling, decimals);
                case ValueType.Minimum:
                case ValueType.Maximum:
                case ValueType.DefaultValue:
                    return rawValue / Math.Pow(10, decimals);
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Conversion not implemented for this type.");
            }
        }
    }
}
