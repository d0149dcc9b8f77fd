/*
 * Backs the settings tab. On resume it copies the persisted application settings from the settings
 * model into bindable properties. On save it writes them back, persists them and reloads them, so
 * the view shows what was actually stored. Edits live only in this view model until SaveCommand
 * runs, and several setters normalise, clamp or correct their input on the way in. License changes
 * go to a temporary handler first and reach the application's registered handler only after the
 * settings are saved. The connection history list is rebuilt on background threads under a lock
 * that WPF also uses for collection synchronization, and every resume must be matched by a suspend
 * because resume subscribes to a model event.
 */
using System;
using System.Collections.Generic;
using Visualization.App.ViewModel.Helper;
using Communication.Common.Data;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using System.Windows;
using Visualization.App.ViewModel.Dialog.Generic;
using System.Collections;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using ZENROVEX.MVVM.Command;
using Common.Email;
using ZENROVEX.MVVM.Navigation;
using Visualization.App.Model.Common.Miscellaneous;
using Visualization.App.Model.Connections;
using Visualization.App.Model.Connections.Dao;
using Visualization.App.Model.Common.Licensing;
using Common.Licensing;
using Common.Settings;
using Common.Util;
using System.Net.Mail;
using System.IO;
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.ViewModel.Dialog.Connections;
using Plugin.OPC.Server.Configuration;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Settings;
using Visualization.App.ViewModel.Dialog;
using Visualization.App.Utils;
using Microsoft.Win32;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using System.Globalization;

namespace Visualization.App.ViewModel.Settings
{
    /// <summary>
    /// The <see cref="SettingsViewModel"/> class.
    /// This view model holds the data for the <see cref="SettingsView"/>,
    /// which is a tab item.
    /// </summary>
    internal class SettingsViewModel : BaseViewModel
    {

        #region Constants

        /// <summary>
        /// Bounds and default of the horizontal zoom slider. The slider runs reversed, so its
        /// position is MAXIMUM - value + MINIMUM; the default 180 maps to position 400 - 180 + 55 =
        /// 275.
        /// </summary>
        public const double TREND_AXIS_HORIZONTAL_INTERVAL_MINIMUM = 55d;
        public const double TREND_AXIS_HORIZONTAL_INTERVAL_MAXIMUM = 400d;
        public const double TREND_AXIS_HORIZONTAL_INTERVAL_DEFAULT = 180d;
        /// <summary>
        /// Bounds and default of the vertical zoom slider, used with the same reversal; the default
        /// 60 maps to position 300 - 60 + 10 = 250.
        /// </summary>
        public const double TREND_AXIS_VERTICAL_INTERVAL_MINIMUM = 10d;
        public const double TREND_AXIS_VERTICAL_INTERVAL_MAXIMUM = 300d;
        public const double TREND_AXIS_VERTICAL_INTERVAL_DEFAULT = 60d;

        #endregion Constants


        /// <summary>
        /// Source of AppSettings, the test mail sender, the third-party license list and the
        /// language-changeable flag; SaveSettings on it persists whatever SaveAsync wrote into
        /// AppSettings.
        /// </summary>
        private readonly ISettingsModel _model;
        private readonly IConnectionEntriesModel _connectionEntryModel;
        private readonly ILanguageManager _languageManager;
        /// <summary>
        /// Receives every license load and delete made on this tab, so those edits stay local until
        /// SaveAsync transfers them to _actualSoftwareLicenseHandler.
        /// </summary>
        private readonly TemporarySoftwareLicenseHandler _tempSoftwareLicenseHandler;
        /// <summary>
        /// The handler registered in the container; in this class it is only touched inside
        /// SaveAsync, after the settings have been persisted.
        /// </summary>
        private readonly ISoftwareLicenseHandler _actualSoftwareLicenseHandler;


        #region Constructor

        /// <summary>
        /// The public constructor for the <see cref="SettingsViewModel"/> class.
        /// </summary>
        public SettingsViewModel()
        {

            // Created per view model rather than resolved from the container, so staged license
            // changes do not touch the registered handler.
            _tempSoftwareLicenseHandler = new TemporarySoftwareLicenseHandler(true);
            _actualSoftwareLicenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();

            // All services are resolved from SimpleIoc.Default at construction time, so they must
            // already be registered when this view model is created.
            _model = SimpleIoc.Default.GetInstance<ISettingsModel>();
            _connectionEntryModel = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();
            _languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();

            // EnableCollectionSynchronization has to be called on the UI thread. Afterwards WPF
            // takes _connectionEntriesLock whenever it reads ConnectionEntries, which lets the
            // reload and edit code change the collection from pool threads as long as they hold
            // the same lock.
            ExecuteOnUiThread(
                () =>
                {
                    BindingOperations.EnableCollectionSynchronization(ConnectionEntries, _connectionEntriesLock);
                },
                DispatcherPriority.Normal);

            // Read here and again at the end of LoadSettingsAsync, so the flag follows the feature
            // manager at each resume and each save.
            IsReadOnlyMode = ViewFeatureManager.Instance.IsReadonlyMode;
        }

        #endregion Constructor


        /// <summary>
        /// Declared after the constructor, but field initialisers run before the constructor body,
        /// so the object already exists when the constructor hands it to WPF. Every access to
        /// ConnectionEntries in this class happens inside a lock on this object.
        /// </summary>
        private readonly object _connectionEntriesLock = new object();


        #region Events

        /// <summary>
        /// The event that is called when the user presses the settings close button.
        /// </summary>
        public event Action? SettingsCloseButtonPressed;

        #endregion Events


        #region Public Properties

        /// <summary>
        /// Property for a flag that indicates whether the view is currently in readonly mode.
        /// </summary>
        public bool IsReadOnlyMode
        {
            get => _backingFieldIsReadOnlyMode;
            private set => SetBackingField(ref _backingFieldIsReadOnlyMode, value);
        }
        private bool _backingFieldIsReadOnlyMode;

        /// <summary>
        /// Property for language drop-down.
        /// </summary>
        public LocalizedItem<Language> SelectedLanguage
        {
            get => _backingFieldSelectedLanguage;
            set
            {
                // Reference comparison: a different LocalizedItem instance for the same language
                // still counts as a change. LoadSettingsAsync rebuilds AvailableLanguages and then
                // picks SelectedLanguage from that new list, so the selection refers to an item of
                // the current list.
                if (ReferenceEquals(_backingFieldSelectedLanguage, value))
                {
                    return;
                }

                _backingFieldSelectedLanguage = value;
                RaisePropertyChanged(nameof(SelectedLanguage));
            }
        }
        private LocalizedItem<Language> _backingFieldSelectedLanguage;


        /// <summary>
        /// A list of languages currently available in the system.
        /// </summary>
        public IList<LocalizedItem<Language>> AvailableLanguages
        {
            get => _backingFieldAvailableLanguages;
            private set
            {
                // Equals on two lists compares references, so each fresh list from
                // GetLocalizedLanguageList raises the notification.
                if (Equals(_backingFieldAvailableLanguages, value))
                    return;

                _backingFieldAvailableLanguages = value;
                RaisePropertyChanged(nameof(AvailableLanguages));
            }
        }
        /// <summary>
        /// Starts as an empty list rather than null, so bindings have something to show before the
        /// first LoadSettingsAsync.
        /// </summary>
        private IList<LocalizedItem<Language>> _backingFieldAvailableLanguages = new List<LocalizedItem<Language>>(0);


        /// <summary>
        /// Property for a flag that indicates whether the language can be changed.
        /// </summary>
        public bool IsLanguageChangeable
        {
            get => this._backingFieldIsLanguageChangeable;
            private set
            {
                // Set from LoadSettingsAsync and from the model's LanguageChangeableFlagChanged
                // event while the view is resumed.
                if (_backingFieldIsLanguageChangeable == value)
                {
                    return;
                }

                _backingFieldIsLanguageChangeable = value;
                RaisePropertyChanged(nameof(IsLanguageChangeable));
            }
        }
        private bool _backingFieldIsLanguageChangeable;


        /// <summary>
        /// The log files directory.
        /// </summary>
        public string LogFilesDirectory
        {
            get => _backingFieldLogFilesDirectory;
            set
            {
                if (_backingFieldLogFilesDirectory == value)
                {
                    return;
                }

                // Only the full-path form that TryGetFullPath returns is stored; if that call
                // fails, the old directory stays. The notification is raised either way, so a
                // bound text box is reset to the stored path when the input is rejected.
                if (SettingsModel.TryGetFullPath(value, out string dir))
                {
                    _backingFieldLogFilesDirectory = dir;
                }

                RaisePropertyChanged(nameof(LogFilesDirectory));
            }
        }
        /// <summary>
        /// Null until LoadSettingsAsync copies the stored directory in.
        /// </summary>
        private string _backingFieldLogFilesDirectory;

        /// <summary>
        /// The default trend export directory.
        /// </summary>
        public string DefaultTrendExportDirectory
        {
            get => _backingFieldDefaultTrendExportDirectory;
            set
            {
                if (_backingFieldDefaultTrendExportDirectory == value)
                {
                    return;
                }

                // Same normalisation as LogFilesDirectory: a rejected path keeps the old value,
                // and the notification is still raised so the view re-reads it.
                if (SettingsModel.TryGetFullPath(value, out string dir))
                {
                    _backingFieldDefaultTrendExportDirectory = dir;
                }

                RaisePropertyChanged(nameof(DefaultTrendExportDirectory));
            }
        }
        private string _backingFieldDefaultTrendExportDirectory;

