/*
 * Decides whether the error mail service should exist and run, based on the notification licence
 * feature and the mailer settings, and checks again on every settings or licence change.
 * CheckMailingServiceStatus creates the service on first need, passes new settings to it and
 * starts or stops it. When a start or stop fails, it schedules a retry after five seconds.
 * Initialize subscribes and runs the first check; Shutdown unsubscribes, stops and disposes the
 * service, and blocks any later start.
 */
using System;
using System.Threading.Tasks;
using Common.Licensing;
using Common.Settings;
using Common.Util;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.Settings;

namespace Visualization.App.Model.Diagnosis.Errors.Service;

internal class ErrorLogsMailServiceManager : IErrorLogsMailServiceManager
{
    private readonly ILog _logger = Logging.Logger.Default();
    private readonly ILicensedFeaturesHandler _featuresHandler;
    private readonly ISettingsModel _settingsModel;
    private IErrorLogsMailService _mailService;
    /// <summary>
    /// Set once by Shutdown, so a retry still pending at that point does not start a new service.
    /// </summary>
    private bool _isShuttingDown;
    private static readonly TimeSpan RETRY_DELAY = TimeSpan.FromMilliseconds(5000);

    public ErrorLogsMailServiceManager()
    {
        _featuresHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
        _settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
    }

    /// <summary>
    /// False while no service has been created.
    /// </summary>
    public bool IsRunning => _mailService?.IsRunning ?? false;

    public void Initialize()
    {
        SubscribeToEvents(true);
        CheckMailingServiceStatus();
    }

    public void Shutdown()
    {
        _isShuttingDown = true;
        SubscribeToEvents(false);

        _mailService?.Stop();
        (_mailService as IDisposable)?.SafeDispose();
        // Cleared so a check after shutdown finds no service to stop or restart.
        _mailService = null;
    }

    private void SubscribeToEvents(bool doSubscribe)
    {
        if (doSubscribe)
        {
            _settingsModel.AppSettings.OnMailerSettingsChanged += OnMailerOrCultureSettingsChanged;
            _settingsModel.AppSettings.OnUiCultureSettingsChanged += OnMailerOrCultureSettingsChanged;
            _featuresHandler.OnUnlockedFeaturesChanged += OnLicensedFeaturesChanged;
        }
        else
        {
            _settingsModel.AppSettings.OnMailerSettingsChanged -= OnMailerOrCultureSettingsChanged;
            _settingsModel.AppSettings.OnUiCultureSettingsChanged -= OnMailerOrCultureSettingsChanged;
            _featuresHandler.OnUnlockedFeaturesChanged -= OnLicensedFeaturesChanged;
        }
    }

    private void OnLicensedFeaturesChanged()
    {
        CheckMailingServiceStatus();
    }

    private void OnMailerOrCultureSettingsChanged()
    {
        CheckMailingServiceStatus();
    }

    private bool CheckIsNotificationServiceLicensed()
    {
        return _featuresHandler.IsNotificationMail;
    }

    private bool CheckIsMailServiceEnabledInSettings(out IMailerSettings mailerSettings, out ICultureSettings cultureSettings)
    {
        var appSettings = _settingsModel.AppSettings;
        mailerSettings = appSettings.MailerSettings;
        cultureSettings = appSettings.CultureSettings;
        return mailerSettings.IsActivated;
    }

    /// <summary>
    /// Runs the check again on the thread pool after the delay without waiting for it. A failed
    /// retry schedules another, so retries repeat every delay until the start or stop succeeds.
    /// </summary>
    private void RetryCheckMailerServerStatus(TimeSpan delay)
    {
        _logger.Info($"[{nameof(ErrorLogsMailServiceManager)}.{nameof(RetryCheckMailerServerStatus)}] Retry in {delay.TotalSeconds} seconds.");

        Task.Run(async () =>
        {
            await Task.Delay(delay).ConfigureAwait(false);
            CheckMailingServiceStatus();
        });
    }

    /// <summary>
    /// True when a licence is loaded, the licence file grants the notification mail feature, and
    /// the licence check reports it expired. The operands are joined with &amp; rather than
    /// &amp;&amp;, so all three are evaluated, including CheckLicense.
    /// </summary>
    private static bool CheckIfLicensedFeatureIsExpired()
    {
        var licenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
        return licenseHandler.IsLicenseLoaded &
            (licenseHandler.LicenseFileVisualization4?.NotificationMail?.Value ?? false)
            & licenseHandler.CheckLicense() == LicenseResult.EXPIRED;
    }

    /// <summary>
    /// Synchronized locks on this instance, so checks triggered by settings events, licence events
    /// and retries run one at a time.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    private void CheckMailingServiceStatus()
    {
        var isLicensed = CheckIsNotificationServiceLicensed();
        var isEnabled = CheckIsMailServiceEnabledInSettings(out var mailerSettings, out var cultureSettings);
        var isRunning = IsRunning;
        _logger.Debug($"[{nameof(ErrorLogsMailServiceManager)}.{nameof(CheckMailingServiceStatus)}] {nameof(isLicensed)}={isLicensed}, {nameof(isEnabled)}={isEnabled}, {nameof(isRunning)}={isRunning}");

        // When licensed and enabled, settings are pushed to the service even if it is already
        // running, so mailer changes take effect without a restart.
        if (isLicensed && isEnabled && !_isShuttingDown)
        {
            if (_mailService == null)
            {
                _mailService = new ErrorLogsMailService(mailerSettings, cultureSettings);
            }
            else
            {
                _mailService.UpdateSettings(mailerSettings, cultureSettings);
            }
            if (!_mailService.IsRunning && !_mailService.Start())
            {
                _logger.Error($"[{nameof(ErrorLogsMailServiceManager)}.{nameof(CheckMailingServiceStatus)}] Notification service could not be started.");
                RetryCheckMailerServerStatus(RETRY_DELAY);
            }
            return;
        }

        // An expired licence keeps an already running service alive even though the condition
        // above failed; a service that is not running is not started.
        if (CheckIfLicensedFeatureIsExpired() && isRunning)
        {
            _logger.Warn($"[{nameof(ErrorLogsMailServiceManager)}.{nameof(CheckMailingServiceStatus)}] Feature is licensed but the license has expired. Keeping the service alive to keep reporting errors via mail to contact persons.");
            return;
        }

        if (_mailService == null)
        {
            return;
        }

        // Stop is attempted only on a running service, and the service object is kept so a later
        // check can update and restart it.
        if (_mailService.IsRunning && !_mailService.Stop())
        {
            _logger.Error($"[{nameof(ErrorLogsMailServiceManager)}.{nameof(CheckMailingServiceStatus)}] Notification service could not be stopped.");
            RetryCheckMailerServerStatus(RETRY_DELAY);
        }
    }
}
