/*
 * Edits a boiler connection's operator metadata through text fields for the order and boiler IDs,
 * a fuel type picked from a fixed localized list and a water content value. InitializeFields
 * copies the values from Model into these inputs. The Verify and Validate methods check them for
 * error messages and for the all-inputs test. SynchronizeInputsToMetadataModel parses them and
 * writes them back into Model, along with ManufacturerIdText, which is not declared in this file.
 * Each override calls its base version first. Checking the boiler or manufacturer ID also sets
 * DoShowChangedIdWarning when that ID differs from SaveCopy.
 */
using System.ComponentModel;
using System.Globalization;
using Communication.Common.Caching.MetaData;
using Communication.Connection;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Helper;

namespace Visualization.App.ViewModel.SubContent.Configuration.OperatorData
{
    internal class LegacyOperatorDataViewModel : OperatorDataViewModel, IDataErrorInfo
    {
        /// <summary>
        /// Inclusive bounds used by VerifyWaterContent, so 0 and 100 pass while -1 and 101 fail.
        /// </summary>
        private const int WATER_CONTENT_MIN = 0;
        private const int WATER_CONTENT_MAX = 100;

        /// <summary>
        /// The whole string must be digits only, so a sign, a decimal point or inner spaces fail;
        /// the Verify methods trim the text before matching.
        /// </summary>
        private const string REGEX_ORDER_ID = @"^\d+$";
        /// <summary>
        /// Used for both the boiler ID and the manufacturer ID checks.
        /// </summary>
        private const string REGEX_BOILER_ID = @"^\d+$";

        /// <summary>
        /// Read once from the connection's cache key. When true, only a change of the boiler ID
        /// sets DoShowChangedIdWarning; when false, only a change of the manufacturer ID does.
        /// </summary>
        private readonly bool _isUsingBoilerIdForCacheKey;

        /// <summary>
        /// Empty text stands for no order ID, and both verification and synchronization accept it.
        /// </summary>
        public string OrderIdText { get; set; } = string.Empty;

        private string _boilerIdText = string.Empty;
        public string BoilerIdText
        {
            get => _boilerIdText;
            set => SetBackingField(ref _boilerIdText, value);
        }

        /// <summary>
        /// Built once per instance, using the localized names that are current at construction.
        /// </summary>
        public IReadOnlyList<LocalizedItem<FuelType>> PossibleFuelTypes { get; } = GetLocalizedFuelTypeList();

        /// <summary>
        /// Stays null when Model.FuelType matches no entry in PossibleFuelTypes, and
        /// VerifySelectedFuel reports that case as an error.
        /// </summary>
        public LocalizedItem<FuelType>? SelectedFuelType { get; set; }

        private int _waterContent;
        public int WaterContent
        {
            get => _waterContent;
            set => SetBackingField(ref _waterContent, value);
        }

        /// <summary>
        /// Set only as a side effect of VerifyBoilerId or VerifyManufacturerId, so it changes only
        /// when those checks run.
        /// </summary>
        private bool _doShowChangedIdWarning;
        public bool DoShowChangedIdWarning
        {
            get => _doShowChangedIdWarning;
            private set => SetBackingField(ref _doShowChangedIdWarning, value);
        }

        /// <param name="connection">Connection used to query information and to apply any changes.</param>
        /// <param name="model">In-memory model object. Any UI changes are synced back to this object upon applying changes or save data.</param>
        public LegacyOperatorDataViewModel(IBoilerConnection connection, IProtocolMetaData model) : base(connection, model)
        {
            _isUsingBoilerIdForCacheKey = connection.CacheKey.IsUsingBoilerIdInstead;
        }

        protected override void InitializeFields()
        {
            base.InitializeFields();

            // A null order ID becomes empty text, and 1234 becomes "1234" regardless of the UI
            // culture.
            OrderIdText = Model.OrderId is { } id
                ? id.ToString(CultureInfo.InvariantCulture)
                : string.Empty;

            var b = Model.BoilerId;
            // A boiler ID of zero or below is shown as empty text, which VerifyBoilerId rejects,
            // so the user has to enter an ID.
            BoilerIdText = b <= 0 ? string.Empty : b.ToString(CultureInfo.InvariantCulture);

            // The match is made on the enum value, not on the display text.
            SelectedFuelType = PossibleFuelTypes.FirstOrDefault(x => x.Get() == Model.FuelType);

            WaterContent = Model.WaterContent;
        }
        