        /// <summary>
        /// The default error log export directory.
        /// </summary>
        public string DefaultErrorLogsExportDirectory
        {
            get => _backingFieldDefaultErrorLogsExportDirectory;
            set
            {
                if (_backingFieldDefaultErrorLogsExportDirectory == value)
                {
                    return;
                }

                // Same full-path normalisation and rejection behaviour as the other directory
                // properties.
                if (SettingsModel.TryGetFullPath(value, out string dir))
                {
                    _backingFieldDefaultErrorLogsExportDirectory = dir;
                }

                RaisePropertyChanged(nameof(DefaultErrorLogsExportDirectory));
            }

        }
        private string _backingFieldDefaultErrorLogsExportDirectory;

        /// <summary>
        /// The default system configuration export directory.
        /// </summary>
        public string DefaultSystemConfigurationExportDirectory
        {
            get => _backingFieldDefaultSystemConfigurationExportDirectory;
            set
            {
                if (_backingFieldDefaultSystemConfigurationExportDirectory == value)
                {
                    return;
                }

                // Same full-path normalisation and rejection behaviour as the other directory
                // properties.
                if (SettingsModel.TryGetFullPath(value, out string dir))
                {
                    _backingFieldDefaultSystemConfigurationExportDirectory = dir;
                }

                RaisePropertyChanged(nameof(DefaultSystemConfigurationExportDirectory));
            }

        }
        private string _backingFieldDefaultSystemConfigurationExportDirectory;

        /// <summary>
        /// The file naming pattern for exports.
        /// </summary>
        public string FileNamingPattern
        {
            get => _backingFieldFileNamingPattern;
            set
            {
                // Only allow valid file name patterns (or none)
                if (string.IsNullOrWhiteSpace(value))
                {
                    // Blank input is replaced by this default pattern and notified even when the
                    // pattern was already the default, so a cleared text box is refilled.
                    _backingFieldFileNamingPattern = "$BOILER_PNR$_$DT$";
                }
                else
                {
                    // Non-blank values are stored unchanged; the blank test above is the only
                    // check applied.
                    if (Equals(_backingFieldFileNamingPattern, value))
                        return;

                    _backingFieldFileNamingPattern = value;
                }

                RaisePropertyChanged(nameof(FileNamingPattern));
            }
        }
        /// <summary>
        /// Starts empty; the first assignment in LoadSettingsAsync either copies the stored pattern
        /// or, if that is blank, puts the default in.
        /// </summary>
        private string _backingFieldFileNamingPattern = string.Empty;


        /// <summary>
        /// The default directory for selecting trend/visu configurations.
        /// </summary>
        public string TrendConfigurationsDirectory
        {
            get => _backingFieldTrendConfigurationsDirectory;
            set
            {
                if (_backingFieldTrendConfigurationsDirectory == value)
                {
                    return;
                }

                // Same full-path normalisation and rejection behaviour as the other directory
                // properties.
                if (SettingsModel.TryGetFullPath(value, out string dir))
                {
                    _backingFieldTrendConfigurationsDirectory = dir;
                }

                RaisePropertyChanged(nameof(TrendConfigurationsDirectory));
            }
        }
        private string _backingFieldTrendConfigurationsDirectory;

        /// <summary>
        /// The default directory for trend auto export functionality.
        /// </summary>
        public string TrendAutoExportDirectory
        {
            get => _backingFieldTrendAutoExportDirectory;
            set
            {
                if (_backingFieldTrendAutoExportDirectory == value)
                {
                    return;
                }

                // Same full-path normalisation and rejection behaviour as the other directory
                // properties.
                if (SettingsModel.TryGetFullPath(value, out string dir))
                {
                    _backingFieldTrendAutoExportDirectory = dir;
                }

                RaisePropertyChanged(nameof(TrendAutoExportDirectory));
            }
        }
        private string _backingFieldTrendAutoExportDirectory;


        /// <summary>
        /// The trend cache maximum age in hours.
        /// </summary>
        public double TrendMaxCacheAge { get; set; }


        /// <summary>
        /// The trend cache maximum age as minutes.
        /// </summary>
        public double TrendMaxCacheAgeInMinutes
        {
            // Minutes view of TrendMaxCacheAge for binding: 2 hours read as 120 minutes, and
            // entering 90 minutes stores 1.5 hours.
            get { return TrendMaxCacheAge * 60; }                              // Value is saved in HOURS
            set { TrendMaxCacheAge = value / 60; }      // Incoming value is MINUTES, convert to hours
        }

        /// <summary>
        /// The trend cache maximum size in MB.
        /// </summary>
        public double TrendMaxCacheSizeMb { get; set; }


        /// <summary>
        /// Flag if the auto export for error events is enabled.
        /// </summary>
        public bool IsTrendAutoExportOnErrorEnabled
        {
            get { return this._isTrendAutoExportOnErrorEnabled; }
            set
            {
                if (this._isTrendAutoExportOnErrorEnabled == value)
                {
                    return;
                }

                this._isTrendAutoExportOnErrorEnabled = value;
                RaisePropertyChanged(nameof(IsTrendAutoExportOnErrorEnabled));
            }
        }
        private bool _isTrendAutoExportOnErrorEnabled;


        /// <summary>
        /// The time window in minutes for data collection before an event.
        /// </summary>
        public double TrendAutoExportOnErrorIncludeBefore
        {
            get => this._trendAutoExportOnErrorIncludeBefore;
            set
            {
                // Changes smaller than half a minute are ignored. The tolerance check runs before
                // the clamp: from 0, setting -5 passes the check and is clamped to 0, while
                // setting -0.3 is dropped by the check. Either way, a negative value is never
                // stored.
                if (Math.Abs(this._trendAutoExportOnErrorIncludeBefore - value) < 0.5)
                {
                    return;
                }

                if (value < 0)
                {
                    value = 0;
                }

                this._trendAutoExportOnErrorIncludeBefore = value;
                RaisePropertyChanged(nameof(TrendAutoExportOnErrorIncludeBefore));
            }
        }
        private double _trendAutoExportOnErrorIncludeBefore;

        /// <summary>
        /// The time window in minutes for data collection after an event.
        /// </summary>
        public double TrendAutoExportOnErrorIncludeAfter
        {
            get => this._trendAutoExportOnErrorIncludeAfter;
            set
            {
                // Same half-minute tolerance and clamp to zero as
                // TrendAutoExportOnErrorIncludeBefore; SaveAsync turns it into a TimeSpan with
                // TimeSpan.FromMinutes, so 2.5 becomes two and a half minutes.
                if (Math.Abs(this._trendAutoExportOnErrorIncludeAfter - value) < 0.5)
                {
                    return;
                }

                if (value < 0)
                {
                    value = 0;
                }

                this._trendAutoExportOnErrorIncludeAfter = value;
                RaisePropertyChanged(nameof(TrendAutoExportOnErrorIncludeAfter));
            }
        }
        private double _trendAutoExportOnErrorIncludeAfter;


        /// <summary>
        /// The interval in seconds in which the auto export will happen.
        /// </summary>
        public double AutoExportIntervalInSeconds { get; set; }


        /// <summary>
        /// Public property for binding the length of the interval of the horizontal axis collection.
        /// </summary>
        public double TrendAxisIntervalHorizontal
        {
            // The zoom interval in its real units, written back to
            // TrendSystemSettings.HorizontalAxisIntervalLength on save. The slider's starting
            // position comes from TrendAxisIntervalHorizontalInitialSliderValue instead.
            get => _trendAxisIntervalHorizontal;
            set => SetBackingField(ref _trendAxisIntervalHorizontal, value);
        }

        /// <summary>
        /// Internal property for initial value only.
        /// </summary>
        private double _trendAxisIntervalHorizontal = SettingsViewModel.TREND_AXIS_HORIZONTAL_INTERVAL_DEFAULT;

        /// <summary>
        /// Public property for binding the length of the interval of the horizontal axis collection.
        /// </summary>
        public double TrendAxisIntervalHorizontalInitialSliderValue
        {
            get => _trendAxisIntervalHorizontalInitialSliderValue;
            private set
            {
                // Please note the reversed slider direction here.
                double reversedSliderValue = TREND_AXIS_HORIZONTAL_INTERVAL_MAXIMUM - value + TREND_AXIS_HORIZONTAL_INTERVAL_MINIMUM;
                // The setter takes an axis value, not a slider position, and stores the mirrored
                // position: a stored interval of 100 gives 400 - 100 + 55 = 355, and the ends 55
                // and 400 swap. The getter returns that position unchanged, so reading and then
                // writing this property do not give back the same value.
                SetBackingField(ref _trendAxisIntervalHorizontalInitialSliderValue, reversedSliderValue);
            }
        }

        /// <summary>
        /// Internal property for initial value only.
        /// </summary>
        private double _trendAxisIntervalHorizontalInitialSliderValue = SettingsViewModel.TREND_AXIS_HORIZONTAL_INTERVAL_DEFAULT;

        /// <summary>
        /// Public property for binding the length of the interval of the vertical axis collection.
        /// </summary>
        public double TrendAxisIntervalVertical
        {
            // Vertical counterpart of TrendAxisIntervalHorizontal, saved to
            // VerticalAxisIntervalLength.
            get => _trendAxisIntervalVertical;
            set => SetBackingField(ref _trendAxisIntervalVertical, value);
        }

