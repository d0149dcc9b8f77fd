/*
 * Lets a double-typed control property bind to any built-in numeric source. Convert widens the
 * source value to double and maps null and unsupported types to 0.0, so the control always gets a
 * number. ConvertBack narrows the control's double to the binding's target type. Values beyond the
 * target's range are first clamped to its minimum or maximum, and the rest go through
 * System.Convert, which rounds to the nearest integer with ties to even. Unsupported target types
 * are logged and answered with 0.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Logging;

namespace Visualization.App.View.Helper.ValueConverters;

internal class DoubleConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		switch (value)
		{
			case double d:
				return d;

			case float f:
				return double.CreateSaturating(f);

			case int i32:
				return double.CreateSaturating(i32);

			case uint u32:
				return double.CreateSaturating(u32);

			case long i64:
				return double.CreateSaturating(i64);

			case ulong u64:
				return double.CreateSaturating(u64);

			case short i16:
				return double.CreateSaturating(i16);

			case ushort u16:
				return double.CreateSaturating(u16);

			case Int128 b:
				return double.CreateSaturating(b);

			case UInt128 ub:
				return double.CreateSaturating(ub);

			// A null source, such as an unset nullable property, shows as 0 and is not logged.
			case null:
				return 0.0d;

			default:
				Logger.Default().Error($"[{nameof(DoubleConverter)}.{nameof(Convert)}] Cannot convert value of type '{value.GetType().Name}'");
				return 0.0d;
		}
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if (value is null)
			return null;

		double doubleValue;
		if (value is double d)
		{
			doubleValue = d;
		}
		else
		{
			try
			{
				doubleValue = (double)value;
			}
			catch (InvalidCastException e)
			{
				Logger.Default().Error($"[{nameof(DoubleConverter)}.{nameof(ConvertBack)}] Cannot convert value of type '{value.GetType().Name}'", e);
				return 0.0d;
			}
		}

		if (targetType == typeof(double))
			return doubleValue;

		if (targetType == typeof(float))
		{
			// For example, 1e39 exceeds float.MaxValue (about 3.4e38) and returns float.MaxValue
			// rather than becoming infinity.
			if (doubleValue > float.MaxValue)
				return float.MaxValue;
			if (doubleValue < float.MinValue)
				return float.MinValue;
			return System.Convert.ToSingle(doubleValue);
		}

		if (targetType == typeof(int))
		{
			if (doubleValue > int.MaxValue)
				return int.MaxValue;
			if (doubleValue < int.MinValue)
				return int.MinValue;
			// Rounds to the nearest integer with ties to even: 2.5 gives 2, 3.5 gives 4, and -1.5
			// gives -2.
			return System.Convert.ToInt32(doubleValue);
		}

		if (targetType == typeof(uint))
		{
			if (doubleValue > uint.MaxValue)
				return uint.MaxValue;
			// Negative input becomes 0 for unsigned targets, so -3.7 gives 0u rather than an
			// exception.
			if (doubleValue < 0.0d)
				return 0u;
			return System.Convert.ToUInt32(doubleValue);
		}

		if (targetType == typeof(long))
		{
			if (doubleValue > long.MaxValue)
				return long.MaxValue;
			if (doubleValue < long.MinValue)
				return long.MinValue;
			return System.Convert.ToInt64(doubleValue);
		}

		if (targetType == typeof(ulong))
		{
			if (doubleValue > ulong.MaxValue)
				return ulong.MaxValue;
			if (doubleValue < 0.0d)
				return 0ul;
			return System.Convert.ToUInt64(doubleValue);
		}

		if (targetType == typeof(Int128))
		{
			// (double)Int128.MaxValue rounds up to 2^127, which is itself beyond the range, so
			// equality must already clamp. The explicit cast below truncates toward zero, unlike
			// the System.Convert branches.
			if (doubleValue >= (double)Int128.MaxValue)
				return Int128.MaxValue;
			if (doubleValue <= (double)Int128.MinValue)
				return Int128.MinValue;
			return (Int128)doubleValue;
		}

		if (targetType == typeof(UInt128))
		{
			if (doubleValue >= (double)UInt128.MaxValue)
				return UInt128.MaxValue;
			if (doubleValue <= 0.0d)
				return UInt128.Zero;
			return (UInt128)doubleValue;
		}

		if (targetType == typeof(short))
		{
			if (doubleValue > short.MaxValue)
				return short.MaxValue;
			if (doubleValue < short.MinValue)
				return short.MinValue;
			return System.Convert.ToInt16(doubleValue);
		}

		if (targetType == typeof(ushort))
		{
			if (doubleValue > ushort.MaxValue)
				return ushort.MaxValue;
			if (doubleValue < 0.0d)
				return (ushort)0;
			return System.Convert.ToUInt16(doubleValue);
		}

		Logger.Default().Error($"[{nameof(DoubleConverter)}.{nameof(ConvertBack)}] Cannot convert value to target type '{targetType.Name}'");
		return 0;
	}
}
