/*
 * Holds a fixed list of selectable options for a parameter edit dialog and tracks which one is
 * chosen, mapping the initial raw value onto an option by its key. Derived dialogs compute the
 * option list and the initial key before the base constructor runs. The constructor then derives
 * the selection, the default option and the icon flag once, because the list never changes
 * afterwards. Non-generic callers reach the same state through an explicit interface
 * implementation that casts between the generic and non-generic option types.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Connection;
using Visualization.App.Annotations;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    internal abstract class AbstractSelectionParameterDialogViewModel<T> : AbstractParameterEditDialogViewModel, IAbstractSelectionParameterDialogViewModel
    {
        #region Constructor
        protected AbstractSelectionParameterDialogViewModel(IBoilerConnection connection,
                                                            Communication.Common.Values.ValueAndDescriptor valueAndDescriptor,
                                                            bool doUseForcingRequest,
                                                            IReadOnlyList<SelectionOption<T>> selectionOptions,
                                                            T selectedOption)
            : base(connection,
                   valueAndDescriptor,
                   doUseForcingRequest)
        {
            SelectionOptions = selectionOptions ?? throw new ArgumentNullException(nameof(selectionOptions));
            // A key that matches no option leaves the selection null. With duplicate keys the
            // first option in list order wins.
            SelectedOption = selectionOptions.FirstOrDefault(x => Equals(x.Key, selectedOption));
            // Null when no option is flagged as default. If several are flagged, only the first
            // one counts.
            DefaultValue = selectionOptions.FirstOrDefault(x => x.IsDefaultValue);
            HasOptionsWithIcons = SelectionOptions.Any(x => x.HasIcon);
        }
        #endregion

        #region Properties

        public IReadOnlyList<SelectionOption<T>> SelectionOptions { get; }
        
        private SelectionOption<T>? _backingFieldSelectedOption;

        /// <summary>
        /// The currently selected option. Will be null if the selected option is not one of the valid options. E.g. when the value is 23
        /// and only character values have been passed as available selection options. 
        /// </summary>
        public SelectionOption<T>? SelectedOption
        {
            get => _backingFieldSelectedOption;
            set
            {
                // Compares by value (key, text, icon, selectability), so assigning an equal option
                // raises no change notification.
                if (_backingFieldSelectedOption == value) return;
                _backingFieldSelectedOption = value;
                RaisePropertyChanged(nameof(SelectedOption));
            }
        }

        public SelectionOption<T>? DefaultValue { get; }

        public bool HasOptionsWithIcons { get; }

        #endregion

        #region Protected methods
        
        /// <summary>
        /// Restores the default value.
        /// </summary>
        protected override void SetDefaultValue()
        {
            // HasDefaultValue comes from the base class, so the option flag alone does not decide
            // whether a reset is allowed.
            if (!HasDefaultValue)
            {
                Logger.Warn("Tried to set default value, although the value does not have a default value!");
                return;
            }

            SelectedOption = DefaultValue!;
        }

        #endregion

        #region IAbstractSelectionParameterDialogViewModel

        /// <summary>
        /// Builds a new list on every access, so each read of this property hands out a fresh copy.
        /// </summary>
        IReadOnlyList<ISelectionOption> IAbstractSelectionParameterDialogViewModel.SelectionOptions
            => SelectionOptions.Select(x => (ISelectionOption) x).ToList();

        ISelectionOption IAbstractSelectionParameterDialogViewModel.SelectedOption
        {
            // Hands back whatever SelectedOption holds, including null when the initial value
            // matched no option.
            get => SelectedOption!;
            // The cast throws InvalidCastException for any option that is not a SelectionOption of
            // this dialog's key type.
            set => SelectedOption = (SelectionOption<T>) value;
        }

        ISelectionOption IAbstractSelectionParameterDialogViewModel.DefaultValue => DefaultValue!;

        #endregion
    }
}