        /// <summary>
        /// Internal property for initial value only.
        /// </summary>
        private double _trendAxisIntervalVertical = SettingsViewModel.TREND_AXIS_VERTICAL_INTERVAL_DEFAULT;

        /// <summary>
        /// The value that should be set as default value for the trend vertical axis slider.
        /// Please note that the slider-direction (top => minimum) does not correspond with the actual value (top => maximum).
        /// </summary>
        public double TrendAxisIntervalVerticalInitialSliderValue
        {
            get => _trendAxisIntervalVerticalInitialSliderValue;
            private set
            {
                // Please note the reversed slider direction here.
                double reversedSliderValue = TREND_AXIS_VERTICAL_INTERVAL_MAXIMUM - value + TREND_AXIS_VERTICAL_INTERVAL_MINIMUM;
                // Mirrors the value with the vertical bounds: an interval of 60 gives 300 - 60 +
                // 10 = 250, and 10 and 300 swap ends.
                SetBackingField(ref _trendAxisIntervalVerticalInitialSliderValue, reversedSliderValue);
            }
        }

        /// <summary>
        /// Internal property for initial value only.
        /// </summary>
        private double _trendAxisIntervalVerticalInitialSliderValue = SettingsViewModel.TREND_AXIS_VERTICAL_INTERVAL_DEFAULT;


        /// <summary>
        /// Public property for binding the flag whether the mail notification service is enabled.
        /// </summary>
        public bool IsMailNotificationServiceEnabled { get; set; }


        /// <summary>
        /// Mail notification timespan start.
        /// </summary>
        public DateTime MailNotificationWindowStart
        {
            get => _backingFieldMailNotificationWindowStart;
            set
            {
                if (_backingFieldMailNotificationWindowStart == value)
                    return;

                _backingFieldMailNotificationWindowStart = value;
                RaisePropertyChanged(nameof(MailNotificationWindowStart));

                // Correct end date if needed
                if (_backingFieldMailNotificationWindowStart > MailNotificationWindowEnd)
                {
                    // Goes through the End setter, which raises its own notification and leaves
                    // the start alone because the new end is later. Example: with the end at
                    // 08:00, setting the start to 09:00 moves the end to 10:00. A start of 23:30
                    // moves the end to 00:30 on the following day, and SaveAsync keeps only its
                    // time of day.
                    MailNotificationWindowEnd = _backingFieldMailNotificationWindowStart.AddHours(1.0);
                }
            }
        }
        private DateTime _backingFieldMailNotificationWindowStart;

        /// <summary>
        /// Mail notification timespan end.
        /// </summary>
        public DateTime MailNotificationWindowEnd
        {
            get => _backingFieldMailNotificationWindowEnd;
            set
            {
                if (_backingFieldMailNotificationWindowEnd == value)
                    return;

                _backingFieldMailNotificationWindowEnd = value;
                RaisePropertyChanged(nameof(MailNotificationWindowEnd));

                // Correct start date if needed
                if (_backingFieldMailNotificationWindowEnd < _backingFieldMailNotificationWindowStart)
                {
                    // Writes the start field directly instead of going through the Start setter,
                    // so no second correction runs, and raises the notification by hand. Example:
                    // with the start at 09:00, setting the end to 08:00 moves the start to 07:00.
                    _backingFieldMailNotificationWindowStart = _backingFieldMailNotificationWindowEnd.AddHours(-1.0);
                    RaisePropertyChanged(nameof(MailNotificationWindowStart));
                }
            }
        }
        private DateTime _backingFieldMailNotificationWindowEnd;

        /// <summary>
        /// Public property for binding smtp notification mode.
        /// </summary>
        public TimespanBehaviour MailNotificationMode { get; set; }

        /// <summary>
        /// Public property for binding smtp sender.
        /// </summary>
        public string? SmtpSenderName { get; set; }

        /// <summary>
        /// Public property for binding smtp sender address.
        /// </summary>
        public string? SmtpSenderAddress { get; set; }

        /// <summary>
        /// Public property for binding smtp server.
        /// </summary>
        public string? SmtpServer { get; set; }

        /// <summary>
        /// Public property for binding smtp server port.
        /// </summary>
        public string? SmtpServerPort { get; set; }

        /// <summary>
        /// Public property for binding smtp user name.
        /// </summary>
        public string? SmtpUserName { get; set; }

        /// <summary>
        /// Public property for binding smtp user password.
        /// </summary>
        public SecureString? SmtpPassword { get; set; }

        /// <summary>
        /// Public property for binding mail recipients 1-5.
        /// </summary>
        public string? MailNotificationRecipient1 { get; set; }
        /// <summary>
        /// The five recipients are always handled as a block. The test mail and SaveAsync both pass
        /// all five values in this order, empty or null ones included, and LoadSettingsAsync fills
        /// them by index from the stored list.
        /// </summary>
        public string? MailNotificationRecipient2 { get; set; }
        public string? MailNotificationRecipient3 { get; set; }
        public string? MailNotificationRecipient4 { get; set; }
        public string? MailNotificationRecipient5 { get; set; }

        /// <summary>
        /// Property for the test email result.
        /// </summary>
        public bool? TestEmailResult
        {
            get => _backingFieldTestEmailResult;
            set
            {
                if (_backingFieldTestEmailResult == value)
                    return;

                _backingFieldTestEmailResult = value;
                // Null (test running) and true both clear the error text, while false keeps it.
                // This is why the test command sets the result to false before it writes the
                // message.
                if (_backingFieldTestEmailResult != false)
                    TestEmailResultErrorMessage = string.Empty;

                RaisePropertyChanged(nameof(TestEmailResult));
            }
        }
        private bool? _backingFieldTestEmailResult;

        /// <summary>
        /// An error message belonging to a failed test email sent.
        /// </summary>
        public string TestEmailResultErrorMessage
        {
            get => _backingFieldTestEmailResultErrorMessage;
            set
            {
                if (_backingFieldTestEmailResultErrorMessage == value)
                    return;

                _backingFieldTestEmailResultErrorMessage = value;
                RaisePropertyChanged(nameof(TestEmailResultErrorMessage));
            }
        }
        private string _backingFieldTestEmailResultErrorMessage = string.Empty;

        /// <summary>
        /// Public property for FTP-Client path.
        /// </summary>
        public string FtpClientPath
        {
            get => this._backingFieldFtpClientPath;
            set
            {
                if (this._backingFieldFtpClientPath == value)
                {
                    return;
                }

                // Stored exactly as entered; unlike the directory properties, no full-path
                // normalisation happens here.
                this._backingFieldFtpClientPath = value;
                this.RaisePropertyChanged(nameof(FtpClientPath));
            }
        }
        private string _backingFieldFtpClientPath;

        /// <summary>
        /// Public property for VNC-Viewer path.
        /// </summary>
        public string VncViewerPath
        {
            get => this._backingFieldVncViewerPath;
            set
            {
                if (this._backingFieldVncViewerPath == value)
                {
                    return;
                }

                // Stored exactly as entered, the same way as FtpClientPath.
                this._backingFieldVncViewerPath = value;
                this.RaisePropertyChanged(nameof(VncViewerPath));
            }
        }
        private string _backingFieldVncViewerPath;

        /// <summary>
        /// True if video stream feature is enabled and should be used.
        /// </summary>
        public bool IsVideoStreamsFeatureEnabled
        {
            get => this._backingFieldIsVideoStreamFeatureEnabled;
            set => this.SetBackingField(ref this._backingFieldIsVideoStreamFeatureEnabled, value);
        }
        private bool _backingFieldIsVideoStreamFeatureEnabled;

        /// <summary>
        /// True when the OPC-UA server shall be active.
        /// </summary>
        public bool IsOpcUaServerEnabled
        {
            get => _isOpcUaServerEnabled;
            set
            {
                if (_isOpcUaServerEnabled == value)
                {
                    return;
                }

                _isOpcUaServerEnabled = value;
                RaisePropertyChanged(nameof(IsOpcUaServerEnabled));
            }
        }
        private bool _isOpcUaServerEnabled;

        /// <summary>
        /// The port on which the OPC-UA server shall be bound.
        /// </summary>
        public int OpcUaServerPort
        {
            get => _opcUaServerPort;
            set
            {
                if (_opcUaServerPort == value)
                {
                    return;
                }

                _opcUaServerPort = value;
                RaisePropertyChanged(nameof(OpcUaServerPort));
                // OpcUaServerUrl is computed from the port, so its notification is raised here as
                // well; otherwise a bound URL would keep showing the old port.
                RaisePropertyChanged(nameof(OpcUaServerUrl));
            }
        }
        private int _opcUaServerPort;

        /// <summary>
        /// The endpoint of the server instance.
        /// </summary>
        public string OpcUaServerUrl
        {
            get
            {
                // Rebuilt on every read from the current port and a fixed suffix. The address text
                // is produced by the OPC UA plugin manager, which is resolved from the container
                // at that moment; nothing is cached.
                OpcServerAddressSettings settings = new OpcServerAddressSettings()
                {
                    ServerPort = this.OpcUaServerPort,
                    UrlSuffix = "visu"
                };
                return SimpleIoc.Default.GetInstance<IOpcUaPluginManager>().GetServerUrl(settings);
            }
        }

