/*
 * Edits a numeric parameter as a double. It supplies the numeric base class with the initial
 * value, the default, the step width, the limits and the reference limits, all derived from the
 * value and its descriptor. NaN marks "unknown" for the value and the default; for the limits it
 * is turned into an exception. GetNewValue writes the edited number back in the original concrete
 * type, rounding to Decimals for plain and limited floats.
 */
namespace Visualization.App.ViewModel.Dialog.Parameter
{
    using System;
    using Communication.Common.Values;
    using Communication.Common.Values.Concrete;
    using Communication.Common.Values.Descriptor;
    using Communication.Connection;
    using Visualization.App.Utils;

    internal class FloatParameterEditDialogViewModel : AbstractNumericParameterEditDialogViewModel<double>
    {
        /// <summary>
        /// Shared tolerance for float equality checks here and in subclasses; differences below
        /// 0.00001 count as equal.
        /// </summary>
        protected const double FLOATING_POINT_COMPARISON_TOLERANCE = 0.000_01;

        public FloatParameterEditDialogViewModel(
            IBoilerConnection connection,
            ValueAndDescriptor valueAndDescriptor,
            bool doUseForcingRequest
        ) : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
        }

        protected override double GetInitialValue(in IValue value)
        {
            // An invalid value starts the editor at NaN instead of failing; only an unconvertible
            // type throws.
            if (!value.IsValid)
            {
                Logger.Warn($"[{nameof(FloatParameterEditDialogViewModel)}.{nameof(this.GetInitialValue)}] Invalid value.");
                return double.NaN;
            }

            double numericValue;
            if (!ValueConversionUtil.TryConvertToNumericValue(in value, out numericValue))
            {
                throw new ArgumentOutOfRangeException(nameof(value), $"Value type '{value?.GetType().Name}' not supported or not implemented" +
                                                                     " for a numeric value edit dialog.");
            }

            return numericValue;
        }

        protected override double GetDefaultValue(in IValueDescriptor valueDescriptor)
        {
            if (!valueDescriptor.HasDefaultValue)
            {
                // NaN stands for "no default"; an unsupported descriptor type throws instead.
                return double.NaN;
            }

            return valueDescriptor switch
            {
                AnalogOutputValueDescriptor analogOutput => analogOutput.DefaultValue.Value,
                FloatValueDescriptor floatN => floatN.DefaultValue,
                IntValueDescriptor intN => intN.DefaultValue,
                _ => throw new ArgumentOutOfRangeException(nameof(valueDescriptor), $"Value descriptor type '{valueDescriptor.GetType().Name}'" +
                                                                                    " not supported or not implemented for a numeric" +
                                                                                    " value edit dialog.")
            };
        }

        protected override double GetValueStepWidth(in IValueDescriptor valueDescriptor)
        {
            if (valueDescriptor is INumericValueDescriptor<double> numericDescriptor)
            {
                // A step width below the tolerance (such as 0) counts as unset and is derived from
                // Decimals instead. Descriptors that are not numeric over double step by 1.
                if (numericDescriptor.StepWidth >= FLOATING_POINT_COMPARISON_TOLERANCE)
                {
                    return numericDescriptor.StepWidth;
                }
                return GetStepWidthFromDecimals(numericDescriptor.Decimals);
            }

            return 1;
        }

        protected override void GetMinAndMaxValue(in ValueAndDescriptor valueAndDescriptor, out double minValue, out double maxValue)
        {
            // NaN marks "not yet found"; the final check turns any bound still NaN into an
            // exception.
            minValue = double.NaN;
            maxValue = double.NaN;

            if (valueAndDescriptor.HasStaticLimits)
            {
                switch (valueAndDescriptor.ValueDescriptor)
                {
                    case FloatValueDescriptor floatValueDescriptor:
                        // A bound is taken only when the descriptor both declares it static and
                        // actually holds it. Integer bounds are read as long and widened to
                        // double.
                        if (floatValueDescriptor.HasStaticMinValue && floatValueDescriptor.MinValue.TryGet(out double floatMinValue))
                        {
                            minValue = floatMinValue;
                        }

                        if (floatValueDescriptor.HasStaticMaxValue && floatValueDescriptor.MaxValue.TryGet(out double floatMaxValue))
                        {
                            maxValue = floatMaxValue;
                        }
                        break;
                    case IntValueDescriptor intValueDescriptor:
                        if (intValueDescriptor.HasStaticMinValue && intValueDescriptor.MinValue.TryGet(out long intMinValue))
                        {
                            minValue = intMinValue;
                        }

                        if (intValueDescriptor.HasStaticMaxValue && intValueDescriptor.MaxValue.TryGet(out long intMaxValue))
                        {
                            maxValue = intMaxValue;
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"Value descriptor type '{valueAndDescriptor.ValueDescriptor?.GetType().Name}'" +
                                                                                           " not supported or not implemented for a numeric" +
                                                                                           " value edit dialog.");
                }
            }

            if (valueAndDescriptor.HasReferencedLimits)
            {
                // Referenced limits are written after the static ones into the same outputs. Where
                // both kinds exist, each present reference value replaces the static bound.
                if (valueAndDescriptor.TryGetReferencedLimits(out var minReferenceValue, out var maxReferenceValue))
                {
                    if (minReferenceValue != null)
                    {
                        ValueConversionUtil.TryConvertToNumericValue(in minReferenceValue, out minValue);
                    }

                    if (maxReferenceValue != null)
                    {
                        ValueConversionUtil.TryConvertToNumericValue(in maxReferenceValue, out maxValue);
                    }
                }
            }

            // Both bounds are required, so a parameter with only a minimum, or none at all, cannot
            // open this dialog.
            if (double.IsNaN(minValue) || double.IsNaN(maxValue))
            {
                throw new Exception("Failed to set minimum and/or maximum value!");
            }
        }

