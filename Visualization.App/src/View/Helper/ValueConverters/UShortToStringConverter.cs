using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// Converts <see cref="ushort"/> to <see cref="string"/> value and vice versa.
    /// </summary>
    [ValueConversion(typeof(ushort?), typeof(string))]
    public class UShortToStringConverter : IValueConverter
    {
        /// <summary>
        /// Converts the <paramref name="value"/> of <see cref="ushort"/> type
        /// into <see cref="string"/> value.
        /// </summary>
        /// <param name="value">The <see cref="ushort"/> value.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">Converts using specific culture.</param>
        /// <returns><see cref="DependencyProperty.UnsetValue"/> if the <paramref name="value"/> couldn't
        /// be converted into string, otherwise the ushort value in string format.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ushort ushortValue)
            {
                // The culture's number format is used, and the same culture is used to parse it
                // back.
                return ushortValue.ToString(culture);
            }
            {
                // Null and non-ushort values give UnsetValue, so the binding falls back to its
                // fallback value.
                return DependencyProperty.UnsetValue;
            }
        }

        /// <summary>
        /// Converts <paramref name="value"/> of <see cref="string"/> type
        /// into <see cref="ushort"/> type.
        /// </summary>
        /// <param name="value">The <see cref="string"/> value.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">Converts using specific culture.</param>        
        /// <returns><see cref="DependencyProperty.UnsetValue"/> if the <paramref name="value"/> couldn't be parsed as
        /// <see cref="ushort"/>, otherwise the <see cref="ushort"/>.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, non-string, negative or too-large input such as "70000" fails to parse, and no
            // value is written to the source.
            if (ushort.TryParse(value as string, System.Globalization.NumberStyles.Integer, culture, out ushort parsedUShort))
            {
                return parsedUShort;
            }
            return DependencyProperty.UnsetValue;
        }
    }
}