        /// <summary>
        /// The username required to access the OPC-UA server.
        /// </summary>
        public string OpcUaServerUsername
        {
            get => _opcUaServerUsername;
            set
            {
                if (_opcUaServerUsername == value)
                {
                    return;
                }

                _opcUaServerUsername = value;
                RaisePropertyChanged(nameof(OpcUaServerUsername));
            }
        }
        private string _opcUaServerUsername;

        /// <summary>
        /// The password required to access the OPC-UA server.
        /// </summary>
        public SecureString OpcUaServerPassword
        {
            get => _opcUaServerPassword;
            set
            {
                // SecureString is compared by reference, so assigning any new instance counts as a
                // change.
                if (_opcUaServerPassword == value)
                {
                    return;
                }

                _opcUaServerPassword = value;
                RaisePropertyChanged(nameof(OpcUaServerPassword));
            }
        }
        private SecureString _opcUaServerPassword;


        /// <summary>
        /// All the connection entries (e.g. in history or favorites).
        /// </summary>
        public RangedObservableCollection<ConnectionEntryViewModel> ConnectionEntries { get; } = new RangedObservableCollection<ConnectionEntryViewModel>();


        /// <summary>
        /// Property for a flag that indicates whether a reload of the connections is currently active.
        /// </summary>
        public bool IsReloadingConnectionEntries
        {
            get => _backingFieldIsReloadingConnectionEntries;
            // True from the moment the reload command starts until the background reload ends,
            // including when the reload fails.
            private set => SetBackingField(ref _backingFieldIsReloadingConnectionEntries, value);
        }
        private bool _backingFieldIsReloadingConnectionEntries;


        /// <summary>
        /// The path to the .lic file currently in use.
        /// </summary>
        public string LicenseFilePath
        {
            get => _licenseFilePath;
            set
            {
                // In this class only OpenLicenseFileDialogCommand sets this. SaveAsync asks the
                // temporary handler to store its license only when the path is not blank.
                if (_licenseFilePath == value)
                    return;

                _licenseFilePath = value;
                RaisePropertyChanged(nameof(LicenseFilePath));
            }
        }
        private string _licenseFilePath;

        /// <summary>
        /// The message that should be displayed below the license file box to the user.
        /// </summary>
        public string LicenseInfoMessage
        {
            get => _backingFieldLicenseInfoMessage;
            private set
            {
                // Written only by UpdateLicenseProperties; for an unhandled result the previous
                // text stays.
                if (_backingFieldLicenseInfoMessage == value)
                    return;

                _backingFieldLicenseInfoMessage = value;
                RaisePropertyChanged(nameof(LicenseInfoMessage));
            }
        }
        private string _backingFieldLicenseInfoMessage;

        /// <summary>
        /// The severity of the message to the user.
        /// </summary>
        public Severity LicenseInfoMessageSeverity
        {
            get => _backingFieldLicenseInfoMessageSeverity;
            set
            {
                if (_backingFieldLicenseInfoMessageSeverity == value)
                    return;

                _backingFieldLicenseInfoMessageSeverity = value;
                RaisePropertyChanged(nameof(LicenseInfoMessageSeverity));
            }
        }
        /// <summary>
        /// Warning until the first license check replaces it.
        /// </summary>
        private Severity _backingFieldLicenseInfoMessageSeverity = Severity.Warning;


        /// <summary>
        /// The currently loaded license handler.
        /// </summary>
        public ISoftwareLicenseHandler SoftwareLicenseHandler => this._tempSoftwareLicenseHandler;


        /// <summary>
        /// Text containing the current application version.
        /// </summary>
        public static string ApplicationVersionString => "Version " + System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3);


        /// <summary>
        /// All the other software licenses that are utilized in this application.
        /// </summary>
        public IReadOnlyList<ThirdPartySoftwareLicense> ThirdPartySoftwareLicenses { get; private set; }


        /// <summary>
        /// The command is created lazily on first access through ??=, so every later read returns
        /// the same instance; all commands below follow this pattern. The dialog opens at the
        /// current directory, and a confirmed choice goes through the LogFilesDirectory setter and
        /// its full-path normalisation.
        /// </summary>
        public IAsyncCommand SelectLogFilesDirectoryDialogCommand => _backingFieldSelectLogFilesDirectoryDialogCommand ??= new AsyncCommand(
            () =>
            {
                using var folderDialog = new FolderBrowserDialog
                {
                    ShowNewFolderButton = true,
                    SelectedPath = LogFilesDirectory
                };

                // Cancelling the dialog leaves the directory unchanged.
                if (folderDialog.ShowDialogCentered() == DialogResult.OK)
                {
                    LogFilesDirectory = folderDialog.SelectedPath;
                }
            }, this
        );

        private IAsyncCommand _backingFieldSelectLogFilesDirectoryDialogCommand;


        /// <summary>
        /// Property for the command to select the default directory for error log export.
        /// </summary>
        public IAsyncCommand SelectErrorLogsExportDirectoryDialogCommand => _backingFieldSelectErrorLogsExportDirectoryDialogCommand ??= new AsyncCommand(
            () =>
            {
                // Same flow as the log directory command, targeting the error log export
                // directory.
                var folderDialog = new FolderBrowserDialog
                {
                    ShowNewFolderButton = true,
                    SelectedPath = DefaultErrorLogsExportDirectory
                };

                if (folderDialog.ShowDialogCentered() == DialogResult.OK)
                {
                    DefaultErrorLogsExportDirectory = folderDialog.SelectedPath;
                }
            }, this
        );
        private IAsyncCommand _backingFieldSelectErrorLogsExportDirectoryDialogCommand;


        /// <summary>
        /// Property for the command to select the default directory for system configuration export.
        /// </summary>
        public IAsyncCommand SelectSystemConfigurationExportDirectoryDialogCommand => _backingFieldSelectSystemConfigurationExportDirectoryDialogCommand ??= new AsyncCommand(
            () =>
            {
                // Same flow as the log directory command, targeting the system configuration
                // export directory.
                var folderDialog = new FolderBrowserDialog
                {
                    ShowNewFolderButton = true,
                    SelectedPath = DefaultSystemConfigurationExportDirectory
                };

                if (folderDialog.ShowDialogCentered() == DialogResult.OK)
                {
                    DefaultSystemConfigurationExportDirectory = folderDialog.SelectedPath;
                }
            }, this
        );
        private IAsyncCommand _backingFieldSelectSystemConfigurationExportDirectoryDialogCommand;


        /// <summary>
        /// Property for the command to select the default trend export directory.
        /// </summary>
        public IAsyncCommand SelectTrendExportDirectoryDialogCommand => _backingFieldSelectTrendExportDirectoryDialogCommand ??= new AsyncCommand(
            () =>
            {
                // Same flow as the log directory command, targeting the trend export directory.
                var folderDialog = new FolderBrowserDialog
                {
                    ShowNewFolderButton = true,
                    SelectedPath = DefaultTrendExportDirectory
                };

                if (folderDialog.ShowDialogCentered() == DialogResult.OK)
                {
                    DefaultTrendExportDirectory = folderDialog.SelectedPath;
                }
            }, this
        );
        private IAsyncCommand _backingFieldSelectTrendExportDirectoryDialogCommand;


        /// <summary>
        /// Property for the command to select the default trend and visu configuration directory.
        /// </summary>
        public IAsyncCommand SelectTrendConfigurationsDirectoryDialogCommand => _backingFieldSelectTrendConfigurationsDirectoryDialogCommand ??= new AsyncCommand(
            () =>
            {
                // Same flow as the log directory command, targeting the trend and visu
                // configuration directory.
                var folderDialog = new FolderBrowserDialog
                {
                    ShowNewFolderButton = true,
                    SelectedPath = TrendConfigurationsDirectory
                };

                if (folderDialog.ShowDialogCentered() == DialogResult.OK)
                {
                    TrendConfigurationsDirectory = folderDialog.SelectedPath;
                }
            }, this
        );
        private IAsyncCommand _backingFieldSelectTrendConfigurationsDirectoryDialogCommand;


        /// <summary>
        /// Property for the command to select the trend auto export directory.
        /// </summary>
        public IAsyncCommand SelectTrendAutoExportDirectoryDialogCommand => _backingFieldSelectTrendAutoExportDirectoryDialogCommand ??= new AsyncCommand(
            () =>
            {
                // Same flow as the log directory command, targeting the trend auto export
                // directory.
                var folderDialog = new FolderBrowserDialog
                {
                    ShowNewFolderButton = true,
                    SelectedPath = TrendAutoExportDirectory
                };

                if (folderDialog.ShowDialogCentered() == DialogResult.OK)
                {
                    TrendAutoExportDirectory = folderDialog.SelectedPath;
                }
            }, this
        );
        private IAsyncCommand _backingFieldSelectTrendAutoExportDirectoryDialogCommand;

