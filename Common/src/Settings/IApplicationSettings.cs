namespace Common.Settings;

/// <summary>
/// The application's settings, grouped. Changes are stored by <see cref="SaveSettings"/>, which then raises the
/// changed event of each group that was modified.
/// </summary>
public interface IApplicationSettings
{
    event Action OnUiCultureSettingsChanged;

    event Action OnTrendSystemsSettingsChanged;

    event Action OnMailerSettingsChanged;

    event Action OnExternalToolsSettingsChanged;

    event Action OnOpcUaSettingsChanged;

    ITrendSystemSettings TrendSystemSettings { get; }

    IMailerSettings MailerSettings { get; }

    ICultureSettings CultureSettings { get; }

    IExternalToolsSettings ExternalToolsSettings { get; }

    IOpcUaSettings OpcUaSettings { get; }

    string LogFilesDirectory { get; set; }

    string DefaultErrorLogsExportDirectory { get; set; }

    string DefaultSystemConfigurationExportDirectory { get; set; }

    string ExportFileNamePattern { get; set; }

    int AcknowledgedSoftwareLicenseExpiryDays { get; set; }

    /// <returns>False when nothing could be stored.</returns>
    bool SaveSettings();
}
