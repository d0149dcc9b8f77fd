/*
 * Backs a dialog that asks for manufacturer, boiler and customer IDs as text, checks each against
 * one shared range and its own required flag, and finishes by setting a DialogResult on
 * Completion. Data binding drives validation through the IDataErrorInfo indexer, and each such
 * call also recomputes IsAllInputValid, which gates the apply command. Apply, cancel and skip each
 * complete the dialog with their own result, and cancelling the token completes it with Cancel.
 * BuildResult then turns the entered text into the result object and expects the input to be
 * valid.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Visualization.App.Model.Common.Localization;
using Visualization.App.View.Dialog;
using Communication.Common.Service;

namespace Visualization.App.ViewModel.Dialog.DialogService
{
    internal class GetCustomerAndBoilerIdsDialogViewModel : AbstractDialogViewModel, IDataErrorInfo
    {
        /// <summary>
        /// Kept so OnResumeAsync can see a cancellation that happened while the dialog was
        /// suspended.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        private string _backingFieldManufacturerIdInput;
        private string _backingFieldBoilerIdInput;
        private string _backingFieldCustomerIdInput;
        private bool _backingFieldIsAllInputValid;

        private IAsyncCommand _backingFieldApplyCommand;
        private IAsyncCommand _backingFieldCancelCommand;
        private IAsyncCommand _backingFieldSkipCommand;

        public GetCustomerAndBoilerIdsDialogViewModel(GetCustomerAndBoilerInformationRequest inputParams, CancellationToken cancellationToken)
        : base(null)
        {
            if (inputParams == null)
            {
                throw new ArgumentNullException(nameof(inputParams));
            }

            _cancellationToken = cancellationToken;

            // Completion is accessed with ?. because the callback may run before Completion is
            // set, for instance at once if the token is already cancelled.
            _cancellationToken.Register(() => { Completion?.TrySetResult(DialogResult.Cancel); });

            IdInputMinValue = inputParams.IdMinValue;
            IdInputMaxValue = inputParams.IdMaxValue;
            IsManufacturerIdRequired = inputParams.IsManufacturerIdRequired;
            IsBoilerIdRequired = inputParams.IsBoilerIdRequired;
            IsCustomerIdRequired = inputParams.IsCustomerIdRequired;

            // The numeric start values are turned into text, because the inputs are edited and
            // validated as strings.
            ManufacturerIdInput = inputParams.ManufacturerId.ToString();
            BoilerIdInput = inputParams.BoilerId.ToString();
            CustomerIdInput  = inputParams.CustomerId.ToString();

            // Skip is offered only when the request allows it.
            CanSkip = inputParams.DoAllowSkip;
        }

        public bool IsManufacturerIdRequired { get; }

        public bool IsBoilerIdRequired { get; }

        public bool IsCustomerIdRequired { get; }

        public string ManufacturerIdInput
        {
            get => _backingFieldManufacturerIdInput;
            set => SetBackingField(ref _backingFieldManufacturerIdInput, value);
        }

        public string BoilerIdInput
        {
            get => _backingFieldBoilerIdInput;
            set => SetBackingField(ref _backingFieldBoilerIdInput, value);
        }

        public string CustomerIdInput
        {
            get => _backingFieldCustomerIdInput;
            set => SetBackingField(ref _backingFieldCustomerIdInput, value);
        }

        public long IdInputMinValue { get; }

        public long IdInputMaxValue { get; }

        public bool CanSkip { get; }

        /// <summary>
        /// Recomputed on every validation request and on resume; Apply checks it before completing.
        /// </summary>
        public bool IsAllInputValid
        {
            get => _backingFieldIsAllInputValid;
            private set => SetBackingField(ref _backingFieldIsAllInputValid, value);
        }

        public IAsyncCommand ApplyCommand
        {
            get
            {
                return _backingFieldApplyCommand ?? (_backingFieldApplyCommand = new AsyncCommand(() =>
                {
                    // Apply ignores the click while any input is invalid, so an OK result is only
                    // set with valid input.
                    if (!IsAllInputValid)
                    {
                        return;
                    }

                    Completion.TrySetResult(DialogResult.OK);

                }, this));
            }
        }


        public IAsyncCommand CancelCommand
        {
            get
            {
                return _backingFieldCancelCommand ?? (_backingFieldCancelCommand = new AsyncCommand(() =>
                {
                    Completion.TrySetResult(DialogResult.Cancel);
                }, this));
            }
        }

        public IAsyncCommand SkipCommand
        {
            get
            {
                return _backingFieldSkipCommand ?? (_backingFieldSkipCommand = new AsyncCommand(() =>
                {
                    Completion.TrySetResult(DialogResult.Skip);
                }, this));
            }
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.DIAG_SET_CUSTOMER_AND_BOILER_IDS_TITLE;

        public override Task OnResumeAsync()
        {
            // Validity is computed here as well, so IsAllInputValid is correct before the first
            // binding asks for validation.
            IsAllInputValid = CheckAllInputValues();

            // If our cancellation token was cancelled while we were suspended then we immediately cancel now and ignore other side effects.
            if (_cancellationToken.IsCancellationRequested)
            {
                Completion?.TrySetResult(DialogResult.Cancel);
            }

            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        public GetCustomerAndBoilerInformationResult BuildResult()
        {
            // long.Parse throws on text that is not an integer, so this must only run once all
            // three inputs have passed validation.
            var manufacturerId = long.Parse(ManufacturerIdInput, NumberStyles.Integer, CultureInfo.InvariantCulture);
            var boilerId = long.Parse(BoilerIdInput, NumberStyles.Integer, CultureInfo.InvariantCulture);
            var customerId = long.Parse(CustomerIdInput, NumberStyles.Integer, CultureInfo.InvariantCulture);

            return new GetCustomerAndBoilerInformationResult(manufacturerId, boilerId, customerId);
        }

        private bool CheckAllInputValues()
        {
            // An empty error message is passed because only null counts as valid; a non-numeric
            // input returns the empty string, which still makes the check fail.
            return ValidateIdInput(ManufacturerIdInput, IsManufacturerIdRequired, string.Empty) == null &&
                   ValidateIdInput(BoilerIdInput, IsBoilerIdRequired, string.Empty) == null &&
                   ValidateIdInput(CustomerIdInput, IsCustomerIdRequired, string.Empty) == null;
        }

        /// <summary>
        /// Returns null when the input is valid, otherwise the message to show. Checks run in
        /// order: empty or blank text, not an integer, zero on a required field, outside
        /// IdInputMinValue to IdInputMaxValue.
        /// </summary>
        private string ValidateIdInput(string inputValue, bool isRequired, string errorMessageOnInvalidInput)
        {
            if (errorMessageOnInvalidInput == null) throw new ArgumentNullException(nameof(errorMessageOnInvalidInput));

            if (string.IsNullOrWhiteSpace(inputValue))
            {
                return ViewLocalizationManager.Instance.VALIDATION_EMPTY_INPUT;
            }
            if (!long.TryParse(inputValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericValue))
            {
                return errorMessageOnInvalidInput; 
            }
            // Zero counts as "not entered", so a required field rejects it even when the range
            // allows zero.
            if (numericValue == 0 && isRequired)
            {
                return ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
            }

            if (numericValue < IdInputMinValue || numericValue > IdInputMaxValue)
            {
                // With min 0, max 999 and a required field, input 1000 gets a range message that
                // shows 1 to 999, because 0 would be rejected anyway.
                var minValue = IdInputMinValue == 0 && isRequired ? 1 : IdInputMinValue;
                return ViewLocalizationManager.Instance.VALIDATION_INTEGER_OUT_OF_RANGE(minValue, IdInputMaxValue);
            }
            return null;
        }

        /// <summary>
        /// No error for the object as a whole; all messages come from the per-property indexer.
        /// </summary>
        public string Error => string.Empty;
        public string this[string columnName] => Validate(columnName);
        private string Validate(string propertyName)
        {
            // Every per-property request also refreshes the overall validity, so editing any field
            // can enable or disable Apply.
            IsAllInputValid = CheckAllInputValues();

            var localizationManager = ViewLocalizationManager.Instance; 
            string result;
            switch (propertyName)
            {
                case nameof(ManufacturerIdInput):
                    result = ValidateIdInput(ManufacturerIdInput, IsManufacturerIdRequired, localizationManager.TXT_PROTMETA_ERR_MANUFACTURER_NAN);
                    break;
                case nameof(BoilerIdInput):
                    result = ValidateIdInput(BoilerIdInput, IsBoilerIdRequired, localizationManager.TXT_PROTMETA_ERR_BOILER_NAN);
                    break;
                case nameof(CustomerIdInput):
                    result = ValidateIdInput(CustomerIdInput, IsCustomerIdRequired, localizationManager.TXT_PROTMETA_ERR_CUSTOMER_NAN);
                    break;
                // An empty string tells the binding there is no error for that property.
                default:
                    // Other validated properties are validated internally inside the ViewModel. This validation is to establish a relationship between
                    // input content and enabling/disabling of the confirm button but we don't want to display any error popup for this.
                    result = string.Empty; 
                    break;
            }
            return result;
        }
    }
}
