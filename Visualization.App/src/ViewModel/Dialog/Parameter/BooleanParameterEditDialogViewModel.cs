/*
 * Edits a yes/no parameter by offering exactly two options, false then true, labelled with the
 * localized no and yes texts. Static helpers run while the base constructor's arguments are
 * evaluated. One builds the options and marks the descriptor default; the other converts the
 * stored value to a bool that preselects an option. On saving, the chosen bool is written back in
 * the same value type as the original, as 1 or 0 for the integer types. A descriptor that is not a
 * boolean descriptor makes construction throw.
 */
using System;
using System.Collections.Generic;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Connection;
using ZENROVEX.MVVM.Command;
using Visualization.App.Annotations;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    internal class BooleanParameterEditDialogViewModel : AbstractSelectionParameterDialogViewModel<bool>
    {
        #region Constructor
        public BooleanParameterEditDialogViewModel(IBoilerConnection connection,
                                                   ValueAndDescriptor valueAndDescriptor,
                                                   bool doUseForcingRequest)
            : base(connection,
                   valueAndDescriptor,
                   doUseForcingRequest,
                   GetAvailableOptions(valueAndDescriptor),
                   GetSelectedOption(valueAndDescriptor))
        {
            
        }
        #endregion

        #region AbstractParameterEditDialogViewModel
        
        /// <summary>
        /// originalValueType selects the encoding. For example, selecting yes for an
        /// UnsignedIntValue parameter yields 1U, and any type other than the two integer types
        /// falls through to a BooleanValue.
        /// </summary>
        protected override IValue GetNewValue(Type originalValueType,
                                              string valueId)
        {
            // The constructor always finds an option for the initial bool, since both keys are
            // present in the list. The selection is null only if a caller assigns null.
            var newBooleanValue = SelectedOption!.Key;
            if (originalValueType == typeof(IntValue))
            {
                return new IntValue(valueId,
                                    DateTime.Now,
                                    newBooleanValue ? 1 : 0,
                                    isEditable: true);
            }
            if (originalValueType == typeof(UnsignedIntValue))
            {
                return new UnsignedIntValue(valueId,
                                            DateTime.Now,
                                            newBooleanValue ? 1U : 0U);
            }

            return new BooleanValue(valueId,
                                    DateTime.Now,
                                    newBooleanValue,
                                    isEditable: true);
        }
        
        /// <summary>
        /// With only the two fixed options to pick from, every selection counts as valid input.
        /// </summary>
        protected override bool VerifyIsInputValid()
        {
            return true;
        }
        
        #endregion

        #region Private methods

        private static IReadOnlyList<SelectionOption<bool>> GetAvailableOptions([NotNull] ValueAndDescriptor valueAndDescriptor)
        {
            // Arguments are evaluated left to right, so this check runs before GetSelectedOption.
            // A wrong descriptor type therefore fails here first.
            if (!(valueAndDescriptor.ValueDescriptor is BooleanValueDescriptor))
            {
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor),
                                           $"The parameter edit dialog does not support " +
                                           $"the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");
            }
            
            // Exactly one option is flagged when a default exists. A default of true flags the yes
            // option through defaultOption.Value and leaves no unflagged through its negation.
            var defaultOption = GetDefaultOption(valueAndDescriptor);

            if (defaultOption != null)
            {
                return new List<SelectionOption<bool>>(2)
                       {
                           new
                           SelectionOption<bool>(false,
                                                 GetLocalizedStringForValue(false),
                                                 !defaultOption.Value,
                                                 isSelectable: true),
                           new
                           SelectionOption<bool>(true,
                                                 GetLocalizedStringForValue(true),
                                                 defaultOption.Value,
                                                 isSelectable: true)
                       };
            }
            else
            {
                // Without a descriptor default, the third argument is false for both options.
                return new List<SelectionOption<bool>>(2)
                       {
                           new SelectionOption<bool>(false,
                                                     GetLocalizedStringForValue(false),
                                                     false,
                                                     isSelectable: true),
                           new SelectionOption<bool>(true,
                                                     GetLocalizedStringForValue(true),
                                                     false,
                                                     isSelectable: true)
                       };
            }
        }
        
        private static bool GetSelectedOption([NotNull] ValueAndDescriptor valueAndDescriptor)
        {
            if (!(valueAndDescriptor.ValueDescriptor is BooleanValueDescriptor))
            {
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor),
                                           $"The parameter edit dialog does currently support " +
                                           $"the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");
            }

            // ValueConversionUtil decides which stored value types count as boolean. A failed
            // conversion throws ArgumentException instead of preselecting an option.
            if (!ValueConversionUtil.TryConvertToBooleanValue(valueAndDescriptor.Value!,
                                                             out var value))
            {
                throw new ArgumentException($"The value cannot be edited to type boolean! Value type: " +
                                            $"{valueAndDescriptor.Value?.GetType().Name}",
                                            nameof(valueAndDescriptor));
            }

            return value;
        }

        private static bool? GetDefaultOption([NotNull] ValueAndDescriptor valueAndDescriptor)
        {
            var valueDescriptor = valueAndDescriptor.ValueDescriptor;
            if (!(valueDescriptor is BooleanValueDescriptor booleanDescriptor))
            {
                throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor),
                                           $"The parameter edit dialog does currently support " +
                                           $"the type '{valueAndDescriptor.ValueDescriptor.GetType().Name}'");
            }

            // HasDefaultValue is checked before DefaultValue is read, so a descriptor without a
            // default yields null and the options are built unflagged.
            if (!valueDescriptor.HasDefaultValue)
            {
                return null;
            }

            return booleanDescriptor.DefaultValue;
        }
        
        /// <summary>
        /// The labels are read from the localization singleton once, while the options are built.
        /// </summary>
        private static string GetLocalizedStringForValue(in bool value)
        {
            var texts = ViewLocalizationManager.Instance;
            return value ? texts.TXT_YES : texts.TXT_NO;
        }
        #endregion
    }
}
