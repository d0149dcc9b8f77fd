using System;
using System.ComponentModel;
using System.Globalization;
using System.Numerics;
using Communication.Common.Api.Requests;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Connection;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Utils;
using ZENROVEX.MVVM.Command;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    /// Base of the numeric parameter edit dialogs (T is double or Int128): the edited value, its
    /// limits, step width, decimals and unit, the check of the input against the limits, and the
    /// step up and down commands. The subclasses read the numbers out of their value types.
    /// </summary>
    internal abstract class AbstractNumericParameterEditDialogViewModel<T> : AbstractParameterEditDialogViewModel, IDataErrorInfo
        where T : struct, INumber<T>
    {
        private T _backingFieldEditableValue;
        private string? _backingFieldError;
        private IAsyncCommand? _backingFieldIncreaseCommand;
        private IAsyncCommand? _backingFieldDecreaseCommand;

        protected AbstractNumericParameterEditDialogViewModel(IBoilerConnection connection,
                                                              ValueAndDescriptor valueAndDescriptor,
                                                              bool doUseForcingRequest)
            : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            IValueDescriptor descriptor = valueAndDescriptor.ValueDescriptor;

            Decimals = descriptor is INumericValueDescriptor<double> floatDescriptor ? Math.Max(floatDescriptor.Decimals, 0) : 0;
            UnitString = ValueConversionUtil.ToUnitString(in valueAndDescriptor);
            StepWidth = GetValueStepWidth(in descriptor);

            GetMinAndMaxValue(in valueAndDescriptor, out T minValue, out T maxValue);
            // A value that carries its own limits (e.g. LimitedFloatValue) is edited within them;
            // they are sent back unchanged with the new value.
            if (GetMinAndMaxRefValue(in valueAndDescriptor, in minValue, in maxValue, out T minRefValue, out T maxRefValue))
            {
                minValue = minRefValue;
                maxValue = maxRefValue;
            }

            MinRefValue = minRefValue;
            MaxRefValue = maxRefValue;
            MinValue = minValue;
            MaxValue = maxValue;
            ManualInputMinValue = minValue;
            ManualInputMaxValue = maxValue;

            // Developer permission or higher may enter any number the value type holds; stepping
            // stays within the real limits.
            if (connection.StatusInfo.CurrentPermission >= Permission.Developer
                && GetActualTypeMinAndMaxValue(in valueAndDescriptor, out T typeMinValue, out T typeMaxValue, out string formattedValueRange))
            {
                ManualInputMinValue = typeMinValue;
                ManualInputMaxValue = typeMaxValue;
                IsExtendedManualInputAllowed = true;
                ExtendedManualInputHint = string.Format(CultureInfo.InvariantCulture,
                                                        ViewLocalizationManager.Instance.TXT_EXTENDED_RANGE_DEVELOPER,
                                                        formattedValueRange);
            }

            InitialValue = GetInitialValue(valueAndDescriptor.Value);
            DefaultValue = GetDefaultValue(in descriptor);
            EditableValue = InitialValue;
        }

        #region Abstract methods

        protected abstract T GetInitialValue(in IValue value);

        protected abstract T GetDefaultValue(in IValueDescriptor valueDescriptor);

        protected abstract T GetValueStepWidth(in IValueDescriptor valueDescriptor);

        /// <summary>Throws when the value has no usable limits.</summary>
        protected abstract void GetMinAndMaxValue(in ValueAndDescriptor valueAndDescriptor, out T minValue, out T maxValue);

        /// <summary>The range of the value's data type; false when none applies.</summary>
        protected abstract bool GetActualTypeMinAndMaxValue(in ValueAndDescriptor valueAndDescriptor, out T minValue, out T maxValue,
                                                            out string formattedValueRange);

        /// <summary>The limits the value itself carries; false when it carries none.</summary>
        protected abstract bool GetMinAndMaxRefValue(in ValueAndDescriptor valueAndDescriptor, in T minValue, in T maxValue,
                                                     out T minRefValue, out T maxRefValue);

        /// <summary>A name for a number that should not be shown as digits (type limits, infinity).</summary>
        protected abstract bool TryGetSpecialFormattedValueString(T numericValue, out string formattedString);

        #endregion

        #region Properties

        public int Decimals { get; protected set; }

        public string UnitString { get; }

        public T StepWidth { get; }

        public T MinValue { get; }

        public T MaxValue { get; }

        public T MinRefValue { get; }

        public T MaxRefValue { get; }

        /// <summary>The range the input field accepts; wider than the limits only for developers.</summary>
        public T ManualInputMinValue { get; }

        public T ManualInputMaxValue { get; }

        public bool IsExtendedManualInputAllowed { get; }

        public string ExtendedManualInputHint { get; } = string.Empty;

        public T InitialValue { get; }

        public T DefaultValue { get; }

        public string FormattedMinValueString => FormatValue(MinValue);

        public string FormattedMaxValueString => FormatValue(MaxValue);

        public string FormattedInitialValueString => FormatValue(InitialValue);

        public string FormattedDefaultValueString => FormatValue(DefaultValue);

        public T EditableValue
        {
            get => _backingFieldEditableValue;
            set
            {
                if (!SetBackingField(ref _backingFieldEditableValue, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(CanIncreaseValue));
                RaisePropertyChanged(nameof(CanDecreaseValue));
                Validate(nameof(EditableValue));
            }
        }

        public bool CanIncreaseValue => EditableValue < MaxValue;

        public bool CanDecreaseValue => EditableValue > MinValue;

        public IAsyncCommand IncreaseCommand => _backingFieldIncreaseCommand ??= new AsyncCommand(() =>
        {
            if (!CanIncreaseValue)
            {
                return;
            }

            // A value below the limits steps onto the lower limit first.
            T newValue = EditableValue < MinValue ? MinValue : EditableValue + StepWidth;
            EditableValue = T.Min(newValue, MaxValue);
        }, this);

        public IAsyncCommand DecreaseCommand => _backingFieldDecreaseCommand ??= new AsyncCommand(() =>
        {
            if (!CanDecreaseValue)
            {
                return;
            }

            T newValue = EditableValue > MaxValue ? MaxValue : EditableValue - StepWidth;
            EditableValue = T.Max(newValue, MinValue);
        }, this);

        #endregion

        #region Overridden methods

        protected override void SetDefaultValue()
        {
            if (!HasDefaultValue)
            {
                Logger.Warn("Tried to set default value, although the value does not have a default value!");
                return;
            }

            EditableValue = DefaultValue;
        }

        protected override bool VerifyIsInputValid()
        {
            return string.IsNullOrEmpty(Validate(nameof(EditableValue)));
        }

        #endregion

        #region IDataErrorInfo

        public string? Error
        {
            get => _backingFieldError;
            private set => SetBackingField(ref _backingFieldError, value);
        }

        public string? this[string columnName] => Validate(columnName);

        private string? Validate(string propertyName)
        {
            if (propertyName != nameof(EditableValue))
            {
                return null;
            }

            string? message = null;
            // An automatic value sends no number, so the number needs no check then.
            bool isAutomatic = HasValueMode && ValueMode == ValueMode.Automatic;
            if (!isAutomatic
                && (T.IsNaN(EditableValue) || EditableValue < ManualInputMinValue || EditableValue > ManualInputMaxValue))
            {
                message = ViewLocalizationManager.Instance.VALIDATION_NUMBER_BOUNDARY_ERROR;
            }

            Error = message ?? string.Empty;
            IsInputValid = message == null;
            return message;
        }

        #endregion

        private string FormatValue(T value)
        {
            if (TryGetSpecialFormattedValueString(value, out string formattedString))
            {
                return formattedString;
            }

            return $"{value.ToString($"N{Decimals}", ConverterCulture)} {UnitString}".TrimEnd();
        }
    }
}
