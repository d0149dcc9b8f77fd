using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// Converts multiple boolean input values to visibility output value.
    /// </summary>
    internal class MultiBooleanToVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Converts multiple boolean values into <see cref="Visibility"/> enum value.
        /// </summary>
        /// <param name="values">The bool input values.</param>
        /// <param name="targetType">The target type is not used.</param>
        /// <param name="parameter">The parameter specifies how to convert the input data.</param>
        /// <param name="culture">The culture is not used.</param>
        /// <returns>The <see cref="Visibility"/> output.</returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            bool output;
            if (parameter is MultiBooleanToVisibilityConverterSetting settings)
            {
                // OperatorAndHidden has no case of its own and uses the AND branch. The Hidden
                // cases differ only in how a false result is shown.
                output = settings switch
                {
                    MultiBooleanToVisibilityConverterSetting.OperatorOr => ConvertOrOperator(values),
                    MultiBooleanToVisibilityConverterSetting.OperationOrHidden => ConvertOrOperator(values),
                    MultiBooleanToVisibilityConverterSetting.OperatorAndInverted => !ConvertAndOperator(values),
                    MultiBooleanToVisibilityConverterSetting.OperatorOrInverted => !ConvertOrOperator(values),
                    _ => ConvertAndOperator(values)
                };
                // Hidden keeps the element's layout space, while Collapsed below gives it up.
                if (!output && (settings == MultiBooleanToVisibilityConverterSetting.OperationOrHidden || settings == MultiBooleanToVisibilityConverterSetting.OperatorAndHidden))
                {
                    return Visibility.Hidden;
                }
            }
            else
            {
                output = ConvertAndOperator(values);
            }
            return output ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // We don't need to convert back.
            throw new NotSupportedException();
        }

        private static bool ConvertOrOperator(object[] values)
        {
            foreach (object val in values)
            {
                // Non-bool values are ignored. An empty array, or one without true, gives false.
                if (val is bool boolVal && boolVal)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool ConvertAndOperator(object[] values)
        {
            // Non-bool values are ignored, so an empty array, or one with no bools at all, gives
            // true and the element is visible.
            bool output = true;
            foreach (object val in values)
            {
                if (val is bool boolVal)
                {
                    output &= boolVal;
                }
            }
            return output;
        }
    }
}
