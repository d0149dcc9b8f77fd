/*
 * Exposes the application's persisted settings as one object that serves several narrower settings
 * interfaces, with every property reading and writing the shared Settings.Default store. Each
 * setter writes only when the value changes and then marks the group it belongs to as dirty.
 * LoadSettings must succeed before SaveSettings will write anything. SaveSettings persists the
 * store, raises one change event for each dirty group and then clears all flags. Passwords are
 * stored in protected text form and handed out as SecureString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using Common.Settings;
using Communication.Common.Data;

namespace Visualization.App.Model.Settings
{
    using Settings = Visualization.App.Properties.Settings;

    /// <summary>
    /// Each narrower settings view returned below is this same instance, so all views share one
    /// store and one set of dirty flags.
    /// </summary>
    internal class ApplicationSettings : IApplicationSettings, ITrendSystemSettings, IMailerSettings, ICultureSettings, IExternalToolsSettings, IOpcUaSettings
    {
        #region Inner Types

        /// <summary>
        /// These are the exact strings stored in mailer_type. If one is renamed, stored values that
        /// still hold the old text are read back as Immediately by the SmtpNotificationMode getter.
        /// </summary>
        private const string NOTIFICATION_MODE_IMMEDIATELY = @"immediately";
        private const string NOTIFICATION_MODE_HOURLY = @"hourly";
        private const string NOTIFICATION_MODE_HOURLY_IMMEDIATE_ALARM = @"hourly_immediate_alarm";
        #endregion

        #region Declarations

        /// <summary>
        /// Set only when LoadSettings reaches its Reload step without throwing. SaveSettings
        /// refuses to write while this is false.
        /// </summary>
        private bool _isLoaded;

        /// <summary>
        /// There is one flag per change event. A setter raises its flag only when the new value
        /// differs. SaveSettings clears all flags after a successful save, and LoadSettings clears
        /// them after Reload, which throws away unsaved edits.
        /// </summary>
        private bool _isGeneralSettingsDirty;
        private bool _isUiCultureSettingsDirty;
        private bool _isTrendSystemSettingsDirty;
        private bool _isMailerSettingsDirty;
        private bool _isExternalToolsSettingsDirty;
        private bool _isOpcUaSettingsDirty;
        #endregion

        #region Properties

        /// <summary>
        /// Holds the installed UI culture until LoadSettings or the UiCultureCode setter resolves
        /// the stored culture code.
        /// </summary>
        public CultureInfo UiCulture { get; private set; } = CultureInfo.InstalledUICulture;

        #endregion

        #region Constructor

        public ApplicationSettings()
        {
            // The Upgrade path runs only while the stored flag is set. Clearing the flag and
            // saving at once keeps it from running again on later starts. The Save here bypasses
            // the _isLoaded guard in SaveSettings.
            if (Settings.Default.is_update_required)
            {
                Settings.Default.Upgrade();
                Settings.Default.is_update_required = false;
                Settings.Default.Save();
            }
        }
        #endregion

        #region IApplicationSettings

        public event Action OnGeneralSettingsChanged;
        public event Action OnUiCultureSettingsChanged;
        public event Action OnTrendSystemsSettingsChanged;
        public event Action OnMailerSettingsChanged;
        public event Action OnExternalToolsSettingsChanged;
        public event Action OnOpcUaSettingsChanged;

        public ITrendSystemSettings TrendSystemSettings => this;
        public IMailerSettings MailerSettings => this;
        public ICultureSettings CultureSettings => this;
        public IExternalToolsSettings ExternalToolsSettings => this;
        public IOpcUaSettings OpcUaSettings => this;

        public string LogFilesDirectory
        {
            get => Settings.Default.general_log_path;
            set
            {
                // Every setter follows this pattern: an equal value returns before the store is
                // touched, so no dirty flag or change event results from it.
                if (Equals(LogFilesDirectory, value)) return;
                Settings.Default.general_log_path = value;
                _isGeneralSettingsDirty = true;
            }
        }

        public string DefaultErrorLogsExportDirectory
        {
            get => Settings.Default.general_default_error_logs_path;
            set
            {
                if (Equals(DefaultErrorLogsExportDirectory, value)) return;
                Settings.Default.general_default_error_logs_path = value;
                _isGeneralSettingsDirty = true;
            }
        }

        public string DefaultSystemConfigurationExportDirectory
        {
            get => Settings.Default.general_default_sys_config_export_path;
            set
            {
                if (Equals(DefaultSystemConfigurationExportDirectory, value)) return;
                Settings.Default.general_default_sys_config_export_path = value;
                _isGeneralSettingsDirty = true;
            }
        }

        public string ExportFileNamePattern
        {
            get => Settings.Default.general_export_filename_pattern;
            set
            {
                if (Equals(ExportFileNamePattern, value)) return;
                Settings.Default.general_export_filename_pattern = value;
                _isGeneralSettingsDirty = true;
            }
        }

        /// <summary>
        /// Unlike most setters, this one and DefaultProtocolMetaDataCountry mark no group dirty.
        /// SaveSettings still persists the value, but it raises no event for it.
        /// </summary>
        public int AcknowledgedSoftwareLicenseExpiryDays
        {
            get => Settings.Default.acknowledged_license_expiry_days;
            set
            {
                if (Equals(AcknowledgedSoftwareLicenseExpiryDays, value)) return;
                Settings.Default.acknowledged_license_expiry_days = value;
            }
        }

        public string DefaultProtocolMetaDataCountry
        {
            get => Settings.Default.general_default_country;
            set
            {
                if (Equals(DefaultProtocolMetaDataCountry, value)) return;
                Settings.Default.general_default_country = value;
            }
        }

        /// <summary>
        /// Returns false and leaves every dirty flag set if the settings were never loaded or Save
        /// throws. A later successful call then raises the pending events.
        /// </summary>
        public bool SaveSettings()
        {
            var log = Logging.Logger.Default();
            // Without a prior Reload, the store may still hold defaults, and saving them would
            // replace the values on disk.
            if (!_isLoaded)
            {
                log.Fatal("[SaveSettings] Settings have not been loaded yet. Aborting saving the settings to avoid overwriting the current settings with default values.");
                return false;
            }
            try
            {
                Settings.Default.Save();
            }
            catch (Exception e)
            {
                log.Error("Failed to save application settings.", e);
                return false;
            }
            // The events fire in a fixed order: general, trend, mailer, external tools, UI
            // culture, OPC UA. Each has its own try block, so a throwing listener is logged and
            // the remaining groups are still notified. A throw stops only the later handlers of
            // that same event.
            if (_isGeneralSettingsDirty)
            {
                try
                {
                    log.Info("[OnGeneralSettingsChanged]");
                    OnGeneralSettingsChanged?.Invoke();
                }
                catch (Exception e)
                {
                    log.Error("[OnGeneralSettingsChanged] An event listener has thrown an exception.", e);
                }
            }
            if (_isTrendSystemSettingsDirty)
            {
                try
                {
                    log.Info("[OnTrendSystemsSettingsChanged]");
                    OnTrendSystemsSettingsChanged?.Invoke();
                }
                catch (Exception e)
                {
                    log.Error("[OnTrendSystemsSettingsChanged] An event listener has thrown an exception.", e);
                }
            }
            if (_isMailerSettingsDirty)
            {
                try
                {
                    log.Info("[OnMailerSettingsChanged]");
                    OnMailerSettingsChanged?.Invoke();
                }
                catch (Exception e)
                {
                    log.Error("[OnMailerSettingsChanged] An event listener has thrown an exception.", e);
                }
            }
            if (_isExternalToolsSettingsDirty)
            {
                try
                {
                    log.Info("[OnExternalToolsSettingsChanged]");
                    OnExternalToolsSettingsChanged?.Invoke();
                }
                catch (Exception e)
                {
                    log.Error("[OnExternalToolsSettingsChanged] An event listener has thrown an exception.", e);
                }
            }
            if (_isUiCultureSettingsDirty)
            {
                try
                {
                    log.Info("[OnUiCultureSettingsChanged]");
                    OnUiCultureSettingsChanged?.Invoke();
                }
                catch (Exception e)
                {
                    log.Error("[OnUiCultureSettingsChanged] An event listener has thrown an exception.", e);
                }
            }
            if (_isOpcUaSettingsDirty)
            {
                try
                {
                    log.Info("[OnOpcUaSettingsChanged]");
                    OnOpcUaSettingsChanged?.Invoke();
                }
                catch (Exception e)
                {
                    log.Error("[OnOpcUaSettingsChanged] An event listener has thrown an exception.", e);
                }
            }

            // Flags are cleared only after every event has been raised, so listeners still see the
            // pre-save dirty state of the other groups while they run.
            _isGeneralSettingsDirty = false;
            _isTrendSystemSettingsDirty = false;
            _isMailerSettingsDirty = false;
            _isExternalToolsSettingsDirty = false;
            _isUiCultureSettingsDirty = false;
            _isOpcUaSettingsDirty = false;

            return true;
        }

        /// <summary>
        /// Reload discards any unsaved in-memory edits, which is why all dirty flags are reset
        /// here. If Reload throws, _isLoaded keeps its previous value, so saving stays blocked
        /// until a load succeeds.
        /// </summary>
        public bool LoadSettings()
        {
            try
            {
                Settings.Default.Reload();
                _isLoaded = true;

                _isGeneralSettingsDirty = false;
                _isTrendSystemSettingsDirty = false;
                _isMailerSettingsDirty = false;
                _isExternalToolsSettingsDirty = false;
                _isUiCultureSettingsDirty = false;
                _isOpcUaSettingsDirty = false;
                // Reload changes general_language without going through the UiCultureCode setter,
                // so UiCulture is recomputed here. If this call throws, the method returns false
                // even though _isLoaded is already true.
                UiCulture = LanguageExtensionMethods.GetCultureInfoByCultureCode(UiCultureCode);
                return true;
            }
            catch (Exception e)
            {
                Logging.Logger.Default().Error("Failed to load application settings.", e);
                return false;
            }
        }
        #endregion

        #region ITrendSystemSettings

        public int RequestInterval
        {
            get => Settings.Default.trendsystem_request_interval;
            set
            {
                if (Equals(RequestInterval, value)) return;
                Settings.Default.trendsystem_request_interval = value;
                _isTrendSystemSettingsDirty = true;
            }
        }

        public string DefaultTrendExportDirectory
        {
            get => Settings.Default.general_default_trend_path;
            set
            {
                if (Equals(DefaultTrendExportDirectory, value)) return;
                Settings.Default.general_default_trend_path = value;
                _isTrendSystemSettingsDirty = true;
            }
        }

        public string DefaultTrendConfigurationsDirectory
        {
            get => Settings.Default.trend_default_configs_path;
            set
            {
                if (Equals(DefaultTrendConfigurationsDirectory, value)) return;
                Settings.Default.trend_default_configs_path = value;
                _isTrendSystemSettingsDirty = true;
            }
        }

        public string AutoTrendExportDirectory
        {
            get => Settings.Default.trend_auto_export_path;
            set
            {
                if (Equals(AutoTrendExportDirectory, value)) return;
                Settings.Default.trend_auto_export_path = value;
                _isTrendSystemSettingsDirty = true;
            }
        }

        public TimeSpan TrendCacheMaxAge
        {
            get => Settings.Default.trend_cache_max_age;
            set
            {
                if (Equals(TrendCacheMaxAge, value)) return;
                Settings.Default.trend_cache_max_age = value;
                _isTrendSystemSettingsDirty = true;
            }
        }

        public long TrendCacheMaxSizeMb
        {
            get => Settings.Default.trend_cache_max_size;
            set
            {
                if (Equals(TrendCacheMaxSizeMb, value)) return;
                Settings.Default.trend_cache_max_size = value;
                _isTrendSystemSettingsDirty = true;
            }
        }

        public TimeSpan LastUsedExportInterval
        {
            get => Settings.Default.trend_last_used_export_interval;
            set
            {
                if (Equals(LastUsedExportInterval, value)) return;
                Settings.Default.trend_last_used_export_interval = value;
                _isTrendSystemSettingsDirty = true;
            }
        }

        public TimeSpan AutoExportInterval
        {
            get => Settings.Default.trend_auto_export_interval;
            set
            {
                if (Equals(AutoExportInterval, value)) return;
                Settings.Default.trend_auto_export_interval = value;
                _isTrendSystemSettingsDirty = true;
            }
        }

        public bool IsAutoExportOnErrorsEnabled
        {
            get => Settings.Default.trend_auto_export_on_error;
            set
            {
                if (Equals(IsAutoExportOnErrorsEnabled, value)) return;
                Settings.Default.trend_auto_export_on_error = value;
                _isTrendSystemSettingsDirty = true;
            }
        }

        public TimeSpan AutoExportOnErrorsIncludeBefore
        {
            get => Settings.Default.trend_auto_export_on_error_before;
            set
            {
                if (Equals(AutoExportOnErrorsIncludeBefore, value)) return;
                Settings.Default.trend_auto_export_on_error_before = value;
                _isTrendSystemSettingsDirty = true;
            }
        }

        public TimeSpan AutoExportOnErrorsIncludeAfter
        {
            get => Settings.Default.trend_auto_export_on_error_after;
            set
            {
                if (Equals(AutoExportOnErrorsIncludeAfter, value)) return;
                Settings.Default.trend_auto_export_on_error_after = value;
                _isTrendSystemSettingsDirty = true;
            }
        }

        public double HorizontalAxisIntervalLength
        {
            get => Settings.Default.trend_axis_interval_length_horizontal;
            set
            {
                if (Equals(HorizontalAxisIntervalLength, value)) return;
                Settings.Default.trend_axis_interval_length_horizontal = value;
                _isTrendSystemSettingsDirty = true;
            }
        }

        public double VerticalAxisIntervalLength
        {
            get => Settings.Default.trend_axis_interval_length_vertical;
            set
            {
                if (Equals(VerticalAxisIntervalLength, value)) return;
                Settings.Default.trend_axis_interval_length_vertical = value;
                _isTrendSystemSettingsDirty = true;
            }
        }
        #endregion

        #region IMailerSettings

        /// <summary>
        /// The enum is translated to and from the constant strings. Any unrecognised stored text,
        /// including an empty string, reads as Immediately.
        /// </summary>
        public IMailerSettings.NotificationMode SmtpNotificationMode
        {
            get
            {
                switch (Settings.Default.mailer_type)
                {
                    case NOTIFICATION_MODE_IMMEDIATELY: return IMailerSettings.NotificationMode.Immediately;
                    case NOTIFICATION_MODE_HOURLY: return IMailerSettings.NotificationMode.Hourly;
                    case NOTIFICATION_MODE_HOURLY_IMMEDIATE_ALARM: return IMailerSettings.NotificationMode.HourlyImmediateAlarm;
                    default: return IMailerSettings.NotificationMode.Immediately;
                }
            }
            set
            {
                // The comparison uses the mapped getter value. For example, if the stored text is
                // unrecognised and the new value is Immediately, the method returns early and the
                // stored text stays unchanged.
                if (Equals(SmtpNotificationMode, value)) return;

                _isMailerSettingsDirty = true;

                var settings = Settings.Default;
                switch (value)
                {
                    case IMailerSettings.NotificationMode.Immediately:
                        settings.mailer_type = NOTIFICATION_MODE_IMMEDIATELY;
                        break;

                    case IMailerSettings.NotificationMode.Hourly:
                        settings.mailer_type = NOTIFICATION_MODE_HOURLY;
                        break;

                    case IMailerSettings.NotificationMode.HourlyImmediateAlarm:
                        settings.mailer_type = NOTIFICATION_MODE_HOURLY_IMMEDIATE_ALARM;
                        break;

                    // An enum value outside the three defined members is stored as the Immediately
                    // text.
                    default:
                        settings.mailer_type = NOTIFICATION_MODE_IMMEDIATELY;
                        break;
                }
            }
        }

        public TimeSpan SmtpNotificationTimeframeBegin
        {
            get => Settings.Default.mailer_time_from;
            set
            {
                if (Equals(SmtpNotificationTimeframeBegin, value)) return;
                Settings.Default.mailer_time_from = value;
                _isMailerSettingsDirty = true;
            }
        }

        public TimeSpan SmtpNotificationTimeframeEnd
        {
            get => Settings.Default.mailer_time_to;
            set
            {
                if (Equals(SmtpNotificationTimeframeEnd, value)) return;
                Settings.Default.mailer_time_to = value;
                _isMailerSettingsDirty = true;
            }
        }

        public string SmtpServerNameOrIp
        {
            get => Settings.Default.mailer_smtp_server;
            set
            {
                if (Equals(SmtpServerNameOrIp, value)) return;
                Settings.Default.mailer_smtp_server = value;
                _isMailerSettingsDirty = true;
            }
        }

        public int SmtpPort
        {
            get => Settings.Default.mailer_smtp_port;
            set
            {
                if (Equals(SmtpPort, value)) return;
                // The cast keeps only the low 16 bits in the default unchecked context. For
                // example, 70000 becomes 70000 − 65536 = 4464, and −1 becomes 65535. Setting 70000
                // again compares 4464 with 70000, so the value is rewritten and marked dirty
                // again.
                Settings.Default.mailer_smtp_port = (ushort)value;
                _isMailerSettingsDirty = true;
            }
        }

        public string SmtpUserName
        {
            get => Settings.Default.mailer_user;
            set
            {
                if (Equals(SmtpUserName, value)) return;
                Settings.Default.mailer_user = value;
                _isMailerSettingsDirty = true;
            }
        }

        /// <summary>
        /// Each read unprotects the stored text. A write protects the given SecureString first and
        /// then compares protected forms, so the group is marked dirty only when the protected text
        /// differs from what is stored.
        /// </summary>
        public SecureString SmtpUserPassword
        {
            get => GetSecureStringFromProtectedString(Settings.Default.mailer_password);
            set
            {
                var protectedString = GetProtectedStringFromSecureString(value);
                if (Equals(protectedString, Settings.Default.mailer_password)) return;
                Settings.Default.mailer_password = protectedString;
                _isMailerSettingsDirty = true;
            }
        }

        public string SenderAddress
        {
            get => Settings.Default.mailer_sender_address;
            set
            {
                if (Equals(SenderAddress, value)) return;
                Settings.Default.mailer_sender_address = value;
                _isMailerSettingsDirty = true;
            }
        }

        public string SenderName
        {
            get => Settings.Default.mailer_sender_name;
            set
            {
                if (Equals(SenderName, value)) return;
                Settings.Default.mailer_sender_name = value;
                _isMailerSettingsDirty = true;
            }
        }

        /// <summary>
        /// The getter always returns exactly five entries, padded with empty strings. For example,
        /// "a@x;b@y" gives ["a@x", "b@y", "", "", ""]. An empty stored value splits into one empty
        /// entry, so all five entries are empty.
        /// </summary>
        public IList<string> RecipientsList
        {
            get
            {
                var recipientsList = new List<string>(5) { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };

                var index = 0;
                // Take(5) keeps the index within the five preallocated slots. Any sixth or later
                // stored recipient is ignored.
                foreach (var recipient in Settings.Default.mailer_recipients.Split(';').Take(5))
                {
                    recipientsList[index] = recipient;
                    index++;
                }

                return recipientsList;
            }
            set
            {
                // Only the first five items are joined, and empty ones are kept. For example,
                // ["a", "b", "", "", ""] is stored as "a;b;;;", which the getter splits back into
                // the same five entries. A null value makes Take throw ArgumentNullException.
                var description = string.Join(';', value.Take(5));
                if (Equals(Settings.Default.mailer_recipients, description)) return;
                Settings.Default.mailer_recipients = description;
                _isMailerSettingsDirty = true;
            }
        }

        public bool IsActivated
        {
            get => Settings.Default.mailer_enabled;
            set
            {
                if (Equals(IsActivated, value)) return;
                Settings.Default.mailer_enabled = value;
                _isMailerSettingsDirty = true;
            }
        }
        #endregion

        #region ICultureSettings

        /// <summary>
        /// The setter updates UiCulture right away, before any save. OnUiCultureSettingsChanged is
        /// raised only later, by SaveSettings.
        /// </summary>
        public string UiCultureCode
        {
            get => Settings.Default.general_language;
            set
            {
                if (Equals(UiCultureCode, value)) return;
                Settings.Default.general_language = value;
                _isUiCultureSettingsDirty = true;
                // Resolution uses the new code, so UiCulture and the stored code stay in step
                // without waiting for LoadSettings.
                UiCulture = LanguageExtensionMethods.GetCultureInfoByCultureCode(value);
            }
        }
        #endregion

        #region IExternalToolsSettings

        public string FTPClientPath
        {
            get => Settings.Default.ext_appl_ftp_client;
            set
            {
                if (Equals(FTPClientPath, value)) return;
                Settings.Default.ext_appl_ftp_client = value;
                _isExternalToolsSettingsDirty = true;
            }
        }

        public string VNCViewerPath
        {
            get => Settings.Default.ext_appl_vnc_viewer;
            set
            {
                if (Equals(VNCViewerPath, value)) return;
                Settings.Default.ext_appl_vnc_viewer = value;
                _isExternalToolsSettingsDirty = true;
            }
        }

        public bool IsVideoStreamsFeatureEnabled
        {
            get => Settings.Default.feature_video_streams;
            set
            {
                if (Equals(IsVideoStreamsFeatureEnabled, value)) return;
                Settings.Default.feature_video_streams = value;
                _isExternalToolsSettingsDirty = true;
            }
        }
        #endregion

        #region IOpcUaSettings

        public bool IsOpcUaServerEnabled
        {
            get => Settings.Default.opc_ua_server_enabled;
            set
            {
                if (Equals(IsOpcUaServerEnabled, value)) return;
                Settings.Default.opc_ua_server_enabled = value;
                _isOpcUaSettingsDirty = true;
            }
        }

        public int OpcUaServerPort
        {
            get => Settings.Default.opc_ua_server_port;
            set
            {
                if (Equals(OpcUaServerPort, value)) return;
                Settings.Default.opc_ua_server_port = value;
                _isOpcUaSettingsDirty = true;
            }
        }

        public string OpcUaServerUsername
        {
            get => Settings.Default.opc_ua_server_username;
            set
            {
                if (Equals(OpcUaServerUsername, value)) return;
                Settings.Default.opc_ua_server_username = value;
                _isOpcUaSettingsDirty = true;
            }
        }

        /// <summary>
        /// Follows the same protect-then-compare rule as SmtpUserPassword, but marks the OPC UA
        /// group dirty instead.
        /// </summary>
        public SecureString OpcUaServerPassword
        {
            get => GetSecureStringFromProtectedString(Settings.Default.opc_ua_server_password);
            set
            {
                var protectedString = GetProtectedStringFromSecureString(value);
                if (Equals(protectedString, Settings.Default.opc_ua_server_password)) return;
                Settings.Default.opc_ua_server_password = protectedString;
                _isOpcUaSettingsDirty = true;
            }
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Turns stored protected text back into a SecureString through DataProtector. The mailer
        /// and OPC UA password getters call this on every read.
        /// </summary>
        private static SecureString GetSecureStringFromProtectedString(string protectedString)
        {
            return DataProtector.Unprotect(protectedString);
        }

        /// <summary>
        /// Produces the protected text that is written to the store and compared against it. The
        /// inverse is GetSecureStringFromProtectedString.
        /// </summary>
        private static string GetProtectedStringFromSecureString(SecureString secureString)
        {
            return DataProtector.Protect(secureString);
        }
        #endregion
    }

    [Serializable]
    public class SettingsException : Exception
    {
        /// <summary>
        /// The kind of settings failure. Only the SettingsException(Type) constructor sets it, and
        /// every other constructor leaves it as Unknown.
        /// </summary>
        public enum Type
        {
            SaveError,
            LoadError,
            Unknown
        }

        private Type _type = Type.Unknown;

        public SettingsException() { }

        public SettingsException(Type type) => _type = type;

        public SettingsException(string message) : base(message) { }

        public SettingsException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Serialization constructor used by the [Serializable] pattern. It restores only what the
        /// Exception base class stores.
        /// </summary>
        protected SettingsException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