        protected override void SynchronizeInputsToMetadataModel()
        {
            base.SynchronizeInputsToMetadataModel();

            // Blank text clears the order ID. Text that fails to parse also clears it, after
            // logging; for example "99999999999999999999" passes the digit regex but overflows
            // long.
            var orderText = OrderIdText;
            if (string.IsNullOrWhiteSpace(orderText))
            {
                Model.OrderId = null;
            }
            else if (!long.TryParse(orderText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            {
                Logger.Error($"[OperatorDataViewModel.SynchronizeInputsToMetadataModel] Failed to parse order ID!");
                Model.OrderId = null;
            }
            else
            {
                Model.OrderId = id;
            }

            // Unlike the order ID, a blank or unparsable boiler ID leaves Model.BoilerId
            // unchanged.
            var boilerText = BoilerIdText;
            if (string.IsNullOrWhiteSpace(boilerText) || !long.TryParse(boilerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var boilerId))
            {
                Logger.Error($"[OperatorDataViewModel.SynchronizeInputsToMetadataModel] Failed to parse boiler ID!");
            }
            else
            {
                Model.BoilerId = boilerId;
            }

            // Same rule as the boiler ID: only a parsed value replaces Model.ManufacturerId.
            var manufacturer = ManufacturerIdText;
            if (string.IsNullOrWhiteSpace(manufacturer) || !long.TryParse(manufacturer, NumberStyles.Integer, CultureInfo.InvariantCulture, out var manufacturerId))
            {
                Logger.Error($"[OperatorDataViewModel.SynchronizeInputsToMetadataModel] Failed to parse manufacturer ID!");
            }
            else
            {
                Model.ManufacturerId = manufacturerId;
            }

            // Requires a selected fuel. If SelectedFuelType is null, the ! operator lets this line
            // throw a NullReferenceException.
            Model.FuelType = SelectedFuelType!.Get();

            Model.WaterContent = WaterContent;
        }

        protected override bool VerifyAllInputs()
        {
            // && stops at the first failing check, so later checks and their
            // DoShowChangedIdWarning updates do not run.
            return base.VerifyAllInputs() && VerifyOrderId() && VerifyBoilerId() && VerifyManufacturerId() && VerifySelectedFuel() && VerifyWaterContent();
        }

        /// <summary>
        /// Returns the first non-empty message in a fixed order (base, order ID, boiler ID, fuel,
        /// water content), or null when every check passes.
        /// </summary>
        protected override string? GetError()
        {
            string? error = base.GetError();
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            error = ValidatePropertyInput(nameof(OrderIdText));
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            error = ValidatePropertyInput(nameof(BoilerIdText));
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            error = ValidatePropertyInput(nameof(SelectedFuelType));
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            error = ValidatePropertyInput(nameof(WaterContent));
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            return null;
        }

        /// <summary>
        /// Returns the localized message for a failing property and string.Empty for a passing one;
        /// any other property name, including ManufacturerIdText, goes to the base class.
        /// </summary>
        protected override string? ValidatePropertyInput(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(OrderIdText):
                    if (!VerifyOrderId()) { return ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_ORDER_ID_NAN; } else { break; }
                case nameof(BoilerIdText):
                    if (!VerifyBoilerId()) { return ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_BOILER_NAN; } else { break; }
                case nameof(SelectedFuelType):
                    if (!VerifySelectedFuel()) { return ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_FUEL_EMPTY; } else { break; }
                case nameof(WaterContent):
                    if (!VerifyWaterContent()) { return ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_WATER_BOUNDS; } else { break; }
                default:
                    return base.ValidatePropertyInput(propertyName);
            }

            return string.Empty;

        }

        /// <summary>
        /// The order ID is optional, so blank text is valid. Otherwise the trimmed text must be all
        /// digits: " 42 " passes and "4-2" fails.
        /// </summary>
        private bool VerifyOrderId()
        {
            var id = OrderIdText;
            if (string.IsNullOrWhiteSpace(id))
            {
                return true;//Empty id is okay
            }

            return System.Text.RegularExpressions.Regex.IsMatch(id.Trim(), REGEX_ORDER_ID);
        }

        /// <summary>
        /// Blank text fails. For digit-only text, when the cache key uses the boiler ID, the typed
        /// value is compared with the saved one: a saved 17 and a typed 18 set the warning, and a
        /// typed 17 clears it.
        /// </summary>
        private bool VerifyBoilerId()
        {
            var id = BoilerIdText?.Trim();
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            if (System.Text.RegularExpressions.Regex.IsMatch(id, REGEX_BOILER_ID))
            {
                if (_isUsingBoilerIdForCacheKey
                    && long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long typedId))
                {
                    DoShowChangedIdWarning = (typedId != SaveCopy.BoilerId);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Mirrors VerifyBoilerId, but the comparison against SaveCopy.ManufacturerId runs only
        /// when the cache key does not use the boiler ID.
        /// </summary>
        private bool VerifyManufacturerId()
        {
            var id = ManufacturerIdText?.Trim();
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            if (System.Text.RegularExpressions.Regex.IsMatch(id, REGEX_BOILER_ID))
            {
                if (!_isUsingBoilerIdForCacheKey
                    && long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long typedId))
                {
                    DoShowChangedIdWarning = (typedId != SaveCopy.ManufacturerId);
                }

                return true;
            }

            return false;
        }

        private bool VerifySelectedFuel()
        {
            if (SelectedFuelType is null)
            {
                return false;
            }

            return true;
        }

        private bool VerifyWaterContent()
        {
            int water = WaterContent;
            return water >= WATER_CONTENT_MIN
                && water <= WATER_CONTENT_MAX;
        }

        /// <summary>
        /// The order of the list sets the display order of the choices.
        /// </summary>
        private static List<LocalizedItem<FuelType>> GetLocalizedFuelTypeList()
        {
            var loc = ViewLocalizationManager.Instance;

            return new List<LocalizedItem<FuelType>>()
            {
                new(FuelType.PEL6, loc.TXT_FUEL_PEL6),
                new(FuelType.PELG, loc.TXT_FUEL_PELG),
                new(FuelType.CHIPS_30, loc.TXT_FUEL_CHIPS_G30),
                new(FuelType.CHIPS_50, loc.TXT_FUEL_CHIPS_G50),
                new(FuelType.CHIPS_100, loc.TXT_FUEL_CHIPS_G100),
                new(FuelType.MIS, loc.TXT_FUEL_MIS),
                new(FuelType.SAW, loc.TXT_FUEL_SAW),
                new(FuelType.FIREWOOD, loc.TXT_FUEL_FIREWOOD),
                new(FuelType.USE_VARIABLE, loc.TXT_FUEL_VAR),
            };
        }

    }
}
