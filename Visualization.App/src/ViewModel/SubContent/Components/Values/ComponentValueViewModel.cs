using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using ZENROVEX.MVVM.Command;
using Communication.Common.Values.Descriptor;
using Visualization.App.Model.Components;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Parameter;

namespace Visualization.App.ViewModel.SubContent.Components.Values
{
    internal class ComponentValueViewModel : AbstractComponentValueViewModel, IComponentValueViewModel
    {
        private readonly bool _hasLimits;
        private bool _isForcingEnabled;

        /// <summary>
        /// For details see setter below
        /// </summary>
        private bool _backingFieldIsEditable;
        /// <summary>
        /// For details see setter below
        /// </summary>
        private bool _backingFieldIsEditAllowed;

        /// <summary>
        /// For details see setter below
        /// </summary>
        private bool _backingFieldIsOverwritable;

        /// <summary>
        /// For details see setter below
        /// </summary>
        private bool _backingFieldIsOverwritten;

        /// <summary>
        /// THIS FIELD MUST NOT BE MODIFIED DIRECTLY, EXCEPT BY SETTER (i.e. by UpdateValue of this View-Model)!<br/>
        /// Contains the actual value information, i.e. the contained <see cref="IValueDescriptor"/>
        /// and if available the current state as an <see cref="IValue"/>.
        /// </summary>
        private ValueAndDescriptor _valueInfo;

        /// <summary>
        /// Limits count when any static or referenced minimum or maximum exists; the later limit
        /// check only waits for referenced limits in that case.
        /// </summary>
        public ComponentValueViewModel(ValueAndDescriptor valueAndDescriptor, bool isForcingEnabled)
            : base(valueAndDescriptor.ValueDescriptor, valueAndDescriptor.CacheKey)
        {
            _valueInfo = valueAndDescriptor;
            IValueDescriptor valueDescriptor = _valueInfo.ValueDescriptor;
            _hasLimits = valueDescriptor.HasStaticMinValue ||
                         valueDescriptor.HasStaticMaxValue ||
                         valueDescriptor.HasReferencedMinValue ||
                         valueDescriptor.HasReferencedMaxValue;
            _isForcingEnabled = isForcingEnabled;

            // Sets the backing fields directly so that no change notification is raised while the
            // object is still being built.
            SetInitialProperties(in valueAndDescriptor, in _isForcingEnabled);
        }

