/*
 * Loads the application settings once, at construction, and exposes them. SaveSettings logs a
 * failed save, and SendTestMailAsync turns a failed send into a result instead of an exception.
 * The model also tracks whether the UI language may change. That flag starts from the manager's
 * live sources and is then kept current by the add and remove events this adapter subscribes to.
 * LanguageChangeableFlagChanged fires only when the flag actually flips.
 */
using System.IO;
using Common.Email;
using Common.Settings;
using log4net;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Manager;
using Logger = Logging.Logger;

namespace Visualization.App.Model.Settings;

/// <summary>
/// Holds the loaded application settings, sends test mails and lists the third-party licences.
/// The UI language can only be changed while no live connection is open, since the connections
/// loaded their texts in the current language.
/// </summary>
internal class SettingsModel : DataSourceAsyncEventListenerAdapter, ISettingsModel
{
    private static readonly IReadOnlyList<ThirdPartySoftwareLicense> ThirdPartyLicenses = new List<ThirdPartySoftwareLicense>
    {
        new(".NET", SoftwareLicenseTypeEnum.MsDotNet),
        new("BouncyCastle.Cryptography", SoftwareLicenseTypeEnum.MIT),
        new("LibVLCSharp", SoftwareLicenseTypeEnum.LGPL2_1),
        new("LiteDB", SoftwareLicenseTypeEnum.MIT),
        new("log4net", SoftwareLicenseTypeEnum.Apache2),
        new("MailKit", SoftwareLicenseTypeEnum.MIT),
        new("MvvmLight", SoftwareLicenseTypeEnum.MIT),
        new("Newtonsoft.Json", SoftwareLicenseTypeEnum.MIT),
        new("OPC UA SDK", SoftwareLicenseTypeEnum.TraegerOpc),
        new("System.Reactive", SoftwareLicenseTypeEnum.MIT),
    };

    private readonly ILog _logger = Logger.Default();
    private readonly IDataSourceManager? _dataSourceManager;
    private readonly ApplicationSettings _appSettings;

    public SettingsModel(IDataSourceManager? dataSourceManager)
    {
        _dataSourceManager = dataSourceManager;
        _appSettings = new ApplicationSettings();
        _appSettings.LoadSettings();
        // With no manager there can be no connection, so the language stays changeable; with a
        // manager it is changeable only while no live source is listed.
        IsLanguageChangeable = dataSourceManager == null || dataSourceManager.GetLiveDataSourceInfos().Count == 0;
        // Hooks this adapter into the add and remove events handled below, which keep the flag
        // current after this starting value.
        dataSourceManager?.SubscribeToEvents(this);
    }

    public event EventHandler LanguageChangeableFlagChanged;

    public IApplicationSettings AppSettings => _appSettings;

    public bool IsLanguageChangeable { get; private set; }

    public void SaveSettings()
    {
        // A failed save is only logged; callers get no result and the in-memory settings keep
        // their values.
        if (!_appSettings.SaveSettings())
        {
            _logger.Error($"[{nameof(SettingsModel)}] The settings could not be saved.");
        }
    }

    /// <summary>
    /// Every exception is caught here, cancellation included, and the send returns (false, message)
    /// for display. A successful send returns (true, empty string).
    /// </summary>
    public async Task<(bool, string)> SendTestMailAsync(MailData mailData, SmtpServerInfo smtpInfo, CancellationToken token)
    {
        try
        {
            await Mailer.SendMailAsync(mailData, smtpInfo, token).ConfigureAwait(false);
            return (true, string.Empty);
        }
        catch (Exception e)
        {
            _logger.Warn($"[{nameof(SettingsModel)}] Sending the test mail failed.", e);
            return (false, e.Message);
        }
    }

    public IReadOnlyList<ThirdPartySoftwareLicense> GetThirdPartySoftwareLicenses()
    {
        return ThirdPartyLicenses;
    }

    /// <summary>
    /// Resolves a path (environment variables expanded) to its full form; false for an empty or
    /// invalid path.
    /// </summary>
    public static bool TryGetFullPath(string path, out string fullPath)
    {
        fullPath = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            // Variables are expanded first, so a path such as %TEMP%\logs resolves against the
            // variable's value. GetFullPath throws on invalid paths, and the catch turns that into
            // false with a null fullPath.
            fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public override Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
    {
        if (eventArgs.IsConnection)
        {
            // Only connections lock the language; a source that is not a connection leaves the
            // flag as it is.
            SetIsLanguageChangeable(false);
        }

        return Task.FromResult(true);
    }

    public override Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
    {
        // The source being removed is still listed, so the flag becomes true only when every
        // remaining live source is that one. Example: with live connections A and B, removing A
        // still leaves B, so All is false and the flag stays false.
        if (eventArgs.IsConnection)
        {
            // The manager still lists the source while its listeners hear of the removal.
            SetIsLanguageChangeable(_dataSourceManager.GetLiveDataSourceInfos().All(x => x.SourceId == eventArgs.SourceInfo.SourceId));
        }

        return Task.CompletedTask;
    }

    private void SetIsLanguageChangeable(bool isChangeable)
    {
        // Returning on an unchanged value keeps the event limited to real changes.
        if (IsLanguageChangeable == isChangeable)
        {
            return;
        }

        IsLanguageChangeable = isChangeable;
        LanguageChangeableFlagChanged?.Invoke(this, EventArgs.Empty);
    }
}
