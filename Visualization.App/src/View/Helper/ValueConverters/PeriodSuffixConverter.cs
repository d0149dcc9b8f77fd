using System;
using System.Globalization;
using System.Windows.Data;
namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// A converter ensuring return of <see cref="string"/> value ending with dot,
    /// if parameter is of value <c>true</c>.
    /// <para/>
    /// Ensures return of <see cref="string"/> value without the dot at the end
    /// if parameter is of value <c>false</c>.
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    internal class PeriodSuffixConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string? stringValue = value as string;
            if (stringValue == null)
            {
                // Null and non-string values pass through unchanged.
                return value;
            }
            bool ensureDotAtStringEnd;
            if (parameter is bool parameterOut)
            {
                ensureDotAtStringEnd = parameterOut;
            }
            else
            {
                // Only a real bool parameter counts. A XAML ConverterParameter="False" arrives as
                // a string, so the dot is still ensured.
                ensureDotAtStringEnd = true;
            }
            if (ensureDotAtStringEnd)
            {
                if (!stringValue.EndsWith('.'))
                {
                    return stringValue + ".";
                }
                else
                {
                    return stringValue;
                }
            }
            else
            {
                if (!stringValue.EndsWith('.'))
                {
                    return stringValue;
                }
                else
                {
                    // Return substring of the string without dot at the end.
                    return stringValue[..^1];
                }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
