/*
 * Holds the app's per-user settings on top of ApplicationSettingsBase. Each property reads and
 * writes its value through the base indexer, under a key equal to the property name. Its
 * DefaultSettingValue text is converted to the property's type whenever the stored settings have
 * no value for that key. All callers share one synchronized instance through Default. Setting a
 * property changes only the in-memory value; the user's settings store is written only when Save
 * is called on the instance.
 */
using System.Configuration;

namespace Visualization.App.Properties
{
    /// <summary>
    /// The app's user settings (stored per user by the .NET settings provider), one property per key
    /// the code reads, with its default value.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized marks the instance it is given as synchronized, so reads and writes from
        /// several threads are serialized, and returns that same object, which is why the cast back
        /// to Settings holds.
        /// </summary>
        private static readonly Settings DefaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Every caller reads and writes this one instance, so a value set through Default is seen
        /// by all later readers, whether or not Save has been called yet.
        /// </summary>
        public static Settings Default => DefaultInstance;

        /// <summary>
        /// The key string in each accessor must equal the property name, because the base indexer
        /// looks the setting up by that name; renaming only one of the two makes the lookup fail at
        /// run time. The default text "True" is converted to a bool here.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool is_update_required
        {
            // The indexer returns object and loads the stored settings on first access; the cast
            // works because the value is already converted to the declared property type.
            get => (bool)this["is_update_required"];
            set => this["is_update_required"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string general_log_path
        {
            get => (string)this["general_log_path"];
            set => this["general_log_path"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string general_default_error_logs_path
        {
            get => (string)this["general_default_error_logs_path"];
            set => this["general_default_error_logs_path"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string general_default_sys_config_export_path
        {
            get => (string)this["general_default_sys_config_export_path"];
            set => this["general_default_sys_config_export_path"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string general_export_filename_pattern
        {
            get => (string)this["general_export_filename_pattern"];
            set => this["general_export_filename_pattern"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int acknowledged_license_expiry_days
        {
            get => (int)this["acknowledged_license_expiry_days"];
            set => this["acknowledged_license_expiry_days"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string general_default_country
        {
            get => (string)this["general_default_country"];
            set => this["general_default_country"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string general_language
        {
            get => (string)this["general_language"];
            set => this["general_language"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1000")]
        public int trendsystem_request_interval
        {
            get => (int)this["trendsystem_request_interval"];
            set => this["trendsystem_request_interval"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string general_default_trend_path
        {
            get => (string)this["general_default_trend_path"];
            set => this["general_default_trend_path"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string trend_default_configs_path
        {
            get => (string)this["trend_default_configs_path"];
            set => this["trend_default_configs_path"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string trend_auto_export_path
        {
            get => (string)this["trend_auto_export_path"];
            set => this["trend_auto_export_path"] = value;
        }

        /// <summary>
        /// TimeSpan defaults use the d.hh:mm:ss form: "30.00:00:00" is 30 days, the "1.00:00:00"
        /// below is one day and "01:00:00" is one hour.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("30.00:00:00")]
        public global::System.TimeSpan trend_cache_max_age
        {
            get => (global::System.TimeSpan)this["trend_cache_max_age"];
            set => this["trend_cache_max_age"] = value;
        }

        /// <summary>
        /// A long, so a stored value above int.MaxValue still fits; the default text gives 1024.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1024")]
        public long trend_cache_max_size
        {
            get => (long)this["trend_cache_max_size"];
            set => this["trend_cache_max_size"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("01:00:00")]
        public global::System.TimeSpan trend_last_used_export_interval
        {
            get => (global::System.TimeSpan)this["trend_last_used_export_interval"];
            set => this["trend_last_used_export_interval"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1.00:00:00")]
        public global::System.TimeSpan trend_auto_export_interval
        {
            get => (global::System.TimeSpan)this["trend_auto_export_interval"];
            set => this["trend_auto_export_interval"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool trend_auto_export_on_error
        {
            get => (bool)this["trend_auto_export_on_error"];
            set => this["trend_auto_export_on_error"] = value;
        }

        /// <summary>
        /// This and the following setting both default to "00:15:00", so by default the two add up
        /// to 30 minutes.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("00:15:00")]
        public global::System.TimeSpan trend_auto_export_on_error_before
        {
            get => (global::System.TimeSpan)this["trend_auto_export_on_error_before"];
            set => this["trend_auto_export_on_error_before"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("00:15:00")]
        public global::System.TimeSpan trend_auto_export_on_error_after
        {
            get => (global::System.TimeSpan)this["trend_auto_export_on_error_after"];
            set => this["trend_auto_export_on_error_after"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public double trend_axis_interval_length_horizontal
        {
            get => (double)this["trend_axis_interval_length_horizontal"];
            set => this["trend_axis_interval_length_horizontal"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("50")]
        public double trend_axis_interval_length_vertical
        {
            get => (double)this["trend_axis_interval_length_vertical"];
            set => this["trend_axis_interval_length_vertical"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool mailer_enabled
        {
            get => (bool)this["mailer_enabled"];
            set => this["mailer_enabled"] = value;
        }

        /// <summary>
        /// A free string defaulting to "immediately"; nothing in this class restricts it to a fixed
        /// set of values.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("immediately")]
        public string mailer_type
        {
            get => (string)this["mailer_type"];
            set => this["mailer_type"] = value;
        }

        /// <summary>
        /// With 00:00:00 here and 23:59:59 in mailer_time_to, the default window covers the whole
        /// day up to its last full second.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("00:00:00")]
        public global::System.TimeSpan mailer_time_from
        {
            get => (global::System.TimeSpan)this["mailer_time_from"];
            set => this["mailer_time_from"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("23:59:59")]
        public global::System.TimeSpan mailer_time_to
        {
            get => (global::System.TimeSpan)this["mailer_time_to"];
            set => this["mailer_time_to"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string mailer_smtp_server
        {
            get => (string)this["mailer_smtp_server"];
            set => this["mailer_smtp_server"] = value;
        }

        /// <summary>
        /// A ushort holds only 0 to 65535, the range of a TCP port, so a value outside that range
        /// cannot be stored in this setting; the default is 25.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("25")]
        public ushort mailer_smtp_port
        {
            get => (ushort)this["mailer_smtp_port"];
            set => this["mailer_smtp_port"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string mailer_user
        {
            get => (string)this["mailer_user"];
            set => this["mailer_user"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string mailer_password
        {
            get => (string)this["mailer_password"];
            set => this["mailer_password"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string mailer_sender_address
        {
            get => (string)this["mailer_sender_address"];
            set => this["mailer_sender_address"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string mailer_sender_name
        {
            get => (string)this["mailer_sender_name"];
            set => this["mailer_sender_name"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string mailer_recipients
        {
            get => (string)this["mailer_recipients"];
            set => this["mailer_recipients"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ext_appl_ftp_client
        {
            get => (string)this["ext_appl_ftp_client"];
            set => this["ext_appl_ftp_client"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ext_appl_vnc_viewer
        {
            get => (string)this["ext_appl_vnc_viewer"];
            set => this["ext_appl_vnc_viewer"] = value;
        }

        /// <summary>
        /// Bool defaults are parsed from "True" or "False"; this setting and the next one both
        /// start as false.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool feature_video_streams
        {
            get => (bool)this["feature_video_streams"];
            set => this["feature_video_streams"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool opc_ua_server_enabled
        {
            get => (bool)this["opc_ua_server_enabled"];
            set => this["opc_ua_server_enabled"] = value;
        }

        /// <summary>
        /// An int, so the type itself sets no port range here and any check is left to the code
        /// that reads it; the default is 4840.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("4840")]
        public int opc_ua_server_port
        {
            get => (int)this["opc_ua_server_port"];
            set => this["opc_ua_server_port"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string opc_ua_server_username
        {
            get => (string)this["opc_ua_server_username"];
            set => this["opc_ua_server_username"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string opc_ua_server_password
        {
            get => (string)this["opc_ua_server_password"];
            set => this["opc_ua_server_password"] = value;
        }
    }
}
