/*
 * Negates a bound boolean in both directions. Any non-boolean value, null included, counts as
 * false and yields true.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    ///     Inverts a boolean value; non-boolean values yield true.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(bool))]
    public class BooleanInvertConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var returnValue = !(value is bool) || !(bool)value;

            return returnValue;
        }

        /// <summary>
        /// This uses the same negation as Convert, since inverting twice restores the source value.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var convertBack = !(value is bool) || !(bool)value;

            return convertBack;
        }
    }
}
