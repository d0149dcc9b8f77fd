/*
 * Edits a two-state parameter as a single on/off flag. The constructor reads the descriptor's
 * default into DefaultValue and the current value into IsEnabled, mapping boolean, digital,
 * integer, unsigned and manual-operation values onto a bool. The UI then toggles IsEnabled.
 * GetNewValue turns the flag back into a value of the same concrete type as the original, so an
 * integer parameter is written as 1 or 0 and not as a boolean.
 */
namespace Visualization.App.ViewModel.Dialog.Parameter
{
    using System;
    using Communication.Common.Values;
    using Communication.Common.Values.Concrete;
    using Communication.Common.Values.Descriptor;
    using Communication.Connection;
    using GalaSoft.MvvmLight;
    using Logging;

    internal class DigitalParameterEditDialogViewModel : AbstractParameterEditDialogViewModel
    {
        private bool _backingFieldIsEnabled;

        public DigitalParameterEditDialogViewModel(
            IBoilerConnection connection,
            ValueAndDescriptor valueAndDescriptor,
            bool doUseForcingRequest
        ) : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            IValueDescriptor descriptor = valueAndDescriptor.ValueDescriptor;
            // An unsupported descriptor type makes GetDefaultValue throw, so construction fails
            // for it before IsEnabled is read.
            this.DefaultValue = GetDefaultValue(in descriptor);
            this.IsEnabled = GetCurrentValue(in valueAndDescriptor);
        }

        public bool IsEnabled
        {
            get => this._backingFieldIsEnabled;
            set
            {
                // Equal writes return early, so bindings get no PropertyChanged for a no-op.
                if (this._backingFieldIsEnabled == value)
                {
                    return;
                }

                this._backingFieldIsEnabled = value;
                this.RaisePropertyChanged();
            }
        }

        public bool DefaultValue { get; }

        protected override void SetDefaultValue()
        {
            // Without a descriptor default, DefaultValue holds only the false fallback, so
            // applying it would silently switch the parameter off; the request is logged and
            // ignored instead.
            if (!this.HasDefaultValue)
            {
                Logger.Warn("Tried to set default value, although the value does not have a default value!");
                return;
            }

            this.IsEnabled = this.DefaultValue;
        }

        protected override IValue GetNewValue(Type originalValueType, string valueId)
        {
            if (originalValueType == typeof(IntValue))
            {
                // Integer-backed parameters encode the flag numerically: on becomes 1 and off
                // becomes 0. The unsigned branch below does the same with 1U and 0U.
                return new IntValue(valueId, DateTime.Now, this.IsEnabled ? 1 : 0, isEditable: true, IntType.Signed);
            }

            if (originalValueType == typeof(UnsignedIntValue))
            {
                return new UnsignedIntValue(valueId, DateTime.Now, this.IsEnabled ? 1U : 0U, isEditable: true, UIntType.Unsigned);
            }

            if (originalValueType == typeof(ManualOperationValue))
            {
                return new ManualOperationValue(valueId, DateTime.Now, this.IsEnabled, isEditable: true);
            }

            if (originalValueType == typeof(BooleanValue))
            {
                return new BooleanValue(valueId, DateTime.Now, this.IsEnabled, isEditable: true);
            }

            // Default
            if (this.HasValueMode)
            {
                // Any type not matched above falls through to a DigitalValue. In Automatic mode
                // the automatic value carries no flag at all, while any other mode produces a
                // manual value that carries IsEnabled.
                return this.ValueMode switch
                {
                    ValueMode.Automatic => DigitalValue.CreateAutomaticValue(valueId, DateTime.Now, isEditable: true),
                    _ => DigitalValue.CreateManualValue(valueId, DateTime.Now, this.IsEnabled, isEditable: true),
                };
            }

            return new DigitalValue(valueId, DateTime.Now, this.IsEnabled, default(ValueMode), isEditable: true);
        }

        /// <summary>
        /// A bool has no invalid state, so input always verifies.
        /// </summary>
        protected override bool VerifyIsInputValid() => true;

        private static bool GetDefaultValue(in IValueDescriptor valueDescriptor)
        {
            // A missing default yields false. The flag itself is not used as a guard;
            // SetDefaultValue checks HasDefaultValue separately.
            if (!valueDescriptor.HasDefaultValue)
            {
                return false;
            }

            // Integer defaults go through Convert.ToBoolean, so any nonzero number, such as 5,
            // means on and 0 means off. Any other descriptor type throws.
            return valueDescriptor switch
            {
                ManualOperationValueDescriptor manualOperation => manualOperation.DefaultValue,
                BooleanValueDescriptor boolean => boolean.DefaultValue,
                IntValueDescriptor integer => Convert.ToBoolean(integer.DefaultValue),
                DigitalValueDescriptor digital => digital.DefaultValue.Value,
                _ => throw new InvalidOperationException("Failed to extract default value for digital parameter dialog. " +
                                                         $"Descriptor type is {valueDescriptor.GetType().Name}")
            };
        }

        private static bool GetCurrentValue(in ValueAndDescriptor valueAndDescriptor)
        {
            IValue? value = valueAndDescriptor.Value;
            // A null value, or an unmapped type below, starts the dialog in the off state and is
            // logged as a warning rather than thrown.
            if (value is null)
            {
                Logging.Logger.Default().Warn($"[{nameof(DigitalParameterEditDialogViewModel)}] Value was null.");
                return false;
            }

            switch (value)
            {
                case BooleanValue boolean:
                    return boolean.Value;
                case DigitalValue digital:
                    return digital.Value.IsTurnedOn;
                case IntValue integer:
                    // Any nonzero value counts as on, so a stored 2 shows as enabled and
                    // GetNewValue would write it back as 1.
                    return Convert.ToBoolean(integer.Value);
                case UnsignedIntValue unsignedInteger:
                    return Convert.ToBoolean(unsignedInteger.Value);
                case ManualOperationValue manualOperation:
                    return manualOperation.Value;
            }

            Logging.Logger.Default().Warn($"[{nameof(DigitalParameterEditDialogViewModel)}] Value of type {value.GetType().Name}. Mapping not implemented.");
            return false;
        }
    }
}