        /// <summary>
        /// Property for the command that starts the test-email-sent action for when the user wants to test the SMTP server connection.
        /// </summary>
        public IAsyncCommand TestSmtpServerConnectionCommand => _backingFieldTestSmtpServerConnectionCommand ??= new AsyncCommand(
            async () =>
            {
                // Only the command name is logged; no form values are written to the log.
                Logger.Info($"[{nameof(SettingsViewModel)}.{nameof(TestSmtpServerConnectionCommand)}]");

                // Null marks the test as running and, through the TestEmailResult setter, clears
                // any earlier error text.
                TestEmailResult = null;

                // The sender, server and port checks run in this order and stop at the first
                // failure. Each one puts its localised reason into the shared
                // EMAIL_TEST_RESULT_ERROR format.
                if (string.IsNullOrEmpty(SmtpSenderAddress))
                {
                    TestEmailResult = false;
                    string senderEmptyMessage = ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR_SENDER_EMPTY;
                    TestEmailResultErrorMessage = string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR, senderEmptyMessage);
                    return;
                }

                if (string.IsNullOrEmpty(SmtpServer))
                {
                    TestEmailResult = false;
                    string senderEmptyMessage = ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR_SMTP_SERVER_EMPTY;
                    TestEmailResultErrorMessage = string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR, senderEmptyMessage);
                    return;
                }

