/*
 * Validates input as a host name or IP address with Uri.CheckHostName, accepting empty input and
 * returning the localized host-or-IP message on any failure, including an exception.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.View.Helper.Validators
{
    class HostnameOrIpValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                // A value that is not a string becomes null through the as cast and is therefore
                // accepted like empty input.
                if (string.IsNullOrEmpty(value as string))
                {
                    return new ValidationResult(true, null);
                }

                var type = Uri.CheckHostName((string)value);
                // Only Dns, IPv4 and IPv6 results pass; Unknown, Basic and anything else fail, so
                // for example "a b" with a space is rejected as Unknown.
                return type switch
                {
                    UriHostNameType.Unknown or UriHostNameType.Basic => new ValidationResult(false, ViewLocalizationManager.Instance.VALIDATION_IP_OR_HOST_INPUT),
                    UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6 => new ValidationResult(true, null),
                    _ => new ValidationResult(false, ViewLocalizationManager.Instance.VALIDATION_IP_OR_HOST_INPUT),
                };
            }
            catch
            {
                return new ValidationResult(false, ViewLocalizationManager.Instance.VALIDATION_IP_OR_HOST_INPUT);
            }
        }
    }
}
