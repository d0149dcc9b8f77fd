/*
 * Reads one value from an IReadOnlyBundle for a WPF binding and, going back, wraps an edited value
 * in a SetBundleValueCommand. Both directions take a ConverterParameter of the form
 * "key;fallback", split on semicolons with empty parts dropped, and use only the first two parts.
 * Convert picks a reader by the exact target type, and each reader tries the bundle entry first
 * and the fallback text second. A GridLength travels as invariant text in both directions through
 * one shared GridLengthConverter, so Convert can read back a value that ConvertBack wrote.
 * Failures are logged and answered with Binding.DoNothing, which leaves the bound side unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Logging;
using Visualization.App.ViewModel.ViewState;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.View.Helper.ValueConverters;

internal sealed class BundleConverter : IValueConverter
{
	private static readonly Type TYPE_INT32 = typeof(int);
	private static readonly Type TYPE_DOUBLE = typeof(double);
	private static readonly Type TYPE_GRID_LENGTH = typeof(GridLength);
	private static readonly Type TYPE_STRING = typeof(string);
	/// <summary>
	/// Convert (through TryGetGridLength) and ConvertBack both use only its invariant-string
	/// methods, so the stored text of a length does not depend on the UI culture.
	/// </summary>
	private static readonly GridLengthConverter GRID_LENGTH_CONVERTER = new GridLengthConverter();

	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value is not IReadOnlyBundle bundle)
		{
			Logger.Default().Error("[BundleConverter.Convert] Did not provide a bundle!");
			return Binding.DoNothing;
		}

		if (parameter is not string argString)
		{
			Logger.Default().Error("[BundleConverter.Convert] Invalid parameter!");
			return Binding.DoNothing;
		}

		// Empty parts are dropped, so "Width;;2*" yields the key "Width" and the fallback "2*".
		string[] paramArray = argString.Split(';', StringSplitOptions.RemoveEmptyEntries);
		if (paramArray.Length < 1 || string.IsNullOrEmpty(paramArray[0]))
		{
			Logger.Default().Error("[BundleConverter.Convert] Did not provide a key!");
			return Binding.DoNothing;
		}

		string key = paramArray[0];

		// Types are compared exactly, so a target of int?, object or float ends in the
		// not-implemented branch below.
		if (targetType == TYPE_INT32)
			return TryGetInt32(bundle, key, paramArray, out int intValue) ? intValue : Binding.DoNothing;
		if (targetType == TYPE_DOUBLE)
			return TryGetDouble(bundle, key, paramArray, out double doubleValue) ? doubleValue : Binding.DoNothing;
		if (targetType == TYPE_GRID_LENGTH)
			return TryGetGridLength(bundle, key, paramArray, out GridLength gridLengthValue) ? gridLengthValue : Binding.DoNothing;
		if (targetType == TYPE_STRING)
			return TryGetString(bundle, key, paramArray, out string stringValue) ? stringValue : Binding.DoNothing;

		Logger.Default().Error($"[{nameof(BundleConverter)}.{nameof(Convert)}] Target type {targetType?.Name} not implemented!");
		return Binding.DoNothing;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (parameter is not string argString)
		{
			Logger.Default().Error("[BundleConverter.ConvertBack] Invalid parameter!");
			return Binding.DoNothing;
		}

		string[] paramArray = argString.Split(';', StringSplitOptions.RemoveEmptyEntries);
		if (paramArray.Length < 1 || string.IsNullOrEmpty(paramArray[0]))
		{
			Logger.Default().Error("[BundleConverter.ConvertBack] Did not provide a key!");
			return Binding.DoNothing;
		}

		string key = paramArray[0];

		// The command carries only this one key, and the value's runtime type, not targetType,
		// picks the Put method.
		SetBundleValueCommand bundle = new SetBundleValueCommand();

		switch (value)
		{
			case int i:
				bundle.PutInt(key, i);
				break;

			case double d:
				bundle.PutDouble(key, d);
				break;

			case GridLength gridLength:
				bundle.PutString(key, GRID_LENGTH_CONVERTER.ConvertToInvariantString(gridLength));
				break;

			case string sString:
				bundle.PutString(key, sString);
				break;

			default:
				Logger.Default().Error($"[{nameof(BundleConverter)}.{nameof(ConvertBack)}] Conversion for {value?.GetType().Name} is not supported!");
				return Binding.DoNothing;
		}

		return bundle;
	}

	private static bool TryGetInt32(in IReadOnlyBundle bundle, in string key, in string[] paramArray, out int result)
	{
		// The bundle entry wins, and the fallback applies only when TryGetInt fails. For example,
		// "Count;5" gives 5 when the bundle yields no int for "Count".
		if (bundle.TryGetInt(key, out result))
			return true;

		// The fallback is parsed with the invariant culture and NumberStyles.Integer, so "1.5" or
		// "1e3" fail here and Convert returns DoNothing.
		if (paramArray.Length > 1 && int.TryParse(paramArray[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
			return true;

		Logger.Default().Error($"[{nameof(BundleConverter)}.{nameof(TryGetInt32)}] Failed to convert value '{(paramArray.Length > 1 ? paramArray[1] : string.Empty)}'!");
		result = 0;
		return false;
	}

	private static bool TryGetDouble(in IReadOnlyBundle bundle, in string key, in string[] paramArray, out double result)
	{
		if (bundle.TryGetDouble(key, out result))
			return true;

		if (paramArray.Length > 1 && double.TryParse(paramArray[1], NumberStyles.Float, CultureInfo.InvariantCulture, out result))
			return true;

		Logger.Default().Error($"[{nameof(BundleConverter)}.{nameof(TryGetDouble)}] Failed to convert value '{(paramArray.Length > 1 ? paramArray[1] : string.Empty)}'!");
		result = double.NaN;
		return false;
	}

	private static bool TryGetGridLength(in IReadOnlyBundle bundle, in string key, in string[] paramArray, out GridLength result)
	{
		// The bundle holds a GridLength as a string. The fallback is trimmed, so "Width; 2*" still
		// parses.
		if (!bundle.TryGetString(key, out string? stringValue) && paramArray.Length > 1)
			stringValue = paramArray[1].Trim();

		if (string.IsNullOrEmpty(stringValue))
		{
			Logger.Default().Error($"[BundleConverter.TryGetGridLength] Cannot convert empty value!");
		}
		else
		{
			try
			{
				// Accepts forms such as "Auto", "2*" or "150". Malformed text throws, and the
				// catch turns that into a logged false.
				object converted = GRID_LENGTH_CONVERTER.ConvertFromInvariantString(stringValue);
				if (converted is GridLength gridLengthValue)
				{
					result = gridLengthValue;
					return true;
				}
				Logger.Default().Error($"[{nameof(BundleConverter)}.{nameof(TryGetGridLength)}] Converter returned unexpected type {converted?.GetType().Name}");
			}
			catch (Exception e)
			{
				Logger.Default().Error($"[{nameof(BundleConverter)}.{nameof(TryGetGridLength)}] Failed to convert value '{stringValue}'!", e);
			}
		}

		result = default;
		return false;
	}

	private static bool TryGetString(in IReadOnlyBundle bundle, in string key, in string[] paramArray, out string result)
	{
		// Never fails. It returns the bundle entry, otherwise the fallback text as given,
		// otherwise an empty string, so a missing key blanks the text rather than leaving it
		// unchanged.
		if (bundle.TryGetString(key, out result))
			return true;

		if (paramArray.Length > 1)
		{
			result = paramArray[1];
			return true;
		}

		// allow empty as result
		result = string.Empty;
		return true;
	}
}
