using System;
using System.Globalization;
using System.Windows.Data;
namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// A converter converting a <see cref="string"/> input value of a label and a
    /// <see cref="bool"/> whether the input field for the label is required to a <see cref="string"/>
    /// output value of the label. If the input field is required then the label ends with
    /// '*' character.
    /// </summary>
    internal class RequiredInputLabelConverter : IMultiValueConverter
    {
        private const char REQUIRED_CHAR = '*';

        /// <summary>
        /// Formats the <paramref name="label"/> using following rule:
        /// <para/>
        /// If <paramref name="isRequired"/> is <c>true</c>, ensures that the returned
        /// type has '<see cref="REQUIRED_CHAR"/>' at the end.
        /// <para/>
        /// If <paramref name="isRequired"/> is <c>false</c>, ensures that the returned
        /// <see cref="string"/> doesn't contain any '<see cref="REQUIRED_CHAR"/>' character
        /// at the end.
        /// </summary>
        /// <param name="label">The label to format.</param>
        /// <param name="isRequired">Whether the input field is required.</param>
        /// <returns>The formatted label.</returns>
        public string FormatLabel(string label, bool isRequired)
        {
            // Trimming first lets "Name * " be recognised as marked. The result is always trimmed.
            label = label.Trim();
            if (!isRequired)
            {
                if (!label.EndsWith(REQUIRED_CHAR))
                {
                    return label;
                }
                // Remove the '*' from the label
                return label[0..^1];
            }
            if (!label.EndsWith(REQUIRED_CHAR))
            {
                return label + REQUIRED_CHAR;
            }
            return label;
        }

        /// <summary>
        /// Converts the label and the required flag into the formatted label.
        /// </summary>
        /// <param name="values">The input values.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">Not used.</param>
        /// <returns>The new label or the unchanged <paramref name="values"/> if the parameter is invalid.</returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2 || values[0] is not string label || values[1] is not bool isRequired)
            {
                // On bad input the values array itself is returned, not a string.
                return values;
            }
            return FormatLabel(label, isRequired);
        }

        /// <summary>
        /// Splits the label into the label without '*' and whether the input field is required.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            if (value is not string label)
            {
                // The single DoNothing entry leaves both sources untouched.
                return new[] { Binding.DoNothing };
            }
            bool isRequired = label.EndsWith(REQUIRED_CHAR);
            string newLabel;
            if (isRequired)
            {
                // Unlike FormatLabel, ConvertBack does not trim, so "Name* " is not seen as
                // required.
                newLabel = label[0..^1];
            }
            else
            {
                newLabel = label;
            }
            return new object[] { newLabel, isRequired };
        }
    }
}
