/*
 * Edits a point-in-time parameter through several linked views of one DateTime: the full value, a
 * date picker, minutes since midnight, and a slider measured in days since the Unix epoch. The
 * EditableValue setter is the hub. Every other setter and both step commands funnel into it, and
 * it updates the slider position, the difference from the loaded value, and whether stepping up or
 * down is still possible. Limits start at the Unix epoch through DateTime.MaxValue, are replaced
 * by static descriptor limits, and are then overridden by referenced limits. Developer permission
 * widens only the manual-input range. Validation through IDataErrorInfo checks the date against
 * the limit dates and the time of day on those dates.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using ZENROVEX.MVVM.Command;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Connection;
using Communication.Common.Values.Descriptor;
using Visualization.App.Annotations;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Utils;
using Common;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    internal class DateTimeParameterEditDialogViewModel : AbstractParameterEditDialogViewModel, IDataErrorInfo
    {
        #region Constructor
        public DateTimeParameterEditDialogViewModel(IBoilerConnection connection,
                                                    ValueAndDescriptor valueAndDescriptor,
                                                    bool doUseForcingRequest)
            : base(connection,
                   valueAndDescriptor,
                   doUseForcingRequest)
        {
            // Without limits the bounds keep their initializers, Unix epoch through
            // DateTime.MaxValue.
            if (valueAndDescriptor.HasLimits)
            {
                GetMinAndMaxValue(valueAndDescriptor,
                                  out var minValue,
                                  out var maxValue);

                ManualInputMinValue = minValue;
                ManualInputMaxValue = maxValue;

                MinValue = minValue;
                MaxValue = maxValue;
                
                // Developers get a wider manual-input range. MinValue and MaxValue, which drive
                // clamping, the slider and validation, keep the descriptor limits.
                if (connection.StatusInfo.CurrentPermission >= Communication.Common.Api.Requests.Permission.Developer)
                {
                    ManualInputMinValue = DateTime.UnixEpoch;
                    ManualInputMaxValue = DateTime.MaxValue;
                    IsExtendedManualInputAllowed = true;

                    var tempString = ViewLocalizationManager.Instance.TXT_EXTENDED_RANGE_DEVELOPER;

                    // The inner range text is built by interpolation, so its dates use the current
                    // culture's short date pattern. Only the outer format call uses the invariant
                    // culture.
                    ExtendedManualInputHint = string.Format(CultureInfo.InvariantCulture, tempString,
                                                            $"{DateTime.UnixEpoch:d} - {DateTime.MaxValue:d}");
                }
            }

            // CurrentValue must be assigned before EditableValue because the setter computes
            // ValueDifference against it. The limits are set earlier for the same reason, since
            // the setter clamps and compares against them.
            CurrentValue = GetValue(valueAndDescriptor.Value!);
            // The slider field starts at 0, so this assignment moves the slider to the loaded
            // value unless that value lies within 0.9 days of the Unix epoch.
            EditableValue = CurrentValue;
            DefaultValue = GetDefaultValue(valueAndDescriptor.ValueDescriptor);
            ValueDifference = TimeSpan.Zero;
        }
        #endregion

        #region Properties

        public string ExtendedManualInputHint { get; } = string.Empty;

        public DateTime MinValue { get; } = DateTime.UnixEpoch;
        public DateTime MaxValue { get; } = DateTime.MaxValue;
        
        public DateTime ManualInputMinValue { get; } = DateTime.UnixEpoch;
        public DateTime ManualInputMaxValue { get; } = DateTime.MaxValue;
        
        public bool IsExtendedManualInputAllowed { get; }
        
        private DateTime _backingFieldEditableValue;
        
        public DateTime EditableValue
        {
            get => _backingFieldEditableValue;
            set
            {
                // Leaves without any notification when the value is unchanged.
                if (!SetBackingField(ref _backingFieldEditableValue, value)) return;
                RaisePropertyChanged(nameof(EditableValueTotalMinutes));

                // The clamped copy only positions the slider. EditableValue itself may lie outside
                // the limits, and validation catches that instead.
                var test = value;
                if (test < MinValue) test = MinValue;
                if (test > MaxValue) test = MaxValue;
                
                var tempCurrentDaysSinceUnixEpoch = test.Subtract(DateTime.UnixEpoch).TotalDays;
                // The slider and date picker are re-notified only when the day count moves by at
                // least 0.9. For example, changing the time from 10:00 to 14:00 is about 0.17
                // days, so the slider stays put.
                if(Math.Abs(_backingFieldSliderEditableValue - tempCurrentDaysSinceUnixEpoch) >= 0.9)
                {
                    _backingFieldSliderEditableValue = tempCurrentDaysSinceUnixEpoch;
                    RaisePropertyChanged(nameof(SliderEditableValue));
                    RaisePropertyChanged(nameof(EditableDateValue));
                }

                // Positive when the edit lies after the loaded value, e.g. loaded 10:00 and edited
                // 11:30 gives 01:30.
                ValueDifference = _backingFieldEditableValue - CurrentValue;

                // Compared against the limit cut to whole minutes. For example, a maximum of
                // 12:30:45 counts as 12:30, so a value at 12:30 can no longer be increased; the
                // decrease check works the same way against MinValue.
                CanIncreaseValue = EditableValue < new DateTime(MaxValue.Date.AddHours(MaxValue.Hour).AddMinutes(MaxValue.Minute).Ticks);
                CanDecreaseValue = EditableValue > new DateTime(MinValue.Date.AddHours(MinValue.Hour).AddMinutes(MinValue.Minute).Ticks);
            }
        }

        public DateTime EditableDateValue
        {
            get => EditableValue;
            set
            {
                // Takes the date from the picker but keeps the current hour and minute, dropping
                // seconds. For example, picking 5 March while editing 2 March 14:27:30 gives 5
                // March 14:27:00.
                var newValue = value.Date;
                newValue = newValue.AddHours(EditableValue.Hour);
                newValue = newValue.AddMinutes(EditableValue.Minute);
                EditableValue = newValue;
            }
        }

        public int EditableValueTotalMinutes
        {
            // Minutes since midnight, e.g. 14:30 is 870.
            get => GetTotalMinutes(EditableValue);
            set
            {
                var tempValue = EditableValue;
                try
                {
                    // Splits the minutes into hour and minute on the same date with seconds
                    // zeroed, e.g. 870 gives 14:30. A value of 1440 or more, or a negative one,
                    // makes the constructor throw; the edit is then dropped and EditableValue
                    // stays unchanged.
                    EditableValue = new DateTime(tempValue.Year, tempValue.Month, tempValue.Day, value / 60, value % 60, 0);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Slider positions are days since the Unix epoch as doubles, so the fractional part
        /// carries the time of day.
        /// </summary>
        public double SliderMinValue => MinValue.Subtract(DateTime.UnixEpoch).TotalDays;

        public double SliderMaxValue => MaxValue.Subtract(DateTime.UnixEpoch).TotalDays;

        public string FormattedMinValueString => GetFormattedValueString(MinValue);

        public string FormattedMaxValueString => GetFormattedValueString(MaxValue);

        
        private double _backingFieldSliderEditableValue;
        
        // Nur um Flirren von Wert und Slider bzw. eventuelle Rundungsfehler zu vermeiden
        public double SliderEditableValue
        {
            get => _backingFieldSliderEditableValue;
            set
            {
                try
                {
                    // A fractional day count sets the time as well, e.g. a count ending in .5
                    // lands at noon. A count beyond the DateTime range makes AddDays throw, and
                    // the move is ignored.
                    var temp = DateTime.UnixEpoch.AddDays(value);
                    if (temp < MinValue) temp = MinValue;
                    if (temp > MaxValue) temp = MaxValue;

                    // Slider moves smaller than 0.9 days are ignored.
                    if(Math.Abs(_backingFieldSliderEditableValue - value) < 0.9) return;
                    // The raw slider value is stored before EditableValue is assigned, so that
                    // setter finds the slider already in place and does not notify it again. Only
                    // when clamping moved the date by at least 0.9 days does the setter snap the
                    // slider back to the limit.
                    _backingFieldSliderEditableValue = value;
                    RaisePropertyChanged(nameof(SliderEditableValue));
                    EditableValue = temp;
                }
                catch (Exception) { }
            }
        }

        public DateTime DefaultValue { get; }

        public string FormattedDefaultValueString => GetFormattedValueString(DefaultValue);

        public DateTime CurrentValue { get; }

        /// <summary>
        /// The loaded value in slider units, so it can be marked on the same scale as
        /// SliderEditableValue.
        /// </summary>
        public double CurrentSliderValue => CurrentValue.Subtract(DateTime.UnixEpoch).TotalDays;

        public string FormattedCurrentValueString => GetFormattedValueString(CurrentValue);

        private TimeSpan _backingFieldValueDifference;
        
        public TimeSpan ValueDifference
        {
            get => _backingFieldValueDifference;
            private set
            {
                if (SetBackingField(ref _backingFieldValueDifference, value))
                {
                    RaisePropertyChanged(nameof(FormattedValueDifferenceString));
                }
            }
        }

        public string FormattedValueDifferenceString
        {
            get
            {
                var value = ValueDifference;
                var unit = DurationUnit.Minute;
                // The difference is formatted with minutes passed as the unit, using the base
                // class's ConverterCulture.
                return ValueConversionUtil.GetDurationString(value, in unit,
                                               ConverterCulture);
            }
        }
        
        /// <summary>
        /// Starts true. The constructor's first EditableValue assignment recomputes both flags from
        /// the limits.
        /// </summary>
        private bool _backingFieldCanIncreaseValue = true;

        public bool CanIncreaseValue
        {
            get => _backingFieldCanIncreaseValue;
            private set => SetBackingField(ref _backingFieldCanIncreaseValue, value);
        }
        
        private bool _backingFieldCanDecreaseValue = true;

        public bool CanDecreaseValue
        {
            get => _backingFieldCanDecreaseValue;
            private set => SetBackingField(ref _backingFieldCanDecreaseValue, value);
        }
        
        private bool _backingFieldDoShowCalendarWidget;

        public bool DoShowCalendarWidget
        {
            get => _backingFieldDoShowCalendarWidget;
            private set => SetBackingField(ref _backingFieldDoShowCalendarWidget, value);
        }

        private IAsyncCommand? _backingFieldIncreaseCommand;

        public IAsyncCommand IncreaseCommand
        {
            // Created on first access and cached, so every read returns the same command instance.
            get => _backingFieldIncreaseCommand ??= new AsyncCommand(() =>
                                                                     {
                                                                         if (!CanIncreaseValue) return;
                                                                         var newTempValue = EditableValue;
                                                                         // Steps a whole day while the date is before
                                                                         // MaxValue's date, otherwise one minute, then
                                                                         // clamps. For example, with a maximum of 10 May
                                                                         // 18:00, the value 9 May 20:00 becomes 10 May 20:00
                                                                         // and is clamped to 18:00.
                                                                         var temp = newTempValue.Date < MaxValue.Date
                                                                                        ? newTempValue.AddDays(1.0)
                                                                                        : newTempValue.AddMinutes(1.0);
                                                                         if (temp > MaxValue) temp = MaxValue;
                                                                         EditableValue = temp;
                                                                     },
                                                                     this);
        }
        
        private IAsyncCommand? _backingFieldDecreaseCommand;

        public IAsyncCommand DecreaseCommand
        {
            get => _backingFieldDecreaseCommand ??= new AsyncCommand(() =>
                                                                     {
                                                                         if (!CanDecreaseValue) return;
                                                                         var newTempValue = EditableValue;
                                                                         // On MaxValue's date with a time other than midnight
                                                                         // it steps back one minute; elsewhere it steps back
                                                                         // a day while the date is after MinValue's date, and
                                                                         // otherwise one minute. For example, with a maximum
                                                                         // on 10 May, 10 May 18:00 becomes 17:59, while 9 May
                                                                         // 18:00 becomes 8 May 18:00 if MinValue's date is
                                                                         // earlier.
                                                                         var temp = newTempValue.Date == MaxValue.Date && (newTempValue.Hour != 0 || newTempValue.Minute != 0) 
                                                                                        ? newTempValue.AddMinutes(-1.0)
                                                                                        :newTempValue.Date > MinValue.Date 
                                                                                            ? newTempValue.AddDays(-1.0)
                                                                                            : newTempValue.AddMinutes(-1.0);
                                                                         if (temp < MinValue) temp = MinValue;
                                                                         EditableValue = temp;
                                                                     },
                                                                     this);
        }

        private IAsyncCommand? _backingFieldToggleCalendarWidgetCommand;

        public IAsyncCommand ToggleCalendarWidgetCommand
        {
            get => _backingFieldToggleCalendarWidgetCommand ??= new AsyncCommand(() =>
                                                                                 {
                                                                                     DoShowCalendarWidget = !DoShowCalendarWidget;
                                                                                 },
                                                                                 this);
        }

        #endregion

        protected override void SetDefaultValue()
        {
            // HasDefaultValue comes from the base class. The reset goes through the EditableValue
            // setter, so the slider, the difference and the step flags follow.
            if (!HasDefaultValue)
            {
                Logger.Warn("Tried to set default value, although the value does not have a default value!");
                return;
            }
            EditableValue = DefaultValue;
        }

        protected override IValue GetNewValue(Type originalValueType,
                                              string valueId)
        {
            // The offset is taken from EditableValue's kind, which for values converted with
            // LocalDateTime is local time.
            return new DateTimeValue(valueId,
                                     DateTime.Now,
                                     new DateTimeOffset(EditableValue),
                                     isEditable: true);
        }

        protected override bool VerifyIsInputValid()
        {
            // Validate also refreshes Error and IsInputValid from both checks, but its return
            // value, and so this result, reflects only the date check.
            return string.IsNullOrEmpty(Validate(nameof(EditableValue)));
        }
        
        #region Private methods

        private static int GetTotalMinutes(DateTime dateTime)
        {
            return dateTime.Hour * 60 + dateTime.Minute;
        }
        
        private string GetFormattedValueString(DateTime value)
        {
            // The value is wrapped with the parameter's own descriptor and cache key.
            // ValueConversionUtil then formats limits, default and loaded value the same way as
            // the parameter itself, unit included.
            var newLowerLimitValue = new DateTimeValue(ValueAndDescriptor.ValueDescriptor.Id,
                                                       DateTime.Now,
                                                       new DateTimeOffset(value),
                                                       isEditable: false);

            var newLowerLimitForValue = new ValueAndDescriptor(ValueAndDescriptor.ValueDescriptor,
                                                               ValueAndDescriptor.CacheKey,
                                                               newLowerLimitValue);

            return ValueConversionUtil.ToStringWithUnit(in newLowerLimitForValue, ConverterCulture);
        }

        private static DateTime GetValue(IValue value)
        {
            switch (value)
            {
                case DateTimeValue dateTimeValue:
                    // Converted to local time, as are the limits and the default, so all
                    // comparisons happen in one time zone.
                    return dateTimeValue.Value.LocalDateTime;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value),
                                                          $"Value type '{value?.GetType().Name}' not supported or not implemented" +
                                                          $" for a point of time value edit dialog.");
            }
        }
        
        private static DateTime GetDefaultValue(IValueDescriptor valueDescriptor)
        {
             // Without a descriptor default the reset target is the Unix epoch, and the descriptor
             // type is not checked.
             if (!valueDescriptor.HasDefaultValue)
             {
                 return DateTime.UnixEpoch;
             }

             // Only a DateTime descriptor is accepted once a default exists; any other descriptor
             // type throws.
             return valueDescriptor switch
                        {
                            DateTimeValueDescriptor dateTimeValueDescriptor => dateTimeValueDescriptor.DefaultValue.Value.LocalDateTime,
                            _ => throw new ArgumentOutOfRangeException(nameof(valueDescriptor),
                                                                       $"Value descriptor type '{valueDescriptor.GetType().Name}' " +
                                                                       $"not supported or not implemented for a point of time value edit dialog."),
                        };
        }
        
        private static void GetMinAndMaxValue(in ValueAndDescriptor valueAndDescriptor,
                                              out DateTime minValue,
                                              out  DateTime maxValue)
        {
            minValue = DateTime.UnixEpoch;
            maxValue = DateTime.MaxValue;

            // Static limits are read first. Referenced limits below may then override each bound
            // separately.
            if (valueAndDescriptor.HasStaticLimits)
            {
                switch (valueAndDescriptor.ValueDescriptor)
                {
                    case DateTimeValueDescriptor dateTimeValueDescriptor:

                        // A bound is taken only when it is flagged and its value is present;
                        // otherwise the epoch or MaxValue fallback remains.
                        if (dateTimeValueDescriptor.HasStaticMinValue && dateTimeValueDescriptor.MinValue.TryGet(out var minDateTimeValue))
                        {
                            minValue = minDateTimeValue.Value.LocalDateTime;
                        }

                        if (dateTimeValueDescriptor.HasStaticMaxValue && dateTimeValueDescriptor.MaxValue.TryGet(out var maxDateTimeValue))
                        {
                            maxValue = maxDateTimeValue.Value.LocalDateTime;
                        }
                        break;
                    // A descriptor of another type throws only when static limits are flagged;
                    // without them its type is not checked here.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor),
                                                              $"Value descriptor type '{valueAndDescriptor.ValueDescriptor?.GetType().Name}' " +
                                                              $"not supported or not implemented for a numeric value edit dialog.");
                }
            }

            // Returns with the static or fallback limits when there are no referenced limits or
            // they cannot be fetched.
            if (!valueAndDescriptor.HasReferencedLimits || !valueAndDescriptor.TryGetReferencedLimits(out var lowerLimitValue,
                                                                                                       out var upperLimitValue))
            {
                return;
            }
            
            // A referenced limit that is not a DateTimeValue leaves that bound as it was. For
            // example, a DateTime lower limit paired with a numeric upper limit changes only
            // minValue.
            switch (lowerLimitValue)
            {
                case DateTimeValue lowerDateTimeValue:
                    minValue = lowerDateTimeValue.Value.LocalDateTime;
                    break;
            }

            switch (upperLimitValue)
            {
                case DateTimeValue upperDateTimeValue:
                    maxValue = upperDateTimeValue.Value.LocalDateTime;
                    break;
            }
        }

        private string? _backingFieldError;

        public string? Error
        {
            get => _backingFieldError;
            private set => SetBackingField(ref _backingFieldError, value);
        }

        /// <summary>
        /// IDataErrorInfo indexer. Each call validates the named property and also refreshes the
        /// error state of the whole dialog.
        /// </summary>
        public string? this[string columnName] => Validate(columnName);
        

        private string? Validate(string propertyName)
        {
            // Returns the message for the requested property, while Error and IsInputValid reflect
            // the first error across both checks. Error is set to an empty string when there is
            // none.
            var test = ValidateProperty(propertyName);
            var errorMessage = GetFirstError();
            Error = errorMessage ?? string.Empty;
            IsInputValid = errorMessage == null;
            return test;
        }


        private string? ValidateProperty(string? propertyName)
        {
            string? message = null;

            // Property names other than the two checked ones yield null, meaning no error.
            switch (propertyName)
            {
                case nameof(EditableValueTotalMinutes):
                {
                    // Checks the time of day against a limit's time of day only on that limit's
                    // date; dates strictly between the limits accept any time.
                    if ((EditableValue.Date == MinValue.Date && EditableValueTotalMinutes < GetTotalMinutes(MinValue)) ||
                        (EditableValue.Date == MaxValue.Date && EditableValueTotalMinutes > GetTotalMinutes(MaxValue)))
                    {
                        message = ViewLocalizationManager.Instance.VALIDATION_INVALID_TIME_RANGE;
                    }

                    break;
                }
                case nameof(EditableValue):
                {
                    // Only the dates are compared. For example, with MinValue 1 May 08:00, the
                    // value 1 May 07:00 passes here and is rejected by the time-of-day check.
                    if (EditableValue.Date < MinValue.Date ||
                        EditableValue.Date > MaxValue.Date)
                    {
                        message = ViewLocalizationManager.Instance.VALIDATION_INVALID_DATE;
                    }

                    break;
                }
            }

            return message;
        }
        
        [CanBeNull]
        private string? GetFirstError()
        {
            // The date check takes precedence; the time check runs only when the date lies within
            // the limit dates.
            var error = ValidateProperty(nameof(EditableValue));
            if (string.IsNullOrEmpty(error))
            {
                error = ValidateProperty(nameof(EditableValueTotalMinutes));
            }
            return error;
        }

        #endregion
    }
}
