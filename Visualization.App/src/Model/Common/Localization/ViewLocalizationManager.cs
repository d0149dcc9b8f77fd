/*
 * Gives the views their localized texts through one shared instance, and almost every property or
 * method fetches a string from the injected language manager by a key equal to its own identifier.
 * Initialize must run once before any lookup. It stores the manager, caches the UI culture, a
 * 24-hour-clock flag and an XML language tag, then subscribes to the manager's language-change
 * event. When that event fires, the cached culture values are recomputed first, and then one
 * PropertyChanged with a null name tells every binding to read again. A few methods map import,
 * export and diagnosis enum codes onto the same text properties, and a few others insert arguments
 * into looked-up templates.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Markup;

using Common;
using Common.Localization;
using Common.Util;

using Communication.Common.Api.Requests.Errors;
using Communication.REST;

using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Diagnosis.Errors;


namespace Visualization.App.Model.Common.Localization
{
    /// <summary>
    ///     This class implements a localization manager that is used for manual dynamic translations from within the View layer of the application.
    /// </summary>
    /// <remarks>
    ///     It is required, because the XAML localization extension that was previously used does not work in the
    ///     design-time mode of the XAML previewer of the Visual Studio/Rider IDE.
    ///     Contrary to the XAML localization extension, it is not required to enumerate all localization strings.
    ///     Thus, dynamic access with strings computed at runtime is supported.
    /// </remarks>
    internal class ViewLocalizationManager : INotifyPropertyChanged, IDisposable, ILocalizedTexts
    {
        /// <summary>
        /// Source of nearly every string and of the culture. It is null until Initialize runs and
        /// again after Reset. While it is null, any text property that calls GetString dereferences
        /// null and throws NullReferenceException, so nothing may read texts before startup
        /// initialization.
        /// </summary>
        private ILanguageManager _LanguageManager;

        /// <summary>
        /// Construction happens only through Instance, so the whole application shares one set of
        /// cached culture values and one event subscription. Unit tests reuse that same object and
        /// call Reset between runs instead of creating new ones.
        /// </summary>
        private ViewLocalizationManager()
        {
            // private constructor for singleton
        }

        /// <summary>
        ///     Singleton instance of this class.
        /// </summary>
        public static ViewLocalizationManager Instance { get; } = new ViewLocalizationManager();

        /// <summary>
        ///     Has to be called once at startup.
        /// </summary>
        public void Initialize(ILanguageManager languageManager)
        {
            // A second call would add a second LanguageChanged subscription and swap the string
            // source under existing bindings, so it is rejected. After Reset the field is null
            // again and Initialize may run anew.
            if (_LanguageManager != null)
                throw new InvalidOperationException("Already initialized ViewLocalizationManager!");

            // The throw-expression validates and assigns in one step. On null input the field
            // stays null, so a later call with a real manager still succeeds instead of hitting
            // the already-initialized check.
            _LanguageManager = languageManager ?? throw new ArgumentNullException(nameof(languageManager),
                                   "Passed null value to ViewLocalizationManager.Initialize!");

            // The three culture-derived values are computed here as well as in the change handler.
            // The handler only runs on an actual change, so without this step bindings made at
            // startup would read a null culture, a false flag and a null tag. Read GetCulture once
            // and derive the other two from that result, so all three describe the same culture.
            UiCulture = _LanguageManager.GetCulture();
            // Cached instead of computed on each read, so the flag changes only here and in the
            // change handler, together with UiCulture.
            Is24HourTimeFormat = UiCulture.Is24HourCulture();
            // XmlLanguage.GetLanguage turns the culture's IETF tag, for example "de-DE", into the
            // object WPF accepts for an element's Language, which drives culture-aware formatting
            // inside bindings.
            XmlLanguageTag = XmlLanguage.GetLanguage(UiCulture.IetfLanguageTag);

            // Subscribing comes after the field and cached values are set, so the handler, which
            // reads _LanguageManager, finds a non-null manager and existing values the first time
            // it runs through this subscription.
            _LanguageManager.LanguageChanged += LanguageManager_LanguageChanged;
        }

        /// <summary>
        ///     Resets the instance for re-use in unit tests.
        /// </summary>
        internal void Reset()
        {
            // can be safely called multiple times
            var languageManager = _LanguageManager;
            // A repeated call finds the field already null and does nothing. UiCulture,
            // Is24HourTimeFormat and XmlLanguageTag keep their last values until the next
            // Initialize overwrites them.
            if (languageManager != null)
            {
                // Unsubscribing before clearing the field is required. Otherwise the old manager
                // keeps a reference to the singleton and would later call the handler, which reads
                // _LanguageManager, while the field is null or already points to a different
                // manager.
                languageManager.LanguageChanged -= LanguageManager_LanguageChanged;
                _LanguageManager = null;
            }
        }

        /// <inheritdoc cref="ILocalizedTexts.GetLocalizedErrorMessage(in ExportResultCode)" />
        public string GetLocalizedErrorMessage(in ExportResultCode exportResultCode)
        {
            // Each export code selects the matching TXT_DIAG_EXPORT_ERR_* property, so the text is
            // fetched in the current language at call time. Any value without its own arm falls to
            // the unknown-error text instead of throwing. The in modifier passes the enum by
            // read-only reference and does not affect the result. Because the arms refer to the
            // properties, renaming one of them renames the lookup key as well.
            return exportResultCode switch
            {
                ExportResultCode.FileNotFound => TXT_DIAG_EXPORT_ERR_NOT_FOUND,
                ExportResultCode.DirectoryNotFound => TXT_DIAG_EXPORT_ERR_DIR_NOT_FOUND,
                ExportResultCode.PathTooLong => TXT_DIAG_EXPORT_ERR_PATH_LENGTH,
                ExportResultCode.IOError => TXT_DIAG_EXPORT_ERR_IO,
                ExportResultCode.UnauthorizedAccess => TXT_DIAG_EXPORT_ERR_UNAUTHORIZED,
                ExportResultCode.NotSupported => TXT_DIAG_EXPORT_ERR_NOT_SUPPORTED,
                ExportResultCode.SecurityError => TXT_DIAG_EXPORT_ERR_SECURITY,
                ExportResultCode.InvalidPath => TXT_DIAG_EXPORT_ERR_PATH_INVALID,
                ExportResultCode.InsufficientLicense => TXT_DIAG_EXPORT_ERR_LICENSE,
                ExportResultCode.NothingToExport => TXT_DIAG_EXPORT_ERR_NOTHING_TO_EXPORT,
                _ => TXT_DIAG_EXPORT_ERR_UNKNOWN,
            };
        }

        /// <inheritdoc cref="ILocalizedTexts.GetLocalizedErrorMessage(in ImportResultCode)" />
        public string GetLocalizedErrorMessage(in ImportResultCode importResultCode)
        {
            // UnknownError has its own arm and is also what the discard returns, so both an
            // explicit unknown and any unlisted code give TXT_DIAG_IMPORT_ERR_UNKNOWN. The target
            // property's identifier, not the enum name, decides the resource. For example,
            // MaxFileSizeExceeded reads the key
            // TXT_DIAG_IMPORT_ERR_VERSION_MAX_FILE_SIZE_EXCEEDED, so a resource under any other
            // spelling is never reached.
            return importResultCode switch
            {
                ImportResultCode.UnknownError => TXT_DIAG_IMPORT_ERR_UNKNOWN,
                ImportResultCode.UnknownFileType => TXT_DIAG_IMPORT_ERR_UNKNOWN_TYPE,
                ImportResultCode.FileNotFound => TXT_DIAG_IMPORT_ERR_NOT_FOUND,
                ImportResultCode.DirectoryNotFound => TXT_DIAG_IMPORT_ERR_DIR_NOT_FOUND,
                ImportResultCode.PathTooLong => TXT_DIAG_IMPORT_ERR_PATH_LENGTH,
                ImportResultCode.IOError => TXT_DIAG_IMPORT_ERR_IO,
                ImportResultCode.UnauthorizedAccess => TXT_DIAG_IMPORT_ERR_UNAUTHORIZED,
                ImportResultCode.NotSupported => TXT_DIAG_IMPORT_ERR_NOT_SUPPORTED,
                ImportResultCode.SecurityError => TXT_DIAG_IMPORT_ERR_SECURITY,
                ImportResultCode.InvalidPath => TXT_DIAG_IMPORT_ERR_PATH_INVALID,
                ImportResultCode.InvalidFileFormat => TXT_DIAG_IMPORT_ERR_INVALID_FORMAT,
                ImportResultCode.InsufficientLicense => TXT_DIAG_IMPORT_ERR_LICENSE,
                ImportResultCode.Empty => TXT_DIAG_IMPORT_ERR_EMPTY,
                ImportResultCode.VersionIncompatibleOutdated => TXT_DIAG_IMPORT_ERR_VERSION_OUTDATED,
                ImportResultCode.VersionIncompatibleVisuUpdateRequired =>
                    TXT_DIAG_IMPORT_ERR_VERSION_VISU_UPDATE_REQUIRED,
                ImportResultCode.MaxFileSizeExceeded => TXT_DIAG_IMPORT_ERR_VERSION_MAX_FILE_SIZE_EXCEEDED,
                _ => TXT_DIAG_IMPORT_ERR_UNKNOWN,
            };
        }

        /// <inheritdoc cref="ILocalizedTexts.GetLocalizedErrorSeverity(in Severity)" />
        public string GetLocalizedErrorSeverity(in Severity errorSeverity)
        {
            // Unlike the import and export mappings, an unmatched value here falls back to the
            // enum's own ToString. A severity member without an arm therefore appears to the user
            // as its untranslated identifier instead of a generic unknown text. Adding a severity
            // needs both a new arm and a new ERROR_SEVERITY_* key to be shown translated.
            return errorSeverity switch
            {
                Severity.Alarm => ERROR_SEVERITY_ALARM,
                Severity.Error => ERROR_SEVERITY_ERROR,
                Severity.Warning => ERROR_SEVERITY_WARNING,
                Severity.Info => ERROR_SEVERITY_INFO,
                _ => errorSeverity.ToString(),
            };
        }

        /// <inheritdoc cref="ILocalizedTexts.GetLocalizedErrorState(in ErrorEntryState)" />
        public string GetLocalizedErrorState(in ErrorEntryState errorState)
        {
            // Each of Present, Acknowledged, Solved, Deleted and Unknown reads the ERROR_STATE_*
            // property with the same suffix. Unknown has its own translated text, and only states
            // without an arm reach the identifier fallback.
            return errorState switch
            {
                ErrorEntryState.Present => ERROR_STATE_PRESENT,
                ErrorEntryState.Acknowledged => ERROR_STATE_ACKNOWLEDGED,
                ErrorEntryState.Solved => ERROR_STATE_SOLVED,
                ErrorEntryState.Deleted => ERROR_STATE_DELETED,
                ErrorEntryState.Unknown => ERROR_STATE_UNKNOWN,
                _ => errorState.ToString(),
            };
        }

        /// <inheritdoc cref="ILocalizedTexts.GetLocalizedErrorGroup(in ErrorGroup)" />
        public string GetLocalizedErrorGroup(in ErrorGroup errorGroup)
        {
            // Ten groups map to ERROR_GROUP_* properties. Arm order has no effect because every
            // pattern is a distinct constant. A group outside these ten is shown by its raw enum
            // identifier, so a new group needs an arm and a resource key before it appears
            // translated.
            return errorGroup switch
            {
                ErrorGroup.Boiler => ERROR_GROUP_BOILER,
                ErrorGroup.Delivery => ERROR_GROUP_DELIVERY,
                ErrorGroup.Environment => ERROR_GROUP_ENVIRONMENT,
                ErrorGroup.Hydraulics => ERROR_GROUP_HYDRAULICS,
                ErrorGroup.Modules => ERROR_GROUP_MODULES,
                ErrorGroup.Unknown => ERROR_GROUP_UNKNOWN,
                ErrorGroup.Connect => ERROR_GROUP_CONNECT,
                ErrorGroup.Update => ERROR_GROUP_UPDATE,
                ErrorGroup.Facility => ERROR_GROUP_FACILITY,
                ErrorGroup.MaterialFeed => ERROR_GROUP_MATERIAL_FEED,
                _ => errorGroup.ToString(),
            };
        }

        #region Interface implementation of IDisposable

        /// <summary>
        ///     Dispose instance
        /// </summary>
        public void Dispose()
        {
            // Only the event subscription is released. The field keeps its reference, so after
            // Dispose the text properties still call the manager but no longer refresh on language
            // changes, and Initialize still throws because the field is non-null. For a standard
            // event, removing a handler that is not attached does nothing, so a second Dispose has
            // no further effect.
            if (_LanguageManager != null)
                _LanguageManager.LanguageChanged -= LanguageManager_LanguageChanged;
        }

        #endregion

        #region General helpers

        /// <summary>
        /// Views bound to the text properties learn through this event that values changed after a
        /// language switch. The class raises no notifications for single properties, only the
        /// all-properties form.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaiseAllPropertiesChanged()
        {
            // A null property name is the INotifyPropertyChanged convention for "all properties
            // changed", so one raise refreshes every binding to this instance instead of one raise
            // per property. The null-conditional call skips the raise while nobody is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }


        /// <summary>
        /// Runs on whichever thread raises LanguageChanged, because the handler does no marshalling
        /// of its own. It follows the same three-step derivation as Initialize.
        /// </summary>
        private void LanguageManager_LanguageChanged(object sender, EventArgs e)
        {
            // The culture is re-read before the notification so that bindings refreshed by it
            // already see the new UiCulture, 24-hour flag and XmlLanguageTag. From here on the
            // formatting methods that pass UiCulture also use the new culture.
            UiCulture = _LanguageManager.GetCulture();
            Is24HourTimeFormat = UiCulture.Is24HourCulture();
            XmlLanguageTag = XmlLanguage.GetLanguage(UiCulture.IetfLanguageTag);
            // Raised last, once every cached value is current. Raising it before the recomputation
            // would let views combine new strings with the previous culture's tag and clock
            // format.
            RaiseAllPropertiesChanged();
        }

        #endregion
        
        #region Property wrapper for general purpose

        /// <inheritdoc cref="ILocalizedTexts.TEMPLATE_FOLDER_NAME"/>
        public string TEMPLATE_FOLDER_NAME => _LanguageManager.GetString("TEMPLATE_FOLDER_NAME");

        /// <inheritdoc cref="ILocalizedTexts.TEMPLATE_SCHEMA_FOLDER_NAME" />
        public string TEMPLATE_SCHEMA_FOLDER_NAME => _LanguageManager.GetString("TEMPLATE_SCHEMA_FOLDER_NAME");

        /// <inheritdoc cref="ILocalizedTexts.TEMPLATE_TREND_FOLDER_NAME" />
        public string TEMPLATE_TREND_FOLDER_NAME => _LanguageManager.GetString("TEMPLATE_TREND_FOLDER_NAME");

        /// <summary>
        /// Used as the format provider by the parameterised texts that pass it, so numbers inside
        /// those texts follow the application language rather than the thread culture. Only
        /// Initialize and the change handler write it.
        /// </summary>
        public CultureInfo UiCulture { get; private set; }

        /// <summary>
        /// Holds the cached result of the culture check. Readers see a new value only after the
        /// change handler has recomputed it and raised PropertyChanged.
        /// </summary>
        public bool Is24HourTimeFormat { get; private set; }

        /// <summary>
        /// Exposed so views can bind an element's Language to it. It changes together with
        /// UiCulture because both come from the same culture read.
        /// </summary>
        public XmlLanguage XmlLanguageTag { get; private set; }

        /// <summary>
        /// Computed on every read with nothing cached, so both branding and language changes show
        /// up on the next refresh. The change notification re-reads it along with all other
        /// properties.
        /// </summary>
        public string APP_TITLE_AND_VERSION
        {
            get
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string retVal = APP_TITLE + (version != null
                                    ? $" {version.Major}.{version.Minor}.{version.Build}"
                                    : string.Empty);

                // The build-configuration name comes from the same BuildConfigHelper singleton
                // that APP_TITLE consults. A null, empty or whitespace-only result is skipped, so
                // the title does not end in a stray space.
                string buildConfig = BuildConfigHelper.Instance.GetBuildConfiguration();
                if (!string.IsNullOrWhiteSpace(buildConfig))
                {
                    // A non-blank configuration name is appended after one space. For example, a
                    // value X on version 3.2.1 unbranded gives "Visualisierung 3.2.1 X".
                    retVal += $" {buildConfig}";
                }

                return retVal;
            }
        }


        #endregion

        #region ViewLocalizationManager?? (Original: ViewLocalizationManager??)
        
        /// <summary>
        /// Like most text properties below, the lookup key comes from nameof, so it is exactly the
        /// property's identifier. Renaming the property changes the key it asks for, and the
        /// resource files must use the identifier unchanged. Every read calls GetString again, so
        /// the value follows the manager's language at the moment of the read.
        /// </summary>
        public string TXT_SETTING_EQUIPMENT  => _LanguageManager.GetString(nameof(TXT_SETTING_EQUIPMENT));

        public string TXT_FACTORY_RESET => _LanguageManager.GetString(nameof(TXT_FACTORY_RESET));

        public string TXT_OPERATOR_DATA => _LanguageManager.GetString(nameof(TXT_OPERATOR_DATA));

        public string TXT_OPC_ADVANCED_SETTINGS  => _LanguageManager.GetString(nameof(TXT_OPC_ADVANCED_SETTINGS));

        public string TXT_SYSTEM_IMAGE  => _LanguageManager.GetString(nameof(TXT_SYSTEM_IMAGE));
        
        /// <summary>
        /// The key is this identifier with its spelling as written. The resource entry must match
        /// it letter for letter, or the lookup asks for a key that does not exist.
        /// </summary>
        public string TXT_HINT_RESET_SUCCESSFULL  => _LanguageManager.GetString(nameof(TXT_HINT_RESET_SUCCESSFULL));

        public string TXT_HINT_RESET_IN_PROGRESS  => _LanguageManager.GetString(nameof(TXT_HINT_RESET_IN_PROGRESS));

        /// <summary>
        /// The reset headline, the warning and the button captions for the separate reset targets
        /// are independent keys, so translators can word each button on its own.
        /// </summary>
        public string TXT_FACTORY_RESET_HEADLINE  => _LanguageManager.GetString(nameof(TXT_FACTORY_RESET_HEADLINE));

        public string TXT_HINT_FACTORY_RESET_WARNING  => _LanguageManager.GetString(nameof(TXT_HINT_FACTORY_RESET_WARNING));

        public string TXT_BTN_MATERIAL_RESET  => _LanguageManager.GetString(nameof(TXT_BTN_MATERIAL_RESET));

        public string TXT_BTN_BOILER_RESET  => _LanguageManager.GetString(nameof(TXT_BTN_BOILER_RESET));

        public string TXT_BTN_EEPROM_RESET  => _LanguageManager.GetString(nameof(TXT_BTN_EEPROM_RESET));

        public string TXT_BTN_RESET_ALL  => _LanguageManager.GetString(nameof(TXT_BTN_RESET_ALL));

        /// <summary>
        /// This is a key separate from the general yes/continue caption further down, so changing
        /// one translation leaves the other untouched.
        /// </summary>
        public string BTN_RESET_YES_TEXT  => _LanguageManager.GetString(nameof(BTN_RESET_YES_TEXT));


        /// <summary>
        /// The looked-up template has its {0} replaced with deviceName, and a null name is inserted
        /// as empty text. No provider is passed, so the current thread culture is used, which
        /// matters only if the placeholder carries a format specifier. A template with a higher
        /// index such as {1} throws FormatException. For example, the template "Mismatch on {0}"
        /// with "Boiler 1" gives "Mismatch on Boiler 1".
        /// </summary>
        public string TXT_HINT_INDEX_BASED_CACHE_MISMATCH(string deviceName)
        {
            return string.Format(_LanguageManager.GetString(nameof(TXT_HINT_INDEX_BASED_CACHE_MISMATCH)), deviceName);
        }

        public string TXT_OPC_ADVANCED_SETTINGS_SERVER_PATH => _LanguageManager.GetString(nameof(TXT_OPC_ADVANCED_SETTINGS_SERVER_PATH));

        /// <summary>
        /// The three TEMPLATE_*_FOLDER_NAME properties near the top pass the key as a string
        /// literal, while this one uses nameof. Both ask for the identifier text, but only the
        /// nameof form follows a rename automatically.
        /// </summary>
        public string TEMPLATE_OPC_STATIC_CONFIG_FOLDER_NAME => _LanguageManager.GetString(nameof(TEMPLATE_OPC_STATIC_CONFIG_FOLDER_NAME));

        public string TXT_OPC_EDIT_VALUE_CONFIG_TOOLTIP => _LanguageManager.GetString(nameof(TXT_OPC_EDIT_VALUE_CONFIG_TOOLTIP));

        public string TXT_OPC_REMOVE_VALUE_TOOLTIP => _LanguageManager.GetString(nameof(TXT_OPC_REMOVE_VALUE_TOOLTIP));

        /// <summary>
        /// The instrument-range minimum and maximum are separate keys, as are the scale minimum and
        /// maximum further down. Each bound gets its own caption.
        /// </summary>
        public string TXT_OPC_INSTRUMENT_RANGE_MIN => _LanguageManager.GetString(nameof(TXT_OPC_INSTRUMENT_RANGE_MIN));

        public string TXT_OPC_INSTRUMENT_RANGE_MAX => _LanguageManager.GetString(nameof(TXT_OPC_INSTRUMENT_RANGE_MAX));

        public string TXT_OPC_INVALID_TOOLTIP => _LanguageManager.GetString(nameof(TXT_OPC_INVALID_TOOLTIP));

        /// <summary>
        /// Returned as a fixed text with no argument, so any value name shown with the confirmation
        /// has to be added by the caller.
        /// </summary>
        public string DIAG_OPC_REMOVE_VALUE_CONFIRM_MSG => _LanguageManager.GetString(nameof(DIAG_OPC_REMOVE_VALUE_CONFIRM_MSG));

        /// <summary>
        /// The error dialogs here come as TITLE and MSG key pairs. A dialog reads two separate
        /// properties, each fetched at the time it is read.
        /// </summary>
        public string DIAG_IMPORT_STATIC_NODE_CONFIG_ERROR_TITLE => _LanguageManager.GetString(nameof(DIAG_IMPORT_STATIC_NODE_CONFIG_ERROR_TITLE));

        public string DIAG_IMPORT_STATIC_NODE_CONFIG_ERROR_MSG => _LanguageManager.GetString(nameof(DIAG_IMPORT_STATIC_NODE_CONFIG_ERROR_MSG));

        public string DIAG_UNSAVED_CHANGES_TITLE => _LanguageManager.GetString(nameof(DIAG_UNSAVED_CHANGES_TITLE));

        public string DIAG_UNSAVED_CHANGES_TEXT => _LanguageManager.GetString(nameof(DIAG_UNSAVED_CHANGES_TEXT));

        public string DIAG_OPC_IMPORT_DUPLICATE_POS_TITLE => _LanguageManager.GetString(nameof(DIAG_OPC_IMPORT_DUPLICATE_POS_TITLE));

        public string DIAG_OPC_IMPORT_DUPLICATE_POS_MSG => _LanguageManager.GetString(nameof(DIAG_OPC_IMPORT_DUPLICATE_POS_MSG));

        /// <summary>
        /// The duplicate-position import dialog is split into title, message and details. The
        /// details text takes no argument, so any list of affected positions has to be added by the
        /// caller.
        /// </summary>
        public string DIAG_OPC_IMPORT_DUPLICATE_POS_DETAILS => _LanguageManager.GetString(nameof(DIAG_OPC_IMPORT_DUPLICATE_POS_DETAILS));

        public string DIAG_OPC_CONFIG_WINDOW_TITLE => _LanguageManager.GetString(nameof(DIAG_OPC_CONFIG_WINDOW_TITLE));

        public string TXT_OPC_CONFIG_SCALE_MIN => _LanguageManager.GetString(nameof(TXT_OPC_CONFIG_SCALE_MIN));

        public string TXT_OPC_CONFIG_SCALE_MAX  => _LanguageManager.GetString(nameof(TXT_OPC_CONFIG_SCALE_MAX));

        public string TXT_OPC_CONFIG_POSITION  => _LanguageManager.GetString(nameof(TXT_OPC_CONFIG_POSITION));

        /// <summary>
        /// The apply and export error dialogs for OPC configuration each have their own
        /// title/message pair, separate from the trend and schema error keys further down.
        /// </summary>
        public string DIAG_APPLY_OPC_CONFIG_ERROR_TITLE  => _LanguageManager.GetString(nameof(DIAG_APPLY_OPC_CONFIG_ERROR_TITLE));

        public string DIAG_APPLY_OPC_CONFIG_ERROR_MSG  => _LanguageManager.GetString(nameof(DIAG_APPLY_OPC_CONFIG_ERROR_MSG));

        public string DIAG_EXPORT_OPC_CONFIG_ERROR_TITLE  => _LanguageManager.GetString(nameof(DIAG_EXPORT_OPC_CONFIG_ERROR_TITLE));

        public string DIAG_EXPORT_OPC_CONFIG_ERROR_MSG  => _LanguageManager.GetString(nameof(DIAG_EXPORT_OPC_CONFIG_ERROR_MSG));

        public string NOTIFY_EXPORT_OPC_CONFIG_SUCCESS  => _LanguageManager.GetString(nameof(NOTIFY_EXPORT_OPC_CONFIG_SUCCESS));

        public string BTN_TRANSFER_CONFIGURATION  => _LanguageManager.GetString(nameof(BTN_TRANSFER_CONFIGURATION));

        /// <summary>
        /// Captions for header fields. Each key is independent, and the order in which they appear
        /// is decided by whoever reads them.
        /// </summary>
        public string TXT_GEN_HEADER_DATE => _LanguageManager.GetString(nameof(TXT_GEN_HEADER_DATE));

        public string TXT_GEN_HEADER_MANUFACTURER_ID_ABBREVIATION => _LanguageManager.GetString(nameof(TXT_GEN_HEADER_MANUFACTURER_ID_ABBREVIATION));

        public string TXT_GEN_HEADER_BOILERNUMBER => _LanguageManager.GetString(nameof(TXT_GEN_HEADER_BOILERNUMBER));

        public string TXT_GEN_HEADER_CUSTOMERNUMBER => _LanguageManager.GetString(nameof(TXT_GEN_HEADER_CUSTOMERNUMBER));

        public string TXT_GEN_HEADER_BOILERTYPE => _LanguageManager.GetString(nameof(TXT_GEN_HEADER_BOILERTYPE));

        public string TXT_GEN_HEADER_MATERIAL => _LanguageManager.GetString(nameof(TXT_GEN_HEADER_MATERIAL));

        public string TXT_GEN_HEADER_ADDRESS => _LanguageManager.GetString(nameof(TXT_GEN_HEADER_ADDRESS));

        public string TXT_GEN_HEADER_BOILERSTATE => _LanguageManager.GetString(nameof(TXT_GEN_HEADER_BOILERSTATE));

        public string TXT_GEN_HEADER_SOFTWARE => _LanguageManager.GetString(nameof(TXT_GEN_HEADER_SOFTWARE));

        public string TXT_GEN_HEADER_SYSTEMSTATE => _LanguageManager.GetString(nameof(TXT_GEN_HEADER_SYSTEMSTATE));

        public string TXT_GEN_HEADER_ISSUER => _LanguageManager.GetString(nameof(TXT_GEN_HEADER_ISSUER));

        /// <summary>
        /// Only branded builds translate the title. Otherwise the fixed literal is returned in
        /// every language. That branch never touches _LanguageManager, so it works even before
        /// Initialize. APP_TITLE_AND_VERSION builds on this value.
        /// </summary>
        public string APP_TITLE => BuildConfigHelper.Instance.IsWithBranding ? _LanguageManager.GetString(nameof(APP_TITLE)) : "Visualisierung";

        public string APP_SETTINGS => _LanguageManager.GetString(nameof(APP_SETTINGS));

        public string MENU_FDB => _LanguageManager.GetString(nameof(MENU_FDB));

        /// <summary>
        /// The minimize, maximize and restore captions are looked up like any other text, so they
        /// change language with the rest of the window.
        /// </summary>
        public string APP_MINIMIZE  => _LanguageManager.GetString(nameof(APP_MINIMIZE));

        public string APP_MAXIMIZE  => _LanguageManager.GetString(nameof(APP_MAXIMIZE));

        public string APP_RESTORE  => _LanguageManager.GetString(nameof(APP_RESTORE));

        /// <summary>
        /// There are six permission-level captions here. The TXT_HINT_CONNECTION_* block further
        /// down covers the same six levels, so a new level needs keys in both places wherever both
        /// are shown.
        /// </summary>
        public string TXT_PERM_CUSTOMER  => _LanguageManager.GetString(nameof(TXT_PERM_CUSTOMER));

        public string TXT_PERM_DEVELOPER  => _LanguageManager.GetString(nameof(TXT_PERM_DEVELOPER));

        public string TXT_PERM_EVERYONE  => _LanguageManager.GetString(nameof(TXT_PERM_EVERYONE));

        public string TXT_PERM_EXPERT  => _LanguageManager.GetString(nameof(TXT_PERM_EXPERT));

        public string TXT_PERM_NOBODY  => _LanguageManager.GetString(nameof(TXT_PERM_NOBODY));

        public string TXT_PERM_SERVICE  => _LanguageManager.GetString(nameof(TXT_PERM_SERVICE));

        public string TXT_USR_CHANGE  => _LanguageManager.GetString(nameof(TXT_USR_CHANGE));

        public string TXT_USR_SIGNOFF  => _LanguageManager.GetString(nameof(TXT_USR_SIGNOFF));

        /// <summary>
        /// Takes no argument. The expiry moment is not formatted in here, so the caller decides how
        /// the date is rendered and with which culture.
        /// </summary>
        public string TXT_USER_CREDENTIALS_VALID_UNTIL => _LanguageManager.GetString(nameof(TXT_USER_CREDENTIALS_VALID_UNTIL));

        public string TXT_AUTO_EXPORT_CONTROL_TOOLTIP => _LanguageManager.GetString(nameof(TXT_AUTO_EXPORT_CONTROL_TOOLTIP));

        /// <summary>
        /// Four keys make up one dialog: title, message and the two button captions. Each is a
        /// separate lookup with its own resource entry.
        /// </summary>
        public string TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_TITLE => _LanguageManager.GetString(
            nameof(TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_TITLE));

        public string TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_MSG => _LanguageManager.GetString(
            nameof(TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_MSG));

        public string TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_YES_BTN => _LanguageManager.GetString(
            nameof(TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_YES_BTN));

        public string TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_NO_BTN => _LanguageManager.GetString(
            nameof(TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_NO_BTN));

        /// <summary>
        /// The no-connection and remove-connection texts for the shortcut feature are plain
        /// lookups, separate from the BTN_AUTO_* captions in the settings block.
        /// </summary>
        public string TXT_AUTO_SHORTCUT_NOCONNECTION => _LanguageManager.GetString(nameof(TXT_AUTO_SHORTCUT_NOCONNECTION));

        public string TXT_AUTO_CONNECTION_REMOVE => _LanguageManager.GetString(nameof(TXT_AUTO_CONNECTION_REMOVE));

        public string BTN_REQUEST => _LanguageManager.GetString(nameof(BTN_REQUEST));

        public string BTN_PROCESS_IN_BACKGROUND => _LanguageManager.GetString(nameof(BTN_PROCESS_IN_BACKGROUND));

        /// <summary>
        /// The menu entries for requesting and uploading through the MENU_FDB feature are separate
        /// keys from the DIAG_UPLOAD_FDB_* dialog texts further down.
        /// </summary>
        public string MENU_REQUEST_SYS_CONFIG_FROM_FDB => _LanguageManager.GetString(nameof(MENU_REQUEST_SYS_CONFIG_FROM_FDB));

        public string MENU_OPEN_UPLOAD_TO_FDB => _LanguageManager.GetString(nameof(MENU_OPEN_UPLOAD_TO_FDB));

        /// <summary>
        /// These hint texts for the OPC connection state are plain lookups. The OPC server
        /// notifications further down use separate NOTIFY_* keys.
        /// </summary>
        public string TXT_HINT_OPC_CONNECTED => _LanguageManager.GetString(nameof(TXT_HINT_OPC_CONNECTED));

        public string TXT_HINT_OPC_CONFIG_ERROR => _LanguageManager.GetString(nameof(TXT_HINT_OPC_CONFIG_ERROR));

        /// <summary>
        /// Returned as a literal instead of looked up, so it is the same in every language and
        /// available even before Initialize. The all-properties notification simply re-reads the
        /// same character.
        /// </summary>
        public string TXT_LIST_BULLET_POINT => "•";


        #endregion

        #region ViewLocalizationManager.Resources.cs

        /// <summary>
        /// Export button
        /// </summary>       
        public string BTN_EXPORT => _LanguageManager.GetString(nameof(BTN_EXPORT));
        
        /// <summary>
        /// Import button
        /// </summary>      
        public string BTN_IMPORT => _LanguageManager.GetString(nameof(BTN_IMPORT));

        /// <summary>
        /// Delete button
        /// </summary>       
        public string BTN_DELETE => _LanguageManager.GetString(nameof(BTN_DELETE));

        /// <summary>
        /// Directory label/title
        /// </summary>       
        public string TXT_DIRECTORY => _LanguageManager.GetString(nameof(TXT_DIRECTORY));

        /// <summary>
        /// Refresh label
        /// </summary>       
        public string TXT_REFRESH => _LanguageManager.GetString(nameof(TXT_REFRESH));

        /// <summary>
        /// Import and transfer button
        /// </summary>       
        public string BTN_IMPORT_TRANSFER => _LanguageManager.GetString(nameof(BTN_IMPORT_TRANSFER));

        /// <summary>
        /// File filter for upload dialog
        /// </summary>        
        public string TXT_IMPORT_FILE_FILTER => _LanguageManager.GetString(nameof(TXT_IMPORT_FILE_FILTER));

        /// <summary>
        /// Dialog title for file chooser
        /// </summary>        
        public string TXT_IMPORT_FILE_DIALOG_TITLE => _LanguageManager.GetString(nameof(TXT_IMPORT_FILE_DIALOG_TITLE));

        /// <summary>
        /// Special character at the end of the title to enable new style folder dialog if available
        /// </summary> 
        public string TXT_IMPORT_FILE_DIALOG_FOLDER_HACK =>
            _LanguageManager.GetString(nameof(TXT_IMPORT_FILE_DIALOG_FOLDER_HACK));

        /// <summary>
        /// If these strings are assigned to a WPF or Windows Forms file dialog's Filter, the
        /// translated text itself must keep the description|pattern pairs separated by '|'. That
        /// dialog property rejects a malformed value with an exception, so a wrong translation
        /// fails at run time, not here.
        /// </summary>
        public string PATH_DIALOG_FILTER_SUPPORTED_FILES =>
            _LanguageManager.GetString(nameof(PATH_DIALOG_FILTER_SUPPORTED_FILES));

        public string PATH_DIALOG_FILTER_ALL_FILES =>
            _LanguageManager.GetString(nameof(PATH_DIALOG_FILTER_ALL_FILES));

        public string PATH_DIALOG_FILTER_CSV_FILES =>
            _LanguageManager.GetString(nameof(PATH_DIALOG_FILTER_CSV_FILES));

        public string PATH_DIALOG_FILTER_XML_FILES =>
            _LanguageManager.GetString(nameof(PATH_DIALOG_FILTER_XML_FILES));

        public string PATH_DIALOG_FILTER_LIC_FILES =>
            _LanguageManager.GetString(nameof(PATH_DIALOG_FILTER_LIC_FILES));

        /// <summary>
        /// The file filters for error logs and for the plain and zipped configuration files follow
        /// the same rule as the PATH_DIALOG_FILTER_* strings. Their whole filter text, patterns
        /// included, comes from the resource.
        /// </summary>
        public string TXT_ERROR_LOGS_FILE_FILTER =>
            _LanguageManager.GetString(nameof(TXT_ERROR_LOGS_FILE_FILTER));

        public string TXT_IBN_CONFIG_FILE_FILTER =>
            _LanguageManager.GetString(nameof(TXT_IBN_CONFIG_FILE_FILTER));

        public string TXT_IBN_ZIP_CONFIG_FILE_FILTER =>
            _LanguageManager.GetString(nameof(TXT_IBN_ZIP_CONFIG_FILE_FILTER));

        /// <summary>
        /// The progress texts are returned raw. If the percent variant holds a placeholder, the
        /// caller fills it, because no formatting happens in this property.
        /// </summary>
        public string TXT_DIAG_IMPORT_PROGRESS  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_PROGRESS));

        public string TXT_DIAG_IMPORT_PROGRESS_PERCENT  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_PROGRESS_PERCENT));

        public string TXT_DIAG_ACKNOWLEDGE  => _LanguageManager.GetString(nameof(TXT_DIAG_ACKNOWLEDGE));

        /// <summary>
        /// The title stands apart from the TXT_DIAG_IMPORT_ERR_* messages below, which are the
        /// targets of the import-code mapping. Renaming one of those changes both its key and the
        /// switch arm that returns it, because the arms refer to the properties.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_TITLE  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_TITLE));

        public string TXT_DIAG_IMPORT_ERR_UNKNOWN  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_UNKNOWN));

        public string TXT_DIAG_IMPORT_ERR_UNKNOWN_TYPE  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_UNKNOWN_TYPE));

        public string TXT_DIAG_IMPORT_ERR_NOT_FOUND  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_NOT_FOUND));

        public string TXT_DIAG_IMPORT_ERR_DIR_NOT_FOUND  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_DIR_NOT_FOUND));

        public string TXT_DIAG_IMPORT_ERR_PATH_LENGTH  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_PATH_LENGTH));

        public string TXT_DIAG_IMPORT_ERR_IO  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_IO));

        public string TXT_DIAG_IMPORT_ERR_UNAUTHORIZED  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_UNAUTHORIZED));

        public string TXT_DIAG_IMPORT_ERR_NOT_SUPPORTED  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_NOT_SUPPORTED));

        public string TXT_DIAG_IMPORT_ERR_SECURITY  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_SECURITY));

        public string TXT_DIAG_IMPORT_ERR_PATH_INVALID  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_PATH_INVALID));

        public string TXT_DIAG_IMPORT_ERR_INVALID_FORMAT  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_INVALID_FORMAT));

        public string TXT_DIAG_IMPORT_ERR_LICENSE  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_LICENSE));

        public string TXT_DIAG_IMPORT_ERR_INVALID_FILE_TYPE  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_INVALID_FILE_TYPE));

        public string TXT_DIAG_IMPORT_ERR_EMPTY  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_EMPTY));

        /// <summary>
        /// The two version texts correspond to the VersionIncompatibleOutdated and
        /// VersionIncompatibleVisuUpdateRequired import codes. The connection errors further down
        /// have a parallel pair under TXT_CONNECT_ERR_VERSION_INCOMPATIBLE_*.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_VERSION_OUTDATED  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_VERSION_OUTDATED));

        public string TXT_DIAG_IMPORT_ERR_VERSION_VISU_UPDATE_REQUIRED  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_VERSION_VISU_UPDATE_REQUIRED));

        /// <summary>
        /// The key keeps its VERSION_ segment as written. The import mapping sends
        /// MaxFileSizeExceeded here, so the resource must exist under exactly this identifier.
        /// </summary>
        public string TXT_DIAG_IMPORT_ERR_VERSION_MAX_FILE_SIZE_EXCEEDED  => _LanguageManager.GetString(nameof(TXT_DIAG_IMPORT_ERR_VERSION_MAX_FILE_SIZE_EXCEEDED));

        /// <summary>
        /// The suffix texts are localized. If they become part of exported names, the same export
        /// made under two languages carries two different suffixes.
        /// </summary>
        public string TXT_EXPORT_SUFFIX_TREND => _LanguageManager.GetString(nameof(TXT_EXPORT_SUFFIX_TREND));

        public string TXT_EXPORT_SUFFIX_ERROR_LOGS => _LanguageManager.GetString(nameof(TXT_EXPORT_SUFFIX_ERROR_LOGS));

        public string TXT_EXPORT_SUFFIX_IBN_CONFIG => _LanguageManager.GetString(nameof(TXT_EXPORT_SUFFIX_IBN_CONFIG));

        /// <summary>
        /// The start and finish notifications for import and for export are four independent keys.
        /// The auto-export, config-export and diagnosis-export notifications further down use their
        /// own keys.
        /// </summary>
        public string NOTIFY_IMPORT_STARTED  => _LanguageManager.GetString(nameof(NOTIFY_IMPORT_STARTED));

        public string NOTIFY_IMPORT_FINISHED  => _LanguageManager.GetString(nameof(NOTIFY_IMPORT_FINISHED));

        public string TXT_IS_FORCED_VALUE  => _LanguageManager.GetString(nameof(TXT_IS_FORCED_VALUE));

        public string TXT_DIAG_FORCE_AUTO_EXPORT_MSG  => _LanguageManager.GetString(nameof(TXT_DIAG_FORCE_AUTO_EXPORT_MSG));

        /// <summary>
        /// Forced auto-export failure has one shared title and three messages, one each for
        /// shutdown, tab close and disabling. The caller picks the message, and this class only
        /// supplies the text.
        /// </summary>
        public string TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_TITLE
            => _LanguageManager.GetString(nameof(TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_TITLE));

        public string TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_SHUTDOWN_MSG
            => _LanguageManager.GetString(nameof(TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_SHUTDOWN_MSG));

        public string TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_TAB_CLOSE_MSG
            => _LanguageManager.GetString(nameof(TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_TAB_CLOSE_MSG));

        public string TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_DISABLE_MSG
            => _LanguageManager.GetString(nameof(TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_DISABLE_MSG));

        public string NOTIFY_EXPORT_STARTED  => _LanguageManager.GetString(nameof(NOTIFY_EXPORT_STARTED));

        public string NOTIFY_EXPORT_FINISHED  => _LanguageManager.GetString(nameof(NOTIFY_EXPORT_FINISHED));

        public string TXT_NOT_SUPPORTED  => _LanguageManager.GetString(nameof(TXT_NOT_SUPPORTED));

        /// <summary>
        /// The title sits beside the TXT_DIAG_EXPORT_ERR_* messages that the export mapping
        /// returns. The export set has no format or empty-file keys and has NOTHING_TO_EXPORT
        /// instead, matching the export arms.
        /// </summary>
        public string TXT_DIAG_EXPORT_ERR_TITLE  => _LanguageManager.GetString(nameof(TXT_DIAG_EXPORT_ERR_TITLE));

        public string TXT_DIAG_EXPORT_ERR_UNKNOWN  => _LanguageManager.GetString(nameof(TXT_DIAG_EXPORT_ERR_UNKNOWN));

        public string TXT_DIAG_EXPORT_ERR_NOT_FOUND  => _LanguageManager.GetString(nameof(TXT_DIAG_EXPORT_ERR_NOT_FOUND));

        public string TXT_DIAG_EXPORT_ERR_DIR_NOT_FOUND  => _LanguageManager.GetString(nameof(TXT_DIAG_EXPORT_ERR_DIR_NOT_FOUND));

        public string TXT_DIAG_EXPORT_ERR_PATH_LENGTH  => _LanguageManager.GetString(nameof(TXT_DIAG_EXPORT_ERR_PATH_LENGTH));

        public string TXT_DIAG_EXPORT_ERR_IO  => _LanguageManager.GetString(nameof(TXT_DIAG_EXPORT_ERR_IO));

        public string TXT_DIAG_EXPORT_ERR_UNAUTHORIZED  => _LanguageManager.GetString(nameof(TXT_DIAG_EXPORT_ERR_UNAUTHORIZED));

        public string TXT_DIAG_EXPORT_ERR_NOT_SUPPORTED  => _LanguageManager.GetString(nameof(TXT_DIAG_EXPORT_ERR_NOT_SUPPORTED));

        public string TXT_DIAG_EXPORT_ERR_SECURITY  => _LanguageManager.GetString(nameof(TXT_DIAG_EXPORT_ERR_SECURITY));

        public string TXT_DIAG_EXPORT_ERR_PATH_INVALID  => _LanguageManager.GetString(nameof(TXT_DIAG_EXPORT_ERR_PATH_INVALID));

        public string TXT_DIAG_EXPORT_ERR_LICENSE  => _LanguageManager.GetString(nameof(TXT_DIAG_EXPORT_ERR_LICENSE));

        public string TXT_DIAG_EXPORT_ERR_NOTHING_TO_EXPORT  => _LanguageManager.GetString(nameof(TXT_DIAG_EXPORT_ERR_NOTHING_TO_EXPORT));

        /// <summary>
        /// Column captions for the import table. The two additional-info columns are numbered in
        /// their identifiers, not formatted with an index.
        /// </summary>
        public string TXT_IMPORT_HEADER_MENU  => _LanguageManager.GetString(nameof(TXT_IMPORT_HEADER_MENU));

        public string TXT_IMPORT_HEADER_ID  => _LanguageManager.GetString(nameof(TXT_IMPORT_HEADER_ID));

        public string TXT_IMPORT_HEADER_DESCRIPTION  => _LanguageManager.GetString(nameof(TXT_IMPORT_HEADER_DESCRIPTION));

        public string TXT_IMPORT_HEADER_VALUE  => _LanguageManager.GetString(nameof(TXT_IMPORT_HEADER_VALUE));

        public string TXT_IMPORT_HEADER_ADDITIONAL_INFO_1  => _LanguageManager.GetString(nameof(TXT_IMPORT_HEADER_ADDITIONAL_INFO_1));

        public string TXT_IMPORT_HEADER_ADDITIONAL_INFO_2  => _LanguageManager.GetString(nameof(TXT_IMPORT_HEADER_ADDITIONAL_INFO_2));

        /// <summary>
        /// The import validation hints cover a general error and a not-found case. Both are fixed
        /// texts without arguments.
        /// </summary>
        public string TXT_HINT_IMPORTVALIDATION_ERROR  => _LanguageManager.GetString(nameof(TXT_HINT_IMPORTVALIDATION_ERROR));

        public string TXT_HINT_IMPORTVALIDATION_NOT_FOUND => _LanguageManager.GetString(nameof(TXT_HINT_IMPORTVALIDATION_NOT_FOUND));

        /// <summary>
        /// Append and replace are the two captions for choosing how imported content joins existing
        /// content. Each is a single lookup.
        /// </summary>
        public string TXT_APPEND => _LanguageManager.GetString(nameof(TXT_APPEND));

        public string TXT_REPLACE => _LanguageManager.GetString(nameof(TXT_REPLACE));

        public string TXT_ERR_NO_INTERNET_CONNECTION  => _LanguageManager.GetString(nameof(TXT_ERR_NO_INTERNET_CONNECTION));

        public string TXT_ERR_FILE_SIZE_EXCEEDED  => _LanguageManager.GetString(nameof(TXT_ERR_FILE_SIZE_EXCEEDED));

        /// <summary>
        /// The full and abbreviated duty-cycle captions are separate keys, so a language can
        /// abbreviate in its own way.
        /// </summary>
        public string TXT_DUTY_CYCLE => _LanguageManager.GetString(nameof(TXT_DUTY_CYCLE));

        public string TXT_DUTY_CYCLE_ABBR => _LanguageManager.GetString(nameof(TXT_DUTY_CYCLE_ABBR));

        /// <summary>
        /// From here on come the trend view texts: trend lines, their sources and components, and
        /// the value statistics captions.
        /// </summary>
        public string BTN_TRENDLINES => _LanguageManager.GetString(nameof(BTN_TRENDLINES));

        public string TXT_TRENDLINE => _LanguageManager.GetString(nameof(TXT_TRENDLINE));

        public string TXT_TRENDLINE_SOURCE => _LanguageManager.GetString(nameof(TXT_TRENDLINE_SOURCE));

        public string TXT_TRENDLINE_COMPONENT => _LanguageManager.GetString(nameof(TXT_TRENDLINE_COMPONENT));

        public string TXT_CUR_VALUE => _LanguageManager.GetString(nameof(TXT_CUR_VALUE));

        public string TXT_CURRENT_VALUES => _LanguageManager.GetString(nameof(TXT_CURRENT_VALUES));

        /// <summary>
        /// The analog-output, digital-input and digital-output captions here are separate from the
        /// TXT_VALUE_CATG_* category keys further down, even where the wording may coincide.
        /// </summary>
        public string TXT_ANALOG_OUTPUT => _LanguageManager.GetString(nameof(TXT_ANALOG_OUTPUT));

        public string TXT_DIGITAL_INPUT => _LanguageManager.GetString(nameof(TXT_DIGITAL_INPUT));

        public string TXT_DIGITAL_OUTPUT => _LanguageManager.GetString(nameof(TXT_DIGITAL_OUTPUT));

        public string TXT_MANUAL_OPERATION_TARGET_VALUE =>
            _LanguageManager.GetString(nameof(TXT_MANUAL_OPERATION_TARGET_VALUE));

        public string TXT_POS_VALUE => _LanguageManager.GetString(nameof(TXT_POS_VALUE));

        public string TXT_MIN_VALUE => _LanguageManager.GetString(nameof(TXT_MIN_VALUE));

        public string TXT_MAX_VALUE => _LanguageManager.GetString(nameof(TXT_MAX_VALUE));

        /// <summary>
        /// The average over the whole range and the average over the displayed range are distinct
        /// keys, so the two statistics can carry different captions.
        /// </summary>
        public string TXT_AVG_TOTAL => _LanguageManager.GetString(nameof(TXT_AVG_TOTAL));

        public string TXT_AVG_DISPLAY => _LanguageManager.GetString(nameof(TXT_AVG_DISPLAY));

        public string TXT_ALL => _LanguageManager.GetString(nameof(TXT_ALL));

        public string TXT_CHART => _LanguageManager.GetString(nameof(TXT_CHART));

        public string TXT_TEMPLATE => _LanguageManager.GetString(nameof(TXT_TEMPLATE));

        public string TXT_TREND_TEMPLATES_INFO => _LanguageManager.GetString(nameof(TXT_TREND_TEMPLATES_INFO));

        /// <summary>
        /// The configuration caption for selected trend lines spans two source lines only for
        /// layout. It is the same nameof lookup as the rest.
        /// </summary>
        public string TXT_CONFIG_SELECTED_TRENDLINES =>
            _LanguageManager.GetString(nameof(TXT_CONFIG_SELECTED_TRENDLINES));

        public string TXT_SHOW => _LanguageManager.GetString(nameof(TXT_SHOW));

        public string TXT_HIDE => _LanguageManager.GetString(nameof(TXT_HIDE));

        public string TXT_REMOVE_FROM_LIST => _LanguageManager.GetString(nameof(TXT_REMOVE_FROM_LIST));

        public string TXT_EDIT => _LanguageManager.GetString(nameof(TXT_EDIT));

        /// <summary>
        /// The trend-line configuration captions (color, scale, offset, thickness, axis visibility)
        /// are each fetched on their own read.
        /// </summary>
        public string TXT_CONFIGURE_TRENDLINE => _LanguageManager.GetString(nameof(TXT_CONFIGURE_TRENDLINE));

        public string TXT_LINE_COLOR => _LanguageManager.GetString(nameof(TXT_LINE_COLOR));

        public string TXT_SCALE => _LanguageManager.GetString(nameof(TXT_SCALE));

        public string TXT_OFFSET => _LanguageManager.GetString(nameof(TXT_OFFSET));

        /// <summary>
        /// The 0 and 100 in the identifier names are part of the key, not parameters. Together the
        /// two keys label the scale's end values.
        /// </summary>
        public string TXT_VALUE_AT_0 => _LanguageManager.GetString(nameof(TXT_VALUE_AT_0));

        public string TXT_VALUE_AT_100 => _LanguageManager.GetString(nameof(TXT_VALUE_AT_100));

        public string TXT_AUTO_SCALING_HINT => _LanguageManager.GetString(nameof(TXT_AUTO_SCALING_HINT));

        public string TXT_LINE_THICKNESS => _LanguageManager.GetString(nameof(TXT_LINE_THICKNESS));

        public string TXT_AXIS_VISIBLE => _LanguageManager.GetString(nameof(TXT_AXIS_VISIBLE));

        /// <summary>
        /// The interval, go-to and go-to-current-value button captions are plain lookups. The date
        /// and time entry captions for going to a point follow separately.
        /// </summary>
        public string BTN_TREND_CONFIG_INTERVALS => _LanguageManager.GetString(nameof(BTN_TREND_CONFIG_INTERVALS));

        public string BTN_TREND_GOTO => _LanguageManager.GetString(nameof(BTN_TREND_GOTO));

        public string BTN_TREND_GOTO_CURRENT_VAL => _LanguageManager.GetString(nameof(BTN_TREND_GOTO_CURRENT_VAL));

        /// <summary>
        /// These statistic-tab button captions are separate keys from the TXT_STATISTICTAB_* texts
        /// further down. Changing one set does not change the other.
        /// </summary>
        public string BTN_STATISTIC_TAB_RENAME => _LanguageManager.GetString(nameof(BTN_STATISTIC_TAB_RENAME));

        public string BTN_STATISTIC_TAB_DUPLICATE => _LanguageManager.GetString(nameof(BTN_STATISTIC_TAB_DUPLICATE));

        public string BTN_STATISTIC_TAB_CLOSE => _LanguageManager.GetString(nameof(BTN_STATISTIC_TAB_CLOSE));

        /// <summary>
        /// The interval configuration title and hint sit beside the polling and update interval
        /// captions. They are four independent keys.
        /// </summary>
        public string TXT_INTERVAL_CONFIG => _LanguageManager.GetString(nameof(TXT_INTERVAL_CONFIG));

        public string TXT_INTERVAL_CONFIG_HINT => _LanguageManager.GetString(nameof(TXT_INTERVAL_CONFIG_HINT));

        public string TXT_POLLING_INTERVAL => _LanguageManager.GetString(nameof(TXT_POLLING_INTERVAL));

        public string TXT_UPDATE_INTERVAL => _LanguageManager.GetString(nameof(TXT_UPDATE_INTERVAL));

        public string TXT_TREND_GOTO_DATETIME => _LanguageManager.GetString(nameof(TXT_TREND_GOTO_DATETIME));

        /// <summary>
        /// The export configuration, interval, timestamp range, file and files captions form the
        /// export dialog's vocabulary. The singular and plural file captions are distinct keys
        /// rather than one pluralised template.
        /// </summary>
        public string TXT_EXPORT_CONFIG => _LanguageManager.GetString(nameof(TXT_EXPORT_CONFIG));

        public string TXT_EXPORT_INTERVAL => _LanguageManager.GetString(nameof(TXT_EXPORT_INTERVAL));

        public string TXT_EXPORT_TIMESTAMP_RANGE => _LanguageManager.GetString(nameof(TXT_EXPORT_TIMESTAMP_RANGE));

        public string TXT_EXPORT_FILE => _LanguageManager.GetString(nameof(TXT_EXPORT_FILE));

        public string TXT_EXPORT_FILES => _LanguageManager.GetString(nameof(TXT_EXPORT_FILES));

        /// <summary>
        /// The export mode captions come in pairs. Mode all or current, and range all or selected,
        /// are chosen by the caller, and the current mode also has a hint key.
        /// </summary>
        public string TXT_EXPORT_MODE => _LanguageManager.GetString(nameof(TXT_EXPORT_MODE));

        public string TXT_EXPORT_MODE_ALL => _LanguageManager.GetString(nameof(TXT_EXPORT_MODE_ALL));

        public string TXT_EXPORT_MODE_CURRENT => _LanguageManager.GetString(nameof(TXT_EXPORT_MODE_CURRENT));

        public string TXT_EXPORT_MODE_CURRENT_HINT =>
            _LanguageManager.GetString(nameof(TXT_EXPORT_MODE_CURRENT_HINT));

        public string TXT_EXPORT_MODE_RANGE_ALL => _LanguageManager.GetString(nameof(TXT_EXPORT_MODE_RANGE_ALL));

        public string TXT_EXPORT_MODE_RANGE_SELECTED =>
            _LanguageManager.GetString(nameof(TXT_EXPORT_MODE_RANGE_SELECTED));

        public string BTN_EXPORT_START => _LanguageManager.GetString(nameof(BTN_EXPORT_START));

        public string TXT_SELECT_DATE => _LanguageManager.GetString(nameof(TXT_SELECT_DATE));

        public string TXT_SELECT_TIME => _LanguageManager.GetString(nameof(TXT_SELECT_TIME));

        /// <summary>
        /// The tooltip for the file-path button is a fixed text. The path itself is never included
        /// in it.
        /// </summary>
        public string BTN_EXPORT_SELECT_FILE_PATH_TOOLTIP =>
            _LanguageManager.GetString(nameof(BTN_EXPORT_SELECT_FILE_PATH_TOOLTIP));

        /// <summary>
        /// The time-difference caption and its tooltip are separate keys. Neither takes the
        /// computed difference as an argument.
        /// </summary>
        public string TXT_TREND_TIME_DIFF => _LanguageManager.GetString(nameof(TXT_TREND_TIME_DIFF));

        public string TXT_TREND_TIME_DIFF_TOOLTIP => _LanguageManager.GetString(nameof(TXT_TREND_TIME_DIFF_TOOLTIP));

        /// <summary>
        /// The empty-state texts for having no trend lines at all and for having none selected are
        /// distinct, so the view can tell the two situations apart in wording.
        /// </summary>
        public string TXT_TREND_TAB_NO_LINES_AVAILABLE => _LanguageManager.GetString(
            nameof(TXT_TREND_TAB_NO_LINES_AVAILABLE));

        public string TXT_TREND_TAB_NO_LINES_SELECTED => _LanguageManager.GetString(
            nameof(TXT_TREND_TAB_NO_LINES_SELECTED));

        

        /// <summary>
        /// The auto-export notifications (start, finish, and failure title and message) are
        /// separate from the manual export notifications above.
        /// </summary>
        public string NOTIFY_AUTO_EXPORT_STARTED =>
            _LanguageManager.GetString(nameof(NOTIFY_AUTO_EXPORT_STARTED));

        public string NOTIFY_AUTO_EXPORT_FINISHED =>
            _LanguageManager.GetString(nameof(NOTIFY_AUTO_EXPORT_FINISHED));

        public string NOTIFY_AUTO_EXPORT_FAILED_TITLE =>
            _LanguageManager.GetString(nameof(NOTIFY_AUTO_EXPORT_FAILED_TITLE));

        public string NOTIFY_AUTO_EXPORT_FAILED_MSG =>
            _LanguageManager.GetString(nameof(NOTIFY_AUTO_EXPORT_FAILED_MSG));

        /// <summary>
        /// The config export start and finish notifications and the trend-config success text are
        /// plain lookups with no file name inserted.
        /// </summary>
        public string NOTIFY_CONFIG_EXPORT_STARTED =>
            _LanguageManager.GetString(nameof(NOTIFY_CONFIG_EXPORT_STARTED));

        public string NOTIFY_CONFIG_EXPORT_FINISHED =>
            _LanguageManager.GetString(nameof(NOTIFY_CONFIG_EXPORT_FINISHED));

        public string NOTIFY_EXPORT_TREND_CONFIG_SUCCESS =>
            _LanguageManager.GetString(nameof(NOTIFY_EXPORT_TREND_CONFIG_SUCCESS));

        /// <summary>
        /// Export and import of trend configurations each have their own error title and message
        /// pair.
        /// </summary>
        public string DIAG_EXPORT_TREND_CONFIG_ERROR_TITLE =>
            _LanguageManager.GetString(nameof(DIAG_EXPORT_TREND_CONFIG_ERROR_TITLE));

        public string DIAG_EXPORT_TREND_CONFIG_ERROR_MSG =>
            _LanguageManager.GetString(nameof(DIAG_EXPORT_TREND_CONFIG_ERROR_MSG));

        public string DIAG_IMPORT_TREND_CONFIG_ERROR_TITLE =>
            _LanguageManager.GetString(nameof(DIAG_IMPORT_TREND_CONFIG_ERROR_TITLE));

        public string DIAG_IMPORT_TREND_CONFIG_ERROR_MSG =>
            _LanguageManager.GetString(nameof(DIAG_IMPORT_TREND_CONFIG_ERROR_MSG));

        /// <summary>
        /// This generic export-config error title has its TXT_ prefix as written, unlike the
        /// neighbouring DIAG_ keys. The resource must use exactly this identifier.
        /// </summary>
        public string TXT_DIAG_EXPORT_CONFIG_ERROR_TITLE =>
            _LanguageManager.GetString(nameof(TXT_DIAG_EXPORT_CONFIG_ERROR_TITLE));

        public string DIAG_DELETE_TREND_CONFIG_TITLE =>
            _LanguageManager.GetString(nameof(DIAG_DELETE_TREND_CONFIG_TITLE));

        /// <summary>
        /// Unlike TXT_HINT_INDEX_BASED_CACHE_MISMATCH, this passes UiCulture as the provider. For a
        /// string argument the provider has no visible effect unless the template applies a format
        /// to it. A null configName is inserted as empty text, and a template without {0} returns
        /// unchanged.
        /// </summary>
        public string DIAG_DELETE_TREND_CONFIG_MSG(string configName)
        {
            return string.Format(UiCulture, _LanguageManager.GetString(nameof(DIAG_DELETE_TREND_CONFIG_MSG)),
                configName);
        }

        /// <summary>
        /// The schema page export success text is a fixed string. The schema view keys further down
        /// cover the remaining schema dialogs.
        /// </summary>
        public string NOTIFY_EXPORT_SCHEMA_PAGE_SUCCESS =>
            _LanguageManager.GetString(nameof(NOTIFY_EXPORT_SCHEMA_PAGE_SUCCESS));

        /// <summary>
        /// The trend import dialog has one title and two reason texts, one for a changed
        /// configuration and one for a changed version. The caller picks the reason.
        /// </summary>
        public string DIAG_CHOOSE_TREND_IMPORT_TITLE =>
            _LanguageManager.GetString(nameof(DIAG_CHOOSE_TREND_IMPORT_TITLE));

        public string DIAG_CHOOSE_TREND_IMPORT_CONFIG_CHANGED =>
            _LanguageManager.GetString(nameof(DIAG_CHOOSE_TREND_IMPORT_CONFIG_CHANGED));

        public string DIAG_CHOOSE_TREND_IMPORT_VERSION_CHANGED =>
            _LanguageManager.GetString(nameof(DIAG_CHOOSE_TREND_IMPORT_VERSION_CHANGED));

        /// <summary>
        /// This generic error sentence is a fixed key. Callers that need detail combine it with
        /// their own text.
        /// </summary>
        public string TXT_AN_ERROR_OCCURRED => _LanguageManager.GetString(nameof(TXT_AN_ERROR_OCCURRED));

        /// <summary>
        /// The tooltip texts for menu-structure mode, multi-source mode and trend-line settings
        /// sync are independent lookups.
        /// </summary>
        public string TXT_MENU_STRUCTURE_MODE_TOOLTIP =>
            _LanguageManager.GetString(nameof(TXT_MENU_STRUCTURE_MODE_TOOLTIP));

        public string TXT_MULTI_SOURCE_MODE_TOOLTIP =>
            _LanguageManager.GetString(nameof(TXT_MULTI_SOURCE_MODE_TOOLTIP));

        public string TXT_MULTI_SOURCE_SYNC_TRENDLINE_SETTINGS =>
            _LanguageManager.GetString(nameof(TXT_MULTI_SOURCE_SYNC_TRENDLINE_SETTINGS));

        public string TXT_MULTI_SOURCE_SYNC_TRENDLINE_SETTINGS_TOOLTIP => _LanguageManager.GetString(
            nameof(TXT_MULTI_SOURCE_SYNC_TRENDLINE_SETTINGS_TOOLTIP));

        /// <summary>
        /// The unordered-timestamps import dialog has title, message and details keys. Like the
        /// other details texts, it takes no argument.
        /// </summary>
        public string DIAG_IMPORT_UNORDERED_TIMESTAMPS_TITLE => _LanguageManager.GetString(
            nameof(DIAG_IMPORT_UNORDERED_TIMESTAMPS_TITLE));

        public string DIAG_IMPORT_UNORDERED_TIMESTAMPS_MSG => _LanguageManager.GetString(
            nameof(DIAG_IMPORT_UNORDERED_TIMESTAMPS_MSG));

        public string DIAG_IMPORT_UNORDERED_TIMESTAMPS_DETAILS => _LanguageManager.GetString(
            nameof(DIAG_IMPORT_UNORDERED_TIMESTAMPS_DETAILS));




        /// <summary>
        /// The split-screen open and close captions and the context-menu import and open-connection
        /// captions are separate keys.
        /// </summary>
        public string BTN_SPLIT_SCREEN_OPEN => _LanguageManager.GetString(nameof(BTN_SPLIT_SCREEN_OPEN));

        public string BTN_SPLIT_SCREEN_CLOSE => _LanguageManager.GetString(nameof(BTN_SPLIT_SCREEN_CLOSE));

        public string BTN_CONTEXT_MENU_IMPORT => _LanguageManager.GetString(nameof(BTN_CONTEXT_MENU_IMPORT));

        public string BTN_CONTEXT_MENU_CONN_OPEN => _LanguageManager.GetString(nameof(BTN_CONTEXT_MENU_CONN_OPEN));

        /// <summary>
        /// The statistic-tab rename, add and close texts use TXT_STATISTICTAB_* identifiers. These
        /// keys are distinct from BTN_STATISTIC_TAB_* above, so both sets need resource entries.
        /// </summary>
        public string TXT_STATISTICTAB_RENAME => _LanguageManager.GetString(nameof(TXT_STATISTICTAB_RENAME));

        public string TXT_STATISTICTAB_ADD => _LanguageManager.GetString(nameof(TXT_STATISTICTAB_ADD));

        public string TXT_STATISTICTAB_CLOSE => _LanguageManager.GetString(nameof(TXT_STATISTICTAB_CLOSE));

        /// <summary>
        /// The trend export and trend configuration buttons (save, save as, import, apply on
        /// current, open in new tab) are one caption each.
        /// </summary>
        public string BTN_TREND_EXPORT => _LanguageManager.GetString(nameof(BTN_TREND_EXPORT));

        public string BTN_TREND_CONFIG_SAVE => _LanguageManager.GetString(nameof(BTN_TREND_CONFIG_SAVE));

        public string BTN_TREND_CONFIG_SAVE_AS => _LanguageManager.GetString(nameof(BTN_TREND_CONFIG_SAVE_AS));

        public string BTN_TREND_CONFIG_IMPORT => _LanguageManager.GetString(nameof(BTN_TREND_CONFIG_IMPORT));

        public string BTN_TREND_CONFIG_APPLY_ON_CURRENT => _LanguageManager.GetString(nameof(BTN_TREND_CONFIG_APPLY_ON_CURRENT));

        public string BTN_TREND_CONFIG_OPEN_IN_NEW_TAB => _LanguageManager.GetString(nameof(BTN_TREND_CONFIG_OPEN_IN_NEW_TAB));

        /// <summary>
        /// The empty split panel has a title, a normal text and a read-only variant. The caller
        /// chooses the variant.
        /// </summary>
        public string TXT_EMPTY_SPLIT_PANEL_TITLE => _LanguageManager.GetString(nameof(TXT_EMPTY_SPLIT_PANEL_TITLE));

        public string TXT_EMPTY_SPLIT_PANEL => _LanguageManager.GetString(nameof(TXT_EMPTY_SPLIT_PANEL));

        public string TXT_EMPTY_SPLIT_PANEL_READONLY => _LanguageManager.GetString(nameof(TXT_EMPTY_SPLIT_PANEL_READONLY));

        /// <summary>
        /// Closing a non-empty split panel offers two outcomes, close or move. Each has its own
        /// button key beside the title and message.
        /// </summary>
        public string TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_TITLE =>
            _LanguageManager.GetString(nameof(TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_TITLE));

        public string TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_MSG =>
            _LanguageManager.GetString(nameof(TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_MSG));

        public string BTN_SPLIT_SCREEN_CLOSE_NON_EMPTY_CLOSE =>
            _LanguageManager.GetString(nameof(BTN_SPLIT_SCREEN_CLOSE_NON_EMPTY_CLOSE));

        public string BTN_SPLIT_SCREEN_CLOSE_NON_EMPTY_MOVE =>
            _LanguageManager.GetString(nameof(BTN_SPLIT_SCREEN_CLOSE_NON_EMPTY_MOVE));

        /// <summary>
        /// These identifiers contain CURRENLTY as written. Because nameof supplies the key, the
        /// resource entries must use the same spelling.
        /// </summary>
        public string TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_TITLE => _LanguageManager.GetString(
            nameof(TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_TITLE));

        /// <summary>
        /// The connection-in-use dialog has one title and two messages: one for an export in
        /// progress and one for enabled auto-export.
        /// </summary>
        public string TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_EXPORT_MSG => _LanguageManager
            .GetString(nameof(TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_EXPORT_MSG));

        public string TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_AUTO_EXPORT_ENABLED_MSG => _LanguageManager
            .GetString(nameof(TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_AUTO_EXPORT_ENABLED_MSG));

        /// <summary>
        /// The tab-close failure title and message, and the prevented-close message, are separate
        /// keys. Their irregular indentation has no effect on the lookup.
        /// </summary>
        public string TXT_DIAG_TAB_CLOSE_FAILED_TITLE  => _LanguageManager.GetString(
                    nameof(TXT_DIAG_TAB_CLOSE_FAILED_TITLE));

        public string TXT_DIAG_TAB_CLOSE_FAILED_MSG  => _LanguageManager.GetString(
        nameof(TXT_DIAG_TAB_CLOSE_FAILED_MSG));

        public string TXT_DIAG_TAB_CLOSE_PREVENTED_MSG  => _LanguageManager.GetString(
                    nameof(TXT_DIAG_TAB_CLOSE_PREVENTED_MSG));

        /// <summary>
        /// The tab buttons for close, rename, force and duplicate, and the rename texts for file
        /// tabs and connections, are each plain lookups.
        /// </summary>
        public string BTN_TAB_CLOSE => _LanguageManager.GetString(nameof(BTN_TAB_CLOSE));

        public string BTN_TAB_RENAME => _LanguageManager.GetString(nameof(BTN_TAB_RENAME));

        public string BTN_TAB_FORCE => _LanguageManager.GetString(nameof(BTN_TAB_FORCE));

        public string TXT_FILE_TAB_RENAME => _LanguageManager.GetString(nameof(TXT_FILE_TAB_RENAME));

        public string TXT_CONNECTION_RENAME => _LanguageManager.GetString(nameof(TXT_CONNECTION_RENAME));

        public string BTN_TAB_DUPLICATE => _LanguageManager.GetString(nameof(BTN_TAB_DUPLICATE));

        public string BTN_CONN_FORCING => _LanguageManager.GetString(nameof(BTN_CONN_FORCING));

        public string BTN_CONTINUE => _LanguageManager.GetString(nameof(BTN_CONTINUE));

        /// <summary>
        /// The three connection-type buttons (Ethernet, serial over Ethernet, serial) match the
        /// three TXT_ETHERNET, TXT_SERIAL_OVER_ETHERNET and TXT_SERIAL captions below, but they are
        /// separate keys.
        /// </summary>
        public string BTN_CONTINUE_WITHOUT_CONNECTION =>
            _LanguageManager.GetString(nameof(BTN_CONTINUE_WITHOUT_CONNECTION));

        public string BTN_ETH_CONNECTION => _LanguageManager.GetString(nameof(BTN_ETH_CONNECTION));

        public string BTN_SERIAL_OVER_ETH_CONNECTION =>
            _LanguageManager.GetString(nameof(BTN_SERIAL_OVER_ETH_CONNECTION));

        public string BTN_SERIAL_CONNECTION => _LanguageManager.GetString(nameof(BTN_SERIAL_CONNECTION));

        public string TXT_CONN_MULTISELECT => _LanguageManager.GetString(nameof(TXT_CONN_MULTISELECT));

        public string TXT_CONTROLTYPE => _LanguageManager.GetString(nameof(TXT_CONTROLTYPE));

        /// <summary>
        /// Favorites and recently connected each have a caption and an empty-state text. The
        /// empty-state keys are separate so each list can say what is missing.
        /// </summary>
        public string TXT_MYFAVORITES => _LanguageManager.GetString(nameof(TXT_MYFAVORITES));

        public string TXT_FAVORITE => _LanguageManager.GetString(nameof(TXT_FAVORITE));

        public string TXT_CONNECTIONS_EMPTY_FAVORITES =>
            _LanguageManager.GetString(nameof(TXT_CONNECTIONS_EMPTY_FAVORITES));

        public string TXT_RECENTLYCONNECTED => _LanguageManager.GetString(nameof(TXT_RECENTLYCONNECTED));

        public string TXT_CONNECTIONS_EMPTY_RECENTLY_CONNECTED =>
            _LanguageManager.GetString(nameof(TXT_CONNECTIONS_EMPTY_RECENTLY_CONNECTED));

        /// <summary>
        /// The network discovery and connect captions sit beside the no-connection and
        /// authentication texts. All are independent lookups.
        /// </summary>
        public string TXT_NETWORK_DISCOVERY => _LanguageManager.GetString(nameof(TXT_NETWORK_DISCOVERY));

        public string TXT_ESTABLISH_CONNECTION => _LanguageManager.GetString(nameof(TXT_ESTABLISH_CONNECTION));

        public string TXT_ETHERNET => _LanguageManager.GetString(nameof(TXT_ETHERNET));

        public string TXT_SERIAL => _LanguageManager.GetString(nameof(TXT_SERIAL));

        public string TXT_SERIAL_OVER_ETHERNET => _LanguageManager.GetString(nameof(TXT_SERIAL_OVER_ETHERNET));

        public string TXT_NO_CONNECTION_AVAILABLE => _LanguageManager.GetString(nameof(TXT_NO_CONNECTION_AVAILABLE));

        public string TXT_AUTHENTICATE_CONNECTION => _LanguageManager.GetString(nameof(TXT_AUTHENTICATE_CONNECTION));

        /// <summary>
        /// The login form captions for user code, license, user name and password each come from
        /// their own key.
        /// </summary>
        public string TXT_USERCODE => _LanguageManager.GetString(nameof(TXT_USERCODE));

        public string BTN_LOGIN => _LanguageManager.GetString(nameof(BTN_LOGIN));

        public string TXT_LICENSE => _LanguageManager.GetString(nameof(TXT_LICENSE));

        public string TXT_PROGRAM_LICENSE => _LanguageManager.GetString(nameof(TXT_PROGRAM_LICENSE));

        public string BTN_BROWSE => _LanguageManager.GetString(nameof(BTN_BROWSE));

        public string TXT_USER_AND_PASSWORD => _LanguageManager.GetString(nameof(TXT_USER_AND_PASSWORD));

        public string TXT_USERNAME => _LanguageManager.GetString(nameof(TXT_USERNAME));

        public string TXT_PASSWORD => _LanguageManager.GetString(nameof(TXT_PASSWORD));

        /// <summary>
        /// The wrong-credentials error is one of several login error keys. It is looked up when
        /// read, so an error shown before a language switch keeps its old text until the view
        /// re-reads it.
        /// </summary>
        public string TXT_LOGIN_ERR_WRONG_CREDENTIALS => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_WRONG_CREDENTIALS));

        /// <summary>
        /// The button and hint for continuing without login are a pair of keys. The remember-login
        /// caption follows separately.
        /// </summary>
        public string BTN_WITHOUT_LOGIN => _LanguageManager.GetString(nameof(BTN_WITHOUT_LOGIN));
        
        public string TXT_HINT_WITHOUT_LOGIN => _LanguageManager.GetString(nameof(TXT_HINT_WITHOUT_LOGIN));

        public string TXT_REMEMBER_LOGIN => _LanguageManager.GetString(nameof(TXT_REMEMBER_LOGIN));
        

        public string TXT_FURTHER_CONNECTION => _LanguageManager.GetString(nameof(TXT_FURTHER_CONNECTION));

        /// <summary>
        /// Login progress steps each have a fixed text: authenticating, connecting, loading stages,
        /// time check and sync, processing and counting. None of them takes an argument, so any
        /// count or name is added by the caller.
        /// </summary>
        public string TXT_LOGIN_AUTHENTICATING => _LanguageManager.GetString(nameof(TXT_LOGIN_AUTHENTICATING));

        public string TXT_LOGIN_CONNECTING => _LanguageManager.GetString(nameof(TXT_LOGIN_CONNECTING));

        public string TXT_LOGIN_LOADING_MENU => _LanguageManager.GetString(nameof(TXT_LOGIN_LOADING_MENU));

        public string TXT_LOGIN_LOADING_VAL_INFO => _LanguageManager.GetString(nameof(TXT_LOGIN_LOADING_VAL_INFO));

        public string TXT_LOGIN_LOADING_VALUES => _LanguageManager.GetString(nameof(TXT_LOGIN_LOADING_VALUES));

        public string TXT_LOGIN_LOADING_INITIAL_DATA => _LanguageManager.GetString(
            nameof(TXT_LOGIN_LOADING_INITIAL_DATA));

        public string TXT_LOGIN_LOADING_LANGUAGE_FILE => _LanguageManager.GetString(
            nameof(TXT_LOGIN_LOADING_LANGUAGE_FILE));

        public string TXT_LOGIN_CHECK_TIME => _LanguageManager.GetString(nameof(TXT_LOGIN_CHECK_TIME));

        public string TXT_LOGIN_SYNC_TIME => _LanguageManager.GetString(nameof(TXT_LOGIN_SYNC_TIME));

        public string TXT_LOGIN_PROCESSING_DATA => _LanguageManager.GetString(nameof(TXT_LOGIN_PROCESSING_DATA));

        public string TXT_LOGIN_ITEMS_LOADED => _LanguageManager.GetString(nameof(TXT_LOGIN_ITEMS_LOADED));

        public string TXT_LOGIN_LOADING_LOGS => _LanguageManager.GetString(nameof(TXT_LOGIN_LOADING_LOGS));

        /// <summary>
        /// The pairing caption and its waiting-for-confirmation text belong to the pairing step. A
        /// separate error key for failed pairing appears further down.
        /// </summary>
        public string TXT_LOGIN_PAIR => _LanguageManager.GetString(nameof(TXT_LOGIN_PAIR));

        public string TXT_LOGIN_PAIR_WAITING_FOR_CONFIRMATION => _LanguageManager.GetString(
            nameof(TXT_LOGIN_PAIR_WAITING_FOR_CONFIRMATION));

        public string TXT_LOGIN_SET_IDS => _LanguageManager.GetString(nameof(TXT_LOGIN_SET_IDS));

        /// <summary>
        /// Login error texts start here: connection, compatibility, protocol, language file,
        /// conflict, interface, license and time problems. Each is its own key, and mapping an
        /// error to a text is left to the caller.
        /// </summary>
        public string TXT_LOGIN_ERR_NO_CONNECTION => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_NO_CONNECTION));

        public string TXT_LOGIN_ERR_CONNECTION_LOST => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_CONNECTION_LOST));

        public string TXT_LOGIN_ERR_INCOMPATIBLE => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_INCOMPATIBLE));

        public string TXT_LOGIN_ERR_PROTOCOL_ERROR => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_PROTOCOL_ERROR));

        public string TXT_LOGIN_ERR_UNKNOWN => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_UNKNOWN));

        public string TXT_LOGIN_ERR_LANGUAGE_FILE => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_LANGUAGE_FILE));

        public string TXT_LOGIN_ERR_CONFLICTING_CONNECTION => _LanguageManager.GetString(
            nameof(TXT_LOGIN_ERR_CONFLICTING_CONNECTION));

        public string TXT_LOGIN_ERR_INTERFACE => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_INTERFACE));

        public string TXT_LOGIN_ERR_NO_LICENSE => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_NO_LICENSE));

        /// <summary>
        /// The time-mismatch description and title sit on adjacent lines with no blank line
        /// between. That layout has no effect on either lookup.
        /// </summary>
        public string TXT_LOGIN_ERR_TIME_MISMATCH_DESCRIPTION => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_TIME_MISMATCH_DESCRIPTION));
        public string TXT_LOGIN_ERR_TIME_MISMATCH_TITLE => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_TIME_MISMATCH_TITLE));

        /// <summary>
        /// The license error keys distinguish expiry, not-yet-valid, content, certificate, root CA,
        /// signature, load failure and domain restriction, so each license failure can be worded
        /// precisely.
        /// </summary>
        public string TXT_LOGIN_ERR_LICENSE_EXPIRED => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_LICENSE_EXPIRED));

        public string TXT_LOGIN_ERR_LICENSE_NOT_VALID_YET => _LanguageManager.GetString(
            nameof(TXT_LOGIN_ERR_LICENSE_NOT_VALID_YET));

        public string TXT_LOGIN_ERR_LICENSE_INVALID_CONTENT => _LanguageManager.GetString(
            nameof(TXT_LOGIN_ERR_LICENSE_INVALID_CONTENT));
        
        public string TXT_LOGIN_ERR_LICENSE_INVALID_CERTIFICATE => _LanguageManager.GetString(
            nameof(TXT_LOGIN_ERR_LICENSE_INVALID_CERTIFICATE));

        public string TXT_LOGIN_ERR_LICENSE_NO_ROOT_CA => _LanguageManager.GetString(
            nameof(TXT_LOGIN_ERR_LICENSE_NO_ROOT_CA));
        
        public string TXT_LOGIN_ERR_LICENSE_INVALID_SIGNATURE => _LanguageManager.GetString(
            nameof(TXT_LOGIN_ERR_LICENSE_INVALID_SIGNATURE));

        public string TXT_LOGIN_ERR_LICENSE_LOAD_FAILED => _LanguageManager.GetString(
            nameof(TXT_LOGIN_ERR_LICENSE_LOAD_FAILED));

        public string TXT_LOGIN_ERR_LICENSE_RESTRICTION_DOMAIN => _LanguageManager.GetString(
            nameof(TXT_LOGIN_ERR_LICENSE_RESTRICTION_DOMAIN));

        /// <summary>
        /// The system-locked, missing device ID and pairing-failed errors are single lookups. The
        /// controller-time license text after them is also a plain key.
        /// </summary>
        public string TXT_LOGIN_ERR_SYSTEM_LOCKED => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_SYSTEM_LOCKED));

        public string TXT_LOGIN_ERR_MISSING_DEVICE_ID => _LanguageManager.GetString(
            nameof(TXT_LOGIN_ERR_MISSING_DEVICE_ID));

        public string TXT_LOGIN_ERR_PAIRING_FAILED => _LanguageManager.GetString(nameof(TXT_LOGIN_ERR_PAIRING_FAILED));

        public string TXT_LOGIN_INVALID_LICENSE_CONTROLLER_TIME => _LanguageManager.GetString(
            nameof(TXT_LOGIN_INVALID_LICENSE_CONTROLLER_TIME));

        /// <summary>
        /// Connect errors for protocol versions and for the server certificate. The two version
        /// keys parallel the import version errors but are separate resources.
        /// </summary>
        public string TXT_CONNECT_ERR_VERSION_INCOMPATIBLE_DEVICE_PROTOCOL_OUTDATED => _LanguageManager.GetString(
            nameof(TXT_CONNECT_ERR_VERSION_INCOMPATIBLE_DEVICE_PROTOCOL_OUTDATED));

        public string TXT_CONNECT_ERR_VERSION_INCOMPATIBLE_VISU_UPDATE_REQUIRED => _LanguageManager.GetString(
            nameof(TXT_CONNECT_ERR_VERSION_INCOMPATIBLE_VISU_UPDATE_REQUIRED));

        public string TXT_CONNECT_ERR_INVALID_SERVER_CERT => _LanguageManager.GetString(
            nameof(TXT_CONNECT_ERR_INVALID_SERVER_CERT));

        /// <summary>
        /// This cancelling text for login is a key separate from TXT_IS_CANCELLING in the common
        /// block.
        /// </summary>
        public string TXT_LOGIN_IS_CANCELLING => _LanguageManager.GetString(nameof(TXT_LOGIN_IS_CANCELLING));

        public string TXT_ETHERNET_CONNECTION => _LanguageManager.GetString(nameof(TXT_ETHERNET_CONNECTION));

        public string TXT_ETHERNET_NETWORK => _LanguageManager.GetString(nameof(TXT_ETHERNET_NETWORK));

        /// <summary>
        /// The address, host name, port, netmask and interface captions for Ethernet setup are
        /// separate lookups. No validation happens here; the VALIDATION_* keys supply the error
        /// texts.
        /// </summary>
        public string TXT_IP_ADDRESS => _LanguageManager.GetString(nameof(TXT_IP_ADDRESS));

        public string TXT_IP_ADDRESS_OR_HOSTNAME => _LanguageManager.GetString(nameof(TXT_IP_ADDRESS_OR_HOSTNAME));

        public string TXT_IP_PORT => _LanguageManager.GetString(nameof(TXT_IP_PORT));

        public string TXT_ETHERNET_DIRECT_CONNECTION => _LanguageManager.GetString(
            nameof(TXT_ETHERNET_DIRECT_CONNECTION));

        public string TXT_DIRECT_MODE => _LanguageManager.GetString(nameof(TXT_DIRECT_MODE));

        public string TXT_IP_NETMASK => _LanguageManager.GetString(nameof(TXT_IP_NETMASK));

        public string TXT_INTERFACE => _LanguageManager.GetString(nameof(TXT_INTERFACE));

        /// <summary>
        /// These two identifiers contain ETHERNERT as written, while the reset pair below uses
        /// ETHERNET. Each key is exactly its identifier, so the resource entries must keep both
        /// spellings.
        /// </summary>
        public string TXT_DIAG_DIRECT_ETHERNERT_ERROR_TITLE => _LanguageManager.GetString(
            nameof(TXT_DIAG_DIRECT_ETHERNERT_ERROR_TITLE));

        public string TXT_DIAG_DIRECT_ETHERNERT_ERROR_MSG => _LanguageManager.GetString(
            nameof(TXT_DIAG_DIRECT_ETHERNERT_ERROR_MSG));

        public string TXT_DIAG_DIRECT_ETHERNET_RESET_TITLE => _LanguageManager.GetString(
            nameof(TXT_DIAG_DIRECT_ETHERNET_RESET_TITLE));

        public string TXT_DIAG_DIRECT_ETHERNET_RESET_MSG => _LanguageManager.GetString(nameof(TXT_DIAG_DIRECT_ETHERNET_RESET_MSG));

        /// <summary>
        /// Builds a hint from a template whose {0} receives either nothing or the response address
        /// in parentheses. The formatting uses the invariant culture.
        /// </summary>
        public string TXT_GEN_HINT_SYSTEMCONFIGURATION_DURATION(string responseEmailAddress)
        {
            var hintTemplate =
                _LanguageManager.GetString(nameof(TXT_GEN_HINT_SYSTEMCONFIGURATION_DURATION));
            // A null, empty or whitespace-only address becomes an empty string, so the template
            // closes up without a dangling space or empty parentheses. Any other value gets a
            // leading space and is wrapped, for example "x" becomes " (x)".
            responseEmailAddress = string.IsNullOrWhiteSpace(responseEmailAddress)
                ? string.Empty
                : " (" + responseEmailAddress + ")";
            // Uses the invariant culture. The only argument is a string, so the provider choice
            // does not change the output unless the template formats it.
            return string.Format(CultureInfo.InvariantCulture, hintTemplate, responseEmailAddress);
        }

        /// <summary>
        /// The delete-connection dialog has a title, a confirmation message and one caption per
        /// deletable item (entry, boiler data, schema, trend), plus an autostart warning.
        /// </summary>
        public string TXT_DIAG_DELETE_CONNECTION_TITLE  => _LanguageManager.GetString(nameof(TXT_DIAG_DELETE_CONNECTION_TITLE));

        public string TXT_DIAG_DELETE_CONNECTION_CONFIRMATION_MSG  => _LanguageManager.GetString(nameof(TXT_DIAG_DELETE_CONNECTION_CONFIRMATION_MSG));

        public string TXT_DEL_CONN_ENTRY => _LanguageManager.GetString(nameof(TXT_DEL_CONN_ENTRY));

        public string TXT_DEL_BOILER_DATA => _LanguageManager.GetString(nameof(TXT_DEL_BOILER_DATA));

        public string TXT_DEL_SCHEMA => _LanguageManager.GetString(nameof(TXT_DEL_SCHEMA));

        public string TXT_DEL_TREND => _LanguageManager.GetString(nameof(TXT_DEL_TREND));

        public string TXT_DEL_WARN_AUTOSTART_ENTRY => _LanguageManager.GetString(nameof(TXT_DEL_WARN_AUTOSTART_ENTRY));

        /// <summary>
        /// The not-possible title and message and the error message cover the two ways a deletion
        /// can end without success.
        /// </summary>
        public string TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_TITLE => _LanguageManager.GetString(
            nameof(TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_TITLE));

        public string TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_MSG => _LanguageManager.GetString(
            nameof(TXT_DIAG_DELETE_CONNECTION_NOT_POSSIBLE_MSG));

        public string TXT_DIAG_DELETE_CONNECTION_ERROR_MSG  => _LanguageManager.GetString(
                    nameof(TXT_DIAG_DELETE_CONNECTION_ERROR_MSG));

        /// <summary>
        /// Six hint texts, one per access level, on consecutive lines. They mirror the six
        /// TXT_PERM_* captions but are separate keys.
        /// </summary>
        public string TXT_HINT_CONNECTION_EVERYONE => _LanguageManager.GetString(nameof(TXT_HINT_CONNECTION_EVERYONE));
        public string TXT_HINT_CONNECTION_CUSTOMER => _LanguageManager.GetString(nameof(TXT_HINT_CONNECTION_CUSTOMER));
        public string TXT_HINT_CONNECTION_EXPERT => _LanguageManager.GetString(nameof(TXT_HINT_CONNECTION_EXPERT));
        public string TXT_HINT_CONNECTION_SERVICE => _LanguageManager.GetString(nameof(TXT_HINT_CONNECTION_SERVICE));
        public string TXT_HINT_CONNECTION_DEVELOPER => _LanguageManager.GetString(nameof(TXT_HINT_CONNECTION_DEVELOPER));
        public string TXT_HINT_CONNECTION_NOBODY => _LanguageManager.GetString(nameof(TXT_HINT_CONNECTION_NOBODY));

        /// <summary>
        /// The connect-failed title has no matching message key here. The message text comes from
        /// the more specific login and connect errors.
        /// </summary>
        public string DIAG_TITLE_CONNECT_FAILED => _LanguageManager.GetString(nameof(DIAG_TITLE_CONNECT_FAILED));

        public string TXT_CONNECTION_PARAMETER => _LanguageManager.GetString(nameof(TXT_CONNECTION_PARAMETER));

        /// <summary>
        /// The no-device-found text is a fixed sentence without the searched network inserted.
        /// </summary>
        public string TXT_NO_DEVICE_FOUND_IN_NETWORK => _LanguageManager.GetString(nameof(TXT_NO_DEVICE_FOUND_IN_NETWORK));

        /// <summary>
        /// The outdated-Windows pairing dialog has a title, a message and a details text that is
        /// formatted with the target.
        /// </summary>
        public string DIAG_PAIR_FAILED_OUTDATED_WINDOWS_TITLE => _LanguageManager.GetString(
            nameof(DIAG_PAIR_FAILED_OUTDATED_WINDOWS_TITLE));

        public string DIAG_PAIR_FAILED_OUTDATED_WINDOWS_MSG => _LanguageManager.GetString(
            nameof(DIAG_PAIR_FAILED_OUTDATED_WINDOWS_MSG));

        /// <summary>
        /// {0} in the looked-up template receives target, and a null target inserts empty text. No
        /// provider is passed, so the thread culture applies, which matters only for formatted
        /// placeholders.
        /// </summary>
        public string DIAG_PAIR_FAILED_OUTDATED_WINDOWS_DETAILS(string target)
        {
            return string.Format(_LanguageManager.GetString(nameof(DIAG_PAIR_FAILED_OUTDATED_WINDOWS_DETAILS)), target);
        }

        /// <summary>
        /// This drop hint is a plain lookup, separate from the TXT_GEN_HINTS_* field hints in the
        /// settings block.
        /// </summary>
        public string TXT_GEN_HINTS_DROP => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_DROP));


        #endregion

        #region Common (Original: ViewLocalizationManager)
        // Common
        public string TXT_LOADING => _LanguageManager.GetString(nameof(TXT_LOADING));

        /// <summary>
        /// Common texts shared across views start here. Since every read fetches the current
        /// language, views that cache a string they read themselves will not update on a switch,
        /// unlike bindings.
        /// </summary>
        public string TXT_ACTION_CANCELLED  => _LanguageManager.GetString(nameof(TXT_ACTION_CANCELLED));

        public string TXT_HINT  => _LanguageManager.GetString(nameof(TXT_HINT));

        public string TXT_SAVING  => _LanguageManager.GetString(nameof(TXT_SAVING));

        /// <summary>
        /// Value state unknown
        /// </summary>
        public string TXT_UNKNOWN => _LanguageManager.GetString(nameof(TXT_UNKNOWN));

        /// <summary>
        /// Value state invalid
        /// </summary>  
        public string TXT_INVALID_VALUE  => _LanguageManager.GetString(nameof(TXT_INVALID_VALUE));

        /// <summary>
        /// Search hint
        /// </summary>        
        public string TXT_SEARCH => _LanguageManager.GetString(nameof(TXT_SEARCH));

        /// <summary>
        /// The general button captions (cancel, apply, save, close, reset and the like) are shared
        /// keys. Changing one translation affects every place that reads the same property.
        /// </summary>
        public string TXT_COLOR  => _LanguageManager.GetString(nameof(TXT_COLOR));

        public string BTN_CANCEL  => _LanguageManager.GetString(nameof(BTN_CANCEL));

        public string BTN_APPLY  => _LanguageManager.GetString(nameof(BTN_APPLY));

        public string BTN_SAVE  => _LanguageManager.GetString(nameof(BTN_SAVE));

        public string BTN_CLOSE  => _LanguageManager.GetString(nameof(BTN_CLOSE));

        public string BTN_RESET  => _LanguageManager.GetString(nameof(BTN_RESET));

        /// <summary>
        /// TXT_ON and TXT_OFF are separate from TXT_ON_LOWER and TXT_OFF_LOWER further down, so the
        /// two casings come from two resource entries.
        /// </summary>
        public string TXT_OFF  => _LanguageManager.GetString(nameof(TXT_OFF));

        public string TXT_ON  => _LanguageManager.GetString(nameof(TXT_ON));

        public string TXT_YES => _LanguageManager.GetString(nameof(TXT_YES));

        /// <summary>
        /// The yes-continue and no-abort captions are distinct from TXT_YES and TXT_NO, so dialogs
        /// can use longer wording for those actions.
        /// </summary>
        public string BTN_YES_CONTINUE  => _LanguageManager.GetString(nameof(BTN_YES_CONTINUE));

        public string BTN_NO_ABORT  => _LanguageManager.GetString(nameof(BTN_NO_ABORT));

        public string TXT_NO => _LanguageManager.GetString(nameof(TXT_NO));

        public string TXT_BACK  => _LanguageManager.GetString(nameof(TXT_BACK));

        public string BTN_OK  => _LanguageManager.GetString(nameof(BTN_OK));

        public string BTN_SKIP_INPUT  => _LanguageManager.GetString(nameof(BTN_SKIP_INPUT));

        // Generic overlay text for busy overlays  
        public string TXT_BUSY_OVERLAY  => _LanguageManager.GetString(nameof(TXT_BUSY_OVERLAY));

        /// <summary>
        /// The more-options context menu caption and the not-connected text are plain lookups.
        /// </summary>
        public string BTN_CONTEXT_MENU_MORE  => _LanguageManager.GetString(nameof(BTN_CONTEXT_MENU_MORE));

        public string TXT_SYSTEM_NOT_CONNECTED  => _LanguageManager.GetString(nameof(TXT_SYSTEM_NOT_CONNECTED));

        /// <summary>
        /// The error details caption and the fallback and unhandled-error titles cover generic
        /// error dialogs. The unhandled case has a description key beside its title.
        /// </summary>
        public string TXT_DIAG_ERROR_DETAILS  => _LanguageManager.GetString(nameof(TXT_DIAG_ERROR_DETAILS));

        public string TXT_DIAG_FALLBACK_TITLE  => _LanguageManager.GetString(nameof(TXT_DIAG_FALLBACK_TITLE));

        public string TXT_DIAG_UNHANDLED_TITLE  => _LanguageManager.GetString(nameof(TXT_DIAG_UNHANDLED_TITLE));

        public string TXT_DIAG_UNHANDLED_DESC  => _LanguageManager.GetString(nameof(TXT_DIAG_UNHANDLED_DESC));

        /// <summary>
        /// The tooltips for copy to clipboard, collapse and expand are single keys and appear
        /// wherever these properties are read.
        /// </summary>
        public string TXT_TOOLTIP_COPY_TO_CLIPBOARD  => _LanguageManager.GetString(nameof(TXT_TOOLTIP_COPY_TO_CLIPBOARD));

        public string TXT_TOOLTIP_COLLAPSE  => _LanguageManager.GetString(nameof(TXT_TOOLTIP_COLLAPSE));

        public string TXT_TOOLTIP_EXPAND  => _LanguageManager.GetString(nameof(TXT_TOOLTIP_EXPAND));
     

        /// <summary>
        /// The shutdown dialog has a title and message plus one text per step: killing the
        /// application, closing a tab, file or connection, resetting direct Ethernet, stopping the
        /// email service and the OPC server, and handling exports.
        /// </summary>
        public string TXT_DIAG_SHUTDOWN_TITLE  => _LanguageManager.GetString(nameof(TXT_DIAG_SHUTDOWN_TITLE));

        public string TXT_DIAG_SHUTDOWN_MSG  => _LanguageManager.GetString(nameof(TXT_DIAG_SHUTDOWN_MSG));

        public string TXT_DIAG_SHUTDOWN_KILL_APPLICATION  => _LanguageManager.GetString(nameof(TXT_DIAG_SHUTDOWN_KILL_APPLICATION));

        public string TXT_DIAG_SHUTDOWN_CLOSE_TAB  => _LanguageManager.GetString(nameof(TXT_DIAG_SHUTDOWN_CLOSE_TAB));

        public string TXT_DIAG_SHUTDOWN_CLOSE_FILE  => _LanguageManager.GetString(nameof(TXT_DIAG_SHUTDOWN_CLOSE_FILE));

        public string TXT_DIAG_SHUTDOWN_CLOSE_CONNECTION  => _LanguageManager.GetString(nameof(TXT_DIAG_SHUTDOWN_CLOSE_CONNECTION));

        public string TXT_DIAG_SHUTDOWN_DIRECT_ETHERNET_RESET => _LanguageManager.GetString(
            nameof(TXT_DIAG_SHUTDOWN_DIRECT_ETHERNET_RESET));

        public string TXT_DIAG_SHUTDOWN_SHUTDOWN_EMAIL_SERVICE => _LanguageManager.GetString(
            nameof(TXT_DIAG_SHUTDOWN_SHUTDOWN_EMAIL_SERVICE));

        /// <summary>
        /// The active-export message and the enabled-export title and message split the shutdown
        /// warning into the running and the merely-enabled case. A further key labels disabling
        /// auto-export.
        /// </summary>
        public string TXT_DIAG_SHUTDOWN_EXPORT_IS_ACTIVE_MSG  => _LanguageManager.GetString(nameof(TXT_DIAG_SHUTDOWN_EXPORT_IS_ACTIVE_MSG));

        public string TXT_DIAG_SHUTDOWN_EXPORT_IS_ENABLED_TITLE => _LanguageManager.GetString(
            nameof(TXT_DIAG_SHUTDOWN_EXPORT_IS_ENABLED_TITLE));

        public string TXT_DIAG_SHUTDOWN_EXPORT_IS_ENABLED_MSG => _LanguageManager.GetString(
            nameof(TXT_DIAG_SHUTDOWN_EXPORT_IS_ENABLED_MSG));

        public string TXT_DIAG_SHUTDOWN_DISABLE_AUTO_EXPORT => _LanguageManager.GetString(
            nameof(TXT_DIAG_SHUTDOWN_DISABLE_AUTO_EXPORT));

        public string TXT_DIAG_SHUTDOWN_STOPPING_OPC_SERVER => _LanguageManager.GetString(
            nameof(TXT_DIAG_SHUTDOWN_STOPPING_OPC_SERVER));

        /// <summary>
        /// The crash title and message are plain lookups. Neither carries exception details; those
        /// come from the DIAG_EXCEPTION_DETAILS_* captions.
        /// </summary>
        public string TXT_DIAG_APP_CRASH  => _LanguageManager.GetString(nameof(TXT_DIAG_APP_CRASH));

        public string TXT_DIAG_APP_CRASH_MSG  => _LanguageManager.GetString(nameof(TXT_DIAG_APP_CRASH_MSG));

        // REST Response Codes

        public string TXT_RESPONSE_CODE_UNKNOWN_ERROR => _LanguageManager.GetString(nameof(TXT_RESPONSE_CODE_UNKNOWN_ERROR));

        /// <summary>
        /// One key per response outcome. This class has no mapping from response codes to these
        /// texts, so the caller chooses which property to read.
        /// </summary>
        public string TXT_RESPONSE_CODE_TIMEOUT => _LanguageManager.GetString(nameof(TXT_RESPONSE_CODE_TIMEOUT));

        public string TXT_RESPONSE_CODE_UNAUTHORIZED => _LanguageManager.GetString(nameof(TXT_RESPONSE_CODE_UNAUTHORIZED));

        public string TXT_RESPONSE_CODE_BAD_REQUEST => _LanguageManager.GetString(nameof(TXT_RESPONSE_CODE_BAD_REQUEST));

        public string TXT_RESPONSE_CODE_INVALID_RESPONSE => _LanguageManager.GetString(nameof(TXT_RESPONSE_CODE_INVALID_RESPONSE));

        public string TXT_RESPONSE_CODE_NOT_SUPPORTED => _LanguageManager.GetString(nameof(TXT_RESPONSE_CODE_NOT_SUPPORTED));

        public string TXT_RESPONSE_CODE_CANCELLED => _LanguageManager.GetString(nameof(TXT_RESPONSE_CODE_CANCELLED));

        public string TXT_RESPONSE_CODE_SERVICE_UNAVAILABLE => _LanguageManager.GetString(nameof(TXT_RESPONSE_CODE_SERVICE_UNAVAILABLE));

        public string TXT_RESPONSE_CODE_NOT_FOUND => _LanguageManager.GetString(nameof(TXT_RESPONSE_CODE_NOT_FOUND));

        public string TXT_RESPONSE_CODE_SYSTEM_LOCKED => _LanguageManager.GetString(nameof(TXT_RESPONSE_CODE_SYSTEM_LOCKED));

        public string TXT_RESPONSE_CODE_NOT_IMPLEMENTED => _LanguageManager.GetString(nameof(TXT_RESPONSE_CODE_NOT_IMPLEMENTED));

        /// <summary>
        /// The error-code and debug-message captions label parts of a response error display. The
        /// values themselves are inserted by the caller.
        /// </summary>
        public string DIAG_RESPONSE_ERROR_CODE => _LanguageManager.GetString(nameof(DIAG_RESPONSE_ERROR_CODE));

        public string DIAG_RESPONSE_DEBUG_MESSAGE => _LanguageManager.GetString(nameof(DIAG_RESPONSE_DEBUG_MESSAGE));

        public string TXT_IS_CANCELLING => _LanguageManager.GetString(nameof(TXT_IS_CANCELLING));

        /// <summary>
        /// The increase and decrease tooltips for the numeric up/down control are separate keys.
        /// </summary>
        public string BTN_NUMERIC_UP_DOWN_TOOLTIP_INCREASE  => _LanguageManager.GetString(nameof(BTN_NUMERIC_UP_DOWN_TOOLTIP_INCREASE));

        public string BTN_NUMERIC_UP_DOWN_TOOLTIP_DECREASE  => _LanguageManager.GetString(nameof(BTN_NUMERIC_UP_DOWN_TOOLTIP_DECREASE));

        /// <summary>
        /// Returned as the raw template. Unlike the methods that call string.Format, this property
        /// leaves the placeholders to the caller, so the caller also chooses the culture used to
        /// fill them.
        /// </summary>
        public string FORMAT_TIME_VALUE_WITH_UNIT  => _LanguageManager.GetString(nameof(FORMAT_TIME_VALUE_WITH_UNIT));

        public string TIME_SUFFIX  => _LanguageManager.GetString(nameof(TIME_SUFFIX));

        /// <summary>
        /// The feature-not-licensed dialog is a title/message pair with no feature name formatted
        /// in.
        /// </summary>
        public string DIAG_FEATURE_NOT_LICENSED_TITLE  => _LanguageManager.GetString(nameof(DIAG_FEATURE_NOT_LICENSED_TITLE));

        public string DIAG_FEATURE_NOT_LICENSED_MSG  => _LanguageManager.GetString(nameof(DIAG_FEATURE_NOT_LICENSED_MSG));

        /// <summary>
        /// These three identifiers contain OCCURENCE as written, and the resource keys must match
        /// that spelling because nameof provides them.
        /// </summary>
        public string DIAG_EXCEPTION_DETAILS_TOTAL_OCCURENCE  => _LanguageManager.GetString(nameof(DIAG_EXCEPTION_DETAILS_TOTAL_OCCURENCE));

        public string DIAG_EXCEPTION_DETAILS_FIRST_OCCURENCE  => _LanguageManager.GetString(nameof(DIAG_EXCEPTION_DETAILS_FIRST_OCCURENCE));

        public string DIAG_EXCEPTION_DETAILS_LAST_OCCURENCE  => _LanguageManager.GetString(nameof(DIAG_EXCEPTION_DETAILS_LAST_OCCURENCE));

        /// <summary>
        /// The license hint keys cover each license outcome from expired to valid. Choosing which
        /// one to show is left to the caller.
        /// </summary>
        public string TXT_HINT_LICENSE_EXPIRED  => _LanguageManager.GetString(nameof(TXT_HINT_LICENSE_EXPIRED));

        public string TXT_HINT_LICENSE_LOAD_FAILED  => _LanguageManager.GetString(nameof(TXT_HINT_LICENSE_LOAD_FAILED));

        public string TXT_HINT_LICENSE_INVALID  => _LanguageManager.GetString(nameof(TXT_HINT_LICENSE_INVALID));

        public string TXT_HINT_LICENSE_NO_VISU_PERMISSION => _LanguageManager.GetString(nameof(TXT_HINT_LICENSE_NO_VISU_PERMISSION));

        public string TXT_HINT_LICENSE_INCOMPATIBLE_VERSION => _LanguageManager.GetString(nameof(TXT_HINT_LICENSE_INCOMPATIBLE_VERSION));

        public string TXT_HINT_LICENSE_NOT_ALLOWED => _LanguageManager.GetString(nameof(TXT_HINT_LICENSE_NOT_ALLOWED));

        public string TXT_HINT_LICENSE_NOT_FOUND => _LanguageManager.GetString(nameof(TXT_HINT_LICENSE_NOT_FOUND));

        public string TXT_HINT_LICENSE_APP_MAX_VERSION => _LanguageManager.GetString(nameof(TXT_HINT_LICENSE_APP_MAX_VERSION));

        public string TXT_HINT_LICENSE_VALID  => _LanguageManager.GetString(nameof(TXT_HINT_LICENSE_VALID));

        /// <summary>
        /// The read-only and demo mode buttons are plain captions. Which one is offered is decided
        /// elsewhere.
        /// </summary>
        public string BTN_READ_ONLY_MODE  => _LanguageManager.GetString(nameof(BTN_READ_ONLY_MODE));

        public string BTN_DEMO_MODE  => _LanguageManager.GetString(nameof(BTN_DEMO_MODE));

        /// <summary>
        /// The licensing detail captions (file, path, licensee fields, issuer fields, dates,
        /// content and features) are one key each, and the values shown beside them come from the
        /// license itself.
        /// </summary>
        public string TXT_LICENSING  => _LanguageManager.GetString(nameof(TXT_LICENSING));

        public string TXT_LICENSE_FILE  => _LanguageManager.GetString(nameof(TXT_LICENSE_FILE));

        public string TXT_LICENSE_FILE_PATH  => _LanguageManager.GetString(nameof(TXT_LICENSE_FILE_PATH));

        public string TXT_LICENSE_DETAILS  => _LanguageManager.GetString(nameof(TXT_LICENSE_DETAILS));

        public string TXT_LICENSEE  => _LanguageManager.GetString(nameof(TXT_LICENSEE));

        public string TXT_LICENSEE_COMPANY  => _LanguageManager.GetString(nameof(TXT_LICENSEE_COMPANY));

        public string TXT_LICENSEE_FIRST_NAME  => _LanguageManager.GetString(nameof(TXT_LICENSEE_FIRST_NAME));

        public string TXT_LICENSEE_LAST_NAME  => _LanguageManager.GetString(nameof(TXT_LICENSEE_LAST_NAME));

        public string TXT_LICENSEE_OCCUPATION  => _LanguageManager.GetString(nameof(TXT_LICENSEE_OCCUPATION));

        public string TXT_LICENSEE_ID  => _LanguageManager.GetString(nameof(TXT_LICENSEE_ID));

        public string TXT_LICENSE_ISSUER  => _LanguageManager.GetString(nameof(TXT_LICENSE_ISSUER));

        public string TXT_LICENSE_ISSUER_COMPANY  => _LanguageManager.GetString(nameof(TXT_LICENSE_ISSUER_COMPANY));

        public string TXT_LICENSE_ISSUER_NAME  => _LanguageManager.GetString(nameof(TXT_LICENSE_ISSUER_NAME));

        public string TXT_LICENSE_START_DATE  => _LanguageManager.GetString(nameof(TXT_LICENSE_START_DATE));

        public string TXT_LICENSE_END_DATE  => _LanguageManager.GetString(nameof(TXT_LICENSE_END_DATE));

        public string TXT_LICENSE_CONTENT  => _LanguageManager.GetString(nameof(TXT_LICENSE_CONTENT));

        public string TXT_LICENSE_VISU_FEATURE_APP  => _LanguageManager.GetString(nameof(TXT_LICENSE_VISU_FEATURE_APP));

        public string TXT_LICENSE_VISU_FEATURES  => _LanguageManager.GetString(nameof(TXT_LICENSE_VISU_FEATURES));

        /// <summary>
        /// Unlimited and limited feature captions are separate keys. The multi-session and
        /// controller-ID restriction captions add two more feature descriptions.
        /// </summary>
        public string TXT_LICENSE_VISU_FEATURES_UNLIMITED  => _LanguageManager.GetString(nameof(TXT_LICENSE_VISU_FEATURES_UNLIMITED));

        public string TXT_LICENSE_VISU_FEATURES_LIMITED  => _LanguageManager.GetString(nameof(TXT_LICENSE_VISU_FEATURES_LIMITED));

        public string TXT_LICENSE_VISU_FEATURES_MULTI_SESSION => _LanguageManager.GetString(
            nameof(TXT_LICENSE_VISU_FEATURES_MULTI_SESSION));

        public string TXT_LICENSE_VISU_FEATURES_CONTROLLER_ID_RESTRICTIONS => _LanguageManager.GetString(
            nameof(TXT_LICENSE_VISU_FEATURES_CONTROLLER_ID_RESTRICTIONS));

        /// <summary>
        /// These two identifiers contain RESTIRCTS as written, and the resource entries must use
        /// the same spelling.
        /// </summary>
        public string TXT_LICENSE_RESTIRCTS_CONNECTION_MSG => _LanguageManager.GetString(
            nameof(TXT_LICENSE_RESTIRCTS_CONNECTION_MSG));

        public string TXT_LICENSE_RESTIRCTS_CONNECTION_INFO => _LanguageManager.GetString(
            nameof(TXT_LICENSE_RESTIRCTS_CONNECTION_INFO));

        /// <summary>
        /// The connection count captions (connections, active, allowed) and the allowed IDs caption
        /// sit beside TXT_UNLIMITED, which can stand in for a count.
        /// </summary>
        public string TXT_CONNECTIONS => _LanguageManager.GetString(nameof(TXT_CONNECTIONS));

        public string TXT_ACTIVE_CONNECTIONS => _LanguageManager.GetString(nameof(TXT_ACTIVE_CONNECTIONS));

        public string TXT_ALLOWED_CONNECTIONS => _LanguageManager.GetString(nameof(TXT_ALLOWED_CONNECTIONS));

        public string TXT_ALLOWED_EQUIPMENT_BOILER_IDS => _LanguageManager.GetString(nameof(TXT_ALLOWED_EQUIPMENT_BOILER_IDS));

        public string TXT_UNLIMITED => _LanguageManager.GetString(nameof(TXT_UNLIMITED));

        /// <summary>
        /// These three lookups sit on consecutive lines with no blank lines. That has no effect on
        /// the keys.
        /// </summary>
        public string UNDEFINED_COMPONENT => _LanguageManager.GetString(nameof(UNDEFINED_COMPONENT));
        public string TXT_BOILER_PLANT => _LanguageManager.GetString(nameof(TXT_BOILER_PLANT));
        public string TXT_BOILER_PLANT_IDENTIFICATION => _LanguageManager.GetString(nameof(TXT_BOILER_PLANT_IDENTIFICATION));

        /// <summary>
        /// The license expiry dialog has a title and three wordings: today, tomorrow and several
        /// days. The day count is not formatted here, so any number is inserted by the caller.
        /// </summary>
        public string DIAG_LICENSE_EXPIRY_TITLE => _LanguageManager.GetString(nameof(DIAG_LICENSE_EXPIRY_TITLE));

        public string DIAG_LICENSE_EXPIRY_TODAY => _LanguageManager.GetString(nameof(DIAG_LICENSE_EXPIRY_TODAY));

        public string DIAG_LICENSE_EXPIRY_TOMORROW => _LanguageManager.GetString(nameof(DIAG_LICENSE_EXPIRY_TOMORROW));

        public string DIAG_LICENSE_EXPIRY_MULTIPLE_DAYS => _LanguageManager.GetString(
            nameof(DIAG_LICENSE_EXPIRY_MULTIPLE_DAYS));
        #endregion

        #region Language-not-changeable Hint

        /// <summary>
        /// The hint that the language cannot be changed is an ordinary lookup. It too switches
        /// language if the manager raises a change.
        /// </summary>
        public string LANG_NOT_CHANGEABLE_HINT => _LanguageManager.GetString(nameof(LANG_NOT_CHANGEABLE_HINT));

        #endregion

        #region Repeating Settings (Original: ViewLocalizationManager)


        #region TXT_REP_SYS
        /// <summary>
        /// The sender name and address labels are in a region with the same name as the larger
        /// block further down. Regions have no effect on lookup.
        /// </summary>
        public string TXT_REP_SYS_LBL_SENDERNAME => _LanguageManager.GetString(nameof(TXT_REP_SYS_LBL_SENDERNAME));

        public string TXT_REP_SYS_LBL_SENDERADDRESS => _LanguageManager.GetString(nameof(TXT_REP_SYS_LBL_SENDERADDRESS));
        #endregion


        #region Email
        /// <summary>
        /// The email subject, intro and outro texts are fetched at the moment they are read. An
        /// email composed after a language switch therefore uses the new language.
        /// </summary>
        public string EMAIL_SUBJECT => _LanguageManager.GetString(nameof(EMAIL_SUBJECT));

        public string EMAIL_INTRO => _LanguageManager.GetString(nameof(EMAIL_INTRO));

        public string EMAIL_OUTRO => _LanguageManager.GetString(nameof(EMAIL_OUTRO));

        public string EMAIL_TEST_SUBJECT => _LanguageManager.GetString(nameof(EMAIL_TEST_SUBJECT));

        public string EMAIL_TEST_BODY  => _LanguageManager.GetString(nameof(EMAIL_TEST_BODY));

        /// <summary>
        /// The test email results are one success text and a general error text, plus specific
        /// errors for empty sender, empty SMTP server and invalid port.
        /// </summary>
        public string EMAIL_TEST_RESULT_SUCCESS  => _LanguageManager.GetString(nameof(EMAIL_TEST_RESULT_SUCCESS));

        public string EMAIL_TEST_RESULT_ERROR  => _LanguageManager.GetString(nameof(EMAIL_TEST_RESULT_ERROR));

        public string EMAIL_TEST_RESULT_ERROR_SENDER_EMPTY => _LanguageManager.GetString(
            nameof(EMAIL_TEST_RESULT_ERROR_SENDER_EMPTY));

        public string EMAIL_TEST_RESULT_ERROR_SMTP_SERVER_EMPTY => _LanguageManager.GetString(
            nameof(EMAIL_TEST_RESULT_ERROR_SMTP_SERVER_EMPTY));

        public string EMAIL_TEST_RESULT_ERROR_INVALID_PORT  => _LanguageManager.GetString(
            nameof(EMAIL_TEST_RESULT_ERROR_INVALID_PORT));
        #endregion

        #region TXT_Settings
        /// <summary>
        /// The settings navigation and section titles follow. Each is a fixed caption.
        /// </summary>
        public string TXT_LEAVE_SETTINGS => _LanguageManager.GetString(nameof(TXT_LEAVE_SETTINGS));

        public string TXT_SETTINGS_TITLE_APPL => _LanguageManager.GetString(nameof(TXT_SETTINGS_TITLE_APPL));

        public string TXT_SETTINGS_AUTO_START  => _LanguageManager.GetString(nameof(TXT_SETTINGS_AUTO_START));

        /// <summary>
        /// The auto-export-on-connect setting has a caption and a tooltip key. Its identifier spans
        /// two lines only for layout.
        /// </summary>
        public string TXT_SETTINGS_START_AUTO_EXPORT_ON_CONNECT  => _LanguageManager.GetString(nameof(TXT_SETTINGS_START_AUTO_EXPORT_ON_CONNECT));

        public string TXT_SETTINGS_START_AUTO_EXPORT_ON_CONNECT_TOOLTIP => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_START_AUTO_EXPORT_ON_CONNECT_TOOLTIP));

        /// <summary>
        /// The connection management caption and its description are a pair of keys.
        /// </summary>
        public string TXT_SETTINGS_CONN_MANAGEMENT => _LanguageManager.GetString(nameof(TXT_SETTINGS_CONN_MANAGEMENT));

        public string TXT_SETTINGS_CONN_MANAGEMENT_DESC => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_CONN_MANAGEMENT_DESC));

        public string TXT_SETTINGS_EXT_APPL => _LanguageManager.GetString(nameof(TXT_SETTINGS_EXT_APPL));

        public string TXT_SETTINGS_GEN => _LanguageManager.GetString(nameof(TXT_SETTINGS_GEN));

        public string TXT_SETTINGS_INFO  => _LanguageManager.GetString(nameof(TXT_SETTINGS_INFO));

        public string TXT_SETTINGS_LIC  => _LanguageManager.GetString(nameof(TXT_SETTINGS_LIC));

        public string TXT_SETTINGS_REP_SYS  => _LanguageManager.GetString(nameof(TXT_SETTINGS_REP_SYS));

        #endregion

        #region TXT_GEN_???
        /// <summary>
        /// The labels for the language and the default export paths for trend, error logs and
        /// system configuration are plain lookups. The default subfolder names come from the
        /// TXT_DEFAULT_* keys further down.
        /// </summary>
        public string TXT_GEN_LBL_LANG => _LanguageManager.GetString(nameof(TXT_GEN_LBL_LANG));

        public string TXT_GEN_LBL_DEFAULT_TREND_EXPORT_PATH => _LanguageManager.GetString(
            nameof(TXT_GEN_LBL_DEFAULT_TREND_EXPORT_PATH));

        public string TXT_GEN_LBL_DEFAULT_ERROR_LOGS_EXPORT_PATH => _LanguageManager.GetString(
            nameof(TXT_GEN_LBL_DEFAULT_ERROR_LOGS_EXPORT_PATH));

        public string TXT_GEN_LBL_DEFAULT_SYS_CONFIG_EXPORT_PATH => _LanguageManager.GetString(
            nameof(TXT_GEN_LBL_DEFAULT_SYS_CONFIG_EXPORT_PATH));

        public string TXT_GEN_LBL_REP => _LanguageManager.GetString(nameof(TXT_GEN_LBL_REP));

        public string TXT_GEN_LBL_TERM => _LanguageManager.GetString(nameof(TXT_GEN_LBL_TERM));

        public string TXT_GEN_SEC_APPL => _LanguageManager.GetString(nameof(TXT_GEN_SEC_APPL));

        public string TXT_GEN_SEC_PROT => _LanguageManager.GetString(nameof(TXT_GEN_SEC_PROT));

        /// <summary>
        /// The key contains a double underscore exactly as the identifier does, so the resource
        /// must too.
        /// </summary>
        public string TXT_GEN_HINTS_BOILER__TYPE => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_BOILER__TYPE));

        public string TXT_GEN_HINTS_BOILER_NR => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_BOILER_NR));

        public string TXT_GEN_HINTS_BOILER_PNR => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_BOILER_PNR));  // p expands to Productionnumber

        /// <summary>
        /// The field hints for device ID, address parts, customer, order, date and format are fixed
        /// texts.
        /// </summary>
        public string TXT_GEN_HINTS_DEVICE_ID => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_DEVICE_ID));

        public string TXT_GEN_HINTS_CITY => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_CITY));

        public string TXT_GEN_HINTS_CONN_NAME => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_CONN_NAME));

        public string TXT_GEN_HINTS_COUNTRY => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_COUNTRY));

        public string TXT_GEN_HINTS_CUST_NAME => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_CUST_NAME));

        public string TXT_GEN_HINTS_CUST_NR => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_CUST_NR));

        public string TXT_GEN_HINTS_DT => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_DT));

        public string TXT_GEN_HINTS_FORMAT => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_FORMAT));

        public string TXT_GEN_HINTS_FORMAT_STR => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_FORMAT_STR));

        public string TXT_GEN_HINTS_ORDER_NR => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_ORDER_NR));

        public string TXT_GEN_HINTS_STREET => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_STREET));

        public string TXT_GEN_HINTS_ZIP => _LanguageManager.GetString(nameof(TXT_GEN_HINTS_ZIP));
        #endregion

        #region TXT_REP_SYS
        /// <summary>
        /// These are the remaining labels for the TXT_REP_SYS settings: activation, email,
        /// password, SMTP, user, sections and the time selection options, plus the test button.
        /// </summary>
        public string TXT_REP_SYS_LBL_ACTIVATED => _LanguageManager.GetString(nameof(TXT_REP_SYS_LBL_ACTIVATED));

        public string TXT_REP_SYS_LBL_EMAIL => _LanguageManager.GetString(nameof(TXT_REP_SYS_LBL_EMAIL));

        public string TXT_REP_SYS_LBL_PWD => _LanguageManager.GetString(nameof(TXT_REP_SYS_LBL_PWD));
        
        public string TXT_REP_SYS_LBL_SMTP => _LanguageManager.GetString(nameof(TXT_REP_SYS_LBL_SMTP));

        public string TXT_REP_SYS_LBL_USER => _LanguageManager.GetString(nameof(TXT_REP_SYS_LBL_USER));

        public string TXT_REP_SYS_SEC_ADDR => _LanguageManager.GetString(nameof(TXT_REP_SYS_SEC_ADDR));

        public string TXT_REP_SYS_SEC_TIME => _LanguageManager.GetString(nameof(TXT_REP_SYS_SEC_TIME));

        public string TXT_REP_SYS_LBL_TIME => _LanguageManager.GetString(nameof(TXT_REP_SYS_LBL_TIME));

        public string TXT_REP_SYS_LBL_TIMESEL => _LanguageManager.GetString(nameof(TXT_REP_SYS_LBL_TIMESEL));

        public string TXT_REP_SYS_LBL_TIMESEL_IM => _LanguageManager.GetString(nameof(TXT_REP_SYS_LBL_TIMESEL_IM));

        public string TXT_REP_SYS_LBL_TIMESEL_HOURLY => _LanguageManager.GetString(nameof(TXT_REP_SYS_LBL_TIMESEL_HOURLY));

        public string TXT_REP_SYS_LBL_TIMESEL_HOURLY_ALARM => _LanguageManager.GetString(
            nameof(TXT_REP_SYS_LBL_TIMESEL_HOURLY_ALARM));

        public string TXT_REP_SYS_SEC_SMTP => _LanguageManager.GetString(nameof(TXT_REP_SYS_SEC_SMTP));

        public string TXT_REP_SYS_SEC_TITLE => _LanguageManager.GetString(nameof(TXT_REP_SYS_SEC_TITLE));

        public string BTN_REP_SYS_TEST => _LanguageManager.GetString(nameof(BTN_REP_SYS_TEST));
        #endregion

        #region TXT_EXT_APPL
        /// <summary>
        /// The external application captions for the FTP client and the VNC viewer are separate
        /// from the TXT_DIAG_*_CLIENT texts in the diagnosis block.
        /// </summary>
        public string TXT_EXT_APPL_SEC_TITLE => _LanguageManager.GetString(nameof(TXT_EXT_APPL_SEC_TITLE));
        
        public string TXT_EXT_APPL_FTP_CLIENT => _LanguageManager.GetString(nameof(TXT_EXT_APPL_FTP_CLIENT));

        public string TXT_EXT_APPL_VNC_VIEWER => _LanguageManager.GetString(nameof(TXT_EXT_APPL_VNC_VIEWER));
        #endregion

        #region TXT_SETTINGS_OPC
        /// <summary>
        /// The OPC server settings captions (header, enabled, port, hint, URL, user name, password)
        /// are one key each.
        /// </summary>
        public string TXT_SETTINGS_OPC_HEADER => _LanguageManager.GetString(nameof(TXT_SETTINGS_OPC_HEADER));

        public string TXT_SETTINGS_OPC_ENABLED => _LanguageManager.GetString(nameof(TXT_SETTINGS_OPC_ENABLED));

        public string TXT_SETTINGS_OPC_PORT => _LanguageManager.GetString(nameof(TXT_SETTINGS_OPC_PORT));

        public string TXT_SETTINGS_OPC_HINT => _LanguageManager.GetString(nameof(TXT_SETTINGS_OPC_HINT));

        public string TXT_SETTINGS_OPC_URL => _LanguageManager.GetString(nameof(TXT_SETTINGS_OPC_URL));

        public string TXT_SETTINGS_OPC_USERNAME => _LanguageManager.GetString(nameof(TXT_SETTINGS_OPC_USERNAME));

        public string TXT_SETTINGS_OPC_PASSWORD => _LanguageManager.GetString(nameof(TXT_SETTINGS_OPC_PASSWORD));
        #endregion

        #region BTN_AUTO
        /// <summary>
        /// The BTN_AUTO_* captions are plain lookups. Only the shortcut-created text below takes an
        /// argument.
        /// </summary>
        public string BTN_AUTO_ADD => _LanguageManager.GetString(nameof(BTN_AUTO_ADD));

        public string BTN_AUTO_ANOTHER_CONN_PLANT => _LanguageManager.GetString(nameof(BTN_AUTO_ANOTHER_CONN_PLANT));

        public string BTN_AUTO_ANOTHER_PLANT => _LanguageManager.GetString(nameof(BTN_AUTO_ANOTHER_PLANT));

        public string BTN_AUTO_LONG_PLANT_DESCR => _LanguageManager.GetString(nameof(BTN_AUTO_LONG_PLANT_DESCR));

        public string BTN_AUTO_PE1C => _LanguageManager.GetString(nameof(BTN_AUTO_PE1C));

        public string BTN_AUTO_SHORTCUT => _LanguageManager.GetString(nameof(BTN_AUTO_SHORTCUT));


        /// <summary>
        /// Formats the shortcut-created message, with an optional name inserted at {0} in the
        /// looked-up template.
        /// </summary>
        public string TXT_DESKTOP_SHORTCUT_CREATED(string shortcutName = null)
        {
            // null inserts empty text and any other value gets a trailing space. For example,
            // "Boiler" becomes "Boiler " so the template continues after one space. No provider is
            // passed, so the thread culture applies.
            return string.Format(_LanguageManager.GetString(nameof(TXT_DESKTOP_SHORTCUT_CREATED)),
                shortcutName == null ? string.Empty : shortcutName + " ");
        }

        /// <summary>
        /// The description text for the auto feature is a plain lookup that closes this group.
        /// </summary>
        public string TXT_AUTO_DESCR => _LanguageManager.GetString(nameof(TXT_AUTO_DESCR));
        #endregion

        #region TXT_DIAG
        /// <summary>
        /// The diagnosis menu entries for errors, counters and third-party apps are separate keys
        /// from the TXT_DIAG_MENU_IP_CAMERAS entry further down.
        /// </summary>
        public string TXT_DIAG_MENU_ERROR => _LanguageManager.GetString(nameof(TXT_DIAG_MENU_ERROR));

        public string TXT_DIAG_MENU_COUNTERS => _LanguageManager.GetString(nameof(TXT_DIAG_MENU_COUNTERS));

        public string TXT_DIAG_MENU_TD_PARTY_APPS => _LanguageManager.GetString(nameof(TXT_DIAG_MENU_TD_PARTY_APPS));
        #endregion

        #region TXT_DEFAULT_???
        /// <summary>
        /// These subfolder names are localized. If they name folders on disk, a folder created
        /// under one language has a different name under another.
        /// </summary>
        public string TXT_DEFAULT_TREND_EXPORT_SUB_FOLDER => _LanguageManager.GetString(
            nameof(TXT_DEFAULT_TREND_EXPORT_SUB_FOLDER));

        public string TXT_DEFAULT_TREND_AUTO_EXPORT_SUB_FOLDER => _LanguageManager.GetString(
            nameof(TXT_DEFAULT_TREND_AUTO_EXPORT_SUB_FOLDER));

        public string TXT_DEFAULT_ERROR_LOGS_EXPORT_SUB_FOLDER => _LanguageManager.GetString(
            nameof(TXT_DEFAULT_ERROR_LOGS_EXPORT_SUB_FOLDER));

        public string TXT_DEFAULT_SYS_CONFIG_EXPORT_SUB_FOLDER => _LanguageManager.GetString(
            nameof(TXT_DEFAULT_SYS_CONFIG_EXPORT_SUB_FOLDER));
        #endregion

        #region TXT_SETTINGS
        /// <summary>
        /// The trend settings tab captions start here: configuration directory, auto-export target,
        /// timeout, interval and unit, and cache limits.
        /// </summary>
        public string TXT_SETTINGS_TAB_TREND => _LanguageManager.GetString(nameof(TXT_SETTINGS_TAB_TREND));

        public string TXT_SETTINGS_TAB_TREND_HEADER => _LanguageManager.GetString(nameof(TXT_SETTINGS_TAB_TREND_HEADER));

        public string TXT_SETTINGS_TAB_TREND_CONFIGS_DIRECTORY => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_CONFIGS_DIRECTORY));

        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TARGET => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TARGET));

        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TIMEOUT => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TIMEOUT));

        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_INTERVAL => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_INTERVAL));

        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TIMEOUT_UNIT => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_TIMEOUT_UNIT));

        /// <summary>
        /// The cache limit has a caption, a per-connection hint, an explanation and a hint dialog
        /// title and message, so the limit can be explained at several levels of detail.
        /// </summary>
        public string TXT_SETTINGS_TAB_TREND_MAX_CACHE => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_MAX_CACHE));

        public string TXT_SETTINGS_TAB_TREND_MAX_CACHE_PER_CONN_HINT => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_MAX_CACHE_PER_CONN_HINT));

        /// <summary>
        /// The identifier contains EXPLAINATION as written, and the resource key must match it.
        /// </summary>
        public string TXT_SETTINGS_TAB_TREND_MAX_CACHE_EXPLAINATION => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_MAX_CACHE_EXPLAINATION));

        public string TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_TITLE => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_TITLE));

        public string TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_MSG => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_MSG));

        /// <summary>
        /// Auto export on error has a caption, an enabled flag text and before and after captions
        /// for the time window around the error.
        /// </summary>
        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR));

        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_ENABLED => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_ENABLED));

        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_BEFORE => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_BEFORE));

        public string TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_AFTER => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_AUTO_EXPORT_ON_ERROR_AFTER));

        /// <summary>
        /// The axis settings caption and the horizontal and vertical interval captions are separate
        /// keys. The minutes and seconds unit captions close the group.
        /// </summary>
        public string TXT_SETTINGS_TAB_TREND_AXIS_SETTINGS => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_AXIS_SETTINGS));

        public string TXT_SETTINGS_TAB_TREND_AXIS_INTERVAL_HORIZONTAL => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_AXIS_INTERVAL_HORIZONTAL));

        public string TXT_SETTINGS_TAB_TREND_AXIS_INTERVAL_VERTICAL => _LanguageManager.GetString(
            nameof(TXT_SETTINGS_TAB_TREND_AXIS_INTERVAL_VERTICAL));

        public string TXT_SETTINGS_TAB_MINUTES => _LanguageManager.GetString(nameof(TXT_SETTINGS_TAB_MINUTES));

        public string TXT_SETTINGS_TAB_SECONDS  => _LanguageManager.GetString(nameof(TXT_SETTINGS_TAB_SECONDS));
        #endregion
        #endregion

        /// <summary>
        /// These properties sit outside any region. That does not change how they are looked up.
        /// </summary>
        public string TXT_SOFTWARE_LICENSE  => _LanguageManager.GetString(nameof(TXT_SOFTWARE_LICENSE));
        /// <summary>
        /// The invalid SMTP server dialog is a title/message pair, separate from the
        /// EMAIL_TEST_RESULT_* errors.
        /// </summary>
        public string DIAG_INVALID_SMTP_SERVER_TITLE => _LanguageManager.GetString(
            nameof(DIAG_INVALID_SMTP_SERVER_TITLE));

        public string DIAG_INVALID_SMTP_SERVER_MSG => _LanguageManager.GetString(
            nameof(DIAG_INVALID_SMTP_SERVER_MSG));

        /// <summary>
        /// The system configuration request header and the equipment number hint are plain lookups.
        /// </summary>
        public string TXT_SYSTEMCONFIG_REQUEST_HEADER => _LanguageManager.GetString(
            nameof(TXT_SYSTEMCONFIG_REQUEST_HEADER));
        public string TXT_GEN_HINTS_EQUIPMENTNUMBER => _LanguageManager.GetString(
            nameof(TXT_GEN_HINTS_EQUIPMENTNUMBER));

        /// <summary>
        /// Another file-dialog filter string. The same separator rule as the other
        /// PATH_DIALOG_FILTER_* texts applies if it is used as a dialog filter.
        /// </summary>
        public string PATH_DIALOG_FILTER_EXE_FILES => _LanguageManager.GetString(
            nameof(PATH_DIALOG_FILTER_EXE_FILES));


        #region Language Constants (Original: ViewLocalizationManager.Constants)
        /// <summary>
        /// Seventeen language-name keys. They are looked up in the current language, so the
        /// language list is shown in the active language and relabels after a switch.
        /// </summary>
        public string TXT_LNG_DE  => _LanguageManager.GetString(nameof(TXT_LNG_DE));

        public string TXT_LNG_EN  => _LanguageManager.GetString(nameof(TXT_LNG_EN));

        public string TXT_LNG_FR  => _LanguageManager.GetString(nameof(TXT_LNG_FR));

        public string TXT_LNG_IT  => _LanguageManager.GetString(nameof(TXT_LNG_IT));

        public string TXT_LNG_SL  => _LanguageManager.GetString(nameof(TXT_LNG_SL));

        public string TXT_LNG_CS  => _LanguageManager.GetString(nameof(TXT_LNG_CS));

        public string TXT_LNG_PL  => _LanguageManager.GetString(nameof(TXT_LNG_PL));

        public string TXT_LNG_SV  => _LanguageManager.GetString(nameof(TXT_LNG_SV));

        public string TXT_LNG_ES  => _LanguageManager.GetString(nameof(TXT_LNG_ES));

        public string TXT_LNG_HU  => _LanguageManager.GetString(nameof(TXT_LNG_HU));

        public string TXT_LNG_FI  => _LanguageManager.GetString(nameof(TXT_LNG_FI));

        public string TXT_LNG_DA  => _LanguageManager.GetString(nameof(TXT_LNG_DA));

        public string TXT_LNG_NL  => _LanguageManager.GetString(nameof(TXT_LNG_NL));

        public string TXT_LNG_RU  => _LanguageManager.GetString(nameof(TXT_LNG_RU));

        public string TXT_LNG_SR  => _LanguageManager.GetString(nameof(TXT_LNG_SR));

        public string TXT_LNG_HR  => _LanguageManager.GetString(nameof(TXT_LNG_HR));

        public string TXT_LNG_SK  => _LanguageManager.GetString(nameof(TXT_LNG_SK));

        #endregion

        #region Schema & Dashboard (Original: ViewLocalizationManager.Constants)
        /// <summary>
        /// The dashboard and schema view captions are single keys.
        /// </summary>
        public string TXT_DASHBOARD  => _LanguageManager.GetString(nameof(TXT_DASHBOARD));

        public string TXT_SCHEMA  => _LanguageManager.GetString(nameof(TXT_SCHEMA));
        #endregion

        #region Dashboard Tile Service (Original: ViewLocalizationManager.Constants)
        /// <summary>
        /// The dashboard tile captions for values, font, blinking, icon, default caption, page link
        /// and conditional formatting start here.
        /// </summary>
        public string TXT_AVAILABLE_VALUES  => _LanguageManager.GetString(nameof(TXT_AVAILABLE_VALUES));

        public string TXT_FONT_SIZE_AND_COLOR  => _LanguageManager.GetString(nameof(TXT_FONT_SIZE_AND_COLOR));

        public string TXT_BLINK  => _LanguageManager.GetString(nameof(TXT_BLINK));

        public string TXT_ICON_AND_DESCRIPTION  => _LanguageManager.GetString(nameof(TXT_ICON_AND_DESCRIPTION));

        public string TXT_DEFAULT_CAPTION  => _LanguageManager.GetString(nameof(TXT_DEFAULT_CAPTION));

        public string TXT_LINK_TO_OTHER_PAGE  => _LanguageManager.GetString(nameof(TXT_LINK_TO_OTHER_PAGE));

        public string TXT_CONDITIONAL_FORMATTING  => _LanguageManager.GetString(nameof(TXT_CONDITIONAL_FORMATTING));

        /// <summary>
        /// Four condition captions for conditional font rules: lower, higher, equals true and
        /// equals on. They sit on adjacent lines.
        /// </summary>
        public string TXT_FONT_WHEN_LOWER  => _LanguageManager.GetString(nameof(TXT_FONT_WHEN_LOWER));
        public string TXT_FONT_WHEN_HIGHER  => _LanguageManager.GetString(nameof(TXT_FONT_WHEN_HIGHER));
        public string TXT_FONT_WHEN_EQUALS_TRUE  => _LanguageManager.GetString(nameof(TXT_FONT_WHEN_EQUALS_TRUE));
        public string TXT_FONT_WHEN_EQUALS_ON  => _LanguageManager.GetString(nameof(TXT_FONT_WHEN_EQUALS_ON));


        /// <summary>
        /// The formation and delete-value captions close the tile texts.
        /// </summary>
        public string TXT_FORMATION  => _LanguageManager.GetString(nameof(TXT_FORMATION));
        
        public string TXT_DELETE_VALUE  => _LanguageManager.GetString(nameof(TXT_DELETE_VALUE));
        #endregion

        #region Schema View (Original: ViewLocalizationManager.Constants)
        /// <summary>
        /// The schema view texts start here. The delete confirmation and file filters are plain
        /// lookups, and the schema save filter follows the same separator rule as the other filter
        /// texts if used as a dialog filter.
        /// </summary>
        public string TXT_GENERAL  => _LanguageManager.GetString(nameof(TXT_GENERAL));

        public string TXT_SCHEMA_DELETE_CONFIRMATION_MSG  => _LanguageManager.GetString(nameof(TXT_SCHEMA_DELETE_CONFIRMATION_MSG));

        public string TXT_SCHEMA_SAVE_PAGE_FILE_FILTER  => _LanguageManager.GetString(nameof(TXT_SCHEMA_SAVE_PAGE_FILE_FILTER));

        /// <summary>
        /// The schema export and import failure titles are separate. Their messages come from the
        /// general import and export error mappings or from the caller.
        /// </summary>
        public string DIAG_SCHEMA_EXPORT_FAILED_TITLE  => _LanguageManager.GetString(nameof(DIAG_SCHEMA_EXPORT_FAILED_TITLE));

        public string DIAG_SCHEMA_IMPORT_FAILED_TITLE  => _LanguageManager.GetString(nameof(DIAG_SCHEMA_IMPORT_FAILED_TITLE));

        /// <summary>
        /// The schema page buttons (create, delete, edit, export, import, rename, replace image,
        /// jump to link) are one caption each.
        /// </summary>
        public string BTN_SCHEMA_CREATE_PAGE  => _LanguageManager.GetString(nameof(BTN_SCHEMA_CREATE_PAGE));

        public string BTN_SCHEMA_DELETE_PAGE  => _LanguageManager.GetString(nameof(BTN_SCHEMA_DELETE_PAGE));

        public string BTN_SCHEMA_EDIT_PAGE  => _LanguageManager.GetString(nameof(BTN_SCHEMA_EDIT_PAGE));

        public string BTN_SCHEMA_EXPORT => _LanguageManager.GetString(nameof(BTN_SCHEMA_EXPORT));

        public string BTN_SCHEMA_IMPORT => _LanguageManager.GetString(nameof(BTN_SCHEMA_IMPORT));

        public string BTN_SCHEMA_RENAME_PAGE  => _LanguageManager.GetString(nameof(BTN_SCHEMA_RENAME_PAGE));

        public string BTN_SCHEMA_REPLACE_IMAGE  => _LanguageManager.GetString(nameof(BTN_SCHEMA_REPLACE_IMAGE));

        public string BTN_SCHEMA_JUMP_TO_LINKED_PAGE  => _LanguageManager.GetString(nameof(BTN_SCHEMA_JUMP_TO_LINKED_PAGE));

        public string TXT_SCHEMA_OPEN_BACKGROUND_FILE_FILTER  => _LanguageManager.GetString(nameof(TXT_SCHEMA_OPEN_BACKGROUND_FILE_FILTER));

        /// <summary>
        /// This is the text shown when no page link is selected, and it is a plain lookup.
        /// </summary>
        public string TXT_SCHEMA_PAGELINK_NO_SELECTION  => _LanguageManager.GetString(nameof(TXT_SCHEMA_PAGELINK_NO_SELECTION));

        /// <summary>
        /// The edit-mode warning title pairs with two distinct messages, one for import and one for
        /// delete.
        /// </summary>
        public string DIAG_SCHEMA_IN_EDIT_MODE_WARNING_TITLE  => _LanguageManager.GetString(nameof(DIAG_SCHEMA_IN_EDIT_MODE_WARNING_TITLE));

        public string DIAG_SCHEMA_IMPORT_WARNING_MSG  => _LanguageManager.GetString(nameof(DIAG_SCHEMA_IMPORT_WARNING_MSG));

        public string DIAG_SCHEMA_DELETE_WARNING_MSG  => _LanguageManager.GetString(nameof(DIAG_SCHEMA_DELETE_WARNING_MSG));

        /// <summary>
        /// The invalid-navigation pair and the invalid-value-ID title, message and detail keys
        /// report schema problems. None of them takes the offending IDs as arguments.
        /// </summary>
        public string DIAG_SCHEMA_NAVIGATE_INVALID_TITLE  => _LanguageManager.GetString(nameof(DIAG_SCHEMA_NAVIGATE_INVALID_TITLE));

        public string DIAG_SCHEMA_NAVIGATE_INVALID_MSG  => _LanguageManager.GetString(nameof(DIAG_SCHEMA_NAVIGATE_INVALID_MSG));

        public string DIAG_SCHEMA_PAGE_INVALID_VALUE_IDS_TITLE  => _LanguageManager.GetString(nameof(DIAG_SCHEMA_PAGE_INVALID_VALUE_IDS_TITLE));

        public string DIAG_SCHEMA_PAGE_INVALID_VALUE_IDS_MSG  => _LanguageManager.GetString(nameof(DIAG_SCHEMA_PAGE_INVALID_VALUE_IDS_MSG));

        public string DIAG_SCHEMA_PAGE_INVALID_VALUE_DETAIL  => _LanguageManager.GetString(nameof(DIAG_SCHEMA_PAGE_INVALID_VALUE_DETAIL));
        #endregion

        #region Control Menu Components (Original: ViewLocalizationManager.Constants)
        /// <summary>
        /// The component texts start here: loading states, value-setting progress and outcomes, and
        /// forcing.
        /// </summary>
        public string TXT_COMPONENTS  => _LanguageManager.GetString(nameof(TXT_COMPONENTS));

        public string TXT_NO_COMPONENTS_AVAILABLE  => _LanguageManager.GetString(nameof(TXT_NO_COMPONENTS_AVAILABLE));

        public string TXT_VALUE_SET_IN_PROGRESS  => _LanguageManager.GetString(nameof(TXT_VALUE_SET_IN_PROGRESS));

        public string TXT_VALUE_SET_SUCCESS  => _LanguageManager.GetString(nameof(TXT_VALUE_SET_SUCCESS));

        public string TXT_VALUE_SET_NOT_ALL_VALUES_SET  => _LanguageManager.GetString(nameof(TXT_VALUE_SET_NOT_ALL_VALUES_SET));

        public string TXT_FORCE_VALUE_FORCING_NOT_ENABLED  => _LanguageManager.GetString(nameof(TXT_FORCE_VALUE_FORCING_NOT_ENABLED));

        /// <summary>
        /// The abbreviations for min and max and for min and max reference values are four separate
        /// keys.
        /// </summary>
        public string TXT_ABBR_MIN_VALUE  => _LanguageManager.GetString(nameof(TXT_ABBR_MIN_VALUE));

        public string TXT_ABBR_MAX_VALUE  => _LanguageManager.GetString(nameof(TXT_ABBR_MAX_VALUE));

        public string TXT_ABBR_MIN_REF_VALUE  => _LanguageManager.GetString(nameof(TXT_ABBR_MIN_REF_VALUE));

        public string TXT_ABBR_MAX_REF_VALUE  => _LanguageManager.GetString(nameof(TXT_ABBR_MAX_REF_VALUE));

        /// <summary>
        /// The until-now, auto and default value captions and the set-default button are plain
        /// lookups.
        /// </summary>
        public string TXT_VALUE_UNTIL_NOW => _LanguageManager.GetString(nameof(TXT_VALUE_UNTIL_NOW));

        public string TXT_VALUE_AUTO  => _LanguageManager.GetString(nameof(TXT_VALUE_AUTO));

        public string TXT_DEFAULT_VALUE => _LanguageManager.GetString(nameof(TXT_DEFAULT_VALUE));

        public string BTN_SET_DEFAULT_VALUE => _LanguageManager.GetString(nameof(BTN_SET_DEFAULT_VALUE));

        /// <summary>
        /// The extended developer range caption, the parameter-change tooltip and the selection
        /// default hint are independent texts.
        /// </summary>
        public string TXT_EXTENDED_RANGE_DEVELOPER => _LanguageManager.GetString(nameof(TXT_EXTENDED_RANGE_DEVELOPER));

        public string TXT_CHANGE_PARAMETER_TOOLTIP => _LanguageManager.GetString(nameof(TXT_CHANGE_PARAMETER_TOOLTIP));

        public string TXT_SELECTION_PARAMETER_DEFAULT_HINT => _LanguageManager.GetString(
            nameof(TXT_SELECTION_PARAMETER_DEFAULT_HINT));

        /// <summary>
        /// The components loading failure dialog is a title/message pair.
        /// </summary>
        public string TXT_DIAG_COMPONENTS_LOADING_FAILED_TITLE => _LanguageManager.GetString(
            nameof(TXT_DIAG_COMPONENTS_LOADING_FAILED_TITLE));

        public string TXT_DIAG_COMPONENTS_LOADING_FAILED_MSG => _LanguageManager.GetString(
            nameof(TXT_DIAG_COMPONENTS_LOADING_FAILED_MSG));

        /// <summary>
        /// The module captions and TXT_AUTOMATIC, TXT_ON_LOWER and TXT_OFF_LOWER are separate keys
        /// from the capitalised TXT_ON and TXT_OFF in the common block.
        /// </summary>
        public string TXT_MODULE => _LanguageManager.GetString(nameof(TXT_MODULE));

        public string TXT_MODULE_PORT  => _LanguageManager.GetString(nameof(TXT_MODULE_PORT));

        public string TXT_AUTOMATIC => _LanguageManager.GetString(nameof(TXT_AUTOMATIC));

        public string TXT_ON_LOWER => _LanguageManager.GetString(nameof(TXT_ON_LOWER));

        public string TXT_OFF_LOWER => _LanguageManager.GetString(nameof(TXT_OFF_LOWER));

        public string TXT_DIGITAL_VALUE_STATUS => _LanguageManager.GetString(nameof(TXT_DIGITAL_VALUE_STATUS));

        /// <summary>
        /// The moving-state caption has two value texts, not moving and moving.
        /// </summary>
        public string TXT_MOVING_STATE => _LanguageManager.GetString(nameof(TXT_MOVING_STATE));

        public string TXT_MOVING_STATE_NOT_MOVING => _LanguageManager.GetString(nameof(TXT_MOVING_STATE_NOT_MOVING));

        public string TXT_MOVING_STATE_MOVING => _LanguageManager.GetString(nameof(TXT_MOVING_STATE_MOVING));

        /// <summary>
        /// The side navigation tooltips are one key per target view.
        /// </summary>
        public string BTN_SIDE_NAV_TOOLTIP_DASHBOARD  => _LanguageManager.GetString(nameof(BTN_SIDE_NAV_TOOLTIP_DASHBOARD));

        public string BTN_SIDE_NAV_TOOLTIP_TREND => _LanguageManager.GetString(nameof(BTN_SIDE_NAV_TOOLTIP_TREND));

        public string BTN_SIDE_NAV_TOOLTIP_COMPONENTS => _LanguageManager.GetString(nameof(BTN_SIDE_NAV_TOOLTIP_COMPONENTS));

        public string BTN_SIDE_NAV_TOOLTIP_IO_DIAGNOSIS  => _LanguageManager.GetString(nameof(BTN_SIDE_NAV_TOOLTIP_IO_DIAGNOSIS));

        public string BTN_SIDE_NAV_TOOLTIP_DIAGNOSIS => _LanguageManager.GetString(nameof(BTN_SIDE_NAV_TOOLTIP_DIAGNOSIS));

        public string BTN_SIDE_NAV_TOOLTIP_CONFIGURATION => _LanguageManager.GetString(
            nameof(BTN_SIDE_NAV_TOOLTIP_CONFIGURATION));

        /// <summary>
        /// The diagnosis filter captions for info, warning, error and alarm parallel the four
        /// severities that GetLocalizedErrorSeverity maps to ERROR_SEVERITY_*. They are still
        /// separate keys.
        /// </summary>
        public string TXT_DIAGNOSIS => _LanguageManager.GetString(nameof(TXT_DIAGNOSIS));

        public string TXT_DIAG_FILTER => _LanguageManager.GetString(nameof(TXT_DIAG_FILTER));

        public string TXT_DIAG_FILTER_INFO  => _LanguageManager.GetString(nameof(TXT_DIAG_FILTER_INFO));

        public string TXT_DIAG_FILTER_WARNING => _LanguageManager.GetString(nameof(TXT_DIAG_FILTER_WARNING));

        public string TXT_DIAG_FILTER_ERROR => _LanguageManager.GetString(nameof(TXT_DIAG_FILTER_ERROR));

        public string TXT_DIAG_FILTER_ALARM => _LanguageManager.GetString(nameof(TXT_DIAG_FILTER_ALARM));

        /// <summary>
        /// The diagnosis message column captions (type, code, status, timestamp, scope, text) label
        /// the error table.
        /// </summary>
        public string TXT_DIAG_MSG_TYP => _LanguageManager.GetString(nameof(TXT_DIAG_MSG_TYP));

        public string TXT_DIAG_MSG_CODE => _LanguageManager.GetString(nameof(TXT_DIAG_MSG_CODE));

        public string TXT_DIAG_MSG_STATUS => _LanguageManager.GetString(nameof(TXT_DIAG_MSG_STATUS));

        public string TXT_DIAG_MSG_TIMESTAMP => _LanguageManager.GetString(nameof(TXT_DIAG_MSG_TIMESTAMP));

        public string TXT_DIAG_MSG_SCOPE => _LanguageManager.GetString(nameof(TXT_DIAG_MSG_SCOPE));

        public string TXT_DIAG_MSG_TEXT => _LanguageManager.GetString(nameof(TXT_DIAG_MSG_TEXT));

        /// <summary>
        /// The ERROR_* captions and the ERROR_STATE_*, ERROR_GROUP_* and ERROR_SEVERITY_* values
        /// below are the targets of the three diagnosis mapping methods. Renaming one changes the
        /// key that its mapping arm fetches.
        /// </summary>
        public string ERROR_CODE => _LanguageManager.GetString(nameof(ERROR_CODE));

        public string ERROR_TIMESTAMP  => _LanguageManager.GetString(nameof(ERROR_TIMESTAMP));

        public string ERROR_MESSAGE  => _LanguageManager.GetString(nameof(ERROR_MESSAGE));

        public string ERROR_STATE  => _LanguageManager.GetString(nameof(ERROR_STATE));

        /// <summary>
        /// The five state texts are reached through GetLocalizedErrorState. An ErrorEntryState
        /// without an arm bypasses them and shows its identifier instead.
        /// </summary>
        public string ERROR_STATE_UNKNOWN => _LanguageManager.GetString(nameof(ERROR_STATE_UNKNOWN));

        public string ERROR_STATE_PRESENT => _LanguageManager.GetString(nameof(ERROR_STATE_PRESENT));

        public string ERROR_STATE_ACKNOWLEDGED => _LanguageManager.GetString(nameof(ERROR_STATE_ACKNOWLEDGED));

        public string ERROR_STATE_SOLVED => _LanguageManager.GetString(nameof(ERROR_STATE_SOLVED));

        public string ERROR_STATE_DELETED => _LanguageManager.GetString(nameof(ERROR_STATE_DELETED));

        public string ERROR_GROUP  => _LanguageManager.GetString(nameof(ERROR_GROUP));

        /// <summary>
        /// The unknown group text is used only when ErrorGroup.Unknown is passed. An unlisted group
        /// shows its enum identifier, not this text.
        /// </summary>
        public string ERROR_GROUP_UNKNOWN  => _LanguageManager.GetString(nameof(ERROR_GROUP_UNKNOWN));

        public string ERROR_GROUP_BOILER => _LanguageManager.GetString(nameof(ERROR_GROUP_BOILER));

        public string ERROR_GROUP_DELIVERY => _LanguageManager.GetString(nameof(ERROR_GROUP_DELIVERY));

        public string ERROR_GROUP_ENVIRONMENT => _LanguageManager.GetString(nameof(ERROR_GROUP_ENVIRONMENT));

        public string ERROR_GROUP_HYDRAULICS => _LanguageManager.GetString(nameof(ERROR_GROUP_HYDRAULICS));

        public string ERROR_GROUP_MODULES => _LanguageManager.GetString(nameof(ERROR_GROUP_MODULES));

        public string ERROR_GROUP_CONNECT  => _LanguageManager.GetString(nameof(ERROR_GROUP_CONNECT));

        public string ERROR_GROUP_UPDATE => _LanguageManager.GetString(nameof(ERROR_GROUP_UPDATE));

        public string ERROR_GROUP_FACILITY => _LanguageManager.GetString(nameof(ERROR_GROUP_FACILITY));

        public string ERROR_GROUP_MATERIAL_FEED => _LanguageManager.GetString(nameof(ERROR_GROUP_MATERIAL_FEED));

        public string ERROR_SEVERITY => _LanguageManager.GetString(nameof(ERROR_SEVERITY));

        /// <summary>
        /// These four severity texts are returned by GetLocalizedErrorSeverity for Alarm, Error,
        /// Warning and Info.
        /// </summary>
        public string ERROR_SEVERITY_ALARM => _LanguageManager.GetString(nameof(ERROR_SEVERITY_ALARM));

        public string ERROR_SEVERITY_ERROR  => _LanguageManager.GetString(nameof(ERROR_SEVERITY_ERROR));

        public string ERROR_SEVERITY_WARNING  => _LanguageManager.GetString(nameof(ERROR_SEVERITY_WARNING));

        public string ERROR_SEVERITY_INFO  => _LanguageManager.GetString(nameof(ERROR_SEVERITY_INFO));

        /// <summary>
        /// The no-entries and loading-entries texts cover the empty and busy states of the
        /// diagnosis list. The loading failure title is further down.
        /// </summary>
        public string TXT_DIAG_NO_ENTRIES  => _LanguageManager.GetString(nameof(TXT_DIAG_NO_ENTRIES));

        public string TXT_DIAG_LOADING_ENTRIES  => _LanguageManager.GetString(nameof(TXT_DIAG_LOADING_ENTRIES));

        /// <summary>
        /// The external application launch caption and the FTP, VNC and web client captions are
        /// plain lookups.
        /// </summary>
        public string TXT_DIAG_START_EXTERNAL_APP  => _LanguageManager.GetString(nameof(TXT_DIAG_START_EXTERNAL_APP));

        public string TXT_DIAG_FTP_CLIENT  => _LanguageManager.GetString(nameof(TXT_DIAG_FTP_CLIENT));

        public string TXT_DIAG_VNC_CLIENT  => _LanguageManager.GetString(nameof(TXT_DIAG_VNC_CLIENT));

        public string TXT_DIAG_WEB_CLIENT  => _LanguageManager.GetString(nameof(TXT_DIAG_WEB_CLIENT));

        public string TXT_DIAG_LOADING_ENTRIES_FAILED_TITLE  => _LanguageManager.GetString(nameof(TXT_DIAG_LOADING_ENTRIES_FAILED_TITLE));

        public string TXT_NO_COUNTER_VALUES => _LanguageManager.GetString(nameof(TXT_NO_COUNTER_VALUES));

        /// <summary>
        /// The diagnosis export started and finished notifications are separate from the general
        /// export notifications.
        /// </summary>
        public string NOTIFY_DIAGNOSIS_EXPORT_FINISHED  => _LanguageManager.GetString(nameof(NOTIFY_DIAGNOSIS_EXPORT_FINISHED));

        public string NOTIFY_DIAGNOSIS_EXPORT_STARTED  => _LanguageManager.GetString(nameof(NOTIFY_DIAGNOSIS_EXPORT_STARTED));

        /// <summary>
        /// The acknowledge dialog has title, message and success keys, and the error mail dialog
        /// has a title plus default and authentication messages.
        /// </summary>
        public string DIAG_ACKNOWLEDGE_ERROR_TITLE => _LanguageManager.GetString(nameof(DIAG_ACKNOWLEDGE_ERROR_TITLE));

        public string DIAG_ACKNOWLEDGE_ERROR_MSG => _LanguageManager.GetString(nameof(DIAG_ACKNOWLEDGE_ERROR_MSG));

        public string DIAG_ACKNOWLEDGE_ERROR_SUCCESS  => _LanguageManager.GetString(nameof(DIAG_ACKNOWLEDGE_ERROR_SUCCESS));

        public string DIAG_ERROR_MAIL_TITLE  => _LanguageManager.GetString(nameof(DIAG_ERROR_MAIL_TITLE));

        public string DIAG_ERROR_MAIL_MESSAGE_DEFAULT  => _LanguageManager.GetString(nameof(DIAG_ERROR_MAIL_MESSAGE_DEFAULT));

        public string DIAG_ERROR_MAIL_MESSAGE_AUTH  => _LanguageManager.GetString(nameof(DIAG_ERROR_MAIL_MESSAGE_AUTH));
        #endregion

        #region Protocol Meta View (Original: ViewLocalizationManager.Constants)
        /// <summary>
        /// The protocol metadata view texts start here: status texts for refreshing and saving, a
        /// changed-ID warning, and one caption per field.
        /// </summary>
        public string TXT_PROTMETA_TITLE  => _LanguageManager.GetString(nameof(TXT_PROTMETA_TITLE));

        public string TXT_PROTMETA_REFRESHING_VALUES  => _LanguageManager.GetString(nameof(TXT_PROTMETA_REFRESHING_VALUES));

        public string TXT_PROTMETA_SAVING_VALUES  => _LanguageManager.GetString(nameof(TXT_PROTMETA_SAVING_VALUES));

        public string TXT_PROTMETA_CHANGED_IDS_WARNING  => _LanguageManager.GetString(nameof(TXT_PROTMETA_CHANGED_IDS_WARNING));

        public string TXT_PROTMETA_ORDER_NR  => _LanguageManager.GetString(nameof(TXT_PROTMETA_ORDER_NR));

        public string TXT_PROTMETA_CUSTOMER_NR  => _LanguageManager.GetString(nameof(TXT_PROTMETA_CUSTOMER_NR));

        public string TXT_PROTMETA_BOILER_NR  => _LanguageManager.GetString(nameof(TXT_PROTMETA_BOILER_NR));

        public string TXT_PROTMETA_MANUFACTURER_NR  => _LanguageManager.GetString(nameof(TXT_PROTMETA_MANUFACTURER_NR));

        public string TXT_PROTMETA_FUEL => _LanguageManager.GetString(nameof(TXT_PROTMETA_FUEL));

        public string TXT_PROTMETA_WATERCONTENT => _LanguageManager.GetString(nameof(TXT_PROTMETA_WATERCONTENT));

        public string TXT_PROTMETA_CUSTOMER  => _LanguageManager.GetString(nameof(TXT_PROTMETA_CUSTOMER));

        public string TXT_PROTMETA_STREET => _LanguageManager.GetString(nameof(TXT_PROTMETA_STREET));

        public string TXT_PROTMETA_ZIP_CITY  => _LanguageManager.GetString(nameof(TXT_PROTMETA_ZIP_CITY));

        public string TXT_PROTMETA_COUNTRY => _LanguageManager.GetString(nameof(TXT_PROTMETA_COUNTRY));

        /// <summary>
        /// The fuel type captions are one key each, taken as the identifiers stand.
        /// </summary>
        public string TXT_FUEL_PEL6 => _LanguageManager.GetString(nameof(TXT_FUEL_PEL6));

        public string TXT_FUEL_PELG => _LanguageManager.GetString(nameof(TXT_FUEL_PELG));

        public string TXT_FUEL_CHIPS_G30 => _LanguageManager.GetString(nameof(TXT_FUEL_CHIPS_G30));

        public string TXT_FUEL_CHIPS_G50 => _LanguageManager.GetString(nameof(TXT_FUEL_CHIPS_G50));

        public string TXT_FUEL_CHIPS_G100 => _LanguageManager.GetString(nameof(TXT_FUEL_CHIPS_G100));

        public string TXT_FUEL_FIREWOOD => _LanguageManager.GetString(nameof(TXT_FUEL_FIREWOOD));

        public string TXT_FUEL_SAW => _LanguageManager.GetString(nameof(TXT_FUEL_SAW));

        public string TXT_FUEL_MIS => _LanguageManager.GetString(nameof(TXT_FUEL_MIS));

        public string TXT_FUEL_VAR => _LanguageManager.GetString(nameof(TXT_FUEL_VAR));

        /// <summary>
        /// The available and not-available customer ID texts are two fixed states.
        /// </summary>
        public string TXT_PROTMETA_CUST_ID_AVAILABLE => _LanguageManager.GetString(
            nameof(TXT_PROTMETA_CUST_ID_AVAILABLE));

        public string TXT_PROTMETA_CUST_ID_NOT_AVAILABLE => _LanguageManager.GetString(
            nameof(TXT_PROTMETA_CUST_ID_NOT_AVAILABLE));

        /// <summary>
        /// The field validation errors for this view each name one field and one rule, non-numeric,
        /// empty or out of bounds. None of them takes the entered value as an argument.
        /// </summary>
        public string TXT_PROTMETA_ERR_ORDER_ID_NAN => _LanguageManager.GetString(nameof(TXT_PROTMETA_ERR_ORDER_ID_NAN));

        public string TXT_PROTMETA_ERR_CUSTOMER_NAN => _LanguageManager.GetString(nameof(TXT_PROTMETA_ERR_CUSTOMER_NAN));

        public string TXT_PROTMETA_ERR_BOILER_NAN => _LanguageManager.GetString(nameof(TXT_PROTMETA_ERR_BOILER_NAN));

        public string TXT_PROTMETA_ERR_MANUFACTURER_NAN => _LanguageManager.GetString(
            nameof(TXT_PROTMETA_ERR_MANUFACTURER_NAN));

        public string TXT_PROTMETA_ERR_FUEL_EMPTY => _LanguageManager.GetString(nameof(TXT_PROTMETA_ERR_FUEL_EMPTY));

        public string TXT_PROTMETA_ERR_WATER_BOUNDS => _LanguageManager.GetString(nameof(TXT_PROTMETA_ERR_WATER_BOUNDS));

        public string TXT_PROTMETA_ERR_CUSTOMER_EMPTY => _LanguageManager.GetString(
            nameof(TXT_PROTMETA_ERR_CUSTOMER_EMPTY));

        public string TXT_PROTMETA_ERR_STREET_EMPTY => _LanguageManager.GetString(nameof(TXT_PROTMETA_ERR_STREET_EMPTY));

        public string TXT_PROTMETA_ERR_ZIP_EMPTY => _LanguageManager.GetString(nameof(TXT_PROTMETA_ERR_ZIP_EMPTY));

        public string TXT_PROTMETA_ERR_CITY_EMPTY => _LanguageManager.GetString(nameof(TXT_PROTMETA_ERR_CITY_EMPTY));

        public string TXT_PROTMETA_ERR_COUNTRY_EMPTY => _LanguageManager.GetString(nameof(TXT_PROTMETA_ERR_COUNTRY_EMPTY));

        /// <summary>
        /// The dialog title for setting customer and boiler IDs closes this view's texts. Its extra
        /// indentation does not affect the lookup.
        /// </summary>
        public string DIAG_SET_CUSTOMER_AND_BOILER_IDS_TITLE  => _LanguageManager.GetString(
                    nameof(DIAG_SET_CUSTOMER_AND_BOILER_IDS_TITLE));
        #endregion


        #region ViewController.cs

        /// <summary>
        /// The connection status texts for unstable, reconnecting and disconnected are fixed
        /// strings.
        /// </summary>
        public string TXT_CON_STATUS_UNSTABLE  => _LanguageManager.GetString(nameof(TXT_CON_STATUS_UNSTABLE));

        public string TXT_CON_STATUS_RECONNECTING  => _LanguageManager.GetString(nameof(TXT_CON_STATUS_RECONNECTING));

        public string TXT_CON_STATUS_DISCONNECTED  => _LanguageManager.GetString(nameof(TXT_CON_STATUS_DISCONNECTED));
        #endregion


        #region Format (Original: ViewLocalizationManager)

        #region Format Time & Date

        /// <summary>
        /// The imported-at caption takes no argument. The timestamp is rendered by the caller,
        /// which can use UiCulture for it.
        /// </summary>
        public string TXT_IMPORTED_AT => _LanguageManager.GetString(nameof(TXT_IMPORTED_AT));

        /// <summary>
        /// The time unit captions run from microsecond to hour. Day and year have separate singular
        /// and plural keys instead of a pluralised template, followed by today and yesterday.
        /// </summary>
        public string TXT_UNIT_MICROSECOND  => _LanguageManager.GetString(nameof(TXT_UNIT_MICROSECOND));

        public string TXT_UNIT_MILLISECOND => _LanguageManager.GetString(nameof(TXT_UNIT_MILLISECOND));

        public string TXT_UNIT_SECOND => _LanguageManager.GetString(nameof(TXT_UNIT_SECOND));

        public string TXT_UNIT_MINUTE => _LanguageManager.GetString(nameof(TXT_UNIT_MINUTE));

        public string TXT_UNIT_HOUR => _LanguageManager.GetString(nameof(TXT_UNIT_HOUR));

        public string TXT_DAY  => _LanguageManager.GetString(nameof(TXT_DAY));

        public string TXT_DAYS => _LanguageManager.GetString(nameof(TXT_DAYS));

        public string TXT_YEAR => _LanguageManager.GetString(nameof(TXT_YEAR));

        public string TXT_YEARS  => _LanguageManager.GetString(nameof(TXT_YEARS));

        public string TXT_TODAY  => _LanguageManager.GetString(nameof(TXT_TODAY));

        public string TXT_YESTERDAY => _LanguageManager.GetString(nameof(TXT_YESTERDAY));
        #endregion

        #region Format Validation

        /// <summary>
        /// The validation messages start here. The boundary errors for text and numbers are
        /// returned raw, so any limits they mention are filled in by the caller.
        /// </summary>
        public string VALIDATION_TEXT_BOUNDARY_ERROR => _LanguageManager.GetString(
            nameof(VALIDATION_TEXT_BOUNDARY_ERROR));

        public string VALIDATION_NUMBER_BOUNDARY_ERROR => _LanguageManager.GetString(
            nameof(VALIDATION_NUMBER_BOUNDARY_ERROR));

        public string VALIDATION_INTEGER_INPUT => _LanguageManager.GetString(nameof(VALIDATION_INTEGER_INPUT));

        public string VALIDATION_CUSTOMER_MANUFACTURER_ID_INPUT => _LanguageManager.GetString(
            nameof(VALIDATION_CUSTOMER_MANUFACTURER_ID_INPUT));

        /// <summary>
        /// The validation texts for IP-or-host, IP-only and port inputs are separate, so each input
        /// field can explain its own rule.
        /// </summary>
        public string VALIDATION_IP_OR_HOST_INPUT => _LanguageManager.GetString(nameof(VALIDATION_IP_OR_HOST_INPUT));

        public string VALIDATION_IP_INPUT => _LanguageManager.GetString(nameof(VALIDATION_IP_INPUT));

        public string VALIDATION_PORT_INPUT => _LanguageManager.GetString(nameof(VALIDATION_PORT_INPUT));

        public string VALIDATION_GENERAL_ERROR => _LanguageManager.GetString(nameof(VALIDATION_GENERAL_ERROR));

        /// <summary>
        /// The empty-rename hints differ for connection tabs and file tabs.
        /// </summary>
        public string VALIDATION_TAB_RENAME_EMPTY_HINT_CONN => _LanguageManager.GetString(
            nameof(VALIDATION_TAB_RENAME_EMPTY_HINT_CONN));

        public string VALIDATION_TAB_RENAME_EMPTY_HINT_FILE => _LanguageManager.GetString(
            nameof(VALIDATION_TAB_RENAME_EMPTY_HINT_FILE));

        /// <summary>
        /// The invalid date, time, directory, file path, time range, scaling, empty input and URI
        /// texts are fixed messages.
        /// </summary>
        public string VALIDATION_INVALID_DATE => _LanguageManager.GetString(nameof(VALIDATION_INVALID_DATE));

        public string VALIDATION_INVALID_TIME => _LanguageManager.GetString(nameof(VALIDATION_INVALID_TIME));

        public string VALIDATION_INVALID_DIRECTORY => _LanguageManager.GetString(nameof(VALIDATION_INVALID_DIRECTORY));

        public string VALIDATION_INVALID_FILE_PATH => _LanguageManager.GetString(nameof(VALIDATION_INVALID_FILE_PATH));

        public string VALIDATION_INVALID_TIME_RANGE => _LanguageManager.GetString(nameof(VALIDATION_INVALID_TIME_RANGE));

        public string VALIDATION_TREND_SCALING_INVALID => _LanguageManager.GetString(
            nameof(VALIDATION_TREND_SCALING_INVALID));

        public string VALIDATION_EMPTY_INPUT => _LanguageManager.GetString(nameof(VALIDATION_EMPTY_INPUT));

        public string VALIDATION_INVALID_URI => _LanguageManager.GetString(nameof(VALIDATION_INVALID_URI));

        /// <summary>
        /// The OPC instrument range and position-in-use validation texts are plain lookups,
        /// separate from the OPC dialog keys above.
        /// </summary>
        public string VALIDATION_OPC_INSTRUMENT_RANGE_INVALID => _LanguageManager.GetString(
            nameof(VALIDATION_OPC_INSTRUMENT_RANGE_INVALID));

        public string VALIDATION_OPC_POS_ALREADY_IN_USE => _LanguageManager.GetString(
            nameof(VALIDATION_OPC_POS_ALREADY_IN_USE));

        /// <summary>
        /// Fills {0} and {1} of the looked-up template with minValue and maxValue using UiCulture.
        /// A long formatted without a specifier has no group separators, so the culture only shows
        /// if the template adds one. For example, "{0}–{1}" with 1 and 5000 gives "1–5000", while
        /// "{1:N0}" under a German culture renders 5000 as "5.000".
        /// </summary>
        public string VALIDATION_INTEGER_OUT_OF_RANGE(long minValue, long maxValue)
        {
            var validationText = _LanguageManager.GetString(nameof(VALIDATION_INTEGER_OUT_OF_RANGE));
            return string.Format(UiCulture, validationText, minValue, maxValue);
        }

        /// <summary>
        /// Returns the file-exists message with no file name. It goes through the same method as
        /// the argument form, so both share one key and one formatting path.
        /// </summary>
        public string VALIDATION_FILE_EXISTS
        {
            get => VALIDATION_FILE_EXISTS_ARG(null);
        }

        /// <summary>
        /// Uses nameof(VALIDATION_FILE_EXISTS) rather than its own name, so the property and this
        /// method read the same resource entry.
        /// </summary>
        public string VALIDATION_FILE_EXISTS_ARG(string fileName)
        {
            var validationText = _LanguageManager.GetString(nameof(VALIDATION_FILE_EXISTS));
            // A null, empty or whitespace-only name becomes empty text. Any other name gets one
            // leading space, for example "a.csv" becomes " a.csv". The template can therefore put
            // {0} directly after a word without a double space.
            var fileNameArgument = String.IsNullOrWhiteSpace(fileName) ? String.Empty : " " + fileName;
            // UiCulture is the provider. With a string argument it matters only if the template
            // formats the placeholder.
            return string.Format(UiCulture, validationText, fileNameArgument);
        }
        #endregion

        #endregion

        #region ViewModels (Original: ViewLocalizationManager)

        #region Format Common

        /// <summary>
        /// The view-model common texts start here with the send-mail dialog captions and the name
        /// field with its required message.
        /// </summary>
        public string TXT_DIAG_SEND_MAIL  => _LanguageManager.GetString(nameof(TXT_DIAG_SEND_MAIL));

        public string TXT_NAME  => _LanguageManager.GetString(nameof(TXT_NAME));

        public string TXT_NAME_REQUIRED => _LanguageManager.GetString(nameof(TXT_NAME_REQUIRED));

        public string BTN_SEND  => _LanguageManager.GetString(nameof(BTN_SEND));

        public string BTN_ADD_FILE => _LanguageManager.GetString(nameof(BTN_ADD_FILE));

        /// <summary>
        /// The value category captions are one key each. They are separate from the similar
        /// captions in the trend block.
        /// </summary>
        public string TXT_VALUE_CATG_OTHER => _LanguageManager.GetString(nameof(TXT_VALUE_CATG_OTHER));

        public string TXT_VALUE_CATG_CURRENT_VALUE => _LanguageManager.GetString(nameof(TXT_VALUE_CATG_CURRENT_VALUE));

        public string TXT_VALUE_CATG_DIGITAL_INPUT => _LanguageManager.GetString(nameof(TXT_VALUE_CATG_DIGITAL_INPUT));

        public string TXT_VALUE_CATG_DIGITAL_OUTPUT => _LanguageManager.GetString(nameof(TXT_VALUE_CATG_DIGITAL_OUTPUT));

        public string TXT_VALUE_CATG_MANUAL_OPERATION => _LanguageManager.GetString(
            nameof(TXT_VALUE_CATG_MANUAL_OPERATION));

        public string TXT_VALUE_CATG_PARAMETER => _LanguageManager.GetString(nameof(TXT_VALUE_CATG_PARAMETER));

        public string TXT_VALUE_HEATING_TIME => _LanguageManager.GetString(nameof(TXT_VALUE_HEATING_TIME));

        public string TXT_VALUE_CATG_STATE => _LanguageManager.GetString(nameof(TXT_VALUE_CATG_STATE));

        public string TXT_VALUE_CATG_ANALOG_OUTPUT => _LanguageManager.GetString(nameof(TXT_VALUE_CATG_ANALOG_OUTPUT));

        public string TXT_VALUE_CATG_COUNTERS => _LanguageManager.GetString(nameof(TXT_VALUE_CATG_COUNTERS));

        public string TXT_VALUE_CATG_OPERATING_HOURS => _LanguageManager.GetString(nameof(TXT_VALUE_CATG_OPERATING_HOURS));

        /// <summary>
        /// The font size option captions are one key per size.
        /// </summary>
        public string ENUM_FONT_SIZE_DEFAULT  => _LanguageManager.GetString(nameof(ENUM_FONT_SIZE_DEFAULT));

        public string ENUM_FONT_SIZE_SMALL  => _LanguageManager.GetString(nameof(ENUM_FONT_SIZE_SMALL));

        public string ENUM_FONT_SIZE_EXTRA_SMALL => _LanguageManager.GetString(nameof(ENUM_FONT_SIZE_EXTRA_SMALL));

        public string ENUM_FONT_SIZE_LARGE => _LanguageManager.GetString(nameof(ENUM_FONT_SIZE_LARGE));

        public string ENUM_FONT_SIZE_EXTRA_LARGE => _LanguageManager.GetString(nameof(ENUM_FONT_SIZE_EXTRA_LARGE));

        /// <summary>
        /// The direction mode captions for close, stop and open are independent lookups.
        /// </summary>
        public string TXT_DIRECTION_MODE_CLOSE  => _LanguageManager.GetString(nameof(TXT_DIRECTION_MODE_CLOSE));

        public string TXT_DIRECTION_MODE_STOP => _LanguageManager.GetString(nameof(TXT_DIRECTION_MODE_STOP));

        public string TXT_DIRECTION_MODE_OPEN  => _LanguageManager.GetString(nameof(TXT_DIRECTION_MODE_OPEN));

        /// <summary>
        /// Formats the schedule editor title from two arguments, the value name into {0} and the
        /// day into {1}.
        /// </summary>
        public string TXT_DIAG_EDIT_TIMESCHEDULE_TITLE(string valueName, string day)
        {

            // The template is looked up on each call, so the title follows the current language
            // even if the same dialog reopens after a switch.
            var editTimeScheduleTitleTemplate = _LanguageManager.GetString(nameof(TXT_DIAG_EDIT_TIMESCHEDULE_TITLE));
            // UiCulture is the provider. If the template omits {1}, the day is ignored, and a
            // template referring to {2} throws FormatException.
            return string.Format(UiCulture, editTimeScheduleTitleTemplate, valueName, day);
        }

        /// <summary>
        /// The multi-day save hint and the add and remove timing phase tooltips are plain lookups.
        /// </summary>
        public string TXT_HINT_TIMING_SAVE_FOR_DAYS  => _LanguageManager.GetString(nameof(TXT_HINT_TIMING_SAVE_FOR_DAYS));

        public string TXT_DIAG_ADD_TIMING_PHASE_TOOLTIP => _LanguageManager.GetString(
            nameof(TXT_DIAG_ADD_TIMING_PHASE_TOOLTIP));

        public string TXT_DIAG_REMOVE_TIMING_PHASE_TOOLTIP => _LanguageManager.GetString(
            nameof(TXT_DIAG_REMOVE_TIMING_PHASE_TOOLTIP));

        /// <summary>
        /// The space inside nameof( ... ) has no effect. The key is still exactly the identifier.
        /// </summary>
        public string POINT_ARRAY_PARAMETER_MOVE_HINT => _LanguageManager.GetString(
            nameof( POINT_ARRAY_PARAMETER_MOVE_HINT));
        /// <summary>
        /// The heating curve limits for flow and outside temperature each have min and max
        /// captions, four keys in all.
        /// </summary>
        public string TXT_HEATING_CURVE_FLOW_TEMP_MIN => _LanguageManager.GetString(
            nameof(TXT_HEATING_CURVE_FLOW_TEMP_MIN));

        public string TXT_HEATING_CURVE_FLOW_TEMP_MAX => _LanguageManager.GetString(
            nameof(TXT_HEATING_CURVE_FLOW_TEMP_MAX));

        public string TXT_HEATING_CURVE_OUTSIDE_TEMP_MIN => _LanguageManager.GetString(
            nameof(TXT_HEATING_CURVE_OUTSIDE_TEMP_MIN));

        public string TXT_HEATING_CURVE_OUTSIDE_TEMP_MAX => _LanguageManager.GetString(
            nameof(TXT_HEATING_CURVE_OUTSIDE_TEMP_MAX));

        /// <summary>
        /// The auto-logout dialog is a title/message pair.
        /// </summary>
        public string DIAG_AUTO_LOGOUT_TITLE => _LanguageManager.GetString(nameof(DIAG_AUTO_LOGOUT_TITLE));

        public string DIAG_AUTO_LOGOUT_MSG => _LanguageManager.GetString(nameof(DIAG_AUTO_LOGOUT_MSG));

        #endregion

        #region Format Configuration Transfer

        /// <summary>
        /// The configuration transfer dialog has one title and a sequence of status texts: start,
        /// progress, single-file progress, success and success with restart.
        /// </summary>
        public string DIAG_TRANSFER_CONFIGURATION_TITLE => _LanguageManager.GetString(
            nameof(DIAG_TRANSFER_CONFIGURATION_TITLE));

        public string DIAG_TRANSFER_CONFIGURATION_START  => _LanguageManager.GetString(nameof(DIAG_TRANSFER_CONFIGURATION_START));

        public string DIAG_TRANSFER_CONFIGURATION_PROGRESS => _LanguageManager.GetString(nameof(DIAG_TRANSFER_CONFIGURATION_PROGRESS));

        public string DIAG_TRANSFER_CONFIGURATION_PROGRESS_SINGLE_FILE => _LanguageManager.GetString(
            nameof(DIAG_TRANSFER_CONFIGURATION_PROGRESS_SINGLE_FILE));

        public string DIAG_TRANSFER_CONFIGURATION_SUCCESS => _LanguageManager.GetString(
            nameof(DIAG_TRANSFER_CONFIGURATION_SUCCESS));

        public string DIAG_TRANSFER_CONFIGURATION_SUCCESS_RESTARTING => _LanguageManager.GetString(
            nameof(DIAG_TRANSFER_CONFIGURATION_SUCCESS_RESTARTING));

        /// <summary>
        /// The insufficient-permission text and the failed entries and failed entry texts describe
        /// incomplete transfers. The with-failed-entries caption summarises them.
        /// </summary>
        public string DIAG_TRANSFER_NOT_SUFFICIENT_PERMISSION => _LanguageManager.GetString(
            nameof(DIAG_TRANSFER_NOT_SUFFICIENT_PERMISSION));
       
        public string DIAG_TRANSFER_CONFIGURATION_FAILED_ENTRIES => _LanguageManager.GetString(
            nameof(DIAG_TRANSFER_CONFIGURATION_FAILED_ENTRIES));

        public string DIAG_TRANSFER_CONFIGURATION_FAILED_ENTRY => _LanguageManager.GetString(
            nameof(DIAG_TRANSFER_CONFIGURATION_FAILED_ENTRY));

        public string TXT_CONFIG_TRANSFER_WITH_FAILED_ENTRIES => _LanguageManager.GetString(
            nameof(TXT_CONFIG_TRANSFER_WITH_FAILED_ENTRIES));

        /// <summary>
        /// Confirmation and safety-check titles come with one confirm button and one warning. The
        /// non-matching manufacturer ID, ID and version texts list the reasons a transfer may need
        /// extra confirmation.
        /// </summary>
        public string DIAG_CONFIG_TRANSFER_CONFIRMATION_TITLE => _LanguageManager.GetString(
            nameof(DIAG_CONFIG_TRANSFER_CONFIRMATION_TITLE));

        public string DIAG_CONFIG_TRANSFER_SAFETY_CHECK_TITLE => _LanguageManager.GetString(
            nameof(DIAG_CONFIG_TRANSFER_SAFETY_CHECK_TITLE));

        public string BTN_CONFIG_TRANSFER_CONFIRM => _LanguageManager.GetString(nameof(BTN_CONFIG_TRANSFER_CONFIRM));

        public string TXT_CONFIG_TRANSFER_SAFETY_CHECK_WARNING => _LanguageManager.GetString(
            nameof(TXT_CONFIG_TRANSFER_SAFETY_CHECK_WARNING));

        public string DIAG_CONFIG_TRANSFER_CONFIRMATION_MSG => _LanguageManager.GetString(
            nameof(DIAG_CONFIG_TRANSFER_CONFIRMATION_MSG));

        public string TXT_CONFIG_TRANSFER_NON_MATCHING_MANUFACTURER_ID => _LanguageManager.GetString(
            nameof(TXT_CONFIG_TRANSFER_NON_MATCHING_MANUFACTURER_ID));

        /// <summary>
        /// The space inside nameof( has no effect on the key.
        /// </summary>
        public string TXT_CONFIG_TRANSFER_NON_MATCHING_ID  => _LanguageManager.GetString(
            nameof( TXT_CONFIG_TRANSFER_NON_MATCHING_ID));

        public string TXT_CONFIG_TRANSFER_NON_MATCHING_VERSION => _LanguageManager.GetString(
            nameof(TXT_CONFIG_TRANSFER_NON_MATCHING_VERSION));

        /// <summary>
        /// The extra confirmation message is separate from the normal confirmation message, so the
        /// stricter case can be worded differently.
        /// </summary>
        public string DIAG_CONFIG_TRANSFER_EXTRA_CONFIRMATION_MSG => _LanguageManager.GetString(
            nameof(DIAG_CONFIG_TRANSFER_EXTRA_CONFIRMATION_MSG));

        /// <summary>
        /// The system configuration loading failure has one title and two messages, one for a
        /// failed refresh and one for a failed first load.
        /// </summary>
        public string DIAG_SYS_CONFIG_LOADING_FAILED_TITLE => _LanguageManager.GetString(
            nameof(DIAG_SYS_CONFIG_LOADING_FAILED_TITLE));

        public string DIAG_SYS_CONFIG_LOADING_REFRESH_FAILED_MSG => _LanguageManager.GetString(
            nameof(DIAG_SYS_CONFIG_LOADING_REFRESH_FAILED_MSG));

        public string DIAG_SYS_CONFIG_LOADING_FAILED_MSG => _LanguageManager.GetString(
            nameof(DIAG_SYS_CONFIG_LOADING_FAILED_MSG));

        /// <summary>
        /// The file transfer header and the download and upload buttons are plain lookups.
        /// </summary>
        public string TXT_CONFIG_FILE_TRANSFER_HEADER => _LanguageManager.GetString(
            nameof(TXT_CONFIG_FILE_TRANSFER_HEADER));

        public string BTN_CONFIG_FILE_DOWNLOAD  => _LanguageManager.GetString(nameof(BTN_CONFIG_FILE_DOWNLOAD));

        public string BTN_CONFIG_FILE_UPLOAD  => _LanguageManager.GetString(nameof(BTN_CONFIG_FILE_UPLOAD));

        #endregion

        #region Format FdbVm

        /// <summary>
        /// The upload dialog titles for MENU_FDB come in generic, system-config and error-log
        /// variants, each with a matching should-upload, uploaded or status text.
        /// </summary>
        public string DIAG_UPLOAD_FDB_TITLE_GENERIC  => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_TITLE_GENERIC));

        public string DIAG_UPLOAD_FDB_TITLE_SYS_CONFIG => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_TITLE_SYS_CONFIG));

        public string DIAG_UPLOAD_FDB_TITLE_ERROR_LOG => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_TITLE_ERROR_LOG));

        public string DIAG_UPLOAD_FDB_SHOULD_UPLOAD_SYS_CONFIG => _LanguageManager.GetString(
            nameof(DIAG_UPLOAD_FDB_SHOULD_UPLOAD_SYS_CONFIG));

        public string DIAG_UPLOAD_FDB_SHOULD_UPLOAD_ERROR_LOG => _LanguageManager.GetString(
            nameof(DIAG_UPLOAD_FDB_SHOULD_UPLOAD_ERROR_LOG));

        public string DIAG_UPLOAD_FDB_GENERIC_INITAL_STATE_MSG => _LanguageManager.GetString(
            nameof(DIAG_UPLOAD_FDB_GENERIC_INITAL_STATE_MSG));

        /// <summary>
        /// The decline and accept buttons and the plain upload button are separate captions.
        /// </summary>
        public string DIAG_UPLOAD_FDB_NO_DECLINE => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_NO_DECLINE));

        public string DIAG_UPLOAD_FDB_YES_UPLOAD  => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_YES_UPLOAD));

        public string DIAG_UPLOAD_FDB_UPLOAD  => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_UPLOAD));

        public string DIAG_UPLOAD_FDB_UPLOADED_GENERIC => _LanguageManager.GetString(
            nameof(DIAG_UPLOAD_FDB_UPLOADED_GENERIC));

        public string DIAG_UPLOAD_FDB_UPLOADED_SYS_CONFIG => _LanguageManager.GetString(
            nameof(DIAG_UPLOAD_FDB_UPLOADED_SYS_CONFIG));

        public string DIAG_UPLOAD_FDB_UPLOADED_ERROR_LOG => _LanguageManager.GetString(
            nameof(DIAG_UPLOAD_FDB_UPLOADED_ERROR_LOG));

        /// <summary>
        /// Upload and request progress states run from connecting, uploading and partial, through
        /// requesting, requested and already-exists, to pending. Each has one fixed text.
        /// </summary>
        public string DIAG_UPLOAD_FDB_CONNECTING => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_CONNECTING));

        public string DIAG_UPLOAD_FDB_UPLOADING => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_UPLOADING));

        public string DIAG_UPLOAD_FDB_UPLOADED_PARTIAL => _LanguageManager.GetString(
            nameof(DIAG_UPLOAD_FDB_UPLOADED_PARTIAL));

        public string DIAG_UPLOAD_FDB_REQUESTING => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_REQUESTING));

        public string DIAG_UPLOAD_FDB_REQUESTED => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_REQUESTED));

        public string DIAG_UPLOAD_FDB_ALREADY_EXISTS => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_ALREADY_EXISTS));

        public string DIAG_UPLOAD_FDB_PENDING  => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_PENDING));

        public string DIAG_UPLOAD_FDB_PENDING_REQUEST => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_PENDING_REQUEST));

        /// <summary>
        /// The failure and validation texts (request failed, upload failed, file not supported,
        /// invalid signature, invalid file) are separate, so each outcome has its own sentence.
        /// </summary>
        public string DIAG_UPLOAD_FDB_REQUEST_FAILED => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_REQUEST_FAILED));

        public string DIAG_UPLOAD_FDB_UPLOAD_FAILED => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_UPLOAD_FAILED));

        public string DIAG_UPLOAD_FDB_FILE_NOT_SUPPORTED => _LanguageManager.GetString(
            nameof(DIAG_UPLOAD_FDB_FILE_NOT_SUPPORTED));

        public string DIAG_UPLOAD_FDB_INVALID_SIGNATURE => _LanguageManager.GetString(
            nameof(DIAG_UPLOAD_FDB_INVALID_SIGNATURE));

        public string DIAG_UPLOAD_FDB_INVALID_FILE => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_INVALID_FILE));

        /// <summary>
        /// The has-pending and no-pending texts and the no-internet text complete the upload status
        /// set.
        /// </summary>
        public string DIAG_UPLOAD_FDB_HAS_PENDING_ITEMS => _LanguageManager.GetString(
            nameof(DIAG_UPLOAD_FDB_HAS_PENDING_ITEMS));

        public string DIAG_UPLOAD_FDB_NO_PENDING_ITEMS => _LanguageManager.GetString(
            nameof(DIAG_UPLOAD_FDB_NO_PENDING_ITEMS));

        public string DIAG_UPLOAD_FDB_NO_INTERNET => _LanguageManager.GetString(nameof(DIAG_UPLOAD_FDB_NO_INTERNET));

        /// <summary>
        /// The history captions and clear button are plain lookups.
        /// </summary>
        public string TXT_SHOW_HISTORY => _LanguageManager.GetString(nameof(TXT_SHOW_HISTORY));

        public string TXT_HISTORY => _LanguageManager.GetString(nameof(TXT_HISTORY));

        public string BTN_CLEAR_HISTORY => _LanguageManager.GetString(nameof(BTN_CLEAR_HISTORY));

        /// <summary>
        /// Captions for request types, taken as the identifiers stand.
        /// </summary>
        public string FDB_REQUEST_TYPE_PUT_CONTENT => _LanguageManager.GetString(nameof(FDB_REQUEST_TYPE_PUT_CONTENT));

        public string FDB_REQUEST_TYPE_PUT_LEGACY_ERROR_LOG => _LanguageManager.GetString(
            nameof(FDB_REQUEST_TYPE_PUT_LEGACY_ERROR_LOG));

        public string FDB_REQUEST_TYPE_PUT_LEGACY_IBN => _LanguageManager.GetString(
            nameof(FDB_REQUEST_TYPE_PUT_LEGACY_IBN));

        public string FDB_REQUEST_TYPE_REQUEST_LAST_LEGACY_IBN => _LanguageManager.GetString(
            nameof(FDB_REQUEST_TYPE_REQUEST_LAST_LEGACY_IBN));

        /// <summary>
        /// The cancel dialog is a title and description pair.
        /// </summary>
        public string DIAG_FDB_CANCEL_TITLE  => _LanguageManager.GetString(nameof(DIAG_FDB_CANCEL_TITLE));

        public string DIAG_FDB_CANCEL_DESC  => _LanguageManager.GetString(nameof(DIAG_FDB_CANCEL_DESC));

        /// <summary>
        /// Builds a maximum-size text from a byte count. The count is first turned into a readable
        /// size string with UiCulture, then inserted at {0}.
        /// </summary>
        public string TXT_MAX_SIZE(long maxBytes)
        {
            // UiCulture is passed through, so the decimal separator in the readable size follows
            // the application language.
            var prettySize = StringUtils.ToPrettySizeString(maxBytes, UiCulture);
            // The already formatted size is a string, so the provider given to string.Format does
            // not alter it. It matters only for other placeholders the template might contain.
            return string.Format(UiCulture, _LanguageManager.GetString(nameof(TXT_MAX_SIZE)), prettySize);
        }

        #endregion

        #region Format OPC

        /// <summary>
        /// The OPC server notifications cover start, stop, client connect and disconnect. None of
        /// them takes a client name.
        /// </summary>
        public string NOTIFY_OPC_SERVER_STARTED => _LanguageManager.GetString(nameof(NOTIFY_OPC_SERVER_STARTED));

        public string NOTIFY_OPC_SERVER_STOPPED => _LanguageManager.GetString(nameof(NOTIFY_OPC_SERVER_STOPPED));

        public string NOTIFY_OPC_SERVER_CLIENT_CONNECT => _LanguageManager.GetString(nameof(NOTIFY_OPC_SERVER_CLIENT_CONNECT));

        public string NOTIFY_OPC_SERVER_CLIENT_DISCONNECT => _LanguageManager.GetString(
            nameof(NOTIFY_OPC_SERVER_CLIENT_DISCONNECT));

        /// <summary>
        /// The server error title and already-in-use message are a pair. The configuration or
        /// software changed dialog follows with its message, version caption and two buttons.
        /// </summary>
        public string DIAG_OPC_SERVER_ERROR_TITLE  => _LanguageManager.GetString(nameof(DIAG_OPC_SERVER_ERROR_TITLE));

        public string DIAG_OPC_SERVER_ERROR_MSG_ALREADY_IN_USE => _LanguageManager.GetString(
            nameof(DIAG_OPC_SERVER_ERROR_MSG_ALREADY_IN_USE));

        public string TXT_DIAG_CONFIG_OR_SW_CHANGED_MSG => _LanguageManager.GetString(
            nameof(TXT_DIAG_CONFIG_OR_SW_CHANGED_MSG));

        public string TXT_CONFIG_CHANGE_OLD_NEW_SOFTWARE => _LanguageManager.GetString(
            nameof(TXT_CONFIG_CHANGE_OLD_NEW_SOFTWARE));

        public string BTN_DIAG_CONFIG_OR_SW_CHANGED_RECONNECT => _LanguageManager.GetString(
            nameof(BTN_DIAG_CONFIG_OR_SW_CHANGED_RECONNECT));

        public string BTN_DIAG_CONFIG_OR_SW_CHANGED_IGNORE => _LanguageManager.GetString(
            nameof(BTN_DIAG_CONFIG_OR_SW_CHANGED_IGNORE));

        #endregion

        #region Format ModuleConfiguration

        /// <summary>
        /// The module configuration captions for pumps and sensors are one key each. The numbers
        /// belong to the identifiers.
        /// </summary>
        public string TXT_MODULE_CONFIG_PUMP_HKP0 => _LanguageManager.GetString(nameof(TXT_MODULE_CONFIG_PUMP_HKP0));

        public string TXT_MODULE_CONFIG_PUMP_1 => _LanguageManager.GetString(nameof(TXT_MODULE_CONFIG_PUMP_1));

        public string TXT_MODULE_CONFIG_SENSOR_1 => _LanguageManager.GetString(nameof(TXT_MODULE_CONFIG_SENSOR_1));

        public string TXT_MODULE_CONFIG_SENSOR_2 => _LanguageManager.GetString(nameof(TXT_MODULE_CONFIG_SENSOR_2));

        public string TXT_MODULE_CONFIG_SENSOR_3 => _LanguageManager.GetString(nameof(TXT_MODULE_CONFIG_SENSOR_3));

        #endregion
        #region Format IPCameraView

        /// <summary>
        /// The IP camera texts start here: the menu entry, the add, edit, remove, export and import
        /// buttons, and the import mode choice.
        /// </summary>
        public string TXT_DIAG_MENU_IP_CAMERAS => _LanguageManager.GetString(nameof(TXT_DIAG_MENU_IP_CAMERAS));

        public string BTN_ADD_IP_CAMERA_STREAM => _LanguageManager.GetString(nameof(BTN_ADD_IP_CAMERA_STREAM));

        public string BTN_EDIT_IP_CAMERA_STREAM  => _LanguageManager.GetString(nameof(BTN_EDIT_IP_CAMERA_STREAM));

        public string BTN_REMOVE_IP_CAMERA_STREAM => _LanguageManager.GetString(nameof(BTN_REMOVE_IP_CAMERA_STREAM));

        public string BTN_EXPORT_IP_CAMERA_STREAMS  => _LanguageManager.GetString(nameof(BTN_EXPORT_IP_CAMERA_STREAMS));

        public string BTN_IMPORT_IP_CAMERA_STREAMS => _LanguageManager.GetString(nameof(BTN_IMPORT_IP_CAMERA_STREAMS));

        public string TXT_IMPORT_IP_CAMERA_STREAMS_ADD_OR_REPLACE => _LanguageManager.GetString(
            nameof(TXT_IMPORT_IP_CAMERA_STREAMS_ADD_OR_REPLACE));

        /// <summary>
        /// This is the empty-state text for an empty stream list, a plain lookup.
        /// </summary>
        public string TXT_IP_CAMERA_STREAMS_EMPTY => _LanguageManager.GetString(nameof(TXT_IP_CAMERA_STREAMS_EMPTY));

        /// <summary>
        /// {0} of the looked-up template receives the stream name, and a null name inserts empty
        /// text. No provider is passed, so the thread culture applies.
        /// </summary>
        public string TXT_IP_CAMERA_STREAM_REMOVE_MSG(string name)
        {
            return string.Format(_LanguageManager.GetString(nameof(TXT_IP_CAMERA_STREAM_REMOVE_MSG)), name);
        }

        /// <summary>
        /// The source caption, zoom-to-fit caption and the name and source input hints are plain
        /// lookups.
        /// </summary>
        public string TXT_IP_CAMERA_STREAM_SOURCE => _LanguageManager.GetString(nameof(TXT_IP_CAMERA_STREAM_SOURCE));

        public string TXT_IP_CAMERA_ZOOM_TO_FIT => _LanguageManager.GetString(nameof(TXT_IP_CAMERA_ZOOM_TO_FIT));

        public string TXT_IP_CAMERA_STREAM_NAME_HINT => _LanguageManager.GetString(
            nameof(TXT_IP_CAMERA_STREAM_NAME_HINT));

        public string TXT_IP_CAMERA_STREAM_SOURCE_HINT => _LanguageManager.GetString(
            nameof(TXT_IP_CAMERA_STREAM_SOURCE_HINT));

        /// <summary>
        /// The two library instruction texts are independent lookups, taken as the identifiers
        /// stand.
        /// </summary>
        public string LIB_INSTRUCTIONS_LIBVLCSHARP => _LanguageManager.GetString(nameof(LIB_INSTRUCTIONS_LIBVLCSHARP));

        public string LIB_INSTRUCTIONS_LIBVLCWINDOWS  => _LanguageManager.GetString(
            nameof(LIB_INSTRUCTIONS_LIBVLCWINDOWS));

        #endregion
        #endregion

        #region Connection Manager  (Original: ViewLocalizationManager)

        /// <summary>
        /// The certificate mismatch dialog has a title, a message-box text and a warnings text.
        /// </summary>
        public string DIAG_CERTIFICATE_MISMATCH_TITLE  => _LanguageManager.GetString(
                    nameof(DIAG_CERTIFICATE_MISMATCH_TITLE));

        public string DIAG_CERTIFICATE_MISMATCH_MSG_BOX  => _LanguageManager.GetString(
                    nameof(DIAG_CERTIFICATE_MISMATCH_MSG_BOX));

        public string DIAG_CERTIFICATE_MISMATCH_WARNINGS  => _LanguageManager.GetString(
                    nameof(DIAG_CERTIFICATE_MISMATCH_WARNINGS));

        /// <summary>
        /// The last-paired caption closes the connection manager texts. Any timestamp beside it is
        /// formatted by the caller.
        /// </summary>
        public string TXT_LAST_PAIRED => _LanguageManager.GetString(nameof(TXT_LAST_PAIRED));

        #endregion
    }
}
