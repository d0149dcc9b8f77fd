/*
 * Extends the counter row with a percentage showing where the current value sits between a minimum
 * and a maximum. The bounds are read once in the constructor from the descriptor's static limits,
 * and only int, unsigned int and float descriptors are handled. ProgressValue is computed on each
 * read and is never stored. Every change to the value, MinValue or MaxValue raises a ProgressValue
 * notification so that bindings read it again.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

using Communication.Common.Values;
using Communication.Common.Values.Descriptor;

using Visualization.App.Utils;

using System.Windows;

namespace Visualization.App.ViewModel.SubContent.Diagnosis.Counters
{
    internal class CounterValueWithProgressViewModel : CounterValueViewModel
    {
        /// <summary>
        /// The min and max setters treat a difference smaller than this as no change, so nearly
        /// equal doubles raise no notifications.
        /// </summary>
        private const double FLOATING_POINT_TOLERANCE = 0.000001;

        private double _backingFieldMaxValue;
        private double _backingFieldMinValue;

        public CounterValueWithProgressViewModel(ValueAndDescriptor valueAndDescriptor) : base(valueAndDescriptor)
        {
            // Runs after the base constructor. Both bounds start at 0, so if neither limit is
            // static the range stays 0 and ProgressValue is always 0.
            SetMinMaxValues(valueAndDescriptor.ValueDescriptor);
        }

        public double ProgressValue
        {
            get
            {
                var maxValue = MaxValue;
                var minValue = MinValue;
                var range = maxValue - minValue;
                // A zero range would divide by zero, and a missing value has no position, so both
                // cases report 0. A reversed range (min greater than max) is not rejected; it
                // gives a negative range, and the clamp below then pulls the result to 0 or 100.
                if (range == 0 || ValueInfo.Value == null)
                {
                    return 0;
                }

                if (!ValueConversionUtil.TryConvertToNumericValue(ValueInfo.Value, out double currentValue))
                {
                    Logger.Warn(
                        $"Failed to convert to numeric value ({ValueConversionUtil.ToString(ValueInfo, CultureInfo.InvariantCulture)})");
                    return 0;
                }
                
                // Linear mapping onto 0 to 100. For example, with MinValue 0, MaxValue 200 and a
                // value of 50, the result is (50 - 0) * 100 / 200 = 25.
                var progress = (currentValue - minValue) * 100 / range;

                // Normally MinValue, MaxValue and Value should be fine, but this guarantees they will always stay in range.
                if (progress < 0)
                {
                    progress = 0;
                }
                else if (progress > 100)
                {
                    progress = 100;
                }

                return progress;
            }
        }

        public double MaxValue
        {
            get => _backingFieldMaxValue;

            set
            {
                // For example, setting 10.0000001 while 10 is held changes nothing and raises
                // nothing.
                if (Math.Abs(_backingFieldMaxValue - value) < FLOATING_POINT_TOLERANCE) return;
                _backingFieldMaxValue = value;
                RaisePropertyChanged(nameof(MaxValue));
                RaisePropertyChanged(nameof(ProgressValue));
            }
        }

        public double MinValue
        {
            get => _backingFieldMinValue;

            set
            {
                if (Math.Abs(_backingFieldMinValue - value) < FLOATING_POINT_TOLERANCE) return;
                _backingFieldMinValue = value;
                RaisePropertyChanged(nameof(MinValue));
                RaisePropertyChanged(nameof(ProgressValue));
            }
        }

        public override void UpdateValue(IReadOnlyList<IValue> values)
        {
            // The base method may return without any change, but ProgressValue is raised
            // regardless because it depends on the value.
            base.UpdateValue(values);
            RaisePropertyChanged(nameof(ProgressValue));
        }

        public override void ResetValue()
        {
            base.ResetValue();
            RaisePropertyChanged(nameof(ProgressValue));
        }

        /// <summary>
        /// A descriptor type other than the three matched leaves that bound at 0 without a warning.
        /// A non-static bound is only logged and also stays 0.
        /// </summary>
        private void SetMinMaxValues(IValueDescriptor valueDescriptor)
        {
            // Get MinValue
            if (valueDescriptor.HasStaticMinValue)
            {
                switch (valueDescriptor)
                {
                    case IntValueDescriptor signedIntDescriptor:
                        signedIntDescriptor.MinValue.Get(out long minIntValue);
                        MinValue = minIntValue;
                        break;

                    case UnsignedIntValueDescriptor unsignedIntDescriptor:
                        unsignedIntDescriptor.MinValue.Get(out ulong minUIntValue);
                        // The ulong limit converts implicitly to double, so limits above 2^53 may
                        // lose precision.
                        MinValue = minUIntValue;
                        break;

                    case FloatValueDescriptor floatDescriptor:
                        floatDescriptor.MinValue.Get(out double minFloatValue);
                        MinValue = minFloatValue;
                        break;
                }
            }
            else
            {
                Logger.Warn("Counter values with progress with non-static min value is not supported yet.");
            }

            // Get the MaxValue
            if (valueDescriptor.HasStaticMaxValue)
            {
                // Mirrors the minimum lookup above, for the static maximum.
                switch (valueDescriptor)
                {
                    case IntValueDescriptor signedIntDescriptor:
                        signedIntDescriptor.MaxValue.Get(out long maxIntValue);
                        MaxValue = maxIntValue;
                        break;

                    case UnsignedIntValueDescriptor unsignedIntDescriptor:
                        unsignedIntDescriptor.MaxValue.Get(out ulong maxUIntValue);
                        MaxValue = maxUIntValue;
                        break;

                    case FloatValueDescriptor floatDescriptor:
                        floatDescriptor.MaxValue.Get(out double maxFloatValue);
                        MaxValue = maxFloatValue;
                        break;
                }
            }
            else
            {
                Logger.Warn("Counter values with progress with non-static max value is not supported yet.");
            }
        }
    }
}
