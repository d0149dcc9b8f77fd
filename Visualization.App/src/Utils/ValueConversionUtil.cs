/*
 * Turns typed process values and their descriptors into display strings, converts values to
 * numbers or booleans, maps values to and from percentage scales, formats trend line values and
 * renders durations as lists of units. The public value formatters choose an overload by the
 * runtime value type. Each overload then checks the descriptor type and returns TXT_NO_VALUE when
 * the two do not match. Localized texts come from a language manager taken from the SimpleIoc
 * container and from ViewLocalizationManager, and both are fetched on first use. The value and
 * trend conversions catch exceptions, log them and return a neutral result, while the percentage
 * and duration helpers do not.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Common;
using Communication.Common.Caching;
using Communication.Common.Data.Configuration;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Service.Data;

namespace Visualization.App.Utils
{
	/// <summary>
	/// Apart from the two lazily resolved localization services it holds no state, and every member
	/// is static.
	/// </summary>
	internal static class ValueConversionUtil
	{
		// These constants need to be public constants, therefore they are marked as file supressed here.
#pragma warning disable Vis_SA

		public const string TXT_NO_VALUE = "---";

#pragma warning restore VIS_SA


		/// <summary>
		/// Used when rounding float values for display. A value exactly halfway between two results
		/// rounds away from zero, so 0.125 with 2 decimals becomes 0.13, not the even 0.12.
		/// </summary>
		private const MidpointRounding FLOAT_VALUE_MIDPOINT_ROUNDING = MidpointRounding.AwayFromZero;

		/// <summary>
		/// Numeric trend lines always show exactly this many decimals. The value is used for
		/// rounding and also as the digit count appended to the "N" format.
		/// </summary>
		private const int TREND_NUMERIC_VALUE_DECIMALS = 2;
		/// <summary>
		/// Composite format for string list and int-string-pair trend values: the rounded number, a
		/// dash, then the text.
		/// </summary>
		private const string TREND_STRING_VALUE_FORMAT = "{0} – {1}";
		/// <summary>
		/// Together with the next constant this forms a dead band for digital and boolean trend
		/// values. Anything in [-0.01, 0.01] counts as false and anything outside counts as true,
		/// so 0.005 reads as off and 0.02 reads as on.
		/// </summary>
		private const float TREND_BINARY_VALUE_FALSE_LOW = -0.01F;
		private const float TREND_BINARY_VALUE_FALSE_HIGH = 0.01F;

		/// <summary>
		/// Decimal count used for float values whose descriptor is integer-typed and so gives no
		/// decimal setting.
		/// </summary>
		private const int DEFAULT_FLOAT_FORMAT_DIGITS = 2;

		/// <summary>
		/// Standard .NET numeric format with group separators; the decimal count is appended as
		/// text, giving for example "N2".
		/// </summary>
		private const string NUMBER_FORMAT = "N";

		/// <summary>
		/// Parse style for string values. It allows surrounding white space, a sign, a decimal
		/// point, an exponent and thousands separators, so "1,234" parses under the invariant
		/// culture.
		/// </summary>
		private const System.Globalization.NumberStyles NUMBER_STYLE =
			System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands;



		/// <summary>
		/// Looked up in the default SimpleIoc container only on first access, so the language
		/// manager has to be registered before any conversion needs a localized text.
		/// </summary>
		private static readonly System.Lazy<ILanguageManager> LANGUAGE_MANAGER_LAZY =
			new System.Lazy<ILanguageManager>(() => SimpleIoc.Default.GetInstance<ILanguageManager>());

		/// <summary>
		/// Reading the shared ViewLocalizationManager instance waits until a conversion first needs
		/// one of its texts or its UI culture.
		/// </summary>
		private static readonly System.Lazy<ViewLocalizationManager> VIEW_LOCALIZATION_MANAGER_LAZY =
			new System.Lazy<ViewLocalizationManager>(() => ViewLocalizationManager.Instance);

		private static ILanguageManager LanguageManager => LANGUAGE_MANAGER_LAZY.Value;

		private static ViewLocalizationManager ViewLocalizationManager => VIEW_LOCALIZATION_MANAGER_LAZY.Value;



		/// <summary>
		/// Formats a value without its unit. Any exception raised while formatting, such as an
		/// overflow when narrowing an integer, is logged and replaced by TXT_NO_VALUE, so callers
		/// always get a string.
		/// </summary>
		public static string ToString(in ValueAndDescriptor valueAndDescriptor,
			System.Globalization.CultureInfo culture)
		{
			try
			{
				const bool DO_INCLUDE_UNIT = false;
				return ToString(in valueAndDescriptor, DO_INCLUDE_UNIT, culture);
			}
			catch (System.Exception exc)
			{
				Logger.Default()
					.Error("Failed to convert value to string.", exc);
				return TXT_NO_VALUE;
			}
		}


		/// <summary>
		/// Works like the unit-less overload but appends the unit where the value type supports
		/// one. A unit is found only when the descriptor has a unit text id and the cache key is
		/// not default.
		/// </summary>
		public static string ToStringWithUnit(in ValueAndDescriptor valueAndDescriptor,
			System.Globalization.CultureInfo culture)
		{
			try
			{
				const bool DO_INCLUDE_UNIT = true;
				return ToString(in valueAndDescriptor, DO_INCLUDE_UNIT, culture);
			}
			catch (System.Exception exc)
			{
				Logger.Default()
					.Error("Failed to convert value to string with unit.", exc);
				return TXT_NO_VALUE;
			}
		}


		/// <summary>
		/// Returns only the localized unit text. A null pair, descriptor or unit id gives an empty
		/// string, and so does a default cache key inside GetString. Lookup failures are logged and
		/// also give an empty string.
		/// </summary>
		public static string ToUnitString(in ValueAndDescriptor valueAndDescriptor)
		{
			if (valueAndDescriptor?.ValueDescriptor?.UnitTextId == null)
			{
				return string.Empty;
			}

			try
			{
				ITextId unitTextId = valueAndDescriptor.ValueDescriptor.UnitTextId;
				CacheKey cacheKey = valueAndDescriptor.CacheKey;
				return GetString(in unitTextId, in cacheKey);
			}
			catch (System.Exception exc)
			{
				Logger.Default()
					.Error("Failed to get unit string.", exc);
				return string.Empty;
			}
		}


		/// <summary>
		/// The Int128 result keeps unsigned values above Int64.MaxValue. Every other value type
		/// goes through the Int64 conversion and is widened.
		/// </summary>
		public static bool TryConvertToNumericInt128Value(in IValue value, out System.Int128 numericValue)
		{
			if (value == null ||
				!value.IsValid)
			{
				numericValue = 0;
				return false;
			}

			try
			{
				// This check comes before the Int64 path because that path rejects unsigned values
				// larger than Int64.MaxValue; here 2^63 is still returned unchanged.
				if (value is UnsignedIntValue unsignedIntValue)
				{
					numericValue = unsignedIntValue.Value;
					return true;
				}

				// The out variable holds a long despite its name, and widening it to Int128 loses
				// nothing.
				if (TryConvertToNumericInt64Value(in value, out long doubleValue))
				{
					numericValue = (System.Int128)doubleValue;
					return true;
				}

				numericValue = 0;
				return false;
			}
			catch (System.Exception exc)
			{
				Logger.Default()
					.Error("Failed to convert value to numeric int128 value.", exc);

				numericValue = 0;
				return false;
			}
		}


		/// <summary>
		/// Maps integer-like value types to a long. Null or invalid values, floats, time schedules,
		/// module configurations and unknown types return false. The out value is 0 on every
		/// failure path.
		/// </summary>
		public static bool TryConvertToNumericInt64Value(in IValue value, out long numericValue)
		{
			if (value == null ||
				!value.IsValid)
			{
				numericValue = 0;
				return false;
			}

			try
			{
				// Where one of these value types derives from another, the derived case must stay
				// above its base. C# reports an error for a case that an earlier case already
				// covers.
				switch (value)
				{
					case AnalogOutputValue analogOutputValue:
						numericValue = analogOutputValue.Value;
						return true;

					case BooleanValue boolValue:
						// Convert.ToInt64 on a bool gives 1 for true and 0 for false.
						numericValue = System.Convert.ToInt64(boolValue.Value);
						return true;

					case DigitalValue digitalValue:
						// Only the boolean part of the digital tuple is used; its mode is ignored
						// here.
						numericValue = System.Convert.ToInt64(digitalValue.Value.Item1);
						return true;

					case IntValue intValue:
						numericValue = intValue.Value;
						return true;

					case UnsignedIntValue unsignedIntValue:
						// Values above Int64.MaxValue fail instead of overflowing, which leaves
						// the Int128 conversion as the way to read them.
						if (unsignedIntValue.Value <= System.Int64.MaxValue)
						{
							numericValue = System.Convert.ToInt64(unsignedIntValue.Value);
							return true;
						}
						else
						{
							numericValue = 0;
							return false;
						}

					case IntStringPairValue intStringPairValue:
						numericValue = intStringPairValue.IntegerValue;
						return true;

					case ManualOperationValue manualOpValue:
						numericValue = System.Convert.ToInt64(manualOpValue.Value);
						return true;

					case StringValue stringValue:
						// Parsing uses the invariant culture, so "1,234" gives 1234 whatever the
						// UI language. An integer parse only accepts a decimal part of zeros, so
						// "12.5" is rejected and the method returns false.
						if (!string.IsNullOrWhiteSpace(stringValue.Value) &&
							System.Int64.TryParse(
								stringValue.Value,
								NUMBER_STYLE,
								System.Globalization.CultureInfo.InvariantCulture,
								out long parsedValue))
						{
							numericValue = parsedValue;
							return true;
						}

						numericValue = 0;
						return false;

					case PointOfTimeValue pointOfTimeValue:
						numericValue = pointOfTimeValue.Value;
						return true;

					case ManualStringSelectionValue stringSelectionValue:
						numericValue = stringSelectionValue.Value;
						return true;

					case StringSelectionValue stringSelectionValue:
						numericValue = stringSelectionValue.Value;
						return true;

					// Float values are refused rather than truncated. TryConvertToNumericValue
					// handles floats itself before it falls back to this method.
					case ModuleConfigurationValue _:
					case TimeScheduleValue _:
					case FloatValue _:
					default:
						numericValue = 0;
						return false;
				}
			}
			catch (System.Exception exc)
			{
				Logger.Default()
					.Error("Failed to convert value to numeric int64 value.", exc);

				numericValue = 0;
				return false;
			}
		}


		/// <summary>
		/// Produces a double for float and string values and for every type the Int64 path accepts.
		/// Failure always yields NaN rather than 0, so the result shows up as invalid in later
		/// arithmetic.
		/// </summary>
		public static bool TryConvertToNumericValue(in IValue value, out double numericValue)
		{
			if (value == null ||
				!value.IsValid)
			{
				numericValue = double.NaN;
				return false;
			}

			try
			{
				switch (value)
				{
					// ManualFloatValue is matched ahead of FloatValue, and both simply expose
					// their stored double.
					case ManualFloatValue calculatedFloatValue:
						numericValue = calculatedFloatValue.Value;
						return true;

					case FloatValue floatValue:
						numericValue = floatValue.Value;
						return true;

					case StringValue stringValue:
						// Unlike the Int64 path, fractional strings such as "12.5" succeed here.
						// Because of the invariant culture the decimal separator is always a dot.
						if (!string.IsNullOrWhiteSpace(stringValue.Value) &&
							double.TryParse(
								stringValue.Value,
								NUMBER_STYLE,
								System.Globalization.CultureInfo.InvariantCulture,
								out double parsedValue))
						{
							numericValue = parsedValue;
							return true;
						}

						numericValue = double.NaN;
						return false;

					default:
						// Integer-like types reuse the Int64 conversion. The variable named
						// doubleValue holds a long and is converted to double afterwards.
						if (TryConvertToNumericInt64Value(in value, out long doubleValue))
						{
							numericValue = System.Convert.ToDouble(doubleValue);
							return true;
						}

						numericValue = double.NaN;
						return false;
				}
			}
			catch (System.Exception exc)
			{
				Logger.Default()
					.Error("Failed to convert value to numeric value.", exc);

				numericValue = double.NaN;
				return false;
			}
		}


		/// <summary>
		/// Reads a value as true or false. Numeric types go through Convert.ToBoolean, so any
		/// non-zero number, even 0.001, is true. This differs from the ±0.01 dead band used for
		/// trend values.
		/// </summary>
		public static bool TryConvertToBooleanValue(in IValue value, out bool boolValue)
		{
			if (value == null ||
				!value.IsValid)
			{
				boolValue = false;
				return false;
			}

			try
			{
				switch (value)
				{
					case BooleanValue booleanValue:
						boolValue = booleanValue.Value;
						return true;

					case DigitalValue digitalValue:
						boolValue = digitalValue.Value.Item1;
						return true;

					case ManualFloatValue calculatedFloatValue:
						boolValue = System.Convert.ToBoolean(calculatedFloatValue.Value);
						return true;

					case FloatValue floatValue:
						boolValue = System.Convert.ToBoolean(floatValue.Value);
						return true;

					case IntValue intValue:
						boolValue = System.Convert.ToBoolean(intValue.Value);
						return true;

					case UnsignedIntValue unsignedIntValue:
						boolValue = System.Convert.ToBoolean(unsignedIntValue.Value);
						return true;

					case IntStringPairValue intStringPairValue:
						boolValue = System.Convert.ToBoolean(intStringPairValue.IntegerValue);
						return true;

					case ManualOperationValue manualValue:
						boolValue = manualValue.Value;
						return true;

					case StringValue stringValue:
						string stringBool = stringValue.Value;
						// Only the words "True" and "False" are accepted, in any letter case. "1",
						// "yes" or an empty string return false, with false as the result.
						if (!string.IsNullOrEmpty(stringBool))
						{
							if (stringBool.Equals(System.Boolean.TrueString, System.StringComparison.OrdinalIgnoreCase))
							{
								boolValue = true;
								return true;
							}

							if (stringBool.Equals(System.Boolean.FalseString, System.StringComparison.OrdinalIgnoreCase))
							{
								boolValue = false;
								return true;
							}
						}

						boolValue = false;
						return false;

					// These types are known but have no boolean meaning, so they fail in the same
					// way as unknown types.
					case AnalogOutputValue _:
					case ModuleConfigurationValue _:
					case TimeScheduleValue _:
					case PointOfTimeValue _:
					case ManualStringSelectionValue _:
					case StringSelectionValue _:
					default:
						boolValue = false;
						return false;
				}
			}
			catch (System.Exception exc)
			{
				Logger.Default()
					.Error("Failed to convert value to boolean value.", exc);

				boolValue = false;
				return false;
			}
		}


		/// <summary>
		/// Maps an absolute value onto a 0–100 scale between valueAt0 and valueAt100, then adds the
		/// offset. Example: valueAt0 20, valueAt100 120 and absolute 70 give (70-20)/100*100 = 50,
		/// plus offset 0 = 50. Results are not clamped, so 170 gives 150.
		/// </summary>
		public static double ToPercentageValue(in double absoluteValue,
			in double valueAt0,
			in double valueAt100,
			in double offsetInPercent = 0)
		{
			if (System.Double.IsNaN(absoluteValue))
			{
				return double.NaN;
			}

			double range = valueAt100 - valueAt0;

			// A zero or negative range, where valueAt100 is not above valueAt0, returns 0 instead
			// of dividing by zero or inverting the scale.
			if (range > 0)
			{
				return ((absoluteValue - valueAt0) / range * 100) + offsetInPercent;
			}
			else
			{
				return 0;
			}
		}


		/// <summary>
		/// Inverse of ToPercentageValue: the offset is removed first, then the percentage is scaled
		/// back. With valueAt0 20, valueAt100 120 and offset 0, 50 percent gives 0.5*100+20 = 70,
		/// which matches the forward example.
		/// </summary>
		public static double ToAbsoluteValue(in double percentValue,
			in double valueAt0,
			in double valueAt100,
			in double offsetInPercent = 0)
		{
			if (System.Double.IsNaN(percentValue))
			{
				return double.NaN;
			}

			double range = valueAt100 - valueAt0;
			double shiftedPercent = (percentValue - offsetInPercent) / 100;

			// The same rule as the forward mapping applies: a range that is not positive returns 0
			// rather than a scaled value.
			if (range > 0)
			{
				return (shiftedPercent * range) + valueAt0;
			}
			else
			{
				return 0;
			}
		}


		/// <summary>
		/// Converts a trend value into a string for display. The conversion will depend on the
		/// specific trend line (e.g. some trend lines are assigned to differently typed source
		/// values).
		/// </summary>
		/// <param name="trendLine"></param>
		/// <param name="trendValue"></param>
		/// <returns>The string for the trend value, or an empty string, if <paramref name="trendValue"/>
		/// was <see cref="TrendLineValue.UNDEFINED"/>.</returns>
		public static string ToString(in ITrendLine trendLine, in TrendLineValue trendValue)
		{
			if (trendLine == null)
			{
				Logger.Default()
					.Error("Failed to convert trend value to string (trend line was null).");
				return string.Empty;
			}

			// UNDEFINED is tested before NaN. An undefined point therefore shows nothing, while a
			// NaN value shows the invalid-value text.
			if (trendValue == TrendLineValue.UNDEFINED)
			{
				return string.Empty;
			}

			if (System.Double.IsNaN(trendValue.Value))
			{
				return ViewLocalizationManager.TXT_INVALID_VALUE;
			}

			try
			{
				string stringValue;

				// The trend line's declared type decides the format, not the runtime value; every
				// trend value is a double here.
				switch (trendLine.ValueType)
				{
					case ITrendLine.Type.Numeric:
						// Example: 1234.567 rounds to 1234.57 and is formatted under "N2" with the
						// UI culture, giving "1,234.57" for en-US.
						double rounded = System.Math.Round(
							trendValue.Value,
							TREND_NUMERIC_VALUE_DECIMALS,
							MidpointRounding.AwayFromZero);

						stringValue = rounded.ToString(
							NUMBER_FORMAT + TREND_NUMERIC_VALUE_DECIMALS.ToString(), ViewLocalizationManager.UiCulture);
						break;


					case ITrendLine.Type.Digital:
						// Values inside the ±0.01 dead band show the off text. Digital lines use
						// on/off, while boolean lines below use yes/no.
						stringValue = (trendValue.Value > TREND_BINARY_VALUE_FALSE_HIGH ||
									   trendValue.Value < TREND_BINARY_VALUE_FALSE_LOW)
							? ViewLocalizationManager.TXT_ON
							: ViewLocalizationManager.TXT_OFF;
						break;


					case ITrendLine.Type.Boolean:
						stringValue = (trendValue.Value > TREND_BINARY_VALUE_FALSE_HIGH ||
									   trendValue.Value < TREND_BINARY_VALUE_FALSE_LOW)
							? ViewLocalizationManager.TXT_YES
							: ViewLocalizationManager.TXT_NO;
						break;


					case ITrendLine.Type.StringList:
						// The as-cast yields null when the line does not implement the string list
						// interface. The helper logs that case and returns an empty string.
						stringValue = ToStringTrendValueStringList(in trendValue, trendLine as IStringListTrendLine);
						break;


					case ITrendLine.Type.IntStringPair:
						stringValue = ToStringTrendValueIntStringPair(in trendValue);
						break;


					// A trend line type without a branch here is logged at fatal level and shows
					// nothing.
					default:
						stringValue = string.Empty;
						Logger.Default()
							.Fatal("Failed to convert trend value to string (type not implemented).");
						break;
				}

				return stringValue;
			}
			catch (System.Exception exc)
			{
				Logger.Default()
					.Error("Failed to convert trend value to string.", exc);
				return string.Empty;
			}
		}






		/// <summary>
		/// Core dispatch for both public value formatters, with checks in a fixed order. A missing
		/// value or descriptor gives TXT_NO_VALUE. An information-category descriptor gives an
		/// empty string, even for an invalid value. Only after that does an invalid value give the
		/// invalid-value text.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static string ToString(in ValueAndDescriptor valueAndDescriptor,
			in bool doIncludeUnit,
			System.Globalization.CultureInfo culture)
		{
			if (valueAndDescriptor?.Value == null ||
				valueAndDescriptor.ValueDescriptor == null)
			{
				return TXT_NO_VALUE;
			}

			if (valueAndDescriptor.ValueDescriptor.ValueCategory == ValueCategory.Information)
			{
				return string.Empty;
			}

			if (!valueAndDescriptor.Value.IsValid)
			{
				return ViewLocalizationManager.TXT_INVALID_VALUE;
			}

			// A null culture falls back to the process-wide default UI culture, or to the current
			// thread's UI culture when no default is set.
			if (culture == null)
			{
				culture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture ??
						  System.Globalization.CultureInfo.CurrentUICulture;
			}

			// Dispatch is by runtime value type, and each overload then checks the descriptor
			// type. The same value can therefore render differently; for example, an IntValue with
			// a boolean descriptor shows yes/no.
			switch (valueAndDescriptor.Value)
			{
				case AnalogOutputValue analogOutputValue:
					return ConvertToString(in analogOutputValue, in valueAndDescriptor, in doIncludeUnit, in culture);

				case BooleanValue booleanValue:
					return ConvertToString(in booleanValue, in valueAndDescriptor);
				case DigitalValue digitalValue:
					return ConvertToString(in digitalValue, valueAndDescriptor);

				case DirectionalManualFloatValue directionalManualFloatValue:
					// The directional value is converted to a ManualFloatValue so it shares that
					// formatting, including the A/M prefix.
					var newValue = (ManualFloatValue)directionalManualFloatValue;
					return ConvertToString(in newValue, in valueAndDescriptor, in doIncludeUnit, in culture);

				case ManualFloatValue manualFloatValue:
					return ConvertToString(in manualFloatValue, in valueAndDescriptor, in doIncludeUnit, in culture);
				case FloatValue floatValue:
					return ConvertToString(in floatValue, in valueAndDescriptor, in doIncludeUnit, in culture);

				case IntValue intValue:
					return ConvertToString(in intValue, in valueAndDescriptor, in doIncludeUnit, in culture);
				case UnsignedIntValue unsignedIntValue:
					return ConvertToString(in unsignedIntValue, in valueAndDescriptor, in doIncludeUnit, in culture);

				case ManualStringSelectionValue manualStringSelectionValue:
					return ConvertToString(in manualStringSelectionValue, in valueAndDescriptor);
				case StringSelectionValue stringSelectionValue:
					return ConvertToString(in stringSelectionValue, in valueAndDescriptor);

				case IntTupleValue intStringPairValue:
					return ConvertToString(intStringPairValue, valueAndDescriptor);

				case IntStringPairValue intStringPairValue:
					return ConvertToString(in intStringPairValue, in valueAndDescriptor);

				case ManualOperationValue manualOpValue:
					return ConvertToString(in manualOpValue, valueAndDescriptor);

				case ModuleConfigurationValue moduleConfigValue:
					return ConvertToString(in moduleConfigValue, valueAndDescriptor);

				case TextValue textValue:
					return ConvertToString(in textValue, in valueAndDescriptor);

				case StringValue stringValue:
					return ConvertToString(in stringValue, in valueAndDescriptor, in doIncludeUnit);

				case PointOfTimeValue pointOfTimeValue:
					return ConvertToString(in pointOfTimeValue, in valueAndDescriptor, in doIncludeUnit, in culture);

				case DateTimeValue dateTimeValue:
					return ConvertToString(in dateTimeValue, in valueAndDescriptor, in culture);

				// Point arrays have no text form and show nothing.
				case PointArrayValue _:
					return string.Empty;

				// Value types without an overload show TXT_NO_VALUE rather than throwing.
				default:
					return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// Formats an analog output as mode prefix, space, then value, for example "M 42", or "A 42
		/// %" with a unit. The value uses the culture's integer formatting without group
		/// separators.
		/// </summary>
		private static string ConvertToString(in AnalogOutputValue analogOutputValue,
			in ValueAndDescriptor valueAndDescriptor, in bool doIncludeUnit, in System.Globalization.CultureInfo culture)
		{
			if (!(valueAndDescriptor.ValueDescriptor is AnalogOutputValueDescriptor) &&
				!(valueAndDescriptor.ValueDescriptor is StringValueDescriptor))
			{
				return TXT_NO_VALUE;
			}

			string prefix = analogOutputValue.ValueMode switch
			{
				ValueMode.Automatic => "A",
				ValueMode.Manual => "M",
				ValueMode.Undefined => string.Empty,
				_ => string.Empty,
			};
			if (doIncludeUnit)
			{
				ITextId unitTextId = valueAndDescriptor.ValueDescriptor.UnitTextId;
				CacheKey cacheKey = valueAndDescriptor.CacheKey;
				string unit = GetString(in unitTextId, in cacheKey);
				// The unit is appended only when the lookup returned text; a missing unit id or a
				// default cache key gives the short form.
				if (unit.Length > 0)
				{
					return $"{prefix} {analogOutputValue.Value.ToString(culture)} {unit}";
				}
			}

			return prefix + " " + analogOutputValue.Value.ToString(culture);
		}

		/// <summary>
		/// The descriptor decides the wording. Boolean and string descriptors give yes/no, and
		/// digital descriptors give on/off. A string selection descriptor looks up option 0 for
		/// false or option 1 for true.
		/// </summary>
		private static string ConvertToString(in BooleanValue booleanValue, in ValueAndDescriptor valueAndDescriptor)
		{
			bool b = booleanValue.Value;

			switch (valueAndDescriptor.ValueDescriptor)
			{
				case BooleanValueDescriptor _:
				case StringValueDescriptor _:
					return b ? ViewLocalizationManager.TXT_YES : ViewLocalizationManager.TXT_NO;

				case DigitalValueDescriptor _:
					return !b ? ViewLocalizationManager.TXT_OFF : ViewLocalizationManager.TXT_ON;

				case StringSelectionValueDescriptor stringSelectionDescriptor:
					int optionKey = System.Convert.ToInt32(b, System.Globalization.CultureInfo.InvariantCulture);
					var options = stringSelectionDescriptor.PossibleValues;

					// A missing options table or a missing key 0 or 1 gives TXT_NO_VALUE, without
					// the warning that the other selection paths log.
					if (options != null
						&& options.TryGetValue(optionKey, out StringSelectionOption option))
					{
						ITextId textId = option.TextId;
						return LanguageManager.GetString(textId, valueAndDescriptor.CacheKey);
					}

					return TXT_NO_VALUE;


				default:
					return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// Here the mode prefix carries its own trailing space. An undefined mode yields the on/off
		/// text alone, while automatic mode gives "A " followed by that text.
		/// </summary>
		private static string ConvertToString(in DigitalValue digitalValue, in ValueAndDescriptor valueAndDescriptor)
		{
			if (valueAndDescriptor.ValueDescriptor is DigitalValueDescriptor ||
				valueAndDescriptor.ValueDescriptor is StringValueDescriptor)
			{
				(bool value, ValueMode mode) = digitalValue.Value;

				string valueString = value
					? ViewLocalizationManager.TXT_ON
					: ViewLocalizationManager.TXT_OFF;

				string prefix = mode switch
				{
					ValueMode.Automatic => "A ",
					ValueMode.Manual => "M ",
					ValueMode.Undefined => string.Empty,
					_ => string.Empty,
				};

				return prefix + valueString;
			}
			else
			{
				return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// Wraps the float formatting with an A/M prefix. When the float formatter rejects the
		/// descriptor, TXT_NO_VALUE is returned without a prefix, so callers still see the plain
		/// no-value marker.
		/// </summary>
		private static string ConvertToString(in ManualFloatValue manualFloatValue,
			in ValueAndDescriptor valueAndDescriptor, in bool doIncludeUnit, in System.Globalization.CultureInfo culture)
		{
			string prefix = manualFloatValue.Mode switch
			{
				ValueMode.Automatic => "A ",
				ValueMode.Manual => "M ",
				ValueMode.Undefined => string.Empty,
				_ => string.Empty,
			};
			string stringValue =
				ConvertToString(manualFloatValue as FloatValue, valueAndDescriptor, doIncludeUnit, culture);
			return !TXT_NO_VALUE.Equals(stringValue, System.StringComparison.Ordinal) ? prefix + stringValue : TXT_NO_VALUE;
		}

		/// <summary>
		/// The decimal count comes from a double-typed numeric descriptor when that count is 0 or
		/// more. Integer-typed numeric descriptors use 2 decimals. A descriptor that matches
		/// neither yields TXT_NO_VALUE.
		/// </summary>
		private static string ConvertToString(in FloatValue floatValue, in ValueAndDescriptor valueAndDescriptor,
			in bool doIncludeUnit, in System.Globalization.CultureInfo culture)
		{
			int decimals;

			if (valueAndDescriptor.ValueDescriptor is INumericValueDescriptor<double> floatDescriptor &&
				floatDescriptor.Decimals >= 0)
			{
				decimals = floatDescriptor.Decimals;
			}
			else if (valueAndDescriptor.ValueDescriptor
						 is INumericValueDescriptor<int>
						 or INumericValueDescriptor<long>
						 or INumericValueDescriptor<UInt64>)
			{
				decimals = DEFAULT_FLOAT_FORMAT_DIGITS;
			}
			else
			{
				return TXT_NO_VALUE;
			}

			// Math.Round accepts at most 15 fractional digits and throws beyond that, so larger
			// descriptor settings are capped. The same cap then applies to the format string.
			if (decimals > 15)
			{
				decimals = 15;
			}
			// The value is rounded here with away-from-zero midpoints, then the "N" format prints
			// exactly that many decimals with group separators. For example, 1234.5 with 2
			// decimals gives "1,234.50" in en-US.
			double rounded = System.Math.Round(floatValue.AsTrendValue, decimals, FLOAT_VALUE_MIDPOINT_ROUNDING);
			string decimalsFormat = NUMBER_FORMAT + decimals.ToString();

			if (doIncludeUnit)
			{
				ITextId unitTextId = valueAndDescriptor.ValueDescriptor.UnitTextId;
				CacheKey cacheKey = valueAndDescriptor.CacheKey;
				string unit = GetString(in unitTextId, in cacheKey);
				if (!string.IsNullOrEmpty(unit))
				{
					return rounded.ToString(decimalsFormat, culture) + " " + unit;
				}
			}

			return rounded.ToString(decimalsFormat, culture);
		}

		/// <summary>
		/// Integer values follow the descriptor. Numeric and string descriptors print the number
		/// with group separators and no decimals, for example 12345 as "12,345" in en-US. Other
		/// descriptors rewrap the value as another value type and reuse that type's formatter.
		/// </summary>
		private static string ConvertToString(in IntValue intValue, in ValueAndDescriptor valueAndDescriptor,
			in bool doIncludeUnit, in System.Globalization.CultureInfo culture)
		{
			switch (valueAndDescriptor.ValueDescriptor)
			{
				case IntValueDescriptor _:
				case UnsignedIntValueDescriptor _:
				case StringValueDescriptor _:
					double doubleValue = intValue.Value;
					const string NUMBER_FORMAT_FLOAT = "N0";
					string value = doubleValue.ToString(NUMBER_FORMAT_FLOAT, culture);

					if (doIncludeUnit)
					{
						ITextId unitTextId = valueAndDescriptor.ValueDescriptor.UnitTextId;
						CacheKey cacheKey = valueAndDescriptor.CacheKey;
						var unit = GetString(in unitTextId, in cacheKey);
						if (!string.IsNullOrEmpty(unit))
						{
							return value + " " + unit;
						}
					}

					return value;

				case FloatValueDescriptor floatValueDescriptor:
					// A float descriptor rewraps the integer as a FloatValue in a new pair, so the
					// float formatter applies the descriptor's decimal count and unit.
					var floatValue = new FloatValue(intValue.Id, intValue.Timestamp, (double)intValue.Value,
						false, FloatType.Undefined);
					var floatValueAndDescriptor = new ValueAndDescriptor(floatValueDescriptor,
						valueAndDescriptor.CacheKey,
						floatValue);

					return ConvertToString(floatValue, floatValueAndDescriptor, doIncludeUnit, culture);

				// The integer is passed on as the minute count that the point-of-time formatter
				// renders as a clock time.
				case PointOfTimeValueDescriptor _:
					var pointOfTimeValue =
						new PointOfTimeValue(intValue.Id, intValue.Timestamp, (int)intValue.Value, intValue.IsEditable);
					return ConvertToString(pointOfTimeValue, valueAndDescriptor, doIncludeUnit, culture);


				// Digital and manual operation descriptors show on/off, and any non-zero integer
				// counts as on.
				case DigitalValueDescriptor _:
				case ManualOperationValueDescriptor _:
					bool inRange = System.Convert.ToBoolean(intValue.Value);

					return !inRange ? ViewLocalizationManager.TXT_OFF : ViewLocalizationManager.TXT_ON;

				case BooleanValueDescriptor _:
					bool b = System.Convert.ToBoolean(intValue.Value);

					return !b ? ViewLocalizationManager.TXT_NO : ViewLocalizationManager.TXT_YES;

				case StringSelectionValueDescriptor stringSelectionDescriptor:
					// Convert.ToInt32 throws on values outside int range, and the public wrapper
					// then logs and shows TXT_NO_VALUE. A key with no option logs a warning and
					// shows the invalid-value text, a colon and the key.
					int optionKey = System.Convert.ToInt32(intValue.Value);
					var options = stringSelectionDescriptor.PossibleValues;

					if (options != null
						&& options.TryGetValue(optionKey, out StringSelectionOption option))
					{
						ITextId textId = option.TextId;
						return LanguageManager.GetString(textId, valueAndDescriptor.CacheKey);
					}
					else
					{
						Logger.Default()
							.Warn(
								$"Tried to represent the value for a string selection value ({intValue.Id}), but the associated option text (index {optionKey}) was not available.");
						return InvalidValueString(optionKey);
					}

				case AnalogOutputValueDescriptor _:
					// The integer becomes an automatic-mode analog output, so the result carries
					// the "A" prefix.
					int value2 = System.Convert.ToInt32(intValue.Value);
					var analogOutputValue = new AnalogOutputValue(intValue.Id, intValue.Timestamp, value2,
						ValueMode.Automatic, false);
					var analogTextValueAndDescriptor = new ValueAndDescriptor(valueAndDescriptor.ValueDescriptor,
						valueAndDescriptor.CacheKey, analogOutputValue);
					return ConvertToString(analogOutputValue, analogTextValueAndDescriptor, doIncludeUnit, culture);


				default:
					return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// Mirrors the IntValue formatter case by case for unsigned values. Narrowing to int throws
		/// for values above int range, and the public wrappers log these and show TXT_NO_VALUE.
		/// </summary>
		private static string ConvertToString(in UnsignedIntValue unsignedIntValue,
			in ValueAndDescriptor valueAndDescriptor, in bool doIncludeUnit, in System.Globalization.CultureInfo culture)
		{
			switch (valueAndDescriptor.ValueDescriptor)
			{
				case IntValueDescriptor _:
				case UnsignedIntValueDescriptor _:
				case StringValueDescriptor _:
					double doubleValue = unsignedIntValue.Value;
					const string NUMBER_FORMAT_FLOAT = "N0";
					string value = doubleValue.ToString(NUMBER_FORMAT_FLOAT, culture);

					if (doIncludeUnit)
					{
						ITextId unitTextId = valueAndDescriptor.ValueDescriptor.UnitTextId;
						CacheKey cacheKey = valueAndDescriptor.CacheKey;
						var unit = GetString(in unitTextId, in cacheKey);
						if (!string.IsNullOrEmpty(unit))
						{
							return value + " " + unit;
						}
					}

					return value;

				case FloatValueDescriptor floatValueDescriptor:
					var floatValue = new FloatValue(unsignedIntValue.Id, unsignedIntValue.Timestamp,
						(double)unsignedIntValue.Value,
						false, FloatType.Undefined);
					var floatValueAndDescriptor = new ValueAndDescriptor(floatValueDescriptor,
						valueAndDescriptor.CacheKey,
						floatValue);

					return ConvertToString(floatValue, floatValueAndDescriptor, doIncludeUnit, culture);

				case PointOfTimeValueDescriptor _:
					var pointOfTimeValue = new PointOfTimeValue(unsignedIntValue.Id, unsignedIntValue.Timestamp,
						(int)unsignedIntValue.Value,
						unsignedIntValue.IsEditable);
					return ConvertToString(pointOfTimeValue, valueAndDescriptor, doIncludeUnit, culture);

				case DigitalValueDescriptor _:
				case ManualOperationValueDescriptor _:
					bool inRange = System.Convert.ToBoolean(unsignedIntValue.Value);

					return !inRange ? ViewLocalizationManager.TXT_OFF : ViewLocalizationManager.TXT_ON;

				case BooleanValueDescriptor _:
					bool b = System.Convert.ToBoolean(unsignedIntValue.Value);

					return !b ? ViewLocalizationManager.TXT_NO : ViewLocalizationManager.TXT_YES;

				case StringSelectionValueDescriptor stringSelectionDescriptor:
					int optionKey = System.Convert.ToInt32(unsignedIntValue.Value);
					var options = stringSelectionDescriptor.PossibleValues;

					if (options != null
						&& options.TryGetValue(optionKey, out StringSelectionOption option))
					{
						ITextId textId = option.TextId;
						return LanguageManager.GetString(textId, valueAndDescriptor.CacheKey);
					}
					else
					{
						Logger.Default()
							.Warn(
								$"Tried to represent the value for a string selection value ({unsignedIntValue.Id}), but the associated option text (index {optionKey}) was not available.");
						return InvalidValueString(optionKey);
					}

				case AnalogOutputValueDescriptor _:
					int value2 = System.Convert.ToInt32(unsignedIntValue.Value);
					var analogOutputValue = new AnalogOutputValue(unsignedIntValue.Id, unsignedIntValue.Timestamp,
						value2, ValueMode.Automatic, false);
					var analogTextValueAndDescriptor = new ValueAndDescriptor(valueAndDescriptor.ValueDescriptor,
						valueAndDescriptor.CacheKey, analogOutputValue);
					return ConvertToString(analogOutputValue, analogTextValueAndDescriptor, doIncludeUnit, culture);


				default:
					return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// Resolves the selected option's localized text, after passing the raw value through
		/// Convert.ToInt32 to get the lookup key.
		/// </summary>
		private static string ConvertToString(in StringSelectionValue stringSelectionValue,
			in ValueAndDescriptor valueAndDescriptor)
		{
			if (valueAndDescriptor.ValueDescriptor is StringSelectionValueDescriptor stringSelectionDescriptor)
			{
				int optionKey = System.Convert.ToInt32(stringSelectionValue.Value);
				var options = stringSelectionDescriptor.PossibleValues;

				if (options != null
					&& options.TryGetValue(optionKey, out StringSelectionOption option))
				{
					ITextId textId = option.TextId;
					return LanguageManager.GetString(textId, valueAndDescriptor.CacheKey);
				}
				else
				{
					Logger.Default()
						.Warn(
							$"Tried to represent the value for a string selection value ({stringSelectionValue.Id}), but the associated option text (index {optionKey}) was not available.");
					return InvalidValueString(optionKey);
				}
			}
			else
			{
				return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// Works like the plain selection formatter but joins an A/M prefix with a space. Unlike
		/// the manual float path, the invalid-value fallback carries no prefix.
		/// </summary>
		private static string ConvertToString(in ManualStringSelectionValue stringSelectionValue,
			in ValueAndDescriptor valueAndDescriptor)
		{
			if (valueAndDescriptor.ValueDescriptor is StringSelectionValueDescriptor stringSelectionDescriptor)
			{
				ValueMode mode = stringSelectionValue.Mode;
				string prefix = mode switch
				{
					ValueMode.Automatic => "A",
					ValueMode.Manual => "M",
					ValueMode.Undefined => string.Empty,
					_ => string.Empty,
				};
				int optionKey = stringSelectionValue.Value;
				var options = stringSelectionDescriptor.PossibleValues;
				if (options != null
					&& options.TryGetValue(optionKey, out StringSelectionOption option))
				{
					ITextId textId = option.TextId;
					return prefix + " " + LanguageManager.GetString(textId, valueAndDescriptor.CacheKey);
				}
				else
				{
					Logger.Default()
						.Warn(
							$"Tried to represent the value for a string selection value ({stringSelectionValue.Id}), but the associated option text (index {optionKey}) was not available.");
					return InvalidValueString(optionKey);
				}
			}
			else
			{
				return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// Shows two option texts, one from each of the descriptor's two option tables, joined by a
		/// comma. If either key is missing, the fallback text lists both keys, for example "3|5".
		/// </summary>
		private static string ConvertToString(in IntTupleValue intStringPairValue,
			in ValueAndDescriptor valueAndDescriptor)
		{
			if (valueAndDescriptor.ValueDescriptor is DoubleStringSelectionValueDescriptor doubleSelectionDescriptor)
			{
				var firstOptions = doubleSelectionDescriptor.PossibleValues;
				var secondOptions = doubleSelectionDescriptor.SecondPossibleValues;
				int firstOptionKey = intStringPairValue.Value.Item1;
				int secondOptionKey = intStringPairValue.Value.Item2;

				if (firstOptions.TryGetValue(firstOptionKey, out StringSelectionOption firstOption) &&
					secondOptions.TryGetValue(secondOptionKey, out StringSelectionOption secondOption))
				{
					ITextId firstTextId = firstOption.TextId;
					ITextId secondTextId = secondOption.TextId;

					string firstText = LanguageManager.GetString(firstTextId, valueAndDescriptor.CacheKey);
					string secondText = LanguageManager.GetString(secondTextId, valueAndDescriptor.CacheKey);

					return $"{firstText}, {secondText}";
				}
				else
				{
					Logger.Default()
						.Warn(
							$"Tried to represent the value for a double string selection value ({intStringPairValue.Id}), but the associated option text (index {firstOptionKey} and {secondOptionKey}) was at least for one option not available.");
					return InvalidValueString($"{firstOptionKey}|{secondOptionKey}");
				}
			}
			else
			{
				return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// Only the text part of the pair is shown; the numeric and boolean conversions use the
		/// integer part instead.
		/// </summary>
		private static string ConvertToString(in IntStringPairValue intStringPairValue,
			in ValueAndDescriptor valueAndDescriptor)
		{
			if (valueAndDescriptor.ValueDescriptor is IntStringPairValueDescriptor)
			{
				return intStringPairValue.StringValue;
			}
			else
			{
				return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// The boolean state shows as on/off for manual operation, digital and string descriptors.
		/// </summary>
		private static string ConvertToString(in ManualOperationValue manualOpValue,
			in ValueAndDescriptor valueAndDescriptor)
		{
			switch (valueAndDescriptor.ValueDescriptor)
			{
				case ManualOperationValueDescriptor _:
				case DigitalValueDescriptor _:
				case StringValueDescriptor _:
					bool on = manualOpValue.Value;
					return !on ? ViewLocalizationManager.TXT_OFF : ViewLocalizationManager.TXT_ON;

				default:
					return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// Known port configurations are checked in this order and map to fixed localized texts.
		/// Any other configuration shows as module and port joined by a dot, for example module 2
		/// port 5 as "2.5".
		/// </summary>
		private static string ConvertToString(in ModuleConfigurationValue moduleConfigValue,
			in ValueAndDescriptor valueAndDescriptor)
		{
			if (valueAndDescriptor.ValueDescriptor is ModuleConfigurationValueDescriptor ||
				valueAndDescriptor.ValueDescriptor is StringValueDescriptor)
			{
				ModulePortConfiguration config = moduleConfigValue.Value;

				if (config.IsSpecialCasePumpHkp0())
				{
					return ViewLocalizationManager.TXT_MODULE_CONFIG_PUMP_HKP0;
				}
				else if (config.IsSpecialCasePump1())
				{
					return ViewLocalizationManager.TXT_MODULE_CONFIG_PUMP_1;
				}
				else if (config.IsSpecialCaseSensor1())
				{
					return ViewLocalizationManager.TXT_MODULE_CONFIG_SENSOR_1;
				}
				else if (config.IsSpecialCaseSensor2())
				{
					return ViewLocalizationManager.TXT_MODULE_CONFIG_SENSOR_2;
				}
				else if (config.IsSpecialCaseSensor3())
				{
					return ViewLocalizationManager.TXT_MODULE_CONFIG_SENSOR_3;
				}
				else
				{
					return config.Module.ToString() + "." + config.Port.ToString();
				}
			}
			else
			{
				return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// The text comes from the first non-empty source: the value's own text, then the value's
		/// default text id, then the descriptor's default text id. With none of them the result is
		/// empty, not TXT_NO_VALUE.
		/// </summary>
		private static string ConvertToString(in TextValue textValue, in ValueAndDescriptor valueAndDescriptor)
		{
			if (valueAndDescriptor.ValueDescriptor is TextValueDescriptor descriptor)
			{
				if (!string.IsNullOrEmpty(textValue.Value))
				{
					return textValue.Value;
				}
				else if (!textValue.DefaultTextId.IsNullOrEmpty())
				{
					return LanguageManager.GetString(textValue.DefaultTextId, valueAndDescriptor.CacheKey);
				}
				else if (!descriptor.DefaultTextId.IsNullOrEmpty())
				{
					return LanguageManager.GetString(
						descriptor.DefaultTextId, valueAndDescriptor.CacheKey);
				}
				else
				{
					return string.Empty;
				}
			}
			else
			{
				return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// String values appear as stored. When a unit is requested and found, it follows after a
		/// space.
		/// </summary>
		private static string ConvertToString(in StringValue stringValue, in ValueAndDescriptor valueAndDescriptor,
			in bool doIncludeUnit)
		{
			if (valueAndDescriptor.ValueDescriptor is StringValueDescriptor)
			{
				if (doIncludeUnit)
				{
					ITextId unitTextId = valueAndDescriptor.ValueDescriptor.UnitTextId;
					CacheKey cacheKey = valueAndDescriptor.CacheKey;
					var unit = GetString(in unitTextId, in cacheKey);

					if (unit.Length > 0)
					{
						return stringValue.Value + " " + unit;
					}
				}

				return stringValue.Value;
			}
			else
			{
				return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// Renders a minute count as a clock time in the culture's short time pattern, replacing
		/// the hour, minute, separator and designator tokens by hand.
		/// </summary>
		private static string ConvertToString(in PointOfTimeValue pointOfTimeValue,
			in ValueAndDescriptor valueAndDescriptor,
			in bool doIncludeUnit, in System.Globalization.CultureInfo culture)
		{
			switch (valueAndDescriptor.ValueDescriptor)
			{
				case PointOfTimeValueDescriptor _:
				case IntValueDescriptor _:
				case UnsignedIntValueDescriptor _:
				case StringValueDescriptor _:
					// Example: 810 minutes is 13:30, giving hours 13, minutes 30, hours12 1 and
					// isPM true.
					var time = System.TimeSpan.FromMinutes(pointOfTimeValue.Value);
					int hours = (int)System.Math.Floor(time.TotalHours);
					int minutes = time.Minutes;
					// The twelve-hour value maps 0 and 12 to 12, so 0 becomes 12 and 13 becomes 1.
					int hours12 = hours % 12 == 0 ? 12 : hours % 12;

					bool isPM = hours >= 12;
					System.Globalization.DateTimeFormatInfo cultureDateFormat = culture.DateTimeFormat;
					string shortTimePattern =
						cultureDateFormat.ShortTimePattern; // example for en-US: "h:mm tt", de-DE: "HH:mm"
					const char CHAR_HH = 'H';
					const char CHAR_T = 't';
					string timeSeparator = cultureDateFormat.TimeSeparator; // example for en-US: ":"
					string amDesignator = cultureDateFormat.AMDesignator; // example for en-US: "AM"
					string pmDesignator = cultureDateFormat.PMDesignator; // example for en-US: "PM"

					// Build formatted time string
					string formattedTime = shortTimePattern;

					// Manually replace some tokens with specific ones to have format-precise strings

					// insert hour value
					if (formattedTime.Contains("HH", StringComparison.Ordinal))
					{
						// The two-letter token is checked first, because replacing each single H
						// in "HH:mm" would give "1313:mm". The 24-hour tokens take precedence over
						// the 12-hour ones.
						formattedTime = formattedTime.Replace("HH", hours.ToString("D2", culture), StringComparison.Ordinal);
					}
					else if (formattedTime.Contains(CHAR_HH, StringComparison.Ordinal))
					{
						formattedTime = formattedTime.Replace(CHAR_HH.ToString(), hours.ToString(culture), StringComparison.Ordinal);
					}
					else if (formattedTime.Contains("hh", StringComparison.Ordinal))
					{
						formattedTime = formattedTime.Replace("hh", hours12.ToString("D2", culture), StringComparison.Ordinal);
					}
					else if (formattedTime.Contains('h', StringComparison.Ordinal))
					{
						// Trace for the en-US pattern "h:mm tt" at 810 minutes: h becomes 1,
						// giving "1:mm tt".
						formattedTime = formattedTime.Replace("h", hours12.ToString(culture), StringComparison.Ordinal);
					}

					// insert minutes value
					if (formattedTime.Contains("mm", StringComparison.Ordinal))
					{
						// Continuing the trace, the minutes make it "1:30 tt"; for de-DE "HH:mm"
						// the result is already "13:30".
						formattedTime = formattedTime.Replace("mm", minutes.ToString("D2", culture), StringComparison.Ordinal);
					}
					else if (formattedTime.Contains('m', StringComparison.Ordinal))
					{
						formattedTime = formattedTime.Replace("m", minutes.ToString(culture), StringComparison.Ordinal);
					}

					// insert separator
					formattedTime = formattedTime.Replace(":", timeSeparator, StringComparison.Ordinal);

					// insert AM/PM designator
					if (formattedTime.Contains(CHAR_T, StringComparison.Ordinal))
					{
						// Only patterns containing t get a designator. "tt" takes the whole
						// designator, finishing the trace as "1:30 PM", while a single t takes
						// only its first character.
						var timeDesignator = isPM ? pmDesignator : amDesignator;
						if (formattedTime.Contains("tt", StringComparison.Ordinal))
						{
							formattedTime = formattedTime.Replace("tt", timeDesignator, StringComparison.Ordinal);
						}
						else
						{
							var timeDesignatorChar = string.Empty;
							if (!string.IsNullOrEmpty(timeDesignator))
							{
								timeDesignatorChar = timeDesignator.Substring(0, 1);
							}
							formattedTime = formattedTime.Replace(CHAR_T.ToString(), timeDesignatorChar, StringComparison.Ordinal);
						}
					}

					if (doIncludeUnit)
					{
						// The unit variant wraps the time in a localized format string, with the
						// time as its only argument.
						return string.Format(
							culture,
							ViewLocalizationManager.Instance.FORMAT_TIME_VALUE_WITH_UNIT,
							formattedTime);
					}
					else
					{
						return formattedTime;
					}

				default:
					return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// The stored instant is shifted to the machine's local time, then formatted with the
		/// culture's "G" pattern (short date plus long time).
		/// </summary>
		private static string ConvertToString(in DateTimeValue dateTimeValue,
			in ValueAndDescriptor valueAndDescriptor,
			in System.Globalization.CultureInfo culture)
		{
			if (valueAndDescriptor.ValueDescriptor is DateTimeValueDescriptor)
			{
				var value = dateTimeValue.Value.LocalDateTime;
				return value.ToString("G", culture);
			}
			else
			{
				return TXT_NO_VALUE;
			}
		}

		/// <summary>
		/// Rounds the trend value to a sort priority and asks the trend line for that option's
		/// text. Math.Round rounds halves to even by default, so 2.5 gives 2 and 3.5 gives 4. A
		/// priority that cannot be resolved logs a warning and shows the invalid-value text after
		/// the number.
		/// </summary>
		private static string ToStringTrendValueStringList(in TrendLineValue trendValue,
			IStringListTrendLine trendLine)
		{
			if (trendLine == null)
			{
				Logger.Default()
					.Fatal(
						$"[ValueConversionUtil.ToStringTrendValueStringList] Tried to convert a string list value on a non-string list trendline.");
				return string.Empty;
			}

			int sortPriority = (int)System.Math.Round(trendValue.Value);

			string value = trendLine.ResolveValue(sortPriority);

			// Value could not be resolved, so build unknown display
			if (value == null)
			{
				Logger.Default()
					.Warn(
						$"[{nameof(ValueConversionUtil)}.{nameof(ToStringTrendValueStringList)}] Could not resolve string list option for value '{trendValue.Value:N1}' (as int: {sortPriority})");

				value = ViewLocalizationManager.TXT_INVALID_VALUE;
			}

			return string.Format(
				System.Globalization.CultureInfo.InvariantCulture,
				TREND_STRING_VALUE_FORMAT,
				sortPriority,
				value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static string ToStringTrendValueIntStringPair(in TrendLineValue trendValue)
		{
			// Uses the same rounding and number–text format as the string list case, but takes the
			// text from the trend value itself; a missing text shows TXT_NO_VALUE.
			int sortPriority = (int)System.Math.Round(trendValue.Value);
			string value = trendValue.StringValue ?? TXT_NO_VALUE;

			return string.Format(
				System.Globalization.CultureInfo.InvariantCulture,
				TREND_STRING_VALUE_FORMAT,
				sortPriority,
				value);
		}

		/// <summary>
		/// Central unit lookup. A null id or a default cache key returns an empty string without
		/// calling the language manager, which lets callers test for a unit by checking the
		/// result's length.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static string GetString(in ITextId textId, in CacheKey cacheKey)
		{
			if (textId == null)
			{
				return string.Empty;
			}

			if (cacheKey == default)
			{
				return string.Empty;
			}

			return LanguageManager.GetString(textId, cacheKey);
		}

		/// <summary>
		/// Converts a number in the given unit to a TimeSpan and formats it. Microseconds are
		/// divided by 1000 into milliseconds. Any unit without a branch, such as years, is logged
		/// and shows TXT_NO_VALUE.
		/// </summary>
		public static string GetDurationString(in double value, in DurationUnit originalUnit, in DurationUnit minUnit, in System.Globalization.CultureInfo culture)
		{
			System.TimeSpan timeSpan;
			if (originalUnit == DurationUnit.Milliseconds)
			{
				timeSpan = System.TimeSpan.FromMilliseconds(value);
			}
			else if (originalUnit == DurationUnit.Seconds)
			{
				timeSpan = System.TimeSpan.FromSeconds(value);
			}
			else if (originalUnit == DurationUnit.Minutes)
			{
				timeSpan = System.TimeSpan.FromMinutes(value);
			}
			else if (originalUnit == DurationUnit.Microseconds)
			{
				timeSpan = System.TimeSpan.FromMilliseconds(value / 1000.0);
			}
			else if (originalUnit == DurationUnit.Days)
			{
				timeSpan = System.TimeSpan.FromDays(value);
			}
			else if (originalUnit == DurationUnit.Hours)
			{
				timeSpan = System.TimeSpan.FromHours(value);
			}
			else
			{
				Logger.Default().Error($"Called {nameof(GetDurationString)} with an invalid unit ${originalUnit}.");
				return TXT_NO_VALUE;
			}

			return GetDurationString(timeSpan, in minUnit, in culture);
		}

		/// <summary>
		/// Builds a comma-separated list from years down to the minimum unit. Each Append helper
		/// writes its part and returns the remainder for the next one, and parts with a zero count
		/// are skipped. Example: 1 day, 1 hour, 1 minute and 1 second with minUnit Seconds skips
		/// years, then writes one part each for day, hour, minute and second.
		/// </summary>
		public static string GetDurationString(System.TimeSpan timeSpan, in DurationUnit minUnit, in System.Globalization.CultureInfo culture)
		{
			var sb = new System.Text.StringBuilder();
			bool isNegative = false;
			bool canAppend = true;

			// Negative spans are formatted as positive and get a leading minus at the end. For
			// example, -90 seconds with minUnit Seconds shows as "-1" and the minute text, then ",
			// 30" and the second text.
			if (timeSpan.TotalMilliseconds < 0)
			{
				isNegative = true;
				timeSpan = System.TimeSpan.FromMilliseconds(-1 * timeSpan.TotalMilliseconds);
			}

			timeSpan = AppendYears(in timeSpan, ref sb, in culture);

			// Days or hours as minimum unit are shown with a fraction and take up the whole
			// remainder. Minutes, seconds or milliseconds as minimum stop the chain after a whole
			// count, so the finer remainder is dropped. Any other minimum lets every unit down to
			// microseconds through.
			bool isMinUnit = minUnit == DurationUnit.Days;
			timeSpan = AppendDays(in timeSpan, ref sb, in isMinUnit, in culture);
			if (isMinUnit)
			{
				canAppend = false;
			}

			if (canAppend)
			{
				isMinUnit = minUnit == DurationUnit.Hours;
				canAppend = !isMinUnit;
				timeSpan = AppendHours(in timeSpan, ref sb, in isMinUnit, in culture);
			}

			if (canAppend)
			{
				canAppend = minUnit != DurationUnit.Minutes;
				timeSpan = AppendMinutes(in timeSpan, ref sb, in culture);
			}

			if (canAppend)
			{
				canAppend = minUnit != DurationUnit.Seconds;
				timeSpan = AppendSeconds(in timeSpan, ref sb, in culture);
			}

			if (canAppend)
			{
				canAppend = minUnit != DurationUnit.Milliseconds;
				timeSpan = AppendMilliseconds(in timeSpan, ref sb, in culture);
			}

			if (canAppend)
			{
				AppendMicroseconds(in timeSpan, ref sb, in culture);
			}

			// When nothing was appended, for example 30 seconds with minUnit Minutes, the result
			// is "0" with the minimum unit's singular text.
			if (sb.Length == 0)
			{
				sb.Append(0);
				sb.Append(" ");
				var unit = GetDurationUnitString(in minUnit, true);
				sb.Append(unit);
			}

			if (isNegative && sb.Length != 0)
			{
				sb.Insert(0, '-');
			}

			return sb.ToString();
		}


		/// <summary>
		/// Only days and years have separate singular and plural texts; the other units return the
		/// same text for any count.
		/// </summary>
		private static string GetDurationUnitString(in DurationUnit unit, bool doUseSingular)
		{
			switch (unit)
			{
				case DurationUnit.Microseconds:
					return ViewLocalizationManager.TXT_UNIT_MICROSECOND;
				case DurationUnit.Milliseconds:
					return ViewLocalizationManager.TXT_UNIT_MILLISECOND;
				case DurationUnit.Seconds:
					return ViewLocalizationManager.TXT_UNIT_SECOND;
				case DurationUnit.Minutes:
					return ViewLocalizationManager.TXT_UNIT_MINUTE;
				case DurationUnit.Hours:
					return ViewLocalizationManager.TXT_UNIT_HOUR;
				case DurationUnit.Days:
					return doUseSingular ? ViewLocalizationManager.TXT_DAY : ViewLocalizationManager.TXT_DAYS;
				case DurationUnit.Years:
					return doUseSingular ? ViewLocalizationManager.TXT_YEAR : ViewLocalizationManager.TXT_YEARS;
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Counts 365-day years only, ignoring leap days. For example, 800 days gives 2 years and
		/// leaves 70 days for the day step.
		/// </summary>
		private static System.TimeSpan AppendYears(in System.TimeSpan timeSpan, ref System.Text.StringBuilder sb, in System.Globalization.CultureInfo culture)
		{
			System.TimeSpan returnTimeSpan = timeSpan;
			int value = (int)(timeSpan.TotalDays / 365);
			if (value > 0)
			{
				sb.Append(value.ToString("N0", culture));
				var unit = GetDurationUnitString(DurationUnit.Years, value == 1);
				sb.Append(" ");
				sb.Append(unit);
				returnTimeSpan = timeSpan.Subtract(System.TimeSpan.FromDays(value * 365));
			}

			return returnTimeSpan;
		}

		/// <summary>
		/// As minimum unit, days are printed with up to one decimal, and only from 0.1 days up.
		/// They use the singular text from 0.99 to 1.01 days, and the whole remainder is then
		/// subtracted, so 36 hours prints as "1.5" with the plural text. Otherwise whole days are
		/// printed and the fraction is passed on.
		/// </summary>
		private static System.TimeSpan AppendDays(in System.TimeSpan timeSpan, ref System.Text.StringBuilder sb, in bool isMinUnit, in System.Globalization.CultureInfo culture)
		{
			System.TimeSpan returnTimeSpan = timeSpan;
			if (isMinUnit)
			{
				if (timeSpan.TotalDays >= 0.1)
				{
					if (sb.Length != 0)
					{
						sb.Append(", ");
					}
					sb.Append(timeSpan.TotalDays.ToString("#,##0.#", culture));
					var unit = GetDurationUnitString(DurationUnit.Days, timeSpan.TotalDays >= 0.99 && timeSpan.TotalDays <= 1.01);
					sb.Append(" ");
					sb.Append(unit);
				}
				returnTimeSpan = timeSpan.Subtract(System.TimeSpan.FromDays(timeSpan.TotalDays));
			}
			else
			{
				int value = (int)timeSpan.TotalDays;
				if (value != 0)
				{
					if (sb.Length != 0)
					{
						sb.Append(", ");
					}
					sb.Append(value.ToString("N0", culture));
					returnTimeSpan = timeSpan.Subtract(System.TimeSpan.FromDays(value));
					var unit = GetDurationUnitString(DurationUnit.Days, value == 1);
					sb.Append(" ");
					sb.Append(unit);
				}
			}
			return returnTimeSpan;
		}

		/// <summary>
		/// Hours follow the same scheme as days but print up to two decimals, so 90 minutes as
		/// minimum unit gives "1.5"; below 0.1 hours nothing is printed.
		/// </summary>
		private static System.TimeSpan AppendHours(in System.TimeSpan timeSpan, ref System.Text.StringBuilder sb, in bool isMinUnit, in System.Globalization.CultureInfo culture)
		{
			System.TimeSpan returnTimeSpan = timeSpan;
			if (isMinUnit)
			{
				if (timeSpan.TotalHours >= 0.1)
				{
					if (sb.Length != 0)
					{
						sb.Append(", ");
					}
					sb.Append(timeSpan.TotalHours.ToString("0.##", culture));
					var unit = GetDurationUnitString(DurationUnit.Hours, timeSpan.TotalHours >= 0.99 && timeSpan.TotalHours <= 1.01);
					sb.Append(" ");
					sb.Append(unit);
				}
				returnTimeSpan = timeSpan.Subtract(System.TimeSpan.FromHours(timeSpan.TotalHours));
			}
			else
			{
				int value = (int)timeSpan.TotalHours;
				if (value != 0)
				{
					if (sb.Length != 0)
					{
						sb.Append(", ");
					}
					sb.Append(value.ToString("N0", culture));
					returnTimeSpan = timeSpan.Subtract(System.TimeSpan.FromHours(value));
					sb.Append(" ");
					var unit = GetDurationUnitString(DurationUnit.Hours, value == 1);
					sb.Append(unit);
				}
			}
			return returnTimeSpan;
		}

		/// <summary>
		/// Only whole minutes are printed, and the fraction is passed on to the seconds step;
		/// seconds and milliseconds below work the same way.
		/// </summary>
		private static System.TimeSpan AppendMinutes(in System.TimeSpan timeSpan, ref System.Text.StringBuilder sb, in System.Globalization.CultureInfo culture)
		{
			System.TimeSpan returnTimeSpan = timeSpan;
			int value = (int)timeSpan.TotalMinutes;
			if (value != 0)
			{
				if (sb.Length != 0)
				{
					sb.Append(", ");
				}
				sb.Append(value.ToString("N0", culture));
				returnTimeSpan = timeSpan.Subtract(System.TimeSpan.FromMinutes(value));
				sb.Append(" ");
				sb.Append(GetDurationUnitString(DurationUnit.Minutes, value == 1));
			}
			return returnTimeSpan;
		}

		private static System.TimeSpan AppendSeconds(in System.TimeSpan timeSpan, ref System.Text.StringBuilder sb, in System.Globalization.CultureInfo culture)
		{
			System.TimeSpan returnTimeSpan = timeSpan;
			int value = (int)timeSpan.TotalSeconds;
			if (value != 0)
			{
				if (sb.Length != 0)
				{
					sb.Append(", ");
				}
				sb.Append(value.ToString("N0", culture));
				returnTimeSpan = timeSpan.Subtract(System.TimeSpan.FromSeconds(value));
				sb.Append(" ");
				sb.Append(GetDurationUnitString(DurationUnit.Seconds, value == 1));
			}
			return returnTimeSpan;
		}

		private static System.TimeSpan AppendMilliseconds(in System.TimeSpan timeSpan, ref System.Text.StringBuilder sb, in System.Globalization.CultureInfo culture)
		{
			System.TimeSpan returnTimeSpan = timeSpan;
			// The int cast truncates toward zero, so 1.9 ms prints as 1 and leaves 0.9 ms for the
			// microsecond step.
			int value = (int)timeSpan.TotalMilliseconds;
			if (value != 0)
			{
				if (sb.Length != 0)
				{
					sb.Append(", ");
				}
				sb.Append(value.ToString("N0", culture));
				returnTimeSpan = timeSpan.Subtract(System.TimeSpan.FromMilliseconds(value));
				sb.Append(" ");
				sb.Append(GetDurationUnitString(DurationUnit.Milliseconds, value == 1));
			}
			return returnTimeSpan;
		}

		private static void AppendMicroseconds(in System.TimeSpan timeSpan, ref System.Text.StringBuilder sb, in System.Globalization.CultureInfo culture)
		{
			// The remaining milliseconds are scaled to whole microseconds and truncated, so a
			// remainder below one microsecond prints nothing.
			int value = (int)(timeSpan.TotalMilliseconds * 1000);
			if (value != 0)
			{
				if (sb.Length != 0)
				{
					sb.Append(", ");
				}
				sb.Append(value.ToString("N0", culture));
				sb.Append(" ");
				sb.Append(GetDurationUnitString(DurationUnit.Microseconds, value == 1));
			}
		}

		/// <summary>
		/// Shows the invalid-value text, a colon and the key that had no option, for example 7 or
		/// the pair "3|5".
		/// </summary>
		private static string InvalidValueString(object value) =>
	ViewLocalizationManager.TXT_INVALID_VALUE + ": " + value?.ToString();
	}
}
