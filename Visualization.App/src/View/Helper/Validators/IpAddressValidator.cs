/*
 * Validates input as an IPv4 or IPv6 address with IPAddress.TryParse. Null and empty strings pass,
 * other non-string values fail, and an exception also returns the localized IP message.
 */
using System.Globalization;
using System.Net;
using System.Windows.Controls;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.View.Helper.Validators
{
    class IpAddressValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                if (value == null)
                    return new ValidationResult(true, null);

                if (!(value is string stringValue))
                    return new ValidationResult(false, ViewLocalizationManager.Instance.VALIDATION_IP_INPUT);

                if (((string)value).Length == 0)
                    return new ValidationResult(true, null);
                else
                    return IPAddress.TryParse(stringValue, out IPAddress _)
                        ? new ValidationResult(true, null)
                        : new ValidationResult(false, ViewLocalizationManager.Instance.VALIDATION_IP_INPUT);
            }
            catch
            {
                return new ValidationResult(false, ViewLocalizationManager.Instance.VALIDATION_IP_INPUT);
            }
        }
    }
}