        public override Task OnResumeAsync()
        {
            LogOnResume();
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            LogOnSuspend();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Edit and forced state are recomputed only when the held value reports a real change,
        /// which avoids needless notifications on repeated updates.
        /// </summary>
        public override void UpdateValue(IReadOnlyList<IValue> valueUpdates)
        {
            if (valueUpdates == null)
            {
                return;
            }

            // Has anything actually changed?
            if (ValueInfo.UpdateValue(ref valueUpdates))
            {
                RaisePropertyChanged(nameof(ValueInfo));
                UpdateIsEditAllowed();
                UpdateIsOverwritten();
            }
        }

        /// <summary>
        /// Edit and forced state are recomputed even when there was no value, so the flags always
        /// match the cleared state.
        /// </summary>
        public override void ResetValue()
        {
            if (ValueInfo.Value != null)
            {
                ValueInfo.ResetValues();
                RaisePropertyChanged(nameof(ValueInfo));
            }
            UpdateIsEditAllowed();
            UpdateIsOverwritten();
        }

        /// <summary>
        /// Specifies whether or not the highlighting mode is enabled.
        /// Only relevant when the value is overridable, otherwise it is ignored.
        ///
        /// When this value changes, the editable state to the boiler or connection is updated accordingly.
        /// 
        /// NOTE: The 'forcing detection feature' is implemented via CDV['62520'] and is not related to this!
        /// </summary>
        /// <param name="isForcingEnabled">Whether highlighting should be enabled or not</param>
        public override void SetIsForcingEnabled(bool isForcingEnabled)
        {
            _isForcingEnabled = isForcingEnabled;

            UpdateIsEditAllowed();
            UpdateIsOverwritten();

            // Because the view-model is used in a DataTemplateSelector, we cannot rely on XAML to trigger
            // any automatic value/property updates when _isForcingEnabled changes - the DataTemplate will
            // be applied when the TreeViewItem is "shown" - and the FrameworkElement with the DataTemplate
            // is simply never destroyed/un-shown to applying the (new) DataTemplate again (so the TreeViewItem
            // would be recreated and the DataTemplate selected accordingly, and the new value retrieved by
            // XAML Binding).
        }

        /// <summary>
        /// Editability comes from the evaluator and is refreshed only while the item is visible;
        /// hidden items keep their last flags until they are shown again.
        /// </summary>
        public override bool? UpdateVisibility(IValueVisibilityEvaluator evaluator)
        {
            bool? isDirty = base.UpdateVisibility(evaluator);

            if (IsVisible)
            {
                IsEditable = evaluator.IsValueEditable(ValueDescriptor);
                UpdateIsEditAllowed();
                UpdateIsOverwritten();
            }

            return isDirty;
        }

        public ValueCategory ValueCategory => ValueDescriptor.ValueCategory;

        public bool IsEditable
        {
            get => _backingFieldIsEditable;
            private set => SetBackingField(ref _backingFieldIsEditable, value);
        }

        public bool IsEditAllowed
        {
            get => _backingFieldIsEditAllowed;
            private set => SetBackingField(ref _backingFieldIsEditAllowed, value);
        }

        public bool IsOverwritable
        {
            get => _backingFieldIsOverwritable;
            private set => SetBackingField(ref _backingFieldIsOverwritable, value);
        }

        public bool IsOverwritten
        {
            get => _backingFieldIsOverwritten;
            private set => SetBackingField(ref _backingFieldIsOverwritten, value);
        }

        public ValueAndDescriptor ValueInfo
        {
            get => _valueInfo;
            private set => SetBackingField(ref _valueInfo, value);
        }

        private void SetInitialProperties(in ValueAndDescriptor valueAndDescriptor, in bool isForcingEnabled)
        {
            // A non-short-circuit AND on two bools, giving the same result as && here.
            if (valueAndDescriptor.ValueDescriptor.IsOverridable & isForcingEnabled)
            {
                _backingFieldIsOverwritable = true;
            }
            else
            {
                _backingFieldIsOverwritable = false;
            }

            UpdateIsEditAllowed();
            UpdateIsOverwritten();
        }
        
        /// <summary>
        /// The checks run in order and the first one that fails blocks editing. Overridable values
        /// may pass the first check even when they are not editable.
        /// </summary>
        private void UpdateIsEditAllowed()
        {
            // Checks for ALL categories (except enum categories (hack), see below)
            if (!_backingFieldIsEditable && !ValueDescriptor.IsOverridable)
            {
                IsEditAllowed = false;
                return;
            }

            // Value must not be null always, but for GroupItem categories see this as an indicator that not all sub-values are cached yet
            if (_valueInfo.Value == null)
            {
                IsEditAllowed = false;
                return;
            }

            // Value has referenced values but they are not available
            if (_valueInfo.HasReferencedValues &&
                !_valueInfo.TryGetReferencedValues(out _, false))
            {
                IsEditAllowed = false;
                return;
            }

            // Value has referenced limits but they are not available
            if (_hasLimits &&
                _valueInfo.HasReferencedLimits &&
                !_valueInfo.TryGetReferencedLimits(out _, out _))
            {
                IsEditAllowed = false;
                return;
            }

            // Time schedules also need their referenced values fetched with the second argument
            // set to true before editing is allowed.
            if (ValueInfo.ValueDescriptor is TimeScheduleValueDescriptor &&
                !ValueInfo.TryGetReferencedValues(out _, true))
            {
                IsEditAllowed = false;
                return;
            }

            // For all other cases check if value is overridable and highlighting is enabled
            if (ValueDescriptor.IsOverridable)
            {
                // This is the only place where forcing changes the overwritable flag after
                // construction, and it runs only when every earlier check has passed.
                IsOverwritable = _isForcingEnabled;
                IsEditAllowed = _isForcingEnabled;
                return;
            }

            // If no special attributes are set, the parameter should always be editable
            IsEditAllowed = true;
            return;
        }

        /// <summary>
        /// A value counts as forced only while it is overwritable and its concrete type reports the
        /// force mode; any other type is never shown as forced.
        /// </summary>
        private void UpdateIsOverwritten()
        {
            if (IsOverwritable)
            {
                IsOverwritten = ValueInfo.Value switch
                {
                    AnalogOutputValue value => value.ValueMode == ValueMode.ModeForcePattern,
                    DigitalValue value => value.Value.mode == ValueMode.ModeForcePattern,
                    ManualFloatValue value => value.Mode == ValueMode.ModeForcePattern,
                    ManualStringSelectionValue value => value.Mode == ValueMode.ModeForcePattern,
                    _ => false,
                };
            }
            else
            {
                IsOverwritten = false;
            }
        }

        protected async Task OpenValueEditDialogAsync(object param = null)
        {
            // Same as (!IsEditable && !IsOverwritable) || !IsEditAllowed: the dialog needs edit or
            // override rights and a passed edit check.
            if (!IsEditable && !IsOverwritable || !IsEditAllowed)
            {
                return;
            }

            var context = ConnectionHelper.Instance.GetBoilerConnectionFromCacheKey(CacheKey);
            if (context == null)
            {
                Logger.Error("[OpenValueEditDialogCommand] Could not fetch connection.");
                return;
            }

            // The dialog view-model is disposed once the dialog closes, whatever the outcome.
            using (AbstractParameterEditDialogViewModel dialogViewModel = ParameterEditDialogViewModelFactory.CreateValueEditDialogViewModel(ValueInfo, context, IsOverwritable, param))
            {
                await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// For command bindings.
        /// </summary>
        public IAsyncCommand OpenValueEditDialogCommand => _backingFieldOpenValueEditDialogCommand ??= new AsyncCommand(
            async () => await OpenValueEditDialogAsync().ConfigureAwait(true), this);

        private IAsyncCommand _backingFieldOpenValueEditDialogCommand = null;

        void IComponentValueViewModel.UpdateDoesMatchSearchTerm(in string filterTerm)
        {
            UpdateDoesMatchSearchTerm(in filterTerm);
        }
    }
}
