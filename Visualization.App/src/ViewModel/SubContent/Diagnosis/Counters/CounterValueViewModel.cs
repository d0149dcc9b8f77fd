/*
 * Wraps one counter value and its descriptor for display and decides whether the user may open an
 * edit dialog for it. The constructor resolves the boiler connection from the value's cache key
 * and computes two flags: IsEditable, whether editing is possible at all for this controller and
 * user, and IsEditAllowed, whether it is possible right now given the current value and its
 * references. UpdateValue and ResetValue change the held value and then re-run the IsEditAllowed
 * checks. On Unified controllers, OnResumeAsync and OnSuspendAsync attach and detach a
 * user-changed handler, so a change of user recomputes both flags. The edit command opens the
 * dialog only when IsEditAllowed and the counter-reset feature flag both hold.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Connection;
using Visualization.App.ViewModel.Dialog.Parameter;
using BoilerControllerType = global::Common.BoilerControllerType;
using System.Windows;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Utils;
using ZENROVEX.MVVM;

namespace Visualization.App.ViewModel.SubContent.Diagnosis.Counters
{
    internal class CounterValueViewModel : BaseViewModel
    {
        /// <summary>
        /// Initial value of ValueIconResource.
        /// </summary>
        private const string DEFAULT_VALUE_ICON = "SYS_FillLevel";
        private readonly IBoilerConnection _connection;
        private readonly BoilerControllerType _controllerType;
        private readonly IValueDescriptor _valueDescriptor;
        /// <summary>
        /// True when the descriptor declares any static or referenced minimum or maximum;
        /// UpdateIsEditAllowed reads it to decide whether referenced limits must be resolvable.
        /// </summary>
        private readonly bool _hasLimits;


        #region Backing Fields

        private bool _backingFieldIsEditable;
        private bool _backingFieldIsEditAllowed;
        private ValueAndDescriptor _valueInfo;
        private IAsyncCommand _backingFieldOpenValueEditDialogCommand;
        private string _backingFieldAdditionalValueText = string.Empty;
        private string _backingFieldValueIconResource = DEFAULT_VALUE_ICON;

        #endregion

        public CounterValueViewModel(ValueAndDescriptor valueAndDescriptor)
            : base()
        {
            // A null argument throws before any other field is set, and a missing descriptor
            // throws ArgumentException on the next statement.
            _valueInfo = valueAndDescriptor ?? throw new ArgumentNullException(nameof(valueAndDescriptor));

            _valueDescriptor = valueAndDescriptor.ValueDescriptor
                            ?? throw new ArgumentException("Did not provide a value descriptor", nameof(valueAndDescriptor));

            _hasLimits = _valueDescriptor.HasStaticMinValue
                      || _valueDescriptor.HasStaticMaxValue
                      || _valueDescriptor.HasReferencedMinValue
                      || _valueDescriptor.HasReferencedMaxValue;

            // CacheKey reads ValueInfo, so _valueInfo must already be assigned here. The
            // connection is looked up once and kept, and its controller type is read straight
            // away, so this constructor relies on the lookup returning a connection.
            _connection = ConnectionHelper.Instance.GetBoilerConnectionFromCacheKey(CacheKey);
            _controllerType = _connection.ConnectionInfo.ControllerType;
            // Runs last because UpdateIsEditable reads _connection, _controllerType and
            // _valueDescriptor, which are all set above.
            SetInitialProperties();
        }

        public override Task OnResumeAsync()
        {
            LogOnResume();

            // Only Unified controllers base IsEditable on the current user's permission, so only
            // they need user-change notifications.
            if (_controllerType == BoilerControllerType.Unified)
            {
                _connection.OnUserChanged += OnUserHasChanged;
            }

            // Only IsEditAllowed is refreshed on resume; IsEditable keeps the result of the last
            // constructor or user-change evaluation.
            UpdateIsEditAllowed();
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            // Uses the same controller-type check as OnResumeAsync, so every subscription made
            // there is removed here.
            if (_controllerType == BoilerControllerType.Unified)
            {
                _connection.OnUserChanged -= OnUserHasChanged;
            }

            LogOnSuspend();
            return Task.CompletedTask;
        }

        #region Bindable Properties

        public CacheKey CacheKey => ValueInfo.CacheKey;

        public ITextId FullQualifiedCaptionTextId => _valueDescriptor.FullQualifiedCaptionTextId;

        public ITextId InfoTextId => _valueDescriptor.InfoTextId;

        /// <summary>
        /// Gets if this parameter can be edited in general.
        /// </summary>
        public bool IsEditable
        {
            get => _backingFieldIsEditable;
            private set => SetBackingField(ref _backingFieldIsEditable, value, nameof(IsEditable));
        }

        /// <summary>
        /// Gets if it is allowed to edit this parameter at the moment
        /// </summary>
        public bool IsEditAllowed
        {
            get => _backingFieldIsEditAllowed;
            private set => SetBackingField(ref _backingFieldIsEditAllowed, value, nameof(IsEditAllowed));
        }

        public string AdditionalValueText
        {
            get => _backingFieldAdditionalValueText;
            private set => SetBackingField(ref _backingFieldAdditionalValueText, value, nameof(AdditionalValueText));
        }

        public string ValueIconResource
        {
            get => _backingFieldValueIconResource;
            private set => SetBackingField(ref _backingFieldValueIconResource, value, nameof(ValueIconResource));
        }

        public ValueAndDescriptor ValueInfo
        {
            get => _valueInfo;
            private set => SetBackingField(ref _valueInfo, value, nameof(ValueInfo));
        }

        #endregion // Bindable Properties

        #region Value Update Methods

        /// <summary>
        /// A null list is ignored. ValueInfo.UpdateValue takes the list by ref and returns a flag;
        /// when it is false nothing is raised. Otherwise the UI is told ValueInfo changed and
        /// IsEditAllowed is rechecked, because a new value can make referenced values or limits
        /// resolvable or unresolvable.
        /// </summary>
        public virtual void UpdateValue(IReadOnlyList<IValue> values)
        {
            if (values == null) return;

            if (!(ValueInfo.UpdateValue(ref values)))
            {
                return;
            }

            // ValueInfo is changed in place rather than replaced, so the change is announced
            // explicitly.
            RaisePropertyChanged(nameof(ValueInfo));
            UpdateIsEditAllowed();
        }

        /// <summary>
        /// ResetValues runs and the change is raised only when a value is present. IsEditAllowed is
        /// rechecked either way, and if Value is null afterwards it evaluates to false.
        /// </summary>
        public virtual void ResetValue()
        {
            if (ValueInfo.Value != null)
            {
                ValueInfo.ResetValues();
                RaisePropertyChanged(nameof(ValueInfo));
            }

            UpdateIsEditAllowed();
        }

        #endregion

        #region Methods

        private void SetInitialProperties()
        {
            UpdateIsEditable();
            UpdateIsEditAllowed();
        }

        private void UpdateIsEditable()
        {
            // Bc4000 is never editable. Unified is editable when the connection's current
            // permission is at least the descriptor's write permission. Every other controller
            // type is always editable.
            IsEditable = _controllerType switch
            {
                BoilerControllerType.Bc4000 /*      */ => false,
                BoilerControllerType.Unified /*     */ => _connection.StatusInfo.CurrentPermission >= _valueDescriptor.WritePermission,
                _ => true
            };
        }

        /// <summary>
        /// The checks run in order, and the first one that fails sets false and returns; only a
        /// value that passes all four checks becomes editable. Referenced values need not all be
        /// present (doRequireAllValues is false), but the referenced limits must both resolve.
        /// </summary>
        private void UpdateIsEditAllowed()
        {
            // Don't allow editing if the value isn't editable in general.
            if (!IsEditable)
            {
                IsEditAllowed = false;
                return;
            }

            // Empty parameter values can't be edited.
            if (_valueInfo.Value == null)
            {
                IsEditAllowed = false;
                return;
            }

            // If this parameter has referenced values, referenced values must be sufficient.
            if (_valueInfo.HasReferencedValues
                && !_valueInfo.TryGetReferencedValues(out _, doRequireAllValues: false))
            {
                IsEditAllowed = false;
                return;
            }

            // If this parameter has limits (e.g. it's a int/float parameter),
            // and limits are referenced values, referenced limits must be sufficient
            // to enable editing.
            if (_hasLimits
                && _valueInfo.HasReferencedLimits
                && !_valueInfo.TryGetReferencedLimits(out _, out _))
            {
                IsEditAllowed = false;
                return;
            }

            IsEditAllowed = true;
        }

        /// <summary>
        /// The connection id is not used. IsEditable is recomputed first because IsEditAllowed
        /// depends on it.
        /// </summary>
        private void OnUserHasChanged(string connectionId)
        {
            UpdateIsEditable();
            UpdateIsEditAllowed();
        }

        private async Task OpenValueEditDialogAsync(object param = null)
        {
            // Both the current edit state and the IsReSetCounters feature flag must hold;
            // otherwise the command does nothing.
            if (!IsEditAllowed || !ViewFeatureManager.Instance.IsReSetCounters)
            {
                return;
            }

            // The connection is fetched again instead of using _connection; if the lookup yields
            // null, the failure is logged and no dialog opens.
            var connection = ConnectionHelper.Instance.GetBoilerConnectionFromCacheKey(CacheKey);
            if (connection == null)
            {
                Logger.Error($"[{nameof(OpenValueEditDialogCommand)}] Could not fetch connection.");
                return;
            }

            // The dialog view model is disposed when this method leaves scope, which is after
            // ShowDialogAsync completes. param is passed through, but the command always calls
            // this method without it, so it is null.
            using var dialogViewModel = ParameterEditDialogViewModelFactory.CreateValueEditDialogViewModel(ValueInfo, connection, doUseForcingRequest: false, param);
                await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(false);
        }

        #endregion

        /// <summary>
        /// Created on first access and cached in the backing field; every later read returns the
        /// same command instance.
        /// </summary>
        public IAsyncCommand OpenValueEditDialogCommand =>
            _backingFieldOpenValueEditDialogCommand ??=
                new AsyncCommand(async () => await OpenValueEditDialogAsync().ConfigureAwait(true), this);
    }
}