                // The port comes from a text box, so anything int.TryParse rejects, such as an
                // empty string or 25a, ends the test here. Its numeric range is not checked at
                // this point.
                if (!int.TryParse(SmtpServerPort, out int port))
                {
                    TestEmailResult = false;
                    string portInvalidMessage = ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR_INVALID_PORT;
                    TestEmailResultErrorMessage = string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR, portInvalidMessage);
                    return;
                }

                // Uses the values currently in the form, not the saved settings, so a test can run
                // before saving. All five recipient slots are passed, empty ones included.
                var mailData = new MailData(
                    SmtpSenderName,
                    SmtpSenderAddress,
                    new List<string>(5)
                    {
                        MailNotificationRecipient1,
                        MailNotificationRecipient2,
                        MailNotificationRecipient3,
                        MailNotificationRecipient4,
                        MailNotificationRecipient5
                    },
                    ViewLocalizationManager.Instance.EMAIL_TEST_SUBJECT,
                    ViewLocalizationManager.Instance.EMAIL_TEST_BODY);

                // The password is turned into plain text only for this call through ToPlainString;
                // a null SecureString gives a null password.
                var smtpSettings = new SmtpServerInfo(SmtpServer, port)
                {
                    UserName = SmtpUserName,
                    Password = SmtpPassword?.ToPlainString()
                };
                (bool success, string message) = await _model
                    .SendTestMailAsync(mailData, smtpSettings, CancellationToken.None)
                    .ConfigureAwait(true);

                // ConfigureAwait(true) on the await above resumes on the captured context, so
                // these bound properties are set there. On failure, the model's message is wrapped
                // in the same error format as the local checks.
                TestEmailResult = success;
                if (!success)
                {
                    TestEmailResultErrorMessage = string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.EMAIL_TEST_RESULT_ERROR, message);
                }
            }, this);
        private IAsyncCommand _backingFieldTestSmtpServerConnectionCommand;


        /// <summary>
        /// Property for the command that opens the file explorer dialog to select the possible FTP-Client path.
        /// </summary>
        public IAsyncCommand SelectFtpClientPathDialogCommand => this._backingFieldSelectFtpClientPathDialogCommand ??= new AsyncCommand(
            () =>
            {
                // Offers .exe files first and all files second, with localised filter names.
                OpenFileDialog dlg = new OpenFileDialog
                {
                    Filter = $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_EXE_FILES} (.exe)|*.exe|{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES} (*.*)|*.*"
                };

                // Preparing the start location is best effort: any exception while deriving the
                // folder or file name is logged as a warning, and the dialog still opens with its
                // defaults.
                try
                {
                    // With no path yet, the dialog starts in the 32-bit Program Files folder;
                    // otherwise it starts in the folder of the current path with that file
                    // preselected.
                    if (string.IsNullOrWhiteSpace(this.FtpClientPath))
                    {
                        dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                    }
                    else
                    {
                        dlg.InitialDirectory = FileUtils.GetAbsolutePathOnly(this.FtpClientPath);
                        dlg.FileName = Path.GetFileName(this.FtpClientPath);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[{nameof(SelectFtpClientPathDialogCommand)}] Failed to set selected directory/file", ex);
                }

                if (dlg.ShowDialogCentered() == DialogResult.OK)
                {
                    // The chosen file is stored as picked and passes through no check beyond the
                    // dialog's filter.
                    this.FtpClientPath = dlg.FileName;
                }
            }, this
        );
        private IAsyncCommand _backingFieldSelectFtpClientPathDialogCommand;


        /// <summary>
        /// Property for the command that opens the file explorer dialog to select the possible VNC-Viewer path.
        /// </summary>
        public IAsyncCommand SelectVncClientPathDialogCommand => this._backingFieldSelectVncClientPathDialogCommand ??= new AsyncCommand(
            () =>
            {
                // Same flow as the FTP client command, storing the result into VncViewerPath.
                OpenFileDialog dlg = new OpenFileDialog
                {
                    Filter = $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_EXE_FILES} (.exe)|*.exe|{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES} (*.*)|*.*"
                };

                try
                {
                    if (string.IsNullOrWhiteSpace(this.VncViewerPath))
                    {
                        dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                    }
                    else
                    {
                        dlg.InitialDirectory = FileUtils.GetAbsolutePathOnly(this.VncViewerPath);
                        dlg.FileName = Path.GetFileName(this.VncViewerPath);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[{nameof(SelectVncClientPathDialogCommand)}] Failed to set selected directory/file", ex);
                }

                if (dlg.ShowDialogCentered() == DialogResult.OK)
                {
                    this.VncViewerPath = dlg.FileName;
                }
            }, this
        );
        private IAsyncCommand _backingFieldSelectVncClientPathDialogCommand;

        /// <summary>
        /// Property for a command that reloads the connection entries when the line up is not up-to-date anymore.
        /// </summary>
        public IAsyncCommand ReloadConnectionEntriesCommand => this._backingFieldReloadConnectionEntriesCommand ??= new AsyncCommand(
            () =>
            {
                // Set before the background work starts, so the view shows the busy state at once.
                IsReloadingConnectionEntries = true;

                // The reload runs on the thread pool and is not awaited. The command returns
                // Task.CompletedTask immediately, so its own execution ends before the reload
                // does. FireAndForgetSafeAsync receives this view model along with the task.
                TaskUtilities.FireAndForgetSafeAsync(
                    Task.Run(
                        async () =>
                        {
                            try
                            {
                                await ReloadConnectionEntriesAsync().ConfigureAwait(false);
                            }
                            finally
                            {
                                // In finally so the flag is cleared even when the reload throws;
                                // this assignment runs on a pool thread.
                                IsReloadingConnectionEntries = false;
                            }
                        }), this);

                return Task.CompletedTask;
            }, this
        );
        private IAsyncCommand _backingFieldReloadConnectionEntriesCommand;


        /// <summary>
        /// Property for a command that opens the "connection entry edit" dialog with an entry.
        /// </summary>
        public IAsyncCommand<ConnectionEntryViewModel?> OpenConnectionEntryEditDialogCommand => this._backingFieldOpenConnectionEntryEditDialogCommand ??= new AsyncCommand<ConnectionEntryViewModel?>(
            async (entryViewModel) =>
            {
                // A null argument, or an entry without a ConnectionEntry, does nothing.
                if (entryViewModel?.ConnectionEntry == null)
                {
                    return;
                }

                var dialogVm = new ConnectionEntrySettingsDialogViewModel(entryViewModel.ConnectionEntry);
                // The dialog result decides what follows: Close refreshes every row with the same
                // cache key, Action1 removes this row, and any other result leaves the list as it
                // is.
                DialogResult result = await DialogController.ShowDialogAsync(dialogVm);

                // Refresh ConnectionEntryViewModels
                if (result == DialogResult.Close)
                {
                    await Task.Run(
                        () =>
                        {
                            // Several rows can share a cache key, so every match is reloaded, not
                            // only the row that was edited.
                            CacheKey editedCacheKey = entryViewModel.ConnectionEntry.CacheKey;

                            // Runs on a pool thread while holding the same lock WPF uses for
                            // ConnectionEntries, so the enumeration cannot overlap a ReplaceRange
                            // or Remove done elsewhere in this class.
                            lock (_connectionEntriesLock)
                            {
                                // Identify affected connections and reload their entry
                                foreach (ConnectionEntryViewModel connectionEntry in ConnectionEntries)
                                {
                                    if (connectionEntry.ConnectionEntry.CacheKey == editedCacheKey)
                                    {
                                        connectionEntry.ReloadConnectionEntry();
                                    }
                                }
                            }
                        });
                }
                // Remove ConnectionEntryViewModel from list
                else if (result == DialogResult.Action1)
                {
                    // Removes only this view model instance; other rows with the same cache key
                    // stay.
                    lock (_connectionEntriesLock)
                    {
                        ConnectionEntries.Remove(entryViewModel);
                    }
                }
            }, this
        );
        private IAsyncCommand<ConnectionEntryViewModel?> _backingFieldOpenConnectionEntryEditDialogCommand;


        /// <summary>
        /// The command for opening the license file dialog.
        /// </summary>
        public IAsyncCommand OpenLicenseFileDialogCommand => this._backingFieldOpenLicenseFileDialogCommand ??= new AsyncCommand(
            () =>
            {
                // The filter lists .lic files first, then all files.
                var ofd = new OpenFileDialog
                {
                    Filter = $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_LIC_FILES} (.lic)|*.lic|{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES} (*.*)|*.*"
                };

                if (ofd.ShowDialogCentered() == DialogResult.OK)
                {
                    // The path and the loaded license go only to the temporary handler; the
                    // application's handler stays unchanged until SaveAsync.
                    // UpdateLicenseProperties then shows the check result for the newly loaded
                    // file.
                    this.LicenseFilePath = ofd.FileName;
                    this._tempSoftwareLicenseHandler.LoadLicense(ofd.FileName);

                    UpdateLicenseProperties();
                }
            }, this
        );
        private IAsyncCommand _backingFieldOpenLicenseFileDialogCommand;


        /// <summary>
        /// Command for deleting the current license.
        /// </summary>
        public IAsyncCommand DeleteLicenseCommand => this._backingFieldDeleteLicenseCommand ??= new AsyncCommand(
            () =>
            {
                // Affects only the temporary handler; SaveAsync later reads that handler's flags
                // to decide whether the real license is deleted.
                this._tempSoftwareLicenseHandler.DeleteLicense();
                UpdateLicenseProperties();
            }, this
        );
        private IAsyncCommand _backingFieldDeleteLicenseCommand;

        /// <summary>
        /// Property for the command which saves all changed settings.
        /// </summary>
        public IAsyncCommand SaveCommand => _backingFieldSaveCommand ??= new AsyncCommand(
            async () =>
            {
                // The returned task completes only after SaveAsync has persisted the settings and
                // reloaded the form.
                await SaveAsync().ConfigureAwait(false);
            }, this
        );
        private IAsyncCommand _backingFieldSaveCommand;


        /// <summary>
        /// Property for the command that closes the settings.
        /// </summary>
        public IAsyncCommand ReturnCommand => _backingFieldReturnCommand ??= new AsyncCommand(
            () =>
            {
                // Only raises the event. Nothing is saved or discarded here, and on the next
                // resume LoadSettingsAsync overwrites unsaved edits with the stored values.
                this.SettingsCloseButtonPressed?.Invoke();
            }, this
        );
        private IAsyncCommand _backingFieldReturnCommand;


        /// <summary>
        /// The command for copying the current OPC-UA server URL onto the clip board.
        /// </summary>
        public IAsyncCommand CopyOpcUaServerUrlCommand => this._backingFieldCopyOpcUaServerUrlCommand ??= new AsyncCommand(
            () =>
            {
                // Clipboard.SetText can throw, for example when another process holds the
                // clipboard; the failure is only logged with its message.
                try
                {
                    Clipboard.SetText(this.OpcUaServerUrl);
                }
                catch (Exception ex)
                {
                    Logger.Error($"[{nameof(CopyOpcUaServerUrlCommand)}] Failed to set text on Clipboard: {ex.Message}");
                }
            }, this
        );
        private IAsyncCommand _backingFieldCopyOpcUaServerUrlCommand;

        #endregion Public Properties


        /// <summary>
        /// This method is called when this view model is navigated to
        /// and opened in a <see cref="NavigationViewContentPresenter"/>.
        /// </summary>
        public override async Task OnResumeAsync()
        {
            // The order matters: settings load first, then the language event is subscribed, then
            // the license state is checked on the thread pool without being awaited, so the page
            // is usable before that check finishes.
            LogOnResume();

            // Load all tab items
            await LoadSettingsAsync().ConfigureAwait(false);

            // Removed again in OnSuspendAsync; a second resume without a suspend in between would
            // attach the handler twice.
            _model.LanguageChangeableFlagChanged += SettingsModel_LanguageChangeableFlagChanged;

            // UpdateLicenseProperties runs on a pool thread and sets the bound license message
            // properties from there.
            TaskUtilities.FireAndForgetSafeAsync(Task.Run(UpdateLicenseProperties), this);
        }

        /// <summary>
        /// This method is called when this <see cref="INavigable"/> view model is left
        /// (opening view or dialog which overlays this view). This view model will remain
        /// in memory for later resume after the new view got closed.
        /// </summary>
        public override async Task OnSuspendAsync()
        {
            LogOnSuspend();

            _model.LanguageChangeableFlagChanged -= SettingsModel_LanguageChangeableFlagChanged;

            // Each row view model is suspended; the rows themselves stay in ConnectionEntries
            // until the next reload replaces them.
            await this.SuspendCurrentConnectionEntryViewModels();
        }


        /// <summary>
        /// This method loads all the settings into this view model (including own instances).
        /// </summary>
        private async Task LoadSettingsAsync()
        {
            // AppSettings is read once, and its nested settings objects are read from it directly.
            var appSettings = _model.AppSettings;

            // The language list and the selection are built on the UI thread. Because of
            // ConfigureAwait(false), the remaining assignments run on whatever thread the await
            // resumes on.
            await ExecuteOnUiThreadAsync(
                () =>
                {
                    //  Language
                    AvailableLanguages = GetLocalizedLanguageList();
                    // Must follow the AvailableLanguages assignment so that the selected item
                    // comes from the new list.
                    SelectedLanguage = GetSelectedLanguage(AvailableLanguages);
                }, DispatcherPriority.Normal).ConfigureAwait(false);

            // Taken from the model here; while resumed, later changes arrive through
            // SettingsModel_LanguageChangeableFlagChanged.
            IsLanguageChangeable = _model.IsLanguageChangeable;

            //  Files and directories
            LogFilesDirectory = appSettings.LogFilesDirectory;

            // Each directory goes through its setter, so stored values are normalised to full
            // paths, and a value TryGetFullPath rejects leaves the previous one in place.
            DefaultTrendExportDirectory = appSettings.TrendSystemSettings.DefaultTrendExportDirectory;
            DefaultErrorLogsExportDirectory = appSettings.DefaultErrorLogsExportDirectory;
            DefaultSystemConfigurationExportDirectory = appSettings.DefaultSystemConfigurationExportDirectory;
            // A blank stored pattern is replaced by the default here, so a following save writes
            // the default back.
            FileNamingPattern = appSettings.ExportFileNamePattern;

            var trendSystemSettings = appSettings.TrendSystemSettings;
            TrendConfigurationsDirectory = trendSystemSettings.DefaultTrendConfigurationsDirectory;
            TrendAutoExportDirectory = trendSystemSettings.AutoTrendExportDirectory;

            //  Trend Settings
            TrendMaxCacheAge = trendSystemSettings.TrendCacheMaxAge.TotalHours;
            // The cache age was converted to hours above; the size stays in MB.
            TrendMaxCacheSizeMb = trendSystemSettings.TrendCacheMaxSizeMb;

            //  Trend auto export
            IsTrendAutoExportOnErrorEnabled = trendSystemSettings.IsAutoExportOnErrorsEnabled;
            // TimeSpans become minutes and seconds for the form. TotalMinutes keeps fractions, so
            // 90 seconds load as 1.5.
            TrendAutoExportOnErrorIncludeBefore = trendSystemSettings.AutoExportOnErrorsIncludeBefore.TotalMinutes;
            TrendAutoExportOnErrorIncludeAfter = trendSystemSettings.AutoExportOnErrorsIncludeAfter.TotalMinutes;
            AutoExportIntervalInSeconds = appSettings.TrendSystemSettings.AutoExportInterval.TotalSeconds;

            //  Graph Zooming
            TrendAxisIntervalHorizontal = trendSystemSettings.HorizontalAxisIntervalLength;
            // The real interval and the slider position are both set from the stored length; the
            // second setter mirrors the length into the reversed slider scale.
            TrendAxisIntervalHorizontalInitialSliderValue = trendSystemSettings.HorizontalAxisIntervalLength;
            TrendAxisIntervalVertical = trendSystemSettings.VerticalAxisIntervalLength;
            TrendAxisIntervalVerticalInitialSliderValue = trendSystemSettings.VerticalAxisIntervalLength;

            //  Mailer settings
            IsMailNotificationServiceEnabled = appSettings.MailerSettings.IsActivated;
            // Times of day are put onto today's date so the pickers can bind to DateTime. The
            // start is set before the end, and the two setters correct each other. On a first load
            // with both fields at their initial values, a stored window of 22:00 to 06:00 first
            // pushes the end to 23:00; setting 06:00 then pulls the start back to 05:00, so the
            // form shows 05:00 to 06:00.
            MailNotificationWindowStart = DateTime.Today.Add(appSettings.MailerSettings.SmtpNotificationTimeframeBegin);
            MailNotificationWindowEnd = DateTime.Today.Add(appSettings.MailerSettings.SmtpNotificationTimeframeEnd);
            // Mapped through ConvertNotificationMode, so an unrecognised stored mode shows as
            // Immediately.
            MailNotificationMode = ConvertNotificationMode(appSettings.MailerSettings.SmtpNotificationMode);

            SmtpSenderName = appSettings.MailerSettings.SenderName;
            SmtpSenderAddress = appSettings.MailerSettings.SenderAddress;
            SmtpServer = appSettings.MailerSettings.SmtpServerNameOrIp;
            // The stored port is turned into text for the text box that the test command and
            // SaveAsync parse again.
            SmtpServerPort = appSettings.MailerSettings.SmtpPort.ToString() ?? "";
            SmtpUserName = appSettings.MailerSettings.SmtpUserName;
            // The stored SecureString instance itself is assigned, and SaveAsync writes back
            // whichever instance the form holds.
            SmtpPassword = appSettings.MailerSettings.SmtpUserPassword;

            // Expects the stored list to hold at least five entries; only the first five are
            // shown.
            var recipients = _model.AppSettings.MailerSettings.RecipientsList;
            MailNotificationRecipient1 = recipients[0];
            MailNotificationRecipient2 = recipients[1];
            MailNotificationRecipient3 = recipients[2];
            MailNotificationRecipient4 = recipients[3];
            MailNotificationRecipient5 = recipients[4];

            FtpClientPath = appSettings.ExternalToolsSettings.FTPClientPath;
            VncViewerPath = appSettings.ExternalToolsSettings.VNCViewerPath;
            IsVideoStreamsFeatureEnabled = appSettings.ExternalToolsSettings.IsVideoStreamsFeatureEnabled;

            IsOpcUaServerEnabled = appSettings.OpcUaSettings.IsOpcUaServerEnabled;
            OpcUaServerPort = appSettings.OpcUaSettings.OpcUaServerPort;
            OpcUaServerUsername = appSettings.OpcUaSettings.OpcUaServerUsername;
            OpcUaServerPassword = appSettings.OpcUaSettings.OpcUaServerPassword;

            // Fetched again from the model on every load.
            ThirdPartySoftwareLicenses = _model.GetThirdPartySoftwareLicenses();

            IsReadOnlyMode = ViewFeatureManager.Instance.IsReadonlyMode;
        }

        /// <summary>
        /// Store settings.
        /// </summary>
        private Task SaveAsync()
        {
            // The whole save runs on a pool thread, so dialogs are shown through IDialogController
            // and bound properties are updated from that thread. The steps run in a fixed order:
            // copy the form into AppSettings, warn about a smaller cache, check the SMTP address,
            // stage the license, persist with SaveSettings, apply the license to the real handler,
            // then reload the form from the saved settings.
            return Task.Run(
                async () =>
                {
                    // Changes are written into the model's AppSettings object in place; nothing is
                    // persisted until SaveSettings further down.
                    var appSettings = _model.AppSettings;

                    //  Language
                    appSettings.CultureSettings.UiCultureCode = SelectedLanguage.Get().ToLanguageCode();

                    //  Files and directories
                    appSettings.LogFilesDirectory = LogFilesDirectory;

                    appSettings.TrendSystemSettings.DefaultTrendExportDirectory = DefaultTrendExportDirectory;
                    appSettings.DefaultErrorLogsExportDirectory = DefaultErrorLogsExportDirectory;
                    appSettings.DefaultSystemConfigurationExportDirectory = DefaultSystemConfigurationExportDirectory;
                    appSettings.ExportFileNamePattern = FileNamingPattern;

                    appSettings.TrendSystemSettings.DefaultTrendConfigurationsDirectory = TrendConfigurationsDirectory;
                    appSettings.TrendSystemSettings.AutoTrendExportDirectory = TrendAutoExportDirectory;

                    //  Trend Settings
                    appSettings.TrendSystemSettings.TrendCacheMaxAge = TimeSpan.FromHours(TrendMaxCacheAge);
                    // The old limit is read before being overwritten so that a reduction can be
                    // detected. Example: 500 before and 200 now shows the hint dialog, while 200
                    // before and 500 now does not. The new value is already in AppSettings when
                    // the hint appears, and the save continues once the dialog is closed.
                    long currentTrendMaxCacheSizeMb = appSettings.TrendSystemSettings.TrendCacheMaxSizeMb;
                    appSettings.TrendSystemSettings.TrendCacheMaxSizeMb = Convert.ToInt64(TrendMaxCacheSizeMb);

                    if (TrendMaxCacheSizeMb < currentTrendMaxCacheSizeMb)
                    {
                        string title = ViewLocalizationManager.Instance.TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_TITLE;
                        string message = ViewLocalizationManager.Instance.TXT_SETTINGS_TAB_TREND_MAX_CACHE_HINT_DIAG_MSG;
                        var hintDialogViewModel = GenericDialogViewModel.FromWarning(title, message)
                                                                        .Build();

                        await SimpleIoc.Default.GetInstance<IDialogController>()
                            .ShowDialogAsync(hintDialogViewModel)
                            .ConfigureAwait(true);
                    }

                    //  Trend auto export
                    appSettings.TrendSystemSettings.IsAutoExportOnErrorsEnabled = IsTrendAutoExportOnErrorEnabled;
                    // Minutes and seconds from the form become TimeSpans again; the clamps in the
                    // setters keep the before and after windows from being negative.
                    appSettings.TrendSystemSettings.AutoExportOnErrorsIncludeBefore = TimeSpan.FromMinutes(TrendAutoExportOnErrorIncludeBefore);
                    appSettings.TrendSystemSettings.AutoExportOnErrorsIncludeAfter = TimeSpan.FromMinutes(TrendAutoExportOnErrorIncludeAfter);
                    appSettings.TrendSystemSettings.AutoExportInterval = TimeSpan.FromSeconds(AutoExportIntervalInSeconds);

                    //  Graph zooming
                    appSettings.TrendSystemSettings.HorizontalAxisIntervalLength = TrendAxisIntervalHorizontal;
                    appSettings.TrendSystemSettings.VerticalAxisIntervalLength = TrendAxisIntervalVertical;
                    // Re-derives the slider positions from the values just saved, so the sliders
                    // start at the saved zoom.
                    TrendAxisIntervalHorizontalInitialSliderValue = TrendAxisIntervalHorizontal;
                    TrendAxisIntervalVerticalInitialSliderValue = TrendAxisIntervalVertical;

                    //  Mailer settings
                    appSettings.MailerSettings.IsActivated = IsMailNotificationServiceEnabled;

                    // Only the time of day is stored; the date part added in LoadSettingsAsync is
                    // dropped.
                    appSettings.MailerSettings.SmtpNotificationTimeframeBegin = MailNotificationWindowStart.TimeOfDay;
                    appSettings.MailerSettings.SmtpNotificationTimeframeEnd = MailNotificationWindowEnd.TimeOfDay;
                    appSettings.MailerSettings.SmtpNotificationMode = ConvertNotificationMode(MailNotificationMode);

                    appSettings.MailerSettings.SenderName = SmtpSenderName;
                    appSettings.MailerSettings.SenderAddress = SmtpSenderAddress;

                    // Check if servername is of valid format
                    Uri? smtpUri = null;
                    // Server and port are checked by building an smtp URI from them. Example:
                    // server srv1 and port 587 store host srv1 and port 587. A failed parse with a
                    // blank server shows no warning. Whenever parsing fails, the stored host and
                    // port keep their previous values, while all other settings are still saved.
                    if (Uri.TryCreate($"smtp://{SmtpServer}:{SmtpServerPort}", UriKind.Absolute, out smtpUri) == false &&
                        !string.IsNullOrWhiteSpace(SmtpServer))
                    {
                        string title = ViewLocalizationManager.Instance.DIAG_INVALID_SMTP_SERVER_TITLE;
                        string message = ViewLocalizationManager.Instance.DIAG_INVALID_SMTP_SERVER_MSG;
                        GenericDialogViewModel genericDialogViewModel = GenericDialogViewModel.FromWarning(title, message)
                                                                                              .Build();
                        await SimpleIoc.Default.GetInstance<IDialogController>()
                                       .ShowDialogAsync(genericDialogViewModel)
                                       .ConfigureAwait(false);
                    }

                    // TryCreate leaves smtpUri null on failure, which is what skips this block.
                    if (smtpUri != null)
                    {
                        appSettings.MailerSettings.SmtpServerNameOrIp = smtpUri.Host;
                        appSettings.MailerSettings.SmtpPort = smtpUri.Port;
                    }

                    appSettings.MailerSettings.SmtpUserName = SmtpUserName;
                    appSettings.MailerSettings.SmtpUserPassword = SmtpPassword;
                    // All five slots are stored in order, empty ones included, so
                    // LoadSettingsAsync can read them back by index.
                    appSettings.MailerSettings.RecipientsList = new List<string>(5)
                    {
                        MailNotificationRecipient1,
                        MailNotificationRecipient2,
                        MailNotificationRecipient3,
                        MailNotificationRecipient4,
                        MailNotificationRecipient5
                    };

                    appSettings.ExternalToolsSettings.FTPClientPath = FtpClientPath;
                    appSettings.ExternalToolsSettings.VNCViewerPath = VncViewerPath;
                    appSettings.ExternalToolsSettings.IsVideoStreamsFeatureEnabled = IsVideoStreamsFeatureEnabled;

                    appSettings.OpcUaSettings.IsOpcUaServerEnabled = IsOpcUaServerEnabled;
                    appSettings.OpcUaSettings.OpcUaServerPort = OpcUaServerPort;
                    appSettings.OpcUaSettings.OpcUaServerUsername = OpcUaServerUsername;
                    appSettings.OpcUaSettings.OpcUaServerPassword = OpcUaServerPassword;

                    // The temporary handler is asked to store its license only when a license file
                    // path is set; its flags decide below whether the real handler changes.
                    if (!string.IsNullOrWhiteSpace(this.LicenseFilePath))
                    {
                        this._tempSoftwareLicenseHandler.SaveLicenseInSystem();
                    }

                    // Settings are persisted before any license step, so the settings are already
                    // written when the license is transferred or deleted.
                    _model.SaveSettings();

                    // When both flags are set, saving takes precedence over deleting.
                    if (this._tempSoftwareLicenseHandler.WasSaveLicenseInSystemCalled)
                    {
                        Logger.Info($"[{nameof(SettingsViewModel)}.{nameof(SaveAsync)}] Saving license.");
                        // The staged license is copied into the application's handler, which then
                        // stores it.
                        this._tempSoftwareLicenseHandler.TransferLicenseTo(this._actualSoftwareLicenseHandler);
                        this._actualSoftwareLicenseHandler.SaveLicenseInSystem();
                    }
                    else if (this._tempSoftwareLicenseHandler.WasDeleteLicenseInSystemCalled)
                    {
                        Logger.Info($"[{nameof(SettingsViewModel)}.{nameof(SaveAsync)}] Deleting license.");
                        // The real handler's license is deleted only when the temporary handler
                        // recorded a delete and no save.
                        this._actualSoftwareLicenseHandler.DeleteLicense();
                    }

                    // Reload current UI information - this should finish the "unsaved changes flag" for this data binding selection
                    await LoadSettingsAsync().ConfigureAwait(false);
                }
            );
        }

        private void SettingsModel_LanguageChangeableFlagChanged(object sender, EventArgs e)
        {
            // Attached only between OnResumeAsync and OnSuspendAsync; it re-reads the flag from
            // the model instead of using the event arguments.
            IsLanguageChangeable = _model.IsLanguageChangeable;
        }

        /// <summary>
        /// Fetches the localized language list.
        /// </summary>
        private List<LocalizedItem<Language>> GetLocalizedLanguageList()
        {
            // Every value of Language except Undefined becomes an entry, in enum order.
            List<Communication.Common.Data.Language> supportedLanguages = Enum.GetValues(typeof(Language)).Cast<Language>().ToList();

            List<LocalizedItem<Communication.Common.Data.Language>> langList = new List<LocalizedItem<Language>>();

            foreach (Language lang in supportedLanguages)
            {
                if (lang == Language.Undefined)
                {
                    continue;
                }

                // The display text comes from the language manager, under a key built from the
                // language code.
                string key = "TXT_LNG_" + lang.ToLanguageCode();
                string text = this._languageManager.GetString(key);

                try
                {
                    string twoLetterCode = lang.ToLanguageCode().ToUpperInvariant();
                    // Looks for a neutral culture whose two-letter ISO name matches the language
                    // code, comparing both sides upper-cased. The first match wins; if none
                    // matches, the text stays as fetched.
                    CultureInfo cultureInfo = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                                                         .FirstOrDefault(c => !string.IsNullOrEmpty(c.TwoLetterISOLanguageName) && c.TwoLetterISOLanguageName.ToUpperInvariant().Equals(twoLetterCode, StringComparison.Ordinal));

                    if (cultureInfo != null && !string.IsNullOrEmpty(cultureInfo.NativeName))
                    {
                        // The native name is added in parentheses only when it differs from the
                        // localised name: a text of German with native name Deutsch gives German
                        // (Deutsch), while a text equal to the native name is left alone.
                        if (!cultureInfo.NativeName.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            text = $"{text} ({cultureInfo.NativeName})";
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[{nameof(SettingsViewModel)}.{nameof(GetLocalizedLanguageList)}] Failed to load native language name.", ex);
                }
                finally
                {
                    // In finally so that each language is added even when the lookup above throws;
                    // in that case it appears with the text as fetched.
                    langList.Add(new LocalizedItem<Language>(lang, text));
                }
            }

            return langList;
        }

        private LocalizedItem<Language> GetSelectedLanguage(IList<LocalizedItem<Language>> availableLanguages)
        {
            // Matches by language value, not by reference, against the freshly built list.
            Language currentLanguage = _model.AppSettings.CultureSettings.UiCulture.ToLanguage();

            foreach (LocalizedItem<Language> localizedItem in availableLanguages)
            {
                if (localizedItem.Get() == currentLanguage)
                {
                    return localizedItem;
                }
            }

            // Falls back to the first entry when the configured culture is not in the list; the
            // list must hold at least one entry.
            return availableLanguages[0];
        }

        /// <summary>
        /// Maps the stored mode to the form's mode: Immediately to Immediately, Scheduled to Hourly
        /// and AllOnce to HourlyAlarm. Any other value shows as Immediately.
        /// </summary>
        private static TimespanBehaviour ConvertNotificationMode(IMailerSettings.NotificationMode mode)
        {
            switch (mode)
            {
                case IMailerSettings.NotificationMode.Immediately:
                    return TimespanBehaviour.Immediately;

                case IMailerSettings.NotificationMode.Scheduled:
                    return TimespanBehaviour.Hourly;

                case IMailerSettings.NotificationMode.AllOnce:
                    return TimespanBehaviour.HourlyAlarm;

                default:
                    return TimespanBehaviour.Immediately;
            }
        }

        /// <summary>
        /// Inverse of the mapping above, so the three known modes survive a load and a save
        /// unchanged; any other value is saved as Immediately.
        /// </summary>
        private static IMailerSettings.NotificationMode ConvertNotificationMode(TimespanBehaviour mode)
        {
            switch (mode)
            {
                case TimespanBehaviour.Immediately:
                    return IMailerSettings.NotificationMode.Immediately;

                case TimespanBehaviour.Hourly:
                    return IMailerSettings.NotificationMode.Scheduled;

                case TimespanBehaviour.HourlyAlarm:
                    return IMailerSettings.NotificationMode.AllOnce;

                default:
                    return IMailerSettings.NotificationMode.Immediately;

            }
        }


        /// <summary>
        /// Reloads the connection entries from database.
        /// </summary>
        private async Task ReloadConnectionEntriesAsync()
        {
            // Old rows are suspended before new ones are built, so they stop their work before
            // being dropped.
            await this.SuspendCurrentConnectionEntryViewModels();

            // Passing int.MaxValue as the count asks for the whole history.
            IReadOnlyList<ConnectionEntry> connectionEntries = _connectionEntryModel.GetHistoryEntries(int.MaxValue);

            var newViewModels = new List<ConnectionEntryViewModel>(connectionEntries.Count);

            foreach (ConnectionEntry entry in connectionEntries)
            {
                // Each new row is resumed before it is added, one after another and outside the
                // lock, so the visible list is untouched until the swap below.
                var vm = new ConnectionEntryViewModel(entry, null);
                await vm.OnResumeAsync().ConfigureAwait(false);

                newViewModels.Add(vm);
            }

            lock (_connectionEntriesLock)
            {
                // The whole list is replaced in one ReplaceRange call while holding the lock WPF
                // reads under.
                ConnectionEntries.ReplaceRange(newViewModels);
            }
        }

        /// <summary>
        /// Suspends the current connection entries.
        /// </summary>
        private async Task SuspendCurrentConnectionEntryViewModels()
        {
            List<Task> tasks;

            lock (_connectionEntriesLock)
            {
                // The suspension tasks are started while holding the lock but awaited after it is
                // released, so other threads are not blocked for the duration of the suspension.
                tasks = ConnectionEntries.Select(x => x.OnSuspendAsync())
                                         .ToList();
            }

            // If any row fails to suspend, the exception surfaces here after all tasks have
            // finished.
            await Task.WhenAll(tasks);
        }


        /// <summary>
        /// Updates the license properties that are shown to the user.
        /// </summary>
        private void UpdateLicenseProperties()
        {
            // Checks only the temporary handler, so the message reflects the staged license,
            // including one that is not saved yet.
            var licenseResult = this._tempSoftwareLicenseHandler.CheckLicense();
            switch (licenseResult)
            {
                // Invalid and not-allowed licenses get the Exception severity; expired,
                // visu-forbidden and version-incompatible ones get Error; a missing license gets
                // Warning; a valid one gets Info.
                case LicenseResult.LicenseInvalid:
                    this.LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_INVALID;
                    this.LicenseInfoMessageSeverity = Severity.Exception;
                    break;

                case LicenseResult.LicenseExpired:
                    this.LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_EXPIRED;
                    this.LicenseInfoMessageSeverity = Severity.Error;
                    break;

                case LicenseResult.LicenseForbidsVisuFeature:
                    this.LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_NO_VISU_PERMISSION;
                    this.LicenseInfoMessageSeverity = Severity.Error;
                    break;

                case LicenseResult.LicenseForbidsCurrentVersion:
                    this.LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_INCOMPATIBLE_VERSION;
                    this.LicenseInfoMessageSeverity = Severity.Error;
                    break;

                case LicenseResult.LicenseNotAllowed:
                    this.LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_NOT_ALLOWED;
                    this.LicenseInfoMessageSeverity = Severity.Exception;
                    break;

                case LicenseResult.LicenseNotFound:
                    this.LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_NOT_FOUND;
                    this.LicenseInfoMessageSeverity = Severity.Warning;
                    break;

                case LicenseResult.LicenseOk:
                    this.LicenseInfoMessage = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_VALID;
                    this.LicenseInfoMessageSeverity = Severity.Info;
                    break;

                default:
                    // An unhandled result keeps the previous message text, resets only the
                    // severity to Warning and logs the value.
                    this.LicenseInfoMessageSeverity = Severity.Warning;
                    this.Logger.Warn($"[{nameof(SettingsViewModel)}.{nameof(UpdateLicenseProperties)}] Case {licenseResult} not handled.");
                    break;
            }
        }

    }

}
