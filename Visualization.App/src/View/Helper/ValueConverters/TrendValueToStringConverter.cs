/*
 * Formats a trend line value as text for a multi-binding whose first value is the trend line and
 * whose second is the value. The formatting itself is done by ValueConversionUtil.ToString.
 * Missing arguments or wrong types produce an empty string and an error log entry. Converting back
 * returns Binding.DoNothing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Logging;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Utils;
namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// Converts multiple inputs to <see cref="TrendLineValue"/>.
    /// 
    /// Input values:
    /// 1. trend line.
    /// 2. trend line value.
    /// 
    /// The output is corresponding <see cref="string"/> value.
    /// </summary>
    internal sealed class TrendValueToStringConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2)
            {
                Logger.Default().Error("[TrendValueToStringConverter.Convert] Did not provide sufficient arguments.");
                return string.Empty;
            }
            if (values[0] is not ITrendLine trendLine)
            {
                // WPF passes UnsetValue for a child binding that has no value yet, so this case
                // returns empty text without logging an error.
                if (values[0] == DependencyProperty.UnsetValue)
                {
                    return string.Empty;
                }
                Logger.Default().Error("[TrendValueToStringConverter.Convert] Did not provide a trend line as argument.");
                return string.Empty;
            }
            if (values[1] is not TrendLineValue trendValue)
            {
                if (values[1] == DependencyProperty.UnsetValue)
                {
                    return string.Empty;
                }
                Logger.Default().Error("[TrendValueToStringConverter.Convert] Did not provide a trend value as argument.");
                return string.Empty;
            }
            // Both arguments are typed here, so the formatting rules live in ValueConversionUtil.
            return ValueConversionUtil.ToString(trendLine, trendValue);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => new[] { Binding.DoNothing };
    }
}
