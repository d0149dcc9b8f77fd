using GalaSoft.MvvmLight.Ioc;
using Common;
using Logging;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Communication.Common.Api.Requests;
    using Communication.Common.Values;
    using Communication.Common.Values.Concrete;
    using Communication.Common.Values.Descriptor;
    using Communication.Connection;
    using Communication.Plugin;
    using Visualization.App.Model.Common.Localization;

    /// <summary>
    /// Edit dialog for string selection parameters. The option list and the initial selection are
    /// both computed from the descriptor before the base constructor runs, so a descriptor that is
    /// not a StringSelectionValueDescriptor fails construction with ArgumentOutOfRangeException.
    /// </summary>
    internal class StringSelectionParameterEditDialogViewModel : AbstractSelectionParameterDialogViewModel<int>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StringSelectionParameterEditDialogViewModel" /> class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="valueAndDescriptor">The value and descriptor.</param>
        /// <param name="doUseForcingRequest">if set to <c>true</c> [do use forcing request].</param>
        public StringSelectionParameterEditDialogViewModel(
            IBoilerConnection connection,
            ValueAndDescriptor valueAndDescriptor,
            bool doUseForcingRequest)
            : base(connection, valueAndDescriptor, doUseForcingRequest, GetAvailableOptions(valueAndDescriptor, connection), GetSelectedOption(valueAndDescriptor))
        {
            
        }

        /// <summary>
        /// The create new value.
        /// </summary>
        /// <returns>
        /// The new value as <see cref="IValue"/>.
        /// </returns>
        protected override IValue GetNewValue(Type originalValueType, string valueId)
        {
            // The written value is built from the selected key in the shape of the original value
            // type, so the controller gets back the same type it sent.
            var newValue = SelectedOption.Key;

            if (originalValueType == typeof(BooleanValue))
                return new BooleanValue(valueId, DateTime.Now , newValue == 1 ? true : false, isEditable: true);

            if (originalValueType == typeof(ManualStringSelectionValue))
            {
                // In automatic mode the selected key is ignored and only the mode is sent.
                if (ValueMode == ValueMode.Automatic)
                    return ManualStringSelectionValue.CreateAutomaticValue(valueId, DateTime.Now);
                return ManualStringSelectionValue.CreateManualValue(valueId, DateTime.Now, newValue);
            }

            if (originalValueType == typeof(StringSelectionValue))
                return new StringSelectionValue(valueId, DateTime.Now, newValue, isEditable: true);

            // Negative keys fall through to IntValue, because Convert.ToUInt32 would throw on
            // them.
            if (originalValueType == typeof(UnsignedIntValue) && newValue >= 0)
                return new UnsignedIntValue(valueId, DateTime.Now, (ulong)Convert.ToUInt32(newValue));

            return new IntValue(valueId, DateTime.Now, newValue, isEditable: true);
        }

        /// <summary>
        /// Verifies the input.
        /// </summary>
        protected override bool VerifyIsInputValid()
        {
            //As there are no illegal values, the input cannot be wrong
            return true;
        }

        /// <summary>
        /// Gets the available options.
        /// </summary>
        /// <param name="valueAndDescriptor"> The value and descriptor. </param>
        /// <param name="connection"> Current connection. </param>
        /// <returns>
        /// A sequence of available options.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Is thrown when the descriptor is not a string selection descriptor.
        /// </exception>
        private static IReadOnlyList<SelectionOption<int>> GetAvailableOptions(
            ValueAndDescriptor valueAndDescriptor, IBoilerConnection connection)
        {
            if (valueAndDescriptor.ValueDescriptor is not StringSelectionValueDescriptor)
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"The parameter edit dialog does not support the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");

            var defaultOption = GetDefaultOption(valueAndDescriptor);
            var currentOption = GetSelectedOption(valueAndDescriptor);

            // Only CompactControl controllers are filtered by write permission and by the value's
            // selectable keys. Other controllers fall back to a range walk over the limits with no
            // permission check.
            var availableOptions = connection.ConnectionInfo.ControllerType == BoilerControllerType.CompactControl ?
                GetAvailableOptions(valueAndDescriptor, currentOption, defaultOption, connection.StatusInfo.CurrentPermission) :
                GetAvailableOptionsLegacy(valueAndDescriptor, currentOption, defaultOption);

            // An empty list is logged but still returned, so the dialog can open with nothing to
            // choose.
            if (availableOptions.Count == 0)
            {
                Logging.Logger.Default().Error($"[{nameof(StringSelectionParameterEditDialogViewModel)}.{nameof(GetAvailableOptions)}] Not a single option was returned!");
            }

            return availableOptions;
        }

        /// <summary>
        /// The get available options for plant twin.
        /// </summary>
        /// <param name="valueAndDescriptor">
        /// The value and descriptor.
        /// </param>
        /// <param name="currentOption">
        /// The current option.
        /// </param>
        /// <param name="defaultValue">
        /// The default value.
        /// </param>
        /// <param name="currentPermission">
        /// Current permission of the connected user.
        /// </param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Is thrown if the value and descriptor are not of expected types.
        /// </exception>
        /// <returns>
        /// Available options as sequence.
        /// </returns>
        private static IReadOnlyList<SelectionOption<int>> GetAvailableOptions(
            ValueAndDescriptor valueAndDescriptor,
            int currentOption,
            int? defaultValue,
            Permission currentPermission)
        {
            if (valueAndDescriptor.ValueDescriptor is not StringSelectionValueDescriptor descriptor)
                throw new ArgumentOutOfRangeException(
                    nameof(valueAndDescriptor),
                    $"The parameter edit dialog does not support the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");

            // An option is kept when its write permission is not higher than the connected user's
            // permission. Options needing a higher level are hidden rather than shown disabled.
            var allOptions = descriptor.PossibleValues.Where(x => x.Value.WritePermission <= currentPermission);

            if (valueAndDescriptor.Value is StringSelectionValue selectionValue)
            {
                var allowedKeys = selectionValue.SelectableValueKeys;
                // A null key list means no restriction. An empty list hides every option except
                // the current one, which is re-added below.
                if (allowedKeys != null)
                {
                    // There is a key list, filter out all not allowed options of possible values
                    allOptions = allOptions.Where(x => allowedKeys.Contains(x.Key));
                }
            }
            else
            {
                // The value may be null here. The null-conditional then gives a null type name, so
                // the warning is still logged instead of throwing.
                var type = valueAndDescriptor.Value?.GetType().Name;
                Logging.Logger.Default().Warn($"[{nameof(StringSelectionParameterEditDialogViewModel)}.{nameof(GetAvailableOptions)}] Latest value is of type '{type}'. Filtering for only selectable values not possible.");
            }

            var translationManager = SimpleIoc.Default.GetInstance<ILanguageManager>();

            var selectionOptions = new List<SelectionOption<int>>();
            var isCurrentValueInValues = false;

            // Options keep the enumeration order of PossibleValues, narrowed by the filters above.
            foreach (var (key, value) in allOptions)
            {
                var isDefault = defaultValue == key;
                var text = translationManager.GetString(value.TextId, valueAndDescriptor.CacheKey);

                var iconId = value.IconId;

                // Options from the filtered list are created as selectable. The current value
                // re-added below is created non-selectable, so it can be shown without being
                // offered as a choice.
                var selectionOption = new SelectionOption<int>(key, text, isDefault, true, iconId);

                selectionOptions.Add(selectionOption);

                if (key == currentOption)
                {
                    isCurrentValueInValues = true;
                }
            }

            // Check if we have the current selected option in one of our possible values
            // If not, we add the currently selected item in any case
            if (!isCurrentValueInValues)
            {
                if (descriptor.PossibleValues.TryGetValue(currentOption, out var descriptorValue))
                {
                    var isDefault = defaultValue == currentOption;
                    var text = translationManager.GetString(descriptorValue.TextId, valueAndDescriptor.CacheKey);
                    var iconId = descriptorValue.IconId;
                    var selectionOption = new SelectionOption<int>(currentOption, text, isDefault, false, iconId);
                    selectionOptions.Insert(0, selectionOption);
                }
                else
                {
                    Logging.Logger.Default().Warn($"[{nameof(StringSelectionParameterEditDialogViewModel)}.{nameof(GetAvailableOptions)}] Current selection not in possible values list.");
                }
            }

            return selectionOptions;
        }

        /// <summary>
        /// The get available options for plant twin.
        /// </summary>
        /// <param name="valueAndDescriptor">
        /// The value and descriptor.
        /// </param>
        /// <param name="currentOption">
        /// The current option.
        /// </param>
        /// <param name="defaultValue">
        /// The default value.
        /// </param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Is thrown if the value and descriptor are not of expected types.
        /// </exception>
        /// <returns>
        /// Available options as sequence.
        /// </returns>
        private static IReadOnlyList<SelectionOption<int>> GetAvailableOptionsLegacy(
            ValueAndDescriptor valueAndDescriptor,
            int currentOption,
            int? defaultValue)
        {
            if (valueAndDescriptor.ValueDescriptor is not StringSelectionValueDescriptor descriptor)
                throw new ArgumentOutOfRangeException(
                    nameof(valueAndDescriptor),
                    $"The parameter edit dialog does not support the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");

            // The starting bounds are the smallest and largest keys. Min and Max throw
            // InvalidOperationException when PossibleValues is empty.
            var minValue = descriptor.PossibleValues.Select(x => x.Key).Min();
            var maxValue = descriptor.PossibleValues.Select(x => x.Key).Max();

            if (valueAndDescriptor.HasLimits)
            {
                if (descriptor.HasStaticMinValue && descriptor.MinValue.TryGet(out var minAsInt))
                {
                    minValue = minAsInt;
                }

                if (descriptor.HasStaticMaxValue && descriptor.MaxValue.TryGet(out var maxAsInt))
                {
                    maxValue = maxAsInt;
                }
                
                // Referenced limits are applied after the static ones and replace them on each
                // side where they are not null. Example: static limits 0..5 combined with a
                // referenced maximum of 3 give 0..3.
                if (valueAndDescriptor.HasReferencedLimits && valueAndDescriptor.TryGetReferencedLimits(out var minLimit, out var maxLimit))
                {
                    if (minLimit != null)
                    {
                        minValue = ConvertToInt(minLimit);
                    }

                    if (maxLimit != null)
                    {
                        maxValue = ConvertToInt(maxLimit);
                    }
                }
            }

            // This can happen when a referenced limit contradicts a static one. Throwing here
            // stops the dialog from opening with an empty range.
            if (minValue > maxValue)
            {
                throw new InvalidOperationException("Cannot provide a selection if minimum allowed value is higher than the max allowed value.");
            }
            
            var translationManager = SimpleIoc.Default.GetInstance<ILanguageManager>();

            var selectionOptions = new List<SelectionOption<int>>();
            var isCurrentValueInValues = false;
            
            // Every integer in the range is tried, and gaps in the keys are skipped with a
            // warning. A very wide limit range costs one dictionary lookup per integer.
            for (var selectionOption = minValue; selectionOption <= maxValue; selectionOption++)
            {
                if (!descriptor.PossibleValues.TryGetValue(selectionOption, out var descriptorValue))
                {
                    Logging.Logger.Default().Warn("Did not find option for string selection value.");
                    continue;
                }

                var isDefault = defaultValue == selectionOption;
                var text = translationManager.GetString(descriptorValue.TextId, valueAndDescriptor.CacheKey);
                selectionOptions.Add(new SelectionOption<int>(selectionOption, text, isDefault));
                if (selectionOption == currentOption)
                {
                    isCurrentValueInValues = true;
                }
            }

            // Check if we have the current selected option in one of our possible values
            // If not, we add the currently selected item in any case
            if (!isCurrentValueInValues)
            {
                if (descriptor.PossibleValues.TryGetValue(currentOption, out var descriptorValue))
                {
                    var isDefault = defaultValue == currentOption;
                    var text = translationManager.GetString(descriptorValue.TextId, valueAndDescriptor.CacheKey);
                    // The legacy path never sets an icon, and the out-of-range current value is
                    // added non-selectable.
                    var selectionOption = new SelectionOption<int>(currentOption, text, isDefault, false, null);
                    selectionOptions.Insert(0, selectionOption);
                }
                else
                {
                    Logging.Logger.Default().Warn($"[{nameof(StringSelectionParameterEditDialogViewModel)}.{nameof(GetAvailableOptionsLegacy)}] Current selection not in possible values list.");
                }
            }

            return selectionOptions;
        }


        /// <summary>
        /// Gets the selected option from a value.
        /// </summary>
        /// <param name="valueAndDescriptor"> The value And Descriptor. </param>
        /// <returns>
        /// The selected option, i.e. the value converted to an integer.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Is thrown when the descriptor is not a string selection descriptor.
        /// </exception>
        private static int GetSelectedOption(ValueAndDescriptor valueAndDescriptor)
        {
            var descriptor = valueAndDescriptor.ValueDescriptor;
            var value = valueAndDescriptor.Value;

            if (descriptor is not StringSelectionValueDescriptor)
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"The parameter edit dialog does currently support the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");

            // The current value must be one of the types handled by ConvertToInt, otherwise
            // ArgumentException is thrown.
            return ConvertToInt(value);
        }

        private static int? GetDefaultOption(ValueAndDescriptor valueAndDescriptor)
        {
            var descriptor = valueAndDescriptor.ValueDescriptor;

            if (descriptor is not StringSelectionValueDescriptor typedDescriptor)
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"The parameter edit dialog does currently support the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");

            // When the descriptor reports no default, null is returned. No option can then equal
            // it, so none is marked as default.
            return descriptor.HasDefaultValue ? typedDescriptor.DefaultValue : null;
        }

        private static int ConvertToInt(IValue value)
        {
            if (value is IntValue intValue)
            {
                return (int)intValue.Value;
            }

            if (value is UnsignedIntValue uintValue)
            {
                // This cast does not check range. A UnsignedIntValue above int.MaxValue wraps to a
                // negative key and will not match any option.
                return (int)uintValue.Value;
            }

            if (value is BooleanValue booleanValue)
            {
                return booleanValue.Value ? 1 : 0; 
            }
            
            if (value is ManualStringSelectionValue manualSelectionValue)
            {
                // In manual mode the manually set value is the one shown, otherwise the current
                // automatic value is used.
                return manualSelectionValue.Mode == ValueMode.Manual ? manualSelectionValue.ManualValue : manualSelectionValue.Value;
            }
            
            if (value is StringSelectionValue stringSelectionValue)
            {
                return stringSelectionValue.Value;
            }

            throw new ArgumentException($"Cannot extract selected value. Type '{value.GetType().Name}' is not supported.");
        }
    }
}
