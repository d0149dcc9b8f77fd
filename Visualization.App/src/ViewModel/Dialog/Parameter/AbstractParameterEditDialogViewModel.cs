/*
 * Provides the shared view model for dialogs that edit a device parameter, or a group of related
 * values, and send the result over the boiler connection as either set-value or force-value
 * requests. The constructor reads the value and its descriptor to derive the caption, whether a
 * default value and limits exist, and the value mode, and it starts a background consumer that
 * reads from a queue. Subclasses supply the edited value through GetNewValue or GetNewValues,
 * validate input and restore defaults. ApplyCommand sends the values one by one, reports progress
 * through CurrentStatus and LocalizedMessage, and sets Completion after a short pause. In
 * immediate-saving mode, TryEnqueueImmediateValueChanges pushes snapshots onto the queue and the
 * consumer sends only the newest one. CancelCommand cancels the shared token source; Dispose,
 * which OnSuspendAsync calls, also cancels it and closes the queue so the consumer ends.
 */
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.ViewModel;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Connection;
using Communication.Plugin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Visualization.App.View.Dialog;
using Logger = Logging.Logger;
using SystemMessageBoxResult = System.Windows.MessageBoxResult;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Exceptions;
using ZENROVEX.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Settings;
using Common.Util;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    /// Derived dialogs implement SetDefaultValue, GetNewValue and VerifyIsInputValid. Multi-value
    /// dialogs set IsMultiValueParameter and override GetNewValues so that GetValuesToSend takes
    /// the list path.
    /// </summary>
    internal abstract class AbstractParameterEditDialogViewModel : AbstractDialogViewModel, IDisposable
    {
        /// <summary>
        /// Time the "forcing not enabled" message stays visible before the dialog is closed with
        /// Cancel.
        /// </summary>
        private const int ERROR_DISMISS_DELAY_MS = 1750;
        /// <summary>
        /// Pause after a success or a cancellation before Completion is set, so the user can read
        /// the status text.
        /// </summary>
        private const int DEFAULT_DISMISS_DELAY_MS = 1000;
        /// <summary>
        /// Each request is awaited together with a delay of this length, so even an instant
        /// response keeps the progress indicator visible for at least 500 ms.
        /// </summary>
        private const int MIN_PROGRESS_DURATION_MS = 500;
        /// <summary>
        /// Fixed at construction. Selects ForceValueRequest over SetValueRequest for every send,
        /// and makes every send first check that forcing is enabled on the connection.
        /// </summary>
        private readonly bool _doUseForcingRequest;
        /// <summary>
        /// Its token is used only by ApplyCommand's requests. CancelCommand and Dispose cancel it.
        /// Immediate updates pass CancellationToken.None and are not affected.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Set by OnResumeAsync. From then on SetPropertyDuringInitialize throws.
        /// </summary>
        private bool _isInitialized;
        private bool _isDisposed;
        /// <summary>
        /// Runtime type of the value the dialog opened with. It is passed to the subclass
        /// factories, and GetValuesToSend compares the new value's type against it.
        /// </summary>
        private readonly Type _originalValueType;
        protected readonly IBoilerConnection Connection;
        protected readonly ValueAndDescriptor ValueAndDescriptor;
        protected readonly CultureInfo ConverterCulture;
        /// <summary>
        /// When true, GetValuesToSend takes values from GetNewValues instead of wrapping a single
        /// GetNewValue result.
        /// </summary>
        protected bool IsMultiValueParameter;
        /// <summary>
        /// Holds value snapshots waiting to be sent in immediate-saving mode.
        /// ImmediateValueUpdatesConsumer creates it and starts its only reader.
        /// </summary>
        private readonly BlockingCollection<IReadOnlyList<IValue>> _immediateValueUpdatesQueue;
        /// <summary>
        /// True while the consumer is sending a snapshot. ApplyCommand polls it to wait for that
        /// send to finish.
        /// </summary>
        private bool _isSendingImmediateValueUpdate;
        private ParameterEditDialogStatus _backingFieldCurrentStatus;
        private string _backingFieldLocalizedMessage = string.Empty;
        private bool _backingFieldDoShowProgress;
        private ValueMode _backingFieldValueMode;
        private bool _backingFieldIsImmediateSavingMode;
        private bool _backingFieldIsApplyInsteadOfSavingMode;
        private bool _backingFieldIsInputValid;
        private IAsyncCommand? _backingFieldApplyCommand;
        private IAsyncCommand? _backingFieldCancelCommand;
        private IAsyncCommand? _backingFieldSetDefaultValueCommand;

        /// <summary>
        /// The base call reads the logger with a null-conditional, so a null connection reaches the
        /// base constructor as a null logger and then fails on the next line with
        /// ArgumentNullException.
        /// </summary>
        protected AbstractParameterEditDialogViewModel(IBoilerConnection connection, ValueAndDescriptor valueAndDescriptor, bool doUseForcingRequest) : base(connection?.ConnectionLogger)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            ValueAndDescriptor = valueAndDescriptor ?? throw new ArgumentNullException(nameof(valueAndDescriptor));
            _doUseForcingRequest = doUseForcingRequest;

            // Captured once, so it keeps the type of the value the dialog was opened with even if
            // the subclass later builds values of another type.
            _originalValueType = ValueAndDescriptor.Value.GetType();

            // The language manager is resolved from the SimpleIoc container and only used to look
            // up the localized caption for the window title.
            ILanguageFileResolver languageFileResolver = SimpleIoc.Default.GetInstance<ILanguageManager>();
            ValueName = languageFileResolver.GetString(valueAndDescriptor.ValueDescriptor.CaptionTextId, valueAndDescriptor.CacheKey);

            HasDefaultValue = ValueAndDescriptor.ValueDescriptor.HasDefaultValue;
            HasLimits = ValueAndDescriptor.HasLimits;
            GetValueModeProperties(valueAndDescriptor, out bool hasValueMode, out ValueMode mode, out ValueModeSelectionStyle modeStyle);
            HasValueMode = hasValueMode;
            // Going through the ValueMode setter would also call the virtual OnValueModeChanged
            // before the queue is created on the constructor's last line.
            _backingFieldValueMode = mode; // Use backing field to not trigger events!
            ModeSelectionStyle = modeStyle;

            // Parameters with a value mode never offer a default. Clearing HasDefaultValue also
            // makes SetDefaultValueCommand return without doing anything.
            if (HasDefaultValue && HasValueMode)
            {
                HasDefaultValue = false;
            }

            ISettingsModel settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            // UI culture from the settings, kept for subclasses that parse or format the typed
            // value.
            ConverterCulture = settingsModel.AppSettings.CultureSettings.UiCulture;

            _cancellationTokenSource = new CancellationTokenSource();
            // Created last, after every field is assigned, because the consumer task starts
            // running as soon as the queue exists.
            _immediateValueUpdatesQueue = ImmediateValueUpdatesConsumer();
        }

        /// <summary>
        /// SetDefaultValueCommand calls this and then ApplyCommand, so it must write the default
        /// into the same state that GetNewValue reads.
        /// </summary>
        protected abstract void SetDefaultValue();
        /// <summary>
        /// Returns the single value to send. A null result makes GetValuesToSend throw
        /// InvalidOperationException.
        /// </summary>
        protected abstract IValue? GetNewValue(Type originalValueType, string valueId);
        /// <summary>
        /// Called on resume, before each apply and before each immediate enqueue. The result is
        /// mirrored into IsInputValid.
        /// </summary>
        protected abstract bool VerifyIsInputValid();


        /// <summary>
        /// The commands and the immediate sender also use this status as a guard: Cancelling,
        /// Success, Cancelled and ProcessingRequest block new sends.
        /// </summary>
        public ParameterEditDialogStatus CurrentStatus
        {
            get => _backingFieldCurrentStatus;
            private set
            {
                if (_backingFieldCurrentStatus == value)
                {
                    return;
                }

                _backingFieldCurrentStatus = value;
                RaisePropertyChanged();

                // Progress is derived from the status rather than set directly. For example,
                // ProcessingRequest shows it and Success hides it.
                DoShowProgress = _backingFieldCurrentStatus == ParameterEditDialogStatus.Cancelling ||
                                 _backingFieldCurrentStatus == ParameterEditDialogStatus.ProcessingRequest;
            }
        }

        public string LocalizedMessage
        {
            get => _backingFieldLocalizedMessage;
            private set
            {
                if (_backingFieldLocalizedMessage == value)
                {
                    return;
                }

                _backingFieldLocalizedMessage = value ?? string.Empty;
                RaisePropertyChanged();
            }
        }

        public bool DoShowProgress
        {
            get => _backingFieldDoShowProgress;
            private set
            {
                if (_backingFieldDoShowProgress == value)
                {
                    return;
                }

                _backingFieldDoShowProgress = value;
                RaisePropertyChanged();
            }
        }

        public bool HasDefaultValue { get; }

        public string ValueName { get; }

        public bool HasLimits { get; }
        public bool HasValueMode { get; }

        /// <summary>
        /// The subclass hook runs before the change notifications. IsAutomaticValueMode is raised
        /// as well because it is computed from ValueMode.
        /// </summary>
        public ValueMode ValueMode
        {
            get => _backingFieldValueMode;
            set
            {
                if (_backingFieldValueMode == value)
                {
                    return;
                }

                ValueMode oldMode = _backingFieldValueMode;
                _backingFieldValueMode = value;
                OnValueModeChanged(oldMode, _backingFieldValueMode);

                RaisePropertyChanged();
                RaisePropertyChanged(nameof(IsAutomaticValueMode));
            }
        }

        public ValueModeSelectionStyle ModeSelectionStyle { get; }

        /// <summary>
        /// Nullable to bind a toggle. Reads and writes map through the two virtual helpers below
        /// according to ModeSelectionStyle.
        /// </summary>
        public bool? IsAutomaticValueMode
        {
            get => GetIsAutomaticModeInternal(ValueMode);
            set => SetIsAutomaticModeInternal(value);
        }

        /// <summary>
        /// For the ManualAutomatic and DirectionalAutomatic styles, any mode other than Manual
        /// counts as automatic. For any other style the result is true. Example: ManualAutomatic
        /// with Manual gives false.
        /// </summary>
        protected virtual bool? GetIsAutomaticModeInternal(ValueMode mode)
        {
            bool isAutomaticMode;
            switch (ModeSelectionStyle)
            {
                case ValueModeSelectionStyle.ManualAutomatic:
                    isAutomaticMode = mode != ValueMode.Manual;
                    break;

                case ValueModeSelectionStyle.DirectionalAutomatic:
                    isAutomaticMode = mode != ValueMode.Manual;
                    break;

                default:
                    isAutomaticMode = true;
                    break;
            }

            return isAutomaticMode;
        }

        /// <summary>
        /// Inverse mapping: true gives Automatic, while false or null gives Manual. For other
        /// styles Manual is chosen whatever the input. Assigning through the ValueMode property
        /// runs OnValueModeChanged and the notifications.
        /// </summary>
        protected virtual void SetIsAutomaticModeInternal(bool? mode)
        {
            ValueMode valueMode;
            switch (ModeSelectionStyle)
            {
                case ValueModeSelectionStyle.ManualAutomatic:
                    valueMode = mode.HasValue && mode.Value ? ValueMode.Automatic : ValueMode.Manual;
                    break;

                case ValueModeSelectionStyle.DirectionalAutomatic:
                    valueMode = mode.HasValue && mode.Value ? ValueMode.Automatic : ValueMode.Manual;
                    break;

                default:
                    valueMode = ValueMode.Manual;
                    break;
            }

            ValueMode = valueMode;
        }


        public bool IsImmediateSavingMode
        {
            get => _backingFieldIsImmediateSavingMode;
            protected set
            {
                if (value == _backingFieldIsImmediateSavingMode)
                {
                    return;
                }

                _backingFieldIsImmediateSavingMode = value;
                RaisePropertyChanged();
            }
        }

        public bool IsApplyInsteadOfSavingMode
        {
            get => _backingFieldIsApplyInsteadOfSavingMode;
            protected set
            {
                if (value == _backingFieldIsApplyInsteadOfSavingMode)
                {
                    return;
                }

                _backingFieldIsApplyInsteadOfSavingMode = value;
                RaisePropertyChanged();
            }
        }

        public bool IsInputValid
        {
            get => _backingFieldIsInputValid;
            protected set
            {
                if (_backingFieldIsInputValid == value)
                {
                    return;
                }

                _backingFieldIsInputValid = value;
                RaisePropertyChanged();
            }
        }


        /// <summary>
        /// The localized parameter caption doubles as the window title.
        /// </summary>
        public override string WindowTitle => ValueName;


        /// <summary>
        /// Ends the initialization phase, so later SetPropertyDuringInitialize calls throw. It also
        /// validates the initial input so IsInputValid is correct before the first edit.
        /// </summary>
        public override Task OnResumeAsync()
        {
            _isInitialized = true;

            IsInputValid = VerifyIsInputValid();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Suspending the dialog disposes it: pending apply requests are cancelled and the
        /// immediate-update consumer stops.
        /// </summary>
        public override Task OnSuspendAsync()
        {
            Dispose();

            return Task.CompletedTask;
        }


        public virtual void Initialize()
        { }

        public virtual void OnPreviewKeyDown(object sender, KeyEventArgs args)
        { }

        /// <summary>
        /// The default returns null. Multi-value subclasses override it to return the full list of
        /// values to send.
        /// </summary>
        protected virtual IReadOnlyList<IValue>? GetNewValues(Type originalValueType)
        {
            return null;
        }

        /// <summary>
        /// In immediate-saving mode a mode switch is sent right away, like any other edit.
        /// </summary>
        protected virtual void OnValueModeChanged(ValueMode oldMode, ValueMode newMode)
        {
            if (IsImmediateSavingMode)
            {
                TryEnqueueImmediateValueChanges();
            }
        }

        /// <summary>
        /// Subclasses call this after each edit. It does nothing outside immediate-saving mode.
        /// Invalid input only updates IsInputValid, and nothing is queued.
        /// </summary>
        protected void TryEnqueueImmediateValueChanges()
        {
            if (!IsImmediateSavingMode)
            {
                return;
            }

            try
            {
                bool isInputValid = VerifyIsInputValid();
                IsInputValid = isInputValid;

                if (!isInputValid)
                {
                    return;
                }

                IReadOnlyList<IValue> valueUpdates = GetValuesToSend();

                // A false result is only logged; the snapshot is not retried.
                if (!_immediateValueUpdatesQueue.TryAdd(valueUpdates))
                {
                    Logger.Error($"[{GetType()}.{nameof(TryEnqueueImmediateValueChanges)}] Failed to enqueue value update!");
                }
            }
            catch (Exception exception)
            {
                // Exceptions, for example from GetValuesToSend on a null value, are logged. The
                // error dialog is started without awaiting, so the caller is not held up.
                Logger.Error($"{GetType().Name}.{nameof(TryEnqueueImmediateValueChanges)} {exception.Message}", exception);
                DialogController.ShowExceptionAsync(exception).FireAndForgetSafeAsync();
            }
        }

        /// <summary>
        /// Lets derived classes assign settings only before OnResumeAsync. After that the call
        /// throws InvalidOperationException.
        /// </summary>
        protected void SetPropertyDuringInitialize<T>(ref T property, T value)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException("This property can only be set during the initialization!");
            }

            property = value;
        }


        /// <summary>
        /// hasValueMode is true for analog-output or digital descriptors, or for the four manual
        /// value types. The style stays ManualAutomatic except for the target-position and
        /// directional types. Example: a DirectionalManualFloatValue in Manual gives true, Manual
        /// and DirectionalAutomatic.
        /// </summary>
        private static void GetValueModeProperties(ValueAndDescriptor valueAndDescriptor, out bool hasValueMode, out ValueMode mode, out ValueModeSelectionStyle modeStyle)
        {
            IValueDescriptor valueDescriptor = valueAndDescriptor.ValueDescriptor;
            IValue value = valueAndDescriptor.Value;
            hasValueMode = valueDescriptor is AnalogOutputValueDescriptor ||
                           valueDescriptor is DigitalValueDescriptor ||
                           value is ManualStringSelectionValue ||
                           value is TargetPositionManualFloatValue ||
                           value is DirectionalManualFloatValue ||
                           value is ManualFloatValue;

            modeStyle = ValueModeSelectionStyle.ManualAutomatic;

            if (hasValueMode)
            {
                // Cases are tested from top to bottom and the first matching type wins, which is
                // why the specific float types come before ManualFloatValue.
                switch (value)
                {
                    case DigitalValue v:
                        mode = v.Value.mode;
                        break;

                    case AnalogOutputValue v:
                        mode = v.ValueMode;
                        break;

                    case TargetPositionManualFloatValue v:
                        mode = v.Mode;
                        modeStyle = ValueModeSelectionStyle.DirectionalAutomaticManual;
                        break;

                    case DirectionalManualFloatValue v:
                        mode = v.Mode;
                        modeStyle = ValueModeSelectionStyle.DirectionalAutomatic;
                        break;

                    case ManualFloatValue v:
                        mode = v.Mode;
                        break;

                    case ManualStringSelectionValue v:
                        mode = v.Mode;
                        break;

                    // Reached when the descriptor implies a mode but the value type is not listed.
                    // The dialog then assumes Automatic.
                    default:
                        Logging.Logger.Default().Warn("Received value that has a value mode, but cannot extract current mode for the parameter dialog." +
                                                     "");
                        mode = ValueMode.Automatic;
                        break;
                }
            }
            else
            {
                // Without a value mode the enum default is stored. It is not used for selection
                // because HasValueMode is false.
                mode = default;
            }
        }

        /// <summary>
        /// Returns true at once when forcing is enabled. Otherwise it shows the message, waits 1750
        /// ms and closes with Cancel, except in immediate-saving mode, where the dialog stays open
        /// for further edits. Callers stop sending on false.
        /// </summary>
        private async Task<bool> EnsureForcingIsEnabledAsync()
        {
            if (Connection.StatusInfo.IsForcingEnabled)
            {
                return true;
            }

            CurrentStatus = ParameterEditDialogStatus.ForcingNotEnabled;
            LocalizedMessage = ViewLocalizationManager.Instance.TXT_FORCE_VALUE_FORCING_NOT_ENABLED;

            await Task.Delay(ERROR_DISMISS_DELAY_MS).ConfigureAwait(false);

            if (!IsImmediateSavingMode)
            {
                Completion?.TrySetResult(DialogResult.Cancel);
            }

            return false;
        }

        /// <summary>
        /// Builds the list that both send paths iterate. A single value that differs in type from
        /// the original is only warned about and is still sent. A null or empty result throws
        /// InvalidOperationException, which the callers either catch or let end the command.
        /// </summary>
        private IReadOnlyList<IValue> GetValuesToSend()
        {
            List<IValue>? newValues;

            if (IsMultiValueParameter)
            {
                newValues = GetNewValues(_originalValueType).ToList();
            }
            else
            {
                IValue? newValue = GetNewValue(_originalValueType, ValueAndDescriptor.ValueDescriptor.Id);

                if (newValue is null)
                {
                    throw new InvalidOperationException("New value is null!");
                }

                Type newValueType = newValue.GetType();
                if (newValueType != _originalValueType)
                {
                    Logger.Warn($"Old value type differs from new value type. Old={_originalValueType.Name}, New={newValueType.Name}");
                }

                newValues = new List<IValue> { newValue };
            }

            if (newValues is null || newValues.Count == 0)
            {
                throw new InvalidOperationException("New values is null or empty!");
            }
            return newValues;
        }

        /// <summary>
        /// Result arrives no sooner than MIN_PROGRESS_DURATION_MS. Cancellation becomes an
        /// ErrorRequestAborted response instead of an exception; other exceptions propagate to the
        /// caller.
        /// </summary>
        private async Task<AbstractResponse> ForceValueAsync(IValue newValue, CancellationToken cancellationToken)
        {
            AbstractResponse response;

            try
            {
                var request = new ForceValueRequest(newValue, cancellationToken);
                Task<ForceValueResponse> requestTask = Connection.ForceValueAsync(request);
                // If the token is cancelled, the delay task is cancelled too, so WhenAll throws
                // even when the request itself has already finished.
                await Task.WhenAll(requestTask, Task.Delay(MIN_PROGRESS_DURATION_MS, cancellationToken)).ConfigureAwait(false);
                // Does not block, because WhenAll has already completed without error at this
                // point.
                response = requestTask.Result;
            }
            catch (TaskCanceledException)
            {
                response = new ForceValueResponse(ResponseState.StatusCode.ErrorRequestAborted);
            }
            catch (OperationCanceledException)
            {
                response = new ForceValueResponse(ResponseState.StatusCode.ErrorRequestAborted);
            }

            return response;
        }

        /// <summary>
        /// Same flow as ForceValueAsync, but with a SetValueRequest and SetValueResponse.
        /// </summary>
        private async Task<AbstractResponse> SetValueAsync(IValue newValue, CancellationToken cancellationToken)
        {
            AbstractResponse response;

            try
            {
                var request = new SetValueRequest(newValue, cancellationToken);
                Task<SetValueResponse> requestTask = Connection.SetValueAsync(request);
                await Task.WhenAll(requestTask, Task.Delay(MIN_PROGRESS_DURATION_MS, cancellationToken)).ConfigureAwait(false);
                response = requestTask.Result;
            }
            catch (TaskCanceledException)
            {
                response = new SetValueResponse(ResponseState.StatusCode.ErrorRequestAborted);
            }
            catch (OperationCanceledException)
            {
                response = new SetValueResponse(ResponseState.StatusCode.ErrorRequestAborted);
            }

            return response;
        }

        /// <summary>
        /// An aborted response shows its localized text, switches to Cancelled, waits 1000 ms and
        /// closes with Cancel. It returns true so ApplyCommand stops sending the remaining values.
        /// </summary>
        private async Task<bool> CheckResponseForCancellationAsync(AbstractResponse response)
        {
            bool wasCancelled = response.StatusCode == ResponseState.StatusCode.ErrorRequestAborted;
            if (wasCancelled)
            {
                LocalizedMessage = response.StatusCode.GetLocalizedMessage();
                CurrentStatus = ParameterEditDialogStatus.Cancelled;

                await Task.Delay(DEFAULT_DISMISS_DELAY_MS).ConfigureAwait(false);
                Completion?.TrySetResult(DialogResult.Cancel);
            }

            return wasCancelled;
        }


        #region Commands

        /// <summary>
        /// Created on first access. Ignored while a request is running or after the dialog has
        /// finished. Otherwise it validates input, gathers the values and sends them in order, then
        /// maps the outcome to a status.
        /// </summary>
        public IAsyncCommand ApplyCommand => _backingFieldApplyCommand ??= new AsyncCommand(async () =>
        {
            if (CurrentStatus == ParameterEditDialogStatus.Cancelling ||
                CurrentStatus == ParameterEditDialogStatus.Success ||
                CurrentStatus == ParameterEditDialogStatus.Cancelled ||
                CurrentStatus == ParameterEditDialogStatus.ProcessingRequest)
            {
                return;
            }

            bool isInputValid = VerifyIsInputValid();
            IsInputValid = isInputValid;

            if (!isInputValid)
            {
                return;
            }

            IReadOnlyList<IValue> newValues = GetValuesToSend();

            // In apply-instead-of-saving mode no progress status is set, and the dialog stays open
            // after sending.
            if (!IsApplyInsteadOfSavingMode)
            {
                CurrentStatus = ParameterEditDialogStatus.ProcessingRequest;
                LocalizedMessage = ViewLocalizationManager.Instance.TXT_VALUE_SET_IN_PROGRESS;
            }

            // Checked after the progress status is set, so the forcing message replaces the
            // progress text.
            if (_doUseForcingRequest && !await EnsureForcingIsEnabledAsync().ConfigureAwait(false))
            {
                return;
            }

            try
            {
                // Pending immediate snapshots are dropped, and any send already in flight is
                // awaited. Otherwise an older immediate snapshot could be sent concurrently with
                // the explicit values and be processed after them.
                while (_immediateValueUpdatesQueue.Count > 0)
                {
                    Logger.Debug($"[{GetType()}.{nameof(ApplyCommand)}] Clearing immediate value update queue. Size: {_immediateValueUpdatesQueue.Count}");
                    _immediateValueUpdatesQueue.TryTake(out _);
                }

                // Polls every 100 ms until the consumer clears the flag.
                while (_isSendingImmediateValueUpdate)
                {
                    await Task.Delay(100);
                }
            }
            catch (Exception exception)
            {
                Logger.Error($"[{GetType()}.{nameof(ApplyCommand)}] Clearing immediate value update queue.", exception);
            }

            int valuesToUpdate = newValues.Count;
            int valuesUpdated = 0;
            // Taken from the shared source, so CancelCommand or Dispose aborts the requests still
            // to be sent.
            CancellationToken cancellationToken = _cancellationTokenSource.Token;
            AbstractResponse? lastResponse = null;

            // Values are sent one after another. A failed response does not stop the loop; only a
            // cancellation does.
            foreach (IValue newValue in newValues)
            {
                AbstractResponse response;

                if (_doUseForcingRequest)
                {
                    response = await ForceValueAsync(newValue, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    response = await SetValueAsync(newValue, cancellationToken).ConfigureAwait(false);
                }

                lastResponse = response;

                if (await CheckResponseForCancellationAsync(response).ConfigureAwait(false))
                {
                    Logger.Warn("Sending new values was cancelled.");

                    return;
                }

                if (response.WasSuccessful)
                {
                    valuesUpdated++;
                }
            }

            // Three outcomes: all values succeeded, none did, or some did. Example: 2 of 3
            // successful gives NotAllValuesUpdated with 2 and 3 as format arguments. An empty list
            // never reaches here because GetValuesToSend throws first.
            if (valuesUpdated == valuesToUpdate)
            {
                if (IsApplyInsteadOfSavingMode)
                {
                    // Apply mode only returns to Default, so the user can keep editing.
                    CurrentStatus = ParameterEditDialogStatus.Default;
                }
                else
                {
                    CurrentStatus = ParameterEditDialogStatus.Success;
                    LocalizedMessage = ViewLocalizationManager.Instance.TXT_VALUE_SET_SUCCESS;
                    await Task.Delay(DEFAULT_DISMISS_DELAY_MS).ConfigureAwait(false);
                    Completion?.TrySetResult(DialogResult.OK);
                }
            }
            else if (valuesUpdated == 0)
            {
                CurrentStatus = ParameterEditDialogStatus.RequestFailed;
                // lastResponse is null only if the loop did not run. In that case a generic
                // inconsistency message is used.
                LocalizedMessage = (lastResponse?.StatusCode.GetLocalizedMessage()) ?? ResponseState.StatusCode.ErrorInternalInconsistencyError.GetLocalizedMessage();
            }
            else
            {
                CurrentStatus = ParameterEditDialogStatus.NotAllValuesUpdated;
                string localizedMessageFormat = ViewLocalizationManager.Instance.TXT_VALUE_SET_NOT_ALL_VALUES_SET;
                LocalizedMessage = string.Format(CultureInfo.InvariantCulture, localizedMessageFormat, valuesUpdated, valuesToUpdate);
            }
        }, this);

        /// <summary>
        /// In immediate or apply mode the changes have already been sent, so the dialog completes
        /// with OK. Because TrySetResult ignores later calls, the Cancel result further down then
        /// has no effect, although a running request is still cancelled.
        /// </summary>
        public IAsyncCommand CancelCommand => _backingFieldCancelCommand ??= new AsyncCommand(() =>
        {
            if (IsImmediateSavingMode || IsApplyInsteadOfSavingMode)
            {
                Completion?.TrySetResult(DialogResult.OK);
            }

            if (CurrentStatus == ParameterEditDialogStatus.Cancelling ||
                CurrentStatus == ParameterEditDialogStatus.Success ||
                CurrentStatus == ParameterEditDialogStatus.Cancelled)
            {
                return;
            }

            // Cancelling the token makes the running request end with ErrorRequestAborted.
            // CheckResponseForCancellationAsync then closes the dialog with Cancel.
            if (CurrentStatus == ParameterEditDialogStatus.ProcessingRequest)
            {
                LocalizedMessage = ViewLocalizationManager.Instance.TXT_IS_CANCELLING;
                CurrentStatus = ParameterEditDialogStatus.Cancelling;
                _cancellationTokenSource.Cancel();

                return;
            }

            Completion?.TrySetResult(DialogResult.Cancel);
        }, this);

        /// <summary>
        /// Not available when there is no default, which includes every parameter with a value
        /// mode, or while busy. Otherwise it writes the default into the editor and runs
        /// ApplyCommand, so the default is sent through the normal path.
        /// </summary>
        public IAsyncCommand SetDefaultValueCommand => _backingFieldSetDefaultValueCommand ??= new AsyncCommand(async () =>
        {
            if (!HasDefaultValue || CurrentStatus == ParameterEditDialogStatus.Cancelling || 
                CurrentStatus == ParameterEditDialogStatus.Success || 
                CurrentStatus == ParameterEditDialogStatus.Cancelled ||
                CurrentStatus == ParameterEditDialogStatus.ProcessingRequest)
            {
                return;
            }

            SetDefaultValue();
            await ApplyCommand.ExecuteAsync().ConfigureAwait(false);

            return;

        }, this);

        #endregion


        #region Immediate Value Updates

        /// <summary>
        /// Starts the queue's only reader on the thread pool. After taking an item, the reader
        /// skips it if newer ones are waiting. Example: with snapshots A, B and C queued, A and B
        /// are discarded and only C is sent. The loop ends once Dispose calls CompleteAdding.
        /// </summary>
        private BlockingCollection<IReadOnlyList<IValue>> ImmediateValueUpdatesConsumer()
        {
            var queue = new BlockingCollection<IReadOnlyList<IValue>>();

            _ = Task.Run(async () =>
            {
                try
                {
                    foreach (IReadOnlyList<IValue> valueUpdates in queue.GetConsumingEnumerable())
                    {
                        // A non-zero count after taking an item means a newer snapshot is waiting,
                        // so this one is outdated.
                        if (queue.Count > 0)
                        {
                            Logger.Warn($"[{GetType()}.{nameof(ImmediateValueUpdatesConsumer)}] Discard value update. Current queue size: {queue.Count}");

                            continue;
                        }

                        try
                        {
                            // Set before sending so ApplyCommand can wait for this send to finish.
                            _isSendingImmediateValueUpdate = true;
                            await TrySendImmediateValueChangeAsync(valueUpdates);
                        }
                        catch (Exception exception)
                        {
                            Logger.Error($"[{GetType().Name}.{nameof(ImmediateValueUpdatesConsumer)}] Value update failed.", exception);
                        }
                        finally
                        {
                            _isSendingImmediateValueUpdate = false;
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Ignored -> We might have disposed the queue while awaiting the consuming enumerable.
                }
                finally
                {
                    _isSendingImmediateValueUpdate = false;
                    // The reader disposes the queue itself, once consuming has ended.
                    queue.SafeDispose(logger: null);
                }
            });

            return queue;
        }

        /// <summary>
        /// Sends with CancellationToken.None, so neither CancelCommand nor Dispose aborts it. The
        /// status is updated like in ApplyCommand, but the dialog is never closed. It returns true
        /// only when every value succeeded. Exceptions are logged and the error dialog is awaited.
        /// </summary>
        private async Task<bool> TrySendImmediateValueChangeAsync(IReadOnlyList<IValue> valueUpdates)
        {
            try
            {
                // An explicit apply or a finished dialog takes priority, so the snapshot is
                // dropped.
                if (CurrentStatus == ParameterEditDialogStatus.Cancelling ||
                    CurrentStatus == ParameterEditDialogStatus.Success ||
                    CurrentStatus == ParameterEditDialogStatus.Cancelled ||
                    CurrentStatus == ParameterEditDialogStatus.ProcessingRequest)
                {
                    return false;
                }

                // In immediate-saving mode EnsureForcingIsEnabledAsync keeps the dialog open, so
                // the user sees the message and later edits are checked again.
                if (_doUseForcingRequest && !await EnsureForcingIsEnabledAsync().ConfigureAwait(false))
                {
                    return false;
                }

                int updatesToSend = valueUpdates.Count;
                int updatesSent = 0;
                AbstractResponse? lastResponse = null;

                foreach (IValue valueUpdate in valueUpdates)
                {
                    AbstractResponse response;

                    if (_doUseForcingRequest)
                    {
                        response = await ForceValueAsync(valueUpdate, CancellationToken.None).ConfigureAwait(false);
                    }
                    else
                    {
                        response = await SetValueAsync(valueUpdate, CancellationToken.None).ConfigureAwait(false);
                    }

                    if (response.WasSuccessful)
                    {
                        updatesSent++;
                    }
                    else
                    {
                        Logger.Error($"{GetType().Name}.{nameof(TrySendImmediateValueChangeAsync)} {response.StatusCode}");
                    }

                    lastResponse = response;
                }

                // Full success returns the status to Default, replacing any earlier RequestFailed
                // or NotAllValuesUpdated status.
                if (updatesSent == updatesToSend)
                {
                    CurrentStatus = ParameterEditDialogStatus.Default;
                }
                else if (updatesSent == 0)
                {
                    CurrentStatus = ParameterEditDialogStatus.RequestFailed;
                    LocalizedMessage = (lastResponse?.StatusCode.GetLocalizedMessage()) ?? ResponseState.StatusCode.ErrorInternalInconsistencyError.GetLocalizedMessage();
                }
                else
                {
                    CurrentStatus = ParameterEditDialogStatus.NotAllValuesUpdated;
                    string localizedMessageFormat = ViewLocalizationManager.Instance.TXT_VALUE_SET_NOT_ALL_VALUES_SET;
                    LocalizedMessage = string.Format(CultureInfo.InvariantCulture, localizedMessageFormat, updatesSent, updatesToSend);
                }

                return updatesSent == updatesToSend;
            }
            catch (Exception exception)
            {
                Logger.Error($"{GetType().Name}.{nameof(TrySendImmediateValueChangeAsync)} {exception.Message}", exception);
                await DialogController.ShowExceptionAsync(exception);

                return false;
            }
        }

        #endregion


        #region Dispose

        /// <summary>
        /// Runs only once. Exceptions from cancelling or disposing the token source are swallowed
        /// so the queue is still completed.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            try
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
            }
            catch (ObjectDisposedException)
            { }
            catch (AggregateException)
            { }

            try
            {
                // Only completes adding. The consumer loop then ends and disposes the queue in its
                // finally block.
                _immediateValueUpdatesQueue?.CompleteAdding();
            }
            catch (Exception exception)
            {
                Logger.Error($"[{GetType().Name}.{nameof(Dispose)}] Failed to complete the queue.", exception);
            }
        }

        #endregion
    }
}
