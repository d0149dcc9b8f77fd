/*
 * Holds the editable operator data for one boiler connection: customer ID, manufacturer ID,
 * issuer, customer name and address. Create chooses the legacy subclass when needed, then fills
 * the fields from the model and validates them. OnResumeAsync reloads the data from the controller
 * and fills the fields again. Validation runs through IDataErrorInfo. SaveInputAsync copies the
 * inputs into Model and stores it in the shared metadata model. It writes to the controller only
 * when a field the controller type allows has changed compared with SaveCopy. SaveCopy is the
 * baseline for that comparison and is refreshed after each successful load or save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZENROVEX.Common.Logging;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Common;
using Communication.Common;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Caching;
using Communication.Common.Caching.MetaData;
using Communication.Common.Data;
using Communication.Connection;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Exceptions;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ProtocolMetaData;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Dialog.ProtocolMetaData;
using Visualization.App.ViewModel.Helper;

namespace Visualization.App.ViewModel.SubContent.Configuration.OperatorData
{
    /// <summary>
    /// IDataErrorInfo lets bindings query a per-property error through the indexer and an overall
    /// error through Error.
    /// </summary>
    internal class OperatorDataViewModel : BaseViewModel, IDataErrorInfo
    {
        // ReSharper disable InconsistentNaming

        private const string REGEX_CUSTOMER_ID = @"^\d+$";
        /// <summary>
        /// Matches one or more digits and nothing else. For example, "123" matches, while "12a" and
        /// "" do not. It is protected so that subclasses can use it.
        /// </summary>
        protected const string REGEX_MANUFACTURER_ID = @"^\d+$";

        /// <summary>
        /// The constructor is protected, so instances come from here. Preinitialize runs only after
        /// the chosen subclass is fully constructed, so overridden InitializeFields and
        /// VerifyAllInputs see subclass state.
        /// </summary>
        public static OperatorDataViewModel Create(IBoilerConnection connection, IProtocolMetaData model)
        {
            var viewModel = connection.ConnectionInfo.ControllerType.IsLegacyType()
                ? new LegacyOperatorDataViewModel(connection, model)
                : new OperatorDataViewModel(connection, model);

            viewModel.Preinitialize();
            return viewModel;
        }

        // ReSharper restore InconsistentNaming

        /*===========================================================================*\
        |* Fields                                                                    *|
        \*===========================================================================*/

        protected IProtocolMetaData SaveCopy;
        /// <summary>
        /// The working copy that inputs are written into. FetchDataFromControllerAsync can replace
        /// it with a new instance.
        /// </summary>
        protected IProtocolMetaData Model;

        /// <summary>
        /// Supplies the controller type, the cache key, and the calls that read and write customer
        /// information.
        /// </summary>
        protected readonly IBoilerConnection Connection;

        /// <summary>
        /// False while data is being fetched or saved, and set back to true in the finally blocks.
        /// </summary>
        private bool _isInputEnabled;

        /// <summary>
        /// The wrapped bool says whether a customer ID is in use. False switches off both the
        /// customer ID input and its validation.
        /// </summary>
        private LocalizedItem<bool> _selectedCustomerIdOption;

        /// <summary>
        /// Starts as RefreshingValues and changes to Default once a fetch or save completes.
        /// </summary>
        private OperatorDataViewModelState _viewModelState = OperatorDataViewModelState.RefreshingValues;

        /// <summary>
        /// Two options, with true first and false second. InitializeFields depends on this order.
        /// </summary>
        public IReadOnlyList<LocalizedItem<bool>> PossibleCustomerIdOptions { get; } = GetLocalizedCustomerIdOptions();

        // ReSharper disable InconsistentNaming

        private string _customerIdText = string.Empty;
        private string _manufacturerIdText = string.Empty;
        private string _issuerText = string.Empty;

        private string _customerLastNameText = string.Empty;
        private string _customerFirstNameText = string.Empty;

        private string _streetText = string.Empty;
        private string _zipCodeText = string.Empty;
        private string _cityText = string.Empty;

        private List<string> _possibleCountries = new List<string>(0);
        private string _countryText = string.Empty;

        // ReSharper restore InconsistentNaming

        private bool _isAllInputValid;

        /// <summary>
        /// Created on first access to SaveCommand and reused afterwards.
        /// </summary>
        private IAsyncCommand _saveCommand;

        /*===========================================================================*\
        |* Constructors                                                              *|
        \*===========================================================================*/

        protected OperatorDataViewModel(IBoilerConnection connection, IProtocolMetaData model)
            : base(connection?.ConnectionLogger)
        {
            // The base class has already received connection?.ConnectionLogger, which is null when
            // connection is null, before this throws.
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));

            Model = model ?? throw new ArgumentNullException(nameof(model));

            // The baseline starts as a clone of the given model, so a save with no edits does not
            // write to the controller.
            SaveCopy = (IProtocolMetaData)Model.Clone();
        }

        /*===========================================================================*\
        |* Methods                                                                   *|
        \*===========================================================================*/

        public override async Task OnResumeAsync()
        {
            LogOnResume();

            // The fetch, field initialization and validation all run on the thread pool, so
            // property change notifications come from a background thread.
            await Task.Run(async () =>
            {
                await FetchDataFromControllerAsync().ConfigureAwait(false);

                InitializeFields();

                // Validity is recomputed because InitializeFields replaced every input with values
                // from the possibly new model.
                IsAllInputValid = VerifyAllInputs();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Suspending only logs; an ongoing fetch or save is not cancelled.
        /// </summary>
        public override Task OnSuspendAsync()
        {
            LogOnSuspend();

            return Task.CompletedTask;
        }
        #region -- Synchronous Getter/Setter --

        public OperatorDataViewModelState ViewModelState
        {
            get => _viewModelState;

            private set => SetBackingField(ref _viewModelState, value);
        }

        public bool IsInputEnabled
        {
            get => _isInputEnabled;

            private set => SetBackingField(ref _isInputEnabled, value);
        }

        public LocalizedItem<bool> SelectedCustomerIdOption
        {
            get => _selectedCustomerIdOption;

            set
            {
                // SetBackingField returns true only when the value changed. In that case, the
                // dependent enabled flag and the customer ID text binding are notified, and the
                // text binding then requests its validation again.
                if (SetBackingField(ref _selectedCustomerIdOption, value))
                {
                    RaisePropertyChanged(nameof(IsCustomerIdEnabled));

                    RaisePropertyChanged(nameof(CustomerIdText));
                }
            }
        }

        /// <summary>
        /// A null option counts as not available.
        /// </summary>
        public bool IsCustomerIdEnabled => SelectedCustomerIdOption?.Get() ?? false;

        public string CustomerIdText
        {
            get => _customerIdText;

            set => SetBackingField(ref _customerIdText, value);
        }

        public string ManufacturerIdText
        {
            get => _manufacturerIdText;

            set => SetBackingField(ref _manufacturerIdText, value);
        }

        public string IssuerText
        {
            get => _issuerText;

            set => SetBackingField(ref _issuerText, value);
        }

        public string CustomerLastNameText
        {
            get => _customerLastNameText;

            set => SetBackingField(ref _customerLastNameText, value);
        }

        public string CustomerFirstNameText
        {
            get => _customerFirstNameText;

            set => SetBackingField(ref _customerFirstNameText, value);
        }

        public string StreetText
        {
            get => _streetText;

            set => SetBackingField(ref _streetText, value);
        }

        public string ZipCodeText
        {
            get => _zipCodeText;

            set => SetBackingField(ref _zipCodeText, value);
        }

        public string CityText
        {
            get => _cityText;

            set => SetBackingField(ref _cityText, value);
        }

        // ReSharper disable once MemberCanBePrivate.Global
        public List<string> PossibleCountries
        {
            get => _possibleCountries;

            // Replaced as a whole list in InitializeFields, so the binding receives a single
            // change notification.
            private set => SetBackingField(ref _possibleCountries, value);
        }

        public string CountryText
        {
            get => _countryText;

            set => SetBackingField(ref _countryText, value);
        }

        public bool IsAllInputValid
        {
            get => _isAllInputValid;

            // Recomputed by Preinitialize, by OnResumeAsync, and on every per-property validation
            // query.
            private set => SetBackingField(ref _isAllInputValid, value);
        }
        #endregion

        #region -- Data-Model Getter/Setter --

        /// <summary>
        /// Returns the current Model, which can be a different instance from the one passed to
        /// Create after a fetch.
        /// </summary>
        public IProtocolMetaData GetMetaDataModel() => Model;

        #endregion

        #region -- Commands --

        public IAsyncCommand SaveCommand
        {
            get
            {
                // Saves started from the command use CancellationToken.None, so they cannot be
                // cancelled through the request.
                return _saveCommand ??= new AsyncCommand(
                    () => SaveInputAsync(CancellationToken.None),
                    this);
            }
        }

        #endregion

        /// <summary>
        /// Recomputed on every read. It returns the first failing field's message in GetError's
        /// fixed order.
        /// </summary>
        public string Error => GetError();

        public string this[string propertyName]
        {
            get
            {
                // Every per-property query also re-checks all inputs and raises a change for
                // Error, so the overall state follows any single edit.
                string result = ValidatePropertyAndUpdateInputEnabled(propertyName);

                RaisePropertyChanged(nameof(Error));

                return result;
            }
        }

        private string ValidatePropertyAndUpdateInputEnabled(string name)
        {
            string result = ValidatePropertyInput(name);

            //Update IsAllInputValid when any property changes to be up2date with all input validity
            IsAllInputValid = VerifyAllInputs();

            return result;
        }

        /// <summary>
        /// Nothing happens while the inputs are invalid. Otherwise, Model and the shared metadata
        /// store are updated first, and the controller is written only afterwards. If the
        /// controller write fails, an error dialog is shown and SaveCopy is left as it was, so the
        /// next save sees the same changes and tries again.
        /// </summary>
        public async Task SaveInputAsync(CancellationToken cancellationToken, string errorDialogTitle = null)
        {
            if (!IsAllInputValid)
            {
                Logger.Error($"[{GetType().Name}.{nameof(SaveInputAsync)}] Tried to execute command with invalid input!");
                return;
            }

            // Save information in model
            SaveInputToModel();

            // When connected to real boiler and any data changed, write information into the boiler
            if (ShouldSaveDataToController())
            {
                Logger.Info("Syncing protocol meta-data inputs to the connected boiler controller.");

                // The UI shows the saving state before the request is built.
                ViewModelState = OperatorDataViewModelState.SavingValues;

                var writeToBoilerResponse = await SaveDataToControllerAsync(cancellationToken).ConfigureAwait(false);

                if (!writeToBoilerResponse.WasSuccessful)
                {
                    // Callers may pass their own dialog title; a null or empty title falls back to
                    // the operator data title.
                    string title = string.IsNullOrEmpty(errorDialogTitle)
                        ? ViewLocalizationManager.Instance.TXT_OPERATOR_DATA
                        : errorDialogTitle;

                    string message = writeToBoilerResponse.StatusCode.GetLocalizedMessage();

                    var dialog = GenericDialogViewModel.FromError(title, message).Build();

                    await DialogController.ShowDialogAsync(dialog).ConfigureAwait(false);
                    // The early return skips the update of SaveCopy.
                    return;
                }
            }

            // All changes were successful -> Make current meta-data the new save copy.
            SaveCopy = (IProtocolMetaData)Model.Clone();
        }

        //When extending the view model, this method can be used to be called after model changes took place
        protected virtual void InitializeFields()
        {
            // Always picks the first option whose value is true, that is "available", whatever
            // Model.CustomerId holds.
            SelectedCustomerIdOption = PossibleCustomerIdOptions.First(x => x.Get());

            // A null or non-positive ID shows as empty. For example, 42 becomes "42" and 0 becomes
            // "". The invariant culture means no group separators are added.
            CustomerIdText = Model.CustomerId.HasValue && Model.CustomerId > 0
                ? Model.CustomerId.Value.ToString(CultureInfo.InvariantCulture)
                : "";
            {
                long value = Model.ManufacturerId;
                // A non-positive manufacturer ID shows as empty, which then fails
                // VerifyManufacturerId.
                ManufacturerIdText = value > 0 ? value.ToString(CultureInfo.InvariantCulture) : "";
            }

            IssuerText = Model.Issuer;

            // Names are trimmed for display; null stays null.
            CustomerFirstNameText = Model.CustomerFirstName?.Trim();
            CustomerLastNameText = Model.CustomerLastName?.Trim();

            StreetText = Model.CustomerStreet;
            ZipCodeText = Model.CustomerZipCode;
            CityText = Model.CustomerCity;

            List<Country> countries = Countries.GetCountries().ToList();
            // Each country name is localized, falling back to English. Blank names are dropped and
            // the rest are sorted.
            PossibleCountries = countries
                .Select(x => x.GetLocalizedOrEnglishName(Language.English)) // Use English language as fallback
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .OrderBy(x => x)
                .ToList();

            if (!PossibleCountries.Contains(Model.CustomerCountry))
            {
                // Keeps a stored country that is not in the list selectable.
                PossibleCountries.Add(Model.CustomerCountry); // in case this is a non-standard name
            }

            CountryText = Model.CustomerCountry;
        }

        /// <summary>
        /// Copies the inputs into Model. A customer ID that is switched off or cannot be parsed
        /// becomes null. A manufacturer ID that cannot be parsed leaves the previous Model value
        /// unchanged.
        /// </summary>
        protected virtual void SynchronizeInputsToMetadataModel()
        {
            {
                long? customerId = null;

                // Switching the option to "not available" always clears Model.CustomerId to null.
                if (SelectedCustomerIdOption.Get())
                {
                    string customerIdString = CustomerIdText;

                    // TryParse also fails when a value overflows long. For example, twenty nines
                    // give false, so customerId stays null.
                    if (string.IsNullOrWhiteSpace(customerIdString)
                        || !long.TryParse(customerIdString, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out long value))
                    {
                        Logger.Error(
                            $"[{GetType().Name}.{nameof(SynchronizeInputsToMetadataModel)}] Failed to parse customer ID!");
                    }
                    else
                    {
                        customerId = value;
                    }
                }

                Model.CustomerId = customerId;
            }

            {
                string manufacturerIdString = ManufacturerIdText;

                // The same overflow case here only logs, and Model.ManufacturerId keeps its
                // earlier value.
                if (string.IsNullOrWhiteSpace(manufacturerIdString)
                    || !long.TryParse(manufacturerIdString, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out long value))
                {
                    Logger.Error(
                        $"[{GetType().Name}.{nameof(SynchronizeInputsToMetadataModel)}] Failed to parse manufacturer ID!");
                }
                else
                {
                    Model.ManufacturerId = value;
                }
            }
            // Issuer and the names are trimmed here; street, ZIP code, city and country are stored
            // untrimmed.
            Model.Issuer = IssuerText?.Trim();

            Model.CustomerFirstName = CustomerFirstNameText?.Trim();
            Model.CustomerLastName = CustomerLastNameText?.Trim();

            Model.CustomerStreet = StreetText;
            Model.CustomerZipCode = ZipCodeText;
            Model.CustomerCity = CityText;
            Model.CustomerCountry = CountryText;
        }

        protected virtual bool VerifyAllInputs()
        {
            // The checks short-circuit in the same order that GetError reports errors.
            return
                VerifyCustomerId() &&
                VerifyManufacturerId() &&
                VerifyCustomerFirstName() &&
                VerifyCustomerLastName() &&
                VerifyCustomerAddressStreet() &&
                VerifyCustomerAddressZipCode() &&
                VerifyCustomerAddressCity() &&
                VerifyCustomerAddressCountry();
        }

        /// <summary>
        /// Returns the message of the first failing property, or an empty string when all of them
        /// pass.
        /// </summary>
        protected virtual string GetError()
        {
            string error = ValidatePropertyInput(nameof(CustomerIdText));
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            error = ValidatePropertyInput(nameof(ManufacturerIdText));
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            error = ValidatePropertyInput(nameof(CustomerFirstNameText));
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            error = ValidatePropertyInput(nameof(CustomerLastNameText));
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            error = ValidatePropertyInput(nameof(StreetText));
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            error = ValidatePropertyInput(nameof(ZipCodeText));
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            error = ValidatePropertyInput(nameof(CityText));
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            error = ValidatePropertyInput(nameof(CountryText));
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            return string.Empty;
        }

        // This method exists so that errors can be shown instantly after property changes
        // IDataErrorInfo enables Binding.ValidatesOnDataErrors="True"
        protected virtual string ValidatePropertyInput(string propertyName)
        {
            // A property name with no case here produces no error.
            string result = string.Empty;

            switch (propertyName)
            {
                // Changing the option affects whether the customer ID text is required, so both
                // names lead to the same check.
                case nameof(SelectedCustomerIdOption):
                case nameof(CustomerIdText):
                    if (!VerifyCustomerId())
                    {
                        result = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_CUSTOMER_NAN;
                    }
                    break;

                case nameof(ManufacturerIdText):
                    if (!VerifyManufacturerId())
                    {
                        result = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_MANUFACTURER_NAN;
                    }
                    break;

                case nameof(CustomerFirstNameText):
                    // First and last name use the same "customer empty" message.
                    if (!VerifyCustomerFirstName())
                    {
                        result = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_CUSTOMER_EMPTY;
                    }
                    break;

                case nameof(CustomerLastNameText):
                    if (!VerifyCustomerLastName())
                    {
                        result = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_CUSTOMER_EMPTY;
                    }
                    break;

                case nameof(StreetText):
                    if (!VerifyCustomerAddressStreet())
                    {
                        result = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_STREET_EMPTY;
                    }
                    break;

                case nameof(ZipCodeText):
                    if (!VerifyCustomerAddressZipCode())
                    {
                        result = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_ZIP_EMPTY;
                    }
                    break;

                case nameof(CityText):
                    if (!VerifyCustomerAddressCity())
                    {
                        result = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_CITY_EMPTY;
                    }
                    break;

                case nameof(CountryText):
                    if (!VerifyCustomerAddressCountry())
                    {
                        result = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_COUNTRY_EMPTY;
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Runs synchronously from Create so that the fields and validity are correct before the
        /// first binding reads them.
        /// </summary>
        private void Preinitialize()
        {
            InitializeFields();

            // After initializing fields, we need to update validity of our data as well.
            // This way, everything is already correct when the dialog is shown.
            IsAllInputValid = VerifyAllInputs();
        }

        private void SaveInputToModel()
        {
            // Model must be synchronized before it is handed to the shared metadata store below.
            SynchronizeInputsToMetadataModel();

            {
                // The store comes from the IoC container and is keyed by the connection's cache
                // key. It is updated even when no controller write follows.
                IProtocolMetaDataModel model =
                    SimpleIoc.Default.GetInstance<IProtocolMetaDataModel>();

                CacheKey boilerCacheKey = Connection.CacheKey;

                model.UpdateMetaData(boilerCacheKey, Model);

                // Save a changed country as default value.
                if (!string.Equals(CountryText?.Trim(), SaveCopy?.CustomerCountry?.Trim(),
                        StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrWhiteSpace(CountryText))
                {
                    // The comparison trims and ignores case, so "france " against "France" counts
                    // as unchanged and leaves the default country alone.
                    model.SetDefaultCountryValue(CountryText);
                }
            }
        }

        /// <summary>
        /// First sets which field groups this controller type may write, then returns true on the
        /// first difference from SaveCopy. The customer, boiler and manufacturer IDs are always
        /// compared; names and address are compared only when allowed. Issuer is never compared.
        /// </summary>
        private bool ShouldSaveDataToController()
        {
            bool writeAddress, writeName;
            switch (Connection.ConnectionInfo.ControllerType)
            {
                // For these two types a change to the name or address alone never triggers a
                // controller write, but a change to an ID still does.
                case BoilerControllerType.Unknown:
                case BoilerControllerType.Daldero:
                    writeAddress = false;
                    writeName = false;
                    break;

                // In case of temporary boiler types (developer mode), it _may_ be possible
                // that only parts of the functionality is available. In that case, we need
                // to ensure we don't break the controller. In contrary to that, if we
                // support a fully capable temporary boiler, we need to allow change of
                // the data, so the customer becomes visible in the boiler head.

                case BoilerControllerType.Smartrix:
                    writeAddress = true;
                    writeName = true;
                    break;

                case BoilerControllerType.EMS:
                    writeAddress = true;
                    writeName = true;
                    break;

                default:
                    // This throws after Model and the metadata store were already updated, and it
                    // propagates out of SaveInputAsync.
                    throw new ArgumentException(
                        "Controller type not handled in protocol meta-data dialog.");
            }

            // Now, check if anything changed in the data

            if (SaveCopy.CustomerId != Model.CustomerId)
            {
                return true;
            }

            if (SaveCopy.BoilerId != Model.BoilerId)
            {
                return true;
            }

            if (SaveCopy.ManufacturerId != Model.ManufacturerId)
            {
                return true;
            }

            if (writeName)
            {
                // Comparisons are made after trimming, with null treated as empty. For example,
                // null against "  " is not a change.
                string saveCopyCustomerName = SaveCopy.CustomerFirstName?.Trim() ?? string.Empty;
                string modelCustomerName = Model.CustomerFirstName?.Trim() ?? string.Empty;
                if (saveCopyCustomerName != modelCustomerName)
                {
                    return true;
                }

                saveCopyCustomerName = SaveCopy.CustomerLastName?.Trim() ?? string.Empty;
                modelCustomerName = Model.CustomerLastName?.Trim() ?? string.Empty;
                if (saveCopyCustomerName != modelCustomerName)
                {
                    return true;
                }
            }

            if (writeAddress)
            {
                // The same normalization is applied to street, ZIP code, city and country in turn.
                string saveCopyAddress = SaveCopy.CustomerStreet?.Trim() ?? string.Empty;
                string modelAddress = Model.CustomerStreet?.Trim() ?? string.Empty;
                if (saveCopyAddress != modelAddress)
                {
                    return true;
                }

                saveCopyAddress = SaveCopy.CustomerZipCode?.Trim() ?? string.Empty;
                modelAddress = Model.CustomerZipCode?.Trim() ?? string.Empty;
                if (saveCopyAddress != modelAddress)
                {
                    return true;
                }

                saveCopyAddress = SaveCopy.CustomerCity?.Trim() ?? string.Empty;
                modelAddress = Model.CustomerCity?.Trim() ?? string.Empty;
                if (saveCopyAddress != modelAddress)
                {
                    return true;
                }

                saveCopyAddress = SaveCopy.CustomerCountry?.Trim() ?? string.Empty;
                modelAddress = Model.CustomerCountry?.Trim() ?? string.Empty;
                if (saveCopyAddress != modelAddress)
                {
                    return true;
                }
            }

            return false;
        }

        private async Task FetchDataFromControllerAsync()
        {
            try
            {
                // Input is disabled before the request, so no edits happen while Model may be
                // replaced.
                IsInputEnabled = false;
                ViewModelState = OperatorDataViewModelState.RefreshingValues;

                var newModel = await ProtocolMetaDataHelper
                    .GetUpdatedProtocolMetaDataAsync(Connection, true).ConfigureAwait(false);

                // A null result keeps the existing Model and SaveCopy.
                if (newModel == null)
                {
                    Logger.Warn(
                        $"[{GetType().Name}.{nameof(FetchDataFromControllerAsync)}] " +
                        $"Updating the values returned a null result.");
                    return;
                }

                // Only update model, if request was successful!
                Model = newModel;
                // After a successful load, the loaded data becomes the new baseline, so it is not
                // seen as a change.
                SaveCopy = (IProtocolMetaData)Model.Clone();
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so OnResumeAsync still runs
                // InitializeFields with the existing Model.
                Logger.Error(
                    $"[{GetType().Name}.{nameof(FetchDataFromControllerAsync)}] " +
                    $"An error occurred while updating the values.", e);
            }
            finally
            {
                // Runs on every path, including the early return and the exception path.
                IsInputEnabled = true;
                ViewModelState = OperatorDataViewModelState.Default;
            }
        }

        private async Task<SetCustomerInfoResponse> SaveDataToControllerAsync(CancellationToken cancellationToken)
        {
            try
            {
                IsInputEnabled = false;
                ViewModelState = OperatorDataViewModelState.SavingValues;

                // A null customer ID is sent as -1. Text fields are trimmed, and null becomes an
                // empty string.
                var customerInformation = new CustomerInformation
                {
                    // Number by which the customer is known
                    CustomerNumber = Model.CustomerId ?? -1,

                    // External customers first name
                    FirstName = Model.CustomerFirstName?.Trim() ?? string.Empty,

                    // External customers last name
                    LastName = Model.CustomerLastName?.Trim() ?? string.Empty,

                    //Not supported anymore, will be probably removed
                    PhoneNumber = null,

                    // Address of the external customer
                    Address = new Address
                    {
                        // Street of the external customer (customer / operator is)
                        Street = Model.CustomerStreet?.Trim() ?? string.Empty,

                        // Name of the city (where the customer / operator is)
                        City = Model.CustomerCity?.Trim() ?? string.Empty,

                        // Zip code of the city (where the customer / operator is)
                        ZipCode = Model.CustomerZipCode?.Trim() ?? string.Empty,

                        // Name of the country (where the customer / operator is)
                        Country = Model.CustomerCountry?.Trim() ?? string.Empty,
                    },
                };

                // The boiler ID is not editable here and is passed through from Model unchanged.
                var boilerInformation = new BoilerInformation
                {
                    // Identification number of the boiler
                    BoilerId = Model.BoilerId,

                    // Identification number of the manufacturer
                    ManufacturerId = Model.ManufacturerId,
                };

                Logger.Info($"[{GetType().Name}] Updating customer and boiler information.");

                // The caller's cancellation token travels inside the request.
                var request = new SetCustomerInfoRequest(customerInformation, boilerInformation, cancellationToken);

                return await Connection.SetCustomerInfoAsync(request)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Error(
                    $"[{GetType().Name}.{nameof(SaveDataToControllerAsync)}] " +
                    $"An error occurred while saving the values.", e);

                // The exception is rethrown after logging, so SaveInputAsync does not show its
                // error dialog and SaveCopy is not updated.
                throw;
            }
            finally
            {
                // This runs before SaveInputAsync looks at the response, so the state is already
                // Default when the error dialog appears.
                IsInputEnabled = true;
                ViewModelState = OperatorDataViewModelState.Default;
            }
        }

        /* Validators (must always return false on invalid input!) */

        private bool VerifyCustomerId()
        {
            var customerIdOption = SelectedCustomerIdOption;
            if (customerIdOption == null)
            {
                // Without a selected option, the customer ID is treated as invalid.
                return false; // Why? Because if this is the case, something went really wrong!
            }

            if (!customerIdOption.Get())
            {
                // When the ID is switched off, any text in the box is ignored.
                return true; // The customer ID is not available, so it does not need validation
            }

            string input = CustomerIdText;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false; // Empty IDs are not allowed (So, the customer ID text box should be outlined red)
            }

            // The input is trimmed before matching, so " 42 " is valid.
            return System.Text.RegularExpressions.Regex.IsMatch(input.Trim(), REGEX_CUSTOMER_ID);
        }

        private bool VerifyManufacturerId()
        {
            // Null, empty or whitespace-only input is rejected before the regex runs.
            string input = ManufacturerIdText?.Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                return false; // Empty IDs are not allowed (So, the manufacturer ID text box should be outlined red)
            }

            return System.Text.RegularExpressions.Regex.IsMatch(input, REGEX_MANUFACTURER_ID);
        }

        private bool VerifyCustomerLastName()
        {
            // Whitespace-only input counts as empty, and so do the other required text fields.
            return !string.IsNullOrWhiteSpace(CustomerLastNameText);
        }

        private bool VerifyCustomerFirstName()
        {
            return !string.IsNullOrWhiteSpace(CustomerFirstNameText);
        }

        private bool VerifyCustomerAddressStreet()
        {
            return !string.IsNullOrWhiteSpace(StreetText);
        }

        private bool VerifyCustomerAddressZipCode()
        {
            return !string.IsNullOrWhiteSpace(ZipCodeText);
        }

        private bool VerifyCustomerAddressCity()
        {
            return !string.IsNullOrWhiteSpace(CityText);
        }

        private bool VerifyCustomerAddressCountry()
        {
            return !string.IsNullOrWhiteSpace(CountryText);
        }

        private static List<LocalizedItem<bool>> GetLocalizedCustomerIdOptions()
        {
            // InitializeFields relies on the true entry coming first in this list.
            return new List<LocalizedItem<bool>>
            {
                new LocalizedItem<bool>(true, ViewLocalizationManager.Instance.TXT_PROTMETA_CUST_ID_AVAILABLE),
                new LocalizedItem<bool>(false, ViewLocalizationManager.Instance.TXT_PROTMETA_CUST_ID_NOT_AVAILABLE),
            };
        }
    }
}
