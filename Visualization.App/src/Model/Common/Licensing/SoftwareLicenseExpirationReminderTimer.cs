/*
 * Runs the periodic license check for the running application as a lazily created singleton.
 * StartAsync arms a timer first due at 00:10 local time and then every 24 hours. It then loads the
 * saved license if needed, subscribes to the handler's license event and checks once at once. Each
 * check either asks for a new license through a single-instance dialog, whose cancellation closes
 * the application, or, when the license passes and read-only mode is off, shows the expiry
 * reminder from SoftwareLicenseExpirationReminder. Stop unsubscribes and disposes the timer.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Common.Licensing;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Dialog.Licensing;

namespace Visualization.App.Model.Common.Licensing
{
    internal class SoftwareLicenseExpirationReminderTimer
    {
        /// <summary>
        /// Defines the time in seconds after which the license will be checked again after a license change was reported.
        /// </summary>
        private const int CHECK_LICENSE_AFTER_CHANGE_DELAY_SEC = 60;
        private static readonly object INSTANCE_LOCK = new object();
        private static SoftwareLicenseExpirationReminderTimer _Instance;
        private readonly log4net.ILog _logger = Logger.Default();
        private readonly SingleInstanceDialog _singleInstanceDialog = new SingleInstanceDialog();
        private Timer _checkLicenseTimer;

        private SoftwareLicenseExpirationReminderTimer()
        {
        }
        public static SoftwareLicenseExpirationReminderTimer Instance
        {
            get
            {
                // Double-checked locking: the unlocked read serves the common case, and the second
                // null test inside the lock keeps two first callers from creating two instances.
                if (_Instance != null)
                    return _Instance;
                lock (INSTANCE_LOCK)
                {
                    if (_Instance == null)
                        _Instance = new SoftwareLicenseExpirationReminderTimer();
                }
                return _Instance;
            }
        }
        /// <summary>
        /// Raised just before the application shuts down after the user cancels the license dialog.
        /// </summary>
        public event Action OnForceApplicationClose;
        public async Task StartAsync()
        {
            // Example: called at 09:00, 00:10 today has passed, so the first run is tomorrow at
            // 00:10, 15 h 10 min away; called at 00:05, it is due in 5 minutes.
            var expTriggerDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 10, 0);
            var interval = TimeSpan.FromHours(24);
            var dt = DateTime.Now;
            if (expTriggerDate < dt)
                expTriggerDate = expTriggerDate.AddDays(1);
            var dueTime = expTriggerDate - dt;
            _checkLicenseTimer = new Timer(OnTimerCallback, null, dueTime, interval);
            // The finally block subscribes and runs the first check even if loading the saved
            // license throws; that exception still reaches the caller once the check completes.
            try
            {
                var licenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
                if (!licenseHandler.IsLicenseLoaded)
                {
                    licenseHandler.LoadSavedLicense();
                }
            }
            finally
            {
                SubscribeLicenseChangedEvent(true);
                await CheckSoftwareLicenseAsync();
            }
        }
        public void Stop()
        {
            SubscribeLicenseChangedEvent(false);
            // The field is cleared before the timer is stopped, and Change(-1, -1) disables
            // further callbacks before the timer is disposed.
            var timer = _checkLicenseTimer;
            _checkLicenseTimer = null;
            timer?.Change(-1, -1);
            timer?.Dispose();
        }
        private void OnTimerCallback(object state)
        {
            // The timer callback returns at once; the check itself runs on the thread pool.
            Task.Run(async () =>
            {
                await CheckSoftwareLicenseAsync();
            }).FireAndForgetSafeAsync();
        }
        private void SubscribeLicenseChangedEvent(bool doSubscribe)
        {
            var licenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
            // Removing first means repeated subscribe calls attach the handler only once, and the
            // same method can also unsubscribe.
            licenseHandler.OnLicenseLoader -= OnLicenseLoaderEvent;
            if (doSubscribe)
            {
                licenseHandler.OnLicenseLoader += OnLicenseLoaderEvent;
            }
        }
        private void OnLicenseLoaderEvent(object sender, EventArgs e)
        {
            // A license that passes needs nothing. Otherwise a new check runs 60 seconds later,
            // giving a replacement license time to load. While no license file exists, that check
            // loads the saved license again, which raises this event and schedules another check.
            if (SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>().CheckLicense() ==
                LicenseResult.SuccessfullyChecked)
                return;
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(CHECK_LICENSE_AFTER_CHANGE_DELAY_SEC)).ConfigureAwait(false);
                _logger.Debug($"[{nameof(SoftwareLicenseExpirationReminderTimer)}] Run additional license check.");
                await CheckSoftwareLicenseAsync().ConfigureAwait(false);
            });
        }
        /// <summary>
        /// Only the exception path sets message, since the callers in this class pass none, so the
        /// dialog gets Error severity only when loading or checking threw.
        /// </summary>
        private async Task CheckSoftwareLicenseAsync(string message = null)
        {
            var shouldShowDialog = false;
            var isReadonlyMode = false;
            try
            {
                var licenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
                if (!licenseHandler.IsLicenseLoaded)
                {
                    licenseHandler.LoadSavedLicense();
                }
                if (licenseHandler.CheckLicense() != LicenseResult.SuccessfullyChecked)
                {
                    shouldShowDialog = true;
                }

                // Read-only mode suppresses both the license dialog and the expiry reminder.
                isReadonlyMode = licenseHandler.IsReadonlyModeActive();
                if (isReadonlyMode)
                {
                    shouldShowDialog = false;
                }
            }
            catch (Exception exception)
            {
                shouldShowDialog = true;
                message = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_LOAD_FAILED;
                SimpleIoc.Default.GetInstance<IDialogController>().ShowExceptionAsync(exception)
                    .FireAndForgetSafeAsync();
            }
            finally
            {
                if (shouldShowDialog)
                {
                    Severity? severity = !string.IsNullOrWhiteSpace(message) ? Severity.Error : null;
                    // The dialog is awaited inside finally, so the reminder below runs only after
                    // it closes, and it is skipped whenever a dialog was needed.
                    await ShowRequestSoftwareLicenseDialogAsync(message, severity).ConfigureAwait(true);
                }
            }
            if (!shouldShowDialog && !isReadonlyMode)
            {
                await RemindExpiringSoftwareLicenseAsync().ConfigureAwait(false);
            }
        }
        private async Task RemindExpiringSoftwareLicenseAsync()
        {
            var reminderChecker = new SoftwareLicenseExpirationReminder();
            // A new reminder object is made for each check, so the acknowledged count is read from
            // the current settings every time.
            if (reminderChecker.ShouldShowReminder(DateTime.Now, out var remainingDays))
            {
                _logger.Info($"[{nameof(SoftwareLicenseExpirationReminderTimer)}] Software license will expire in {remainingDays} days.");
                var upperMessage = ViewLocalizationManager.Instance.DIAG_LICENSE_EXPIRY_TITLE;
                // Example: 0 shows the today text, 1 the tomorrow text, and 7 is formatted into
                // the multiple-days text.
                var message = remainingDays switch
                {
                    var x when x == 0 => ViewLocalizationManager.Instance.DIAG_LICENSE_EXPIRY_TODAY,
                    var x when x == 1 => ViewLocalizationManager.Instance.DIAG_LICENSE_EXPIRY_TOMORROW,
                    _ => string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.DIAG_LICENSE_EXPIRY_MULTIPLE_DAYS, remainingDays)
                };
                var genericDialog = GenericDialogViewModel.FromWarning(upperMessage, message).SetAllowMinimize(false).SetDisplayButtons(MessageBoxButton.OK).SetDoDarkenBackground(true).Build();
                var dialogResult = await _singleInstanceDialog.ReplaceInstanceAsync(genericDialog).ConfigureAwait(false);
                // Any result but Cancel stores the day count, which keeps the same window from
                // showing again; after a cancel the reminder returns at the next check.
                if (dialogResult != DialogResult.Cancel)
                {
                    reminderChecker.SaveReminderAcknowledged(remainingDays);
                }
            }
        }
        private async Task ShowRequestSoftwareLicenseDialogAsync(string message, Severity? severity)
        {
            // While a license selection dialog is still open, a second one is not stacked on top
            // of it.
            if (_singleInstanceDialog.DialogViewModel is SelectLicenseDialogViewModel viewModel &&
                !viewModel.Completion.Task.IsCompleted)
            {
                return;
            }

            var selectLicenseDialog = new SelectLicenseDialogViewModel(message);
            if (severity.HasValue)
            {
                selectLicenseDialog.MessageSeverity = severity.Value;
            }
            var dialogResult = await _singleInstanceDialog.ReplaceInstanceAsync(selectLicenseDialog).ConfigureAwait(true);
            if (dialogResult == DialogResult.Cancel)
            {
                _logger.Warn($"[{nameof(SoftwareLicenseExpirationReminderTimer)}] Force shutdown due to expired license.");
                OnForceApplicationClose?.Invoke();
                // Shutdown has to run on the dispatcher thread, so a call from a pool thread is
                // marshalled there.
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    Application.Current.Shutdown();
                }
                else
                {
                    await Application.Current.Dispatcher.InvokeAsync(Application.Current.Shutdown);
                }
            }
        }
    }
}
