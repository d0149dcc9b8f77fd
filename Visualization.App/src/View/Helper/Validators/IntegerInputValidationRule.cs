/*
 * Checks that a value can be read as an int in the given culture. It accepts a boxed int directly
 * and turns a SecureString, a string or any other object into text before parsing.
 */
using System;
using System.Globalization;
using System.Security;
using System.Windows.Controls;

using Common.Util;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.View.Helper.Validators
{
    class IntegerInputValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is int)
                return ValidationResult.ValidResult;

            string stringValue;
            if (value is SecureString secureString)
            {
                // SecureString input is converted with ToPlainString so that it can be parsed like
                // ordinary text.
                stringValue = secureString.ToPlainString();
            }
            else if (value is string input)
            {
                stringValue = input;
            }
            else
            {
                stringValue = value?.ToString();
            }

            // Empty text and a lone "-" pass, so a half-typed negative number is not flagged;
            // "12a" fails, while " 12 " passes because NumberStyles.Integer allows surrounding
            // white space.
            if (!string.IsNullOrEmpty(stringValue) && !stringValue.Equals("-", StringComparison.InvariantCulture) &&
                !int.TryParse(stringValue, NumberStyles.Integer, cultureInfo, out _))
            {
                return new ValidationResult(false, ViewLocalizationManager.Instance.VALIDATION_INTEGER_INPUT);
            }

            return ValidationResult.ValidResult;
        }
    }
}
