/*
 * Formats a double with the binding's culture and parses it back the same way, so with de-DE the
 * text "1,5" round-trips to 1.5. Null, non-double and unparsable input yield
 * DependencyProperty.UnsetValue, which WPF treats as no converted value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters;

/// <summary>Converts <c>double?</c> to <c>string</c>, an vice versa.</summary>
[ValueConversion(typeof(double?), typeof(string))]
public class DoubleToStringConverter : IValueConverter
{
	#region Interface IValueConverter

	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value is double optionalDoubleValue)
		{
			return optionalDoubleValue.ToString(culture);
		}
		return DependencyProperty.UnsetValue;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (double.TryParse(value as string, NumberStyles.Float, culture, out double d))
		{
			return d;
		}
		return DependencyProperty.UnsetValue;
	}

	#endregion Interface IValueConverter
}
