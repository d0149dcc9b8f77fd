/*
 * Formats a ValueAndDescriptor for display in one of several forms, chosen by a ConvertType passed
 * as the binding's ConverterParameter. The work is handed to ValueConversionUtil. Anything that is
 * not a ValueAndDescriptor shows "---". Conversion runs only toward the view.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Visualization.App.Utils;

namespace Visualization.App.View.Helper.ValueConverters
{
    internal class GenericValueConverter : IValueConverter
    {
        public object Convert(object valueObject, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any other type of bound object shows the "---" placeholder instead of
            // failing.
            if (valueObject is Communication.Common.Values.ValueAndDescriptor valueAndDescriptor == false)
            {
                return "---";
            }

            // The culture supplied by the binding is replaced with the process-wide default UI
            // culture. CultureInfo.DefaultThreadCurrentUICulture is null unless the application
            // has set it, and in that case null is what gets passed on.
            culture = CultureInfo.DefaultThreadCurrentUICulture;

            //Parameter retrieval.
            ConvertType convertType;
            // Only a real ConvertType instance is accepted. A plain string from XAML such as
            // "NumericValue" is not a ConvertType, so it silently gets the default.
            if (parameter is ConvertType ct)
            {
                convertType = ct;
            }
            else
            {
                //Default ConvertType
                convertType = ConvertType.StringWithUnit;
            }

            Communication.Common.Values.IValue value;
            switch (convertType)
            {
                case ConvertType.StringNoUnit:
                    return ValueConversionUtil.ToString(in valueAndDescriptor, culture);
                case ConvertType.StringWithUnit:
                    return ValueConversionUtil.ToStringWithUnit(in valueAndDescriptor, culture);
                case ConvertType.OnlyUnit:
                    return ValueConversionUtil.ToUnitString(in valueAndDescriptor);
                case ConvertType.NumericValue:
                    value = valueAndDescriptor.Value;
                    if (ValueConversionUtil.TryConvertToNumericValue(in value, out double doubleValue) == false)
                    {
                        // Binding.DoNothing keeps the target's previous value when the value has
                        // no numeric form, instead of pushing a wrong number.
                        return Binding.DoNothing;
                    }
                    return doubleValue;
                case ConvertType.BooleanValue:
                    value = valueAndDescriptor.Value;
                    if (ValueConversionUtil.TryConvertToBooleanValue(in value, out bool boolValue) == false)
                    {
                        return Binding.DoNothing;
                    }
                    return boolValue;
                // An enum member not handled above is logged and then shown as text with its unit,
                // so the view still displays something.
                default:
                    Logging.Logger.Default().Warn($"[{nameof(GenericValueConverter)}.{nameof(Convert)}] ConvertType '{convertType}' not implemented!");
                    return ValueConversionUtil.ToStringWithUnit(in valueAndDescriptor, culture);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
