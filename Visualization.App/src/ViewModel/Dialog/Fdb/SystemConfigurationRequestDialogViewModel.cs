/*
 * Drives a dialog in which the user enters a customer id and an optional facility id to request
 * the last system configuration from the facility database API. IDataErrorInfo validation produces
 * per-field messages and recomputes AreAllFieldsValid. That flag and DialogState together decide
 * IsRequestButtonEnabled, which is updated both from the validity setter and from
 * OnDialogStateChanged. RequestSystemConfigCommand holds a CancellationTokenSource for one run and
 * sends the request through ExecuteFdbApiRequestAsync. It moves DialogState to Requesting and then
 * to Requested or Error, and on success completes with Save after a pause. OnResumeAsync refreshes
 * the hint text and OnSuspendAsync disposes the view model.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Common.Config;
using Common.Util;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.ViewModel;
using Facility.Db.Client.Api;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.Fdb
{
    /// <summary>
    /// Handles the request for the last system configuration with the <see cref="IFdbApi"/>.
    /// </summary>
    class SystemConfigurationRequestDialogViewModel : AbstractFdbDialogViewModel, IDataErrorInfo
    {
        #region Backing Fields

        private string _backingFieldCustomerId;
        private string _backingFieldFacilityId;

        private bool _backingFieldAreAllFieldsValid;
        private bool _backingFieldIsRequestButtonEnabled;
        /// <summary>
        /// Starts as the hint without an email address; OnResumeAsync replaces it with one that
        /// includes the current response email.
        /// </summary>
        private string _backingFieldInitialStateInfo;

        #endregion

        #region Commands

        private IAsyncCommand? _requestSystemConfigCommand;

        #endregion

        #region Private Fields

        /// <summary>
        /// Used both for the response email lookup and for the request itself; the constructor
        /// defaults it to null.
        /// </summary>
        private readonly string? _connectionId;

        #endregion


        public SystemConfigurationRequestDialogViewModel(string? connectionId = null)
        {
            _connectionId = connectionId;

            _backingFieldCustomerId = string.Empty;
            _backingFieldFacilityId = string.Empty;
            _backingFieldInitialStateInfo =
                ViewLocalizationManager.Instance.TXT_GEN_HINT_SYSTEMCONFIGURATION_DURATION(null);
        }


        #region View Integration


        public string CustomerId
        {
            get => _backingFieldCustomerId;
            set => SetBackingField(ref _backingFieldCustomerId, value);
        }

        public string FacilityId
        {
            get => _backingFieldFacilityId;
            set => SetBackingField(ref _backingFieldFacilityId, value);
        }

        public bool AreAllFieldsValid
        {
            get => _backingFieldAreAllFieldsValid;
            private set
            {
                // Only an actual change recomputes the button state here; dialog state changes
                // reach it through OnDialogStateChanged.
                if (SetBackingField(ref _backingFieldAreAllFieldsValid, value))
                {
                    UpdateIsRequestButtonEnabled(value, DialogState);
                }
            }
        }

        public bool IsRequestButtonEnabled
        {
            get => _backingFieldIsRequestButtonEnabled;
            // Set only through UpdateIsRequestButtonEnabled.
            private set => SetBackingField(ref _backingFieldIsRequestButtonEnabled, value);
        }
        
        public string InitialStateInfo
        {
            get => _backingFieldInitialStateInfo;
            set => SetBackingField(ref _backingFieldInitialStateInfo, value);
        }


        public override Task OnResumeAsync()
        {
            LogOnResume();

            // This property may have changed since the generation of this ViewModel
            var email = FdbApiClientFactory.GetLegacyResponseEmailAddress(_connectionId);
            InitialStateInfo = ViewLocalizationManager.Instance.TXT_GEN_HINT_SYSTEMCONFIGURATION_DURATION(email);

            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            LogOnSuspend();

            Dispose();

            return Task.CompletedTask;
        }


        #endregion


        #region Abstract implementations


        public override string WindowTitle =>
            ViewLocalizationManager.Instance.TXT_SYSTEMCONFIG_REQUEST_HEADER + " (LTC3200)";
        

        protected override void OnDialogStateChanged(FdbDialogState newState)
        {
            base.OnDialogStateChanged(newState);

            UpdateIsRequestButtonEnabled(AreAllFieldsValid, newState);
        }


        #endregion


        #region IDataError


        /// <summary>
        /// No object-level error is reported; all messages come from the per-property indexer,
        /// which bindings query by property name.
        /// </summary>
        public string Error => string.Empty;

        public string this[string columnName] => Validate(columnName);

        private string Validate(string propertyName)
        {
            var result = string.Empty;
            var areAllFieldsValid = true;

            switch (propertyName)
            {
                case nameof(CustomerId):
                    // A non-empty CustomerId must parse as a long, so "12a" or "  " produce the
                    // message while "" does not.
                    if (!string.IsNullOrEmpty(CustomerId) && !long.TryParse(CustomerId, out _))
                    {
                        result = ViewLocalizationManager.Instance.VALIDATION_CUSTOMER_MANUFACTURER_ID_INPUT;
                        areAllFieldsValid = false;
                    }

                    break;

                case nameof(FacilityId):
                    // A blank FacilityId is accepted as absent; otherwise it must parse as a long.
                    if (!string.IsNullOrWhiteSpace(FacilityId))
                    {
                        if (!long.TryParse(FacilityId, out _))
                        {
                            result = ViewLocalizationManager.Instance.VALIDATION_CUSTOMER_MANUFACTURER_ID_INPUT;
                            areAllFieldsValid = false;
                        }
                    }

                    break;
            }

            // Recomputed on every validated property, so the flag reflects both fields plus the
            // CustomerId presence rule; an empty CustomerId is not an error
            // message but still keeps the request disabled.
            AreAllFieldsValid = areAllFieldsValid && !string.IsNullOrWhiteSpace(CustomerId)
                && long.TryParse(CustomerId, out _)
                && (string.IsNullOrWhiteSpace(FacilityId) || long.TryParse(FacilityId, out _));

            // For example, CustomerId "123" with FacilityId "" gives no message and sets the flag
            // true, while CustomerId "" gives no message but sets the flag false.
            return result;
        }


        #endregion


        #region Commands


        public IAsyncCommand RequestSystemConfigCommand
        {
            get
            {
                _requestSystemConfigCommand ??= new AsyncCommand(async () =>
                {
                    // Executions are ignored while a request or its cancellation is in progress,
                    // so repeated clicks cannot start a second request.
                    if (DialogState is FdbDialogState.Requesting or FdbDialogState.Cancelling)
                    {
                        return;
                    }

                    // When retrying, cancel the token that might still be used by the previous command execution
                    CancellationTokenSource?.SafeDispose(source: nameof(RequestSystemConfigCommand));
                    CancellationTokenSource ??= new CancellationTokenSource();

                    try
                    {
                        var wasSuccessful = await TryRequestSystemConfigAsync(CancellationTokenSource.Token);

                        if (wasSuccessful)
                        {
                            // Wait some seconds before closing the dialog window
                            await Task.Delay(2500);
                            Completion?.TrySetResult(ZENROVEX.MVVM.Navigation.DialogResult.Save);
                        }
                        else
                        {
                            // On failure the dialog stays open unless it was dismissed while the
                            // request ran; the Error state re-enables the request button for a
                            // retry when the input is valid.
                            if (IsDialogDismissedBeforeFinished)
                            {
                                Completion?.TrySetResult(ZENROVEX.MVVM.Navigation.DialogResult.Cancel);
                            }
                        }
                    }
                    finally
                    {
                        // The source is disposed and cleared after every run, whether it succeeds,
                        // fails or throws, so the next run creates a new one.
                        CancellationTokenSource?.SafeDispose(source: nameof(RequestSystemConfigCommand));
                        CancellationTokenSource = null;
                    }
                }, this);

                return _requestSystemConfigCommand;
            }
        }


        #endregion


        #region Private Methods


        /// <summary>
        /// Enables the button only for valid input while the dialog is in Input, Cancelled or
        /// Error; it stays disabled in any other state, such as Requesting or Requested.
        /// </summary>
        private void UpdateIsRequestButtonEnabled(bool isInputValid, FdbDialogState dialogState)
        {
            var newValue = isInputValid && dialogState is FdbDialogState.Input or FdbDialogState.Cancelled or FdbDialogState.Error;
            IsRequestButtonEnabled = newValue;
        }


        private async Task<bool> TryRequestSystemConfigAsync(CancellationToken cancellation)
        {
            // Field values are captured before the request, so edits made while it runs do not
            // change what is sent.
            var customerId = CustomerId;
            var facilityId = FacilityId;

            return await ExecuteFdbApiRequestAsync(_connectionId,
                async fdbApiClient =>
                {
                    DialogState = FdbDialogState.Requesting;

                    // Keeps the Requesting state visible for at least MIN_PROGRESS_DURATION_MS,
                    // and the token can cancel the wait.
                    await Task.Delay(MIN_PROGRESS_DURATION_MS, cancellation).ConfigureAwait(false);

                    var result = await fdbApiClient.RequestLastLegacyIbnAsync(customerId, facilityId, cancellation).ConfigureAwait(false);

                    if (result.IsSuccess)
                    {
                        Logger.Info($"[{LogTag}.{nameof(TryRequestSystemConfigAsync)}] Request has been sent.");
                        DialogState = FdbDialogState.Requested;
                    }
                    else
                    {
                        Logger.Info($"[{LogTag}.{nameof(TryRequestSystemConfigAsync)}] Request failed ({result.StatusCode})");
                        DialogState = FdbDialogState.Error;
                    }

                    return result.IsSuccess;
                }, cancellation, nameof(TryRequestSystemConfigAsync));
        }


        #endregion
    }
}