        protected override bool GetActualTypeMinAndMaxValue(in ValueAndDescriptor valueAndDescriptor, out double minValue, out double maxValue, out string formattedValueRange)
        {
            switch (valueAndDescriptor.Value)
            {
                // Single-precision floats are bounded by the float range. Every other value uses
                // the double range, so this always reports a range.
                case FloatValue floatValue when floatValue.FloatType == FloatType.Float:
                    minValue = float.MinValue;
                    maxValue = float.MaxValue;
                    formattedValueRange = "Float";
                    return true;

                default:
                    minValue = double.MinValue;
                    maxValue = double.MaxValue;
                    formattedValueRange = "Double";
                    return true;
            }
        }

        protected override bool GetMinAndMaxRefValue(in ValueAndDescriptor valueAndDescriptor,
                                                     in double minValue,
                                                     in double maxValue,
                                                     out double minRefValue,
                                                     out double maxRefValue)
        {
            minRefValue = double.NaN;
            maxRefValue = double.NaN;

            if (valueAndDescriptor.Value is LimitedFloatValue limitedFloatValue)
            {
                // A missing reference bound falls back to the passed limit; for example, a null
                // MinRefValue with minValue 0 yields 0. Only limited float values have reference
                // bounds.
                minRefValue = limitedFloatValue.MinRefValue ?? minValue;
                maxRefValue = limitedFloatValue.MaxRefValue ?? maxValue;
                return true;
            }

            return false;
        }

        protected override bool TryGetSpecialFormattedValueString(double numericValue, out string formattedString)
        {
            // The float extremes are checked first, then the infinities, then the double extremes.
            // At magnitudes around 3.4e38 and 1.8e308, the 0.00001 tolerance amounts to an exact
            // match.
            if (Math.Abs(float.MinValue - numericValue) < FLOATING_POINT_COMPARISON_TOLERANCE)
            {
                formattedString = $"Float.MinValue {this.UnitString}";
                return true;
            }

            if (Math.Abs(float.MaxValue - numericValue) < FLOATING_POINT_COMPARISON_TOLERANCE)
            {
                formattedString = $"Float.MaxValue {this.UnitString}";
                return true;
            }

            if (double.IsPositiveInfinity(numericValue))
            {
                // Infinities are formatted as symbols with the unit; a difference against an
                // infinity is itself infinite, so the checks above never match them.
                formattedString = $"+∞ {this.UnitString}";
                return true;
            }

            if (double.IsNegativeInfinity(numericValue))
            {
                formattedString = $"-∞ {this.UnitString}";
                return true;
            }

            if (Math.Abs(double.MinValue - numericValue) < FLOATING_POINT_COMPARISON_TOLERANCE)
            {
                formattedString = $"Double.MinValue {this.UnitString}";
                return true;
            }

            if (Math.Abs(double.MaxValue - numericValue) < FLOATING_POINT_COMPARISON_TOLERANCE)
            {
                formattedString = $"Double.MaxValue {this.UnitString}";
                return true;
            }

            // False tells callers to use normal number formatting; the empty string is not meant
            // to be shown.
            formattedString = string.Empty;
            return false;
        }

        protected override IValue GetNewValue(Type originalValueType, string valueId)
        {
            if (originalValueType == typeof(ManualFloatValue))
            {
                // Manual float values in automatic mode carry no number. In manual mode they carry
                // EditableValue as it is, without rounding to Decimals.
                return this.ValueMode switch
                {
                    ValueMode.Automatic => ManualFloatValue.CreateAutomaticValue(valueId, DateTime.Now, isEditable: true),
                    _ => ManualFloatValue.CreateManualValue(valueId, DateTime.Now, this.EditableValue, isEditable: true)
                };
            }

            if (originalValueType == typeof(LimitedFloatValue))
            {
                // The value is rounded to Decimals, e.g. 1.2346 with Decimals 2 becomes 1.23, and
                // the current reference limits are passed along.
                return new LimitedFloatValue(valueId,
                                             DateTime.Now,
                                             Math.Round(this.EditableValue, this.Decimals),
                                             isEditable: true,
                                             this.MinRefValue,
                                             this.MaxRefValue);
            }

            // Any other unmatched type is logged and still written as a plain FloatValue.
            if (originalValueType != typeof(FloatValue))
            {
                Logger.Warn($"[{nameof(FloatParameterEditDialogViewModel)}.{nameof(this.GetNewValue)}] Original value type: {originalValueType.Name}");
            }

            // Default
            return new FloatValue(valueId,
                                  DateTime.Now,
                                  Math.Round(this.EditableValue, this.Decimals),
                                  isEditable: true);
        }

        private static double GetStepWidthFromDecimals(int decimals)
        {
            // Zero or negative decimals give whole-number steps.
            if (decimals <= 0)
            {
                return 1;
            }

            double stepWidth = 1;
            // Divides by ten once per decimal, e.g. 3 decimals give 1, then 0.1, then 0.01, then
            // 0.001 (to floating-point precision).
            for (int i = 0; i < decimals; i++)
            {
                stepWidth /= 10;
            }

            return stepWidth;
        }
    }
}
