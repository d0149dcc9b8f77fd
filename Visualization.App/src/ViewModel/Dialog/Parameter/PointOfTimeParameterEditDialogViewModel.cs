/*
 * Edits a point-of-time parameter held as an integer count of minutes, where 0 to 1440 covers
 * 00:00 to 24:00. The constructor fixes a slider range (MinValue/MaxValue) from static and
 * referenced limits, and a separate manual input range that widens to the full data-type range for
 * Developer permission or higher. EditableValue and SliderEditableValue keep each other in step.
 * The slider is clamped to MinValue/MaxValue, while the typed value may go beyond them as far as
 * the manual range allows. ValueDifference tracks the change from the received value and is shown
 * as a signed duration. IDataErrorInfo validation checks EditableValue against both ranges and
 * updates IsInputValid, and GetNewValue wraps EditableValue into a new PointOfTimeValue.
 */
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Connection;
using System;
using System.ComponentModel;
using MaterialDesignThemes.Wpf;
using Visualization.App.Utils;
using Visualization.App.Model.Common.Localization;
using System.Globalization;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    internal class PointOfTimeParameterEditDialogViewModel : AbstractParameterEditDialogViewModel, IDataErrorInfo
    {
        private const int DATA_TYPE_MIN_VALUE = 0;
        /// <summary>
        /// 1440 minutes is 24 hours, matching the "00:00 - 24:00" hint shown for the extended
        /// range.
        /// </summary>
        private const int DATA_TYPE_MAX_VALUE = 1440;
        /// <summary>
        /// Slider changes smaller than this are ignored: with 600 stored, 600.5 differs by 0.5 and
        /// is dropped, while 601 differs by 1 and is applied, so whole-minute steps always pass.
        /// </summary>
        private const double COMPARE_PRECISION = 0.9;
        private int _editableValue;

        public PointOfTimeParameterEditDialogViewModel(IBoilerConnection connection,
                                                       ValueAndDescriptor valueAndDescriptor,
                                                       bool doUseForcingRequest) : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            // With limits, the slider and manual ranges both start from the descriptor limits;
            // without them, both span the full 0 to 1440 data-type range.
            if (valueAndDescriptor.HasLimits)
            {
                GetMinAndMaxValue(valueAndDescriptor, out var minValue, out var maxValue);
                ManualInputMinValue = minValue;
                ManualInputMaxValue = maxValue;
                MinValue = minValue;
                MaxValue = maxValue;

                // This relies on the ordering of the Permission enum. Developer and higher
                // permissions get a manual range of 0 to 1440, while the slider stays inside the
                // descriptor limits.
                if (connection.StatusInfo.CurrentPermission >= Communication.Common.Api.Requests.Permission.Developer)
                {
                    ManualInputMinValue = DATA_TYPE_MIN_VALUE;
                    ManualInputMaxValue = DATA_TYPE_MAX_VALUE;
                    IsExtendedManualInputAllowed = true;
                    var text = ViewLocalizationManager.Instance.TXT_EXTENDED_RANGE_DEVELOPER;
                    ExtendedManualInputHint = string.Format(CultureInfo.InvariantCulture, text, "00:00 - 24:00");
                }
            }
            else
            {
                ManualInputMinValue = DATA_TYPE_MIN_VALUE;
                ManualInputMaxValue = DATA_TYPE_MAX_VALUE;
                MinValue = DATA_TYPE_MIN_VALUE;
                MaxValue = DATA_TYPE_MAX_VALUE;
            }

            // CurrentValue is assigned before EditableValue because the EditableValue setter
            // computes ValueDifference from CurrentValue. A value that is not a PointOfTimeValue
            // throws here.
            CurrentValue = GetValueAsTotalMinutes(valueAndDescriptor.Value);
            EditableValue = CurrentValue;
            // Yields 0 when the descriptor declares no default value.
            DefaultValue = GetDefaultValue(valueAndDescriptor.ValueDescriptor);
            ValueDifference = 0;
        }

        public string ExtendedManualInputHint { get; } = string.Empty;

        public bool IsExtendedManualInputAllowed { get; }

        public int EditableValue
        {
            get => _editableValue;
            set
            {
                // This equality guard also ends the round trip with the slider: the slider setter
                // assigns EditableValue, and this setter touches the slider again only if the two
                // differ by at least COMPARE_PRECISION.
                if (_editableValue == value)
                    return;
                _editableValue = value;
                RaisePropertyChanged(nameof(EditableValue));

                // The slider shows the typed value clamped to its range. For example, with
                // MinValue 360 and MaxValue 1080, typing 1200 keeps EditableValue at 1200 while
                // the slider sits at 1080.
                var newSliderValue = value;
                if (newSliderValue < MinValue)
                    newSliderValue = MinValue;
                if (newSliderValue > MaxValue)
                    newSliderValue = MaxValue;
                if (Math.Abs(_sliderEditableValue - newSliderValue) >= COMPARE_PRECISION)
                {
                    _sliderEditableValue = newSliderValue;
                    RaisePropertyChanged(nameof(SliderEditableValue));
                }
                // For example, a current value of 480 and an edited value of 510 give a difference
                // of 30.
                ValueDifference = _editableValue - CurrentValue;
            }
        }

        public int MinValue { get; }

        public int MaxValue { get; }

        public string FormattedMinValueString => GetStringFromTotalMinutes(MinValue);

        public string FormattedMaxValueString => GetStringFromTotalMinutes(MaxValue);

        private double _sliderEditableValue;
        public double SliderEditableValue
        {
            get => _sliderEditableValue;
            set
            {
                // Values dragged or bound outside the slider range are clamped before being
                // compared.
                if (value < MinValue)
                    value = MinValue;
                if (value > MaxValue)
                    value = MaxValue;
                if (Math.Abs(_sliderEditableValue - value) < COMPARE_PRECISION)
                    return;
                _sliderEditableValue = value;
                RaisePropertyChanged(nameof(SliderEditableValue));
                // The fractional slider position is rounded to whole minutes, so 612.7 becomes
                // 613.
                EditableValue = (int)Math.Round(value);
            }
        }

        public int ManualInputMinValue { get; }

        public int ManualInputMaxValue { get; }

        public int DefaultValue { get; }

        public string FormattedDefaultValueString => GetStringFromTotalMinutes(DefaultValue);

        public int CurrentValue { get; }

        public string FormattedCurrentValueString => GetStringFromTotalMinutes(CurrentValue);

        private int _valueDifference;
        public int ValueDifference
        {
            get => _valueDifference;
            private set
            {
                if (_valueDifference == value)
                    return;
                _valueDifference = value;
                RaisePropertyChanged(nameof(ValueDifference));
                RaisePropertyChanged(nameof(FormattedValueDifferenceString));
            }
        }

        public string FormattedValueDifferenceString
        {
            get
            {
                var difference = ValueDifference;
                // The duration is formatted from the absolute value and the sign is added in
                // front, so zero shows with "+" and -45 shows as "-" followed by the 45-minute
                // duration.
                var formattedString = GetStringFromTotalMinutes(Math.Abs(difference), true);

                if (difference >= 0)
                    return $"+{formattedString}";

                return $"-{formattedString}";
            }
        }

        /// <summary>
        /// Without a default value, this only logs a warning and leaves the edited value unchanged.
        /// </summary>
        protected override void SetDefaultValue()
        {
            if (!HasDefaultValue)
            {
                Logger.Warn("Tried to set default value, although the value does not have a default value!");
                return;
            }
            EditableValue = DefaultValue;
        }

        protected override IValue GetNewValue(Type originalValueType, string valueId)
        {
            // The new value carries the current local time and the edited minute count under the
            // given id.
            return new PointOfTimeValue(valueId, DateTime.Now, EditableValue, true);
        }


        protected override bool VerifyIsInputValid()
        {
            // Validate also sets IsInputValid as a side effect, so calling this refreshes that
            // flag.
            return string.IsNullOrEmpty(Validate(nameof(EditableValue)));
        }

        /// <summary>
        /// Differences are formatted as a duration in minutes. Other values are wrapped in a
        /// temporary PointOfTimeValue with this dialog's descriptor and cache key, so that
        /// ToStringWithUnit formats them the same way as the parameter itself.
        /// </summary>
        private string GetStringFromTotalMinutes(int totalMinutes, bool isValueDiff = false)
        {
            if (isValueDiff)
            {
                double totalMin = totalMinutes;
                return ValueConversionUtil.GetDurationString(totalMin, Common.DurationUnit.Minutes, 
                                                             Common.DurationUnit.Minutes, ConverterCulture);
            }
            PointOfTimeValue newPointOfTimeValue = new PointOfTimeValue(ValueAndDescriptor.ValueDescriptor.Id, DateTime.Now,
                                                                        totalMinutes, true);
            ValueAndDescriptor newValueAndDescriptor = new ValueAndDescriptor(ValueAndDescriptor.ValueDescriptor,
                                                                              ValueAndDescriptor.CacheKey,
                                                                              newPointOfTimeValue);
            return ValueConversionUtil.ToStringWithUnit(newValueAndDescriptor, ConverterCulture);
        }

        private static int GetValueAsTotalMinutes(IValue value)
        {
            switch (value)
            {
                case PointOfTimeValue pointOfTimeValue:
                    return pointOfTimeValue.Value;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), $"Value type '{value?.GetType().Name}' not supported or not implemented for a point of time value edit dialog.");
            }
        }

        /// <summary>
        /// Any descriptor other than a point-of-time descriptor that declares a default value
        /// throws.
        /// </summary>
        private static int GetDefaultValue(IValueDescriptor valueDescriptor)
        {
            if (!valueDescriptor.HasDefaultValue)
                return 0;

            int dateTimeValue;
            switch (valueDescriptor)
            {
                case PointOfTimeValueDescriptor pointOfTimeValueDescriptor:
                    dateTimeValue = pointOfTimeValueDescriptor.DefaultValue.Value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(valueDescriptor), $"Value descriptor type '{valueDescriptor.GetType().Name}' not supported or not implemented for a point of time value edit dialog.");
            }
            return dateTimeValue;
        }

        /// <summary>
        /// Each bound starts at the data-type limit and falls back independently. A static limit
        /// overrides it, and a referenced limit that converts to a number overrides the static one,
        /// rounded to whole minutes. For example, a static minimum of 360 combined with a
        /// referenced maximum of 1020.4 gives a range of 360 to 1020.
        /// </summary>
        private static void GetMinAndMaxValue(in ValueAndDescriptor valueAndDescriptor, out int minValue, out int maxValue)
        {
            var tmpMinValue = DATA_TYPE_MIN_VALUE;
            var tmpMaxValue = DATA_TYPE_MAX_VALUE;

            if (valueAndDescriptor.HasStaticLimits)
            {
                switch (valueAndDescriptor.ValueDescriptor)
                {
                    case PointOfTimeValueDescriptor pointOfTimeValueDescriptor:
                        if (pointOfTimeValueDescriptor.HasStaticMinValue && pointOfTimeValueDescriptor.MinValue.TryGet(out var staticMinValue))
                            tmpMinValue = staticMinValue.Value;
                        if (pointOfTimeValueDescriptor.HasStaticMaxValue && pointOfTimeValueDescriptor.MaxValue.TryGet(out var staticMaxValue))
                            tmpMaxValue = staticMaxValue.Value;
                        break;
                    default:
                        // Reached only when static limits exist and the descriptor is not a
                        // point-of-time descriptor.
                        throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor),
                            $"Value descriptor type '{valueAndDescriptor.ValueDescriptor?.GetType().Name}' not supported or not implemented for a numeric value edit dialog.");
                }
            }

            if (valueAndDescriptor.HasReferencedLimits && valueAndDescriptor.TryGetReferencedLimits(out var referencedMinValue, out var referencedMaxValue))
            {
                if (referencedMinValue != null && ValueConversionUtil.TryConvertToNumericValue(referencedMinValue, out double doubleMinValue))
                    tmpMinValue = (int)Math.Round(doubleMinValue);
                if (referencedMaxValue != null && ValueConversionUtil.TryConvertToNumericValue(referencedMaxValue, out double doubleMaxValue))
                    tmpMaxValue = (int)Math.Round(doubleMaxValue);
            }

            minValue = tmpMinValue;
            maxValue = tmpMaxValue;
        }

        /// <summary>
        /// Only per-property errors are reported; no object-level error is ever returned.
        /// </summary>
        public string Error => null;
        /// <summary>
        /// Validates the value of the property corresponding to the passed <paramref name="columnName"/>.
        /// </summary>
        /// <param name="columnName">The name of the property to verify.</param>
        /// <returns>An error message, if the value of the corresponding property is invalid, otherwise <b>null</b> or an empty string.</returns>
        public string this[string columnName] => Validate(columnName);

        /// <summary>
        /// Validates the value of the property corresponding to the passed <paramref name="propertyName"/> and sets 
        /// <see cref="AbstractParameterEditDialogViewModel.IsInputValid"/> accordingly.
        /// </summary>
        /// <param name="propertyName">The name of the property to verify.</param>
        /// <returns>An error message, if the value of the corresponding property is invalid, otherwise <b>null</b> or an empty string.</returns>
        private string Validate(string propertyName)
        {
            string validationResult = string.Empty;
            var isInputValid = true;
            switch (propertyName)
            {
                case nameof(EditableValue):
                    // The value must lie inside the manual input range and inside 0 to 1440. For
                    // example, with limits of 360 to 1080 and no Developer permission, 300 fails,
                    // while with the extended range only values beyond 0 to 1440 fail.
                    var isNotInValidRange = ManualInputMaxValue >= EditableValue && EditableValue >= ManualInputMinValue&& EditableValue >= 0 && EditableValue <= DATA_TYPE_MAX_VALUE;
                    if (!isNotInValidRange)
                    {
                        isInputValid = false;
                        validationResult = ViewLocalizationManager.Instance.VALIDATION_INVALID_TIME_RANGE;
                    }
                    break;
            }
            // Any property name other than EditableValue returns an empty message and sets
            // IsInputValid to true.
            IsInputValid = isInputValid;
            return validationResult;
        }
    }
}
