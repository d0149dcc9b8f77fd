/*
 * Shows an element only when a bound number is strictly greater than a threshold given as
 * ConverterParameter. The threshold may be written as "abs(n)", which also compares the absolute
 * value of the input. Input may be an int, a double or anything whose text parses as an int. Any
 * other input collapses the element.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters
{
    [ValueConversion(typeof(int), typeof(Visibility))]
    public class IntGreaterToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return Visibility.Collapsed;

            // A missing or non-numeric parameter leaves the threshold at 0, so the element is
            // visible for any positive value.
            int threshold = 0; // default compare threshold
            bool useAbs = false;

            // parse parameter into compare number 
            string? paramStr = parameter?.ToString()?.Trim();
            if (paramStr != null)
            {
                // Support "abs(x)" syntax
                if (paramStr.StartsWith("abs(", StringComparison.OrdinalIgnoreCase) && paramStr.EndsWith(')'))
                {
                    useAbs = true;
                    // Strips the four characters "abs(" and the closing ")". For example,
                    // "abs(12)" has length 7, and Substring(4, 2) yields "12".
                    paramStr = paramStr.Substring(4, paramStr.Length - 5);
                }
                if (int.TryParse(paramStr, out int t))
                {
                    threshold = t;
                }
            }

            // Accept doubles as input as well
            int currentLength;
            // A double is truncated toward zero, so 2.9 becomes 2. With threshold 2 that gives
            // Collapsed, even though 2.9 > 2.
            if (value is int i)
                currentLength = i;
            else if (value is double d)
                currentLength = (int)d;
            else if (int.TryParse(value.ToString(), out int parsed))
                currentLength = parsed;
            else
                return Visibility.Collapsed;

            if (useAbs)
                currentLength = Math.Abs(currentLength);

            // The comparison is strict: a value equal to the threshold collapses. Example: value
            // -3 with parameter "abs(2)" gives 3 > 2, which is Visible.
            return currentLength > threshold
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
