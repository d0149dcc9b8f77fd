/*
 * Converts between an int source and its text, in both directions, using the binding's culture.
 * When either direction fails it returns DependencyProperty.UnsetValue.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters
{
    [ValueConversion(typeof(int?), typeof(string))]
    public class IntToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int myInt)
            {
                return myInt.ToString(culture);
            }

            // Null or a non-int value returns UnsetValue, so the target falls back to its fallback
            // or default value.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string value becomes null through "as" and fails to parse.
            // NumberStyles.Integer allows a sign and surrounding spaces but no group separators,
            // so "1,000" is rejected and the source is not given a value.
            if (int.TryParse(value as string, NumberStyles.Integer, culture, out int myInt))
            {
                return myInt;
            }

            return DependencyProperty.UnsetValue;
        }
    }
}
