/*
 * Builds the edit dialog view model that matches a parameter. The concrete class is chosen by the
 * runtime type of the value descriptor and, for float descriptors, also by the type of the current
 * value. The input is cloned first, and everything after that works on the object returned by
 * Clone rather than on the caller's instance. Before any dialog is constructed, the copy must
 * carry a value and supply every referenced limit and referenced value; otherwise an
 * ArgumentException is thrown. Each constructed view model has Initialize called on it before it
 * is returned.
 */
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using System;
using Communication.Connection;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Parameter.TimeSchedule;
using Visualization.App.ViewModel.Dialog.Parameter.PointArray;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>Initializes an instance of a subclass of <see cref="AbstractParameterEditDialogViewModel"/>
    /// according to the kind of the passed value.</summary>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="valueAndDescriptor"/> or
    /// <paramref name="connection"/> is <b>null</b>.</exception>
    /// <exception cref="ArgumentException">Thrown if the passed <paramref name="valueAndDescriptor"/> does not have all required values.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if there is no value edit dialog implemented for the type of the passed <paramref name="valueAndDescriptor"/>.</exception>
    internal static class ParameterEditDialogViewModelFactory
    {
        /// <summary>
        /// The optional param is read only for time schedule descriptors, where it selects the
        /// weekday to edit; every other branch ignores it.
        /// </summary>
        public static AbstractParameterEditDialogViewModel
            CreateValueEditDialogViewModel(ValueAndDescriptor valueAndDescriptor, IBoilerConnection connection,
                                           bool doUseForcingRequest, object param = null)
        {
            if (valueAndDescriptor == null)
                throw new ArgumentNullException(nameof(valueAndDescriptor));
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            // The required-values check and every dialog constructor below receive this clone, not
            // the passed instance.
            var passedValue = (ValueAndDescriptor)valueAndDescriptor.Clone();

            if (!HasAllRequiredValues(passedValue))
                throw new ArgumentException("Not all required values have been received. Editing this value is therefore not allowed.");

            AbstractParameterEditDialogViewModel newDialogViewModel;
            // Cases are tested top to bottom, so a descriptor type matches the first case it fits;
            // several descriptor types share one dialog class where cases are stacked.
            switch (passedValue.ValueDescriptor)
            {
                case FloatValueDescriptor _:
                    var valueToCheck = passedValue.Value;
                    // Float descriptors whose value is a target-position or directional manual
                    // float get the directional number dialog; any other float value gets the
                    // plain float dialog.
                    if (valueToCheck is TargetPositionManualFloatValue || valueToCheck is DirectionalManualFloatValue)
                        newDialogViewModel = new DirectionalNumberParameterEditDialogViewModel(connection, passedValue, doUseForcingRequest);
                    else
                        newDialogViewModel = new FloatParameterEditDialogViewModel(connection, passedValue, doUseForcingRequest);
                    break;
                case AnalogOutputValueDescriptor _:
                case IntValueDescriptor _:
                case UnsignedIntValueDescriptor _:
                    newDialogViewModel = new IntegerParameterEditDialogViewModel(connection, passedValue, doUseForcingRequest);
                    break;
                case DigitalValueDescriptor _:
                case ManualOperationValueDescriptor _:
                    newDialogViewModel = new DigitalParameterEditDialogViewModel(connection, passedValue, doUseForcingRequest);
                    break;
                case BooleanValueDescriptor _:
                    newDialogViewModel = new BooleanParameterEditDialogViewModel(connection, passedValue, doUseForcingRequest);
                    break;
                case StringSelectionValueDescriptor _:
                    newDialogViewModel = new StringSelectionParameterEditDialogViewModel(connection, passedValue, doUseForcingRequest);
                    break;
                case TextValueDescriptor _:
                case StringValueDescriptor _:
                    newDialogViewModel = new TextParameterEditDialogViewModel(connection, passedValue, doUseForcingRequest);
                    break;
                case ModuleConfigurationValueDescriptor _:
                    newDialogViewModel = new ModulePortParameterEditDialogViewModel(connection, passedValue, doUseForcingRequest);
                    break;
                case TimeScheduleValueDescriptor _:
                    DayOfWeek selectedDay;
                    // The time schedule dialog edits a single weekday, so param must be a boxed
                    // DayOfWeek; null or any other type throws an ArgumentException that names
                    // param.
                    if (param is DayOfWeek tempDay)
                        selectedDay = tempDay;
                    else
                        throw new ArgumentException("Week day to edit was not provided.", nameof(param));
                    newDialogViewModel = new TimeScheduleEditDialogViewModel(connection, passedValue, doUseForcingRequest, selectedDay);
                    break;
                case PointOfTimeValueDescriptor _:
                    newDialogViewModel = new PointOfTimeParameterEditDialogViewModel(connection, passedValue, doUseForcingRequest);
                    break;
                case DateTimeValueDescriptor _:
                    newDialogViewModel = new DateTimeParameterEditDialogViewModel(connection, passedValue, doUseForcingRequest);
                    break;
                case PointArrayValueDescriptor _:
                    newDialogViewModel = new PointArrayParameterEditDialogViewModel(connection, passedValue, doUseForcingRequest);
                    break;
                default:
                    // A null descriptor also lands here, and the null-conditional access keeps the
                    // message from throwing, leaving the type name empty instead.
                    throw new ArgumentOutOfRangeException($"No value/parameter dialog implemented for descriptor type {passedValue.ValueDescriptor?.GetType().Name}");
            }

            // Initialize runs only after the constructor has completed, on every branch that did
            // not throw.
            newDialogViewModel.Initialize();
            return newDialogViewModel;
        }

        /// <summary>
        /// Returns false when the value is missing, when the value declares referenced limits that
        /// cannot be fetched, or when it declares referenced values and not all of them are
        /// available; a value with neither kind of reference only needs a non-null Value.
        /// </summary>
        private static bool HasAllRequiredValues(ValueAndDescriptor valueToCheck)
        {
            if (valueToCheck.Value == null)
                return false;

            // Only the success of fetching the referenced limits matters here; the limits
            // themselves are discarded.
            if (valueToCheck.HasReferencedLimits && !valueToCheck.TryGetReferencedLimits(out _, out _))
                return false;

            // Every referenced value must have been received.
            if (valueToCheck.HasReferencedValues && !valueToCheck.TryGetReferencedValues(out var referencedValues,
                                                                                         doRequireAllValues: true))
            {
                return false;
            }

            return true;
        }
    }
}
