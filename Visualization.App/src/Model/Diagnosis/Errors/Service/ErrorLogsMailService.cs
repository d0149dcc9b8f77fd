/*
 * Collects error entries reported by boiler connections and mails them, either one at a time as
 * they arrive or batched about once an hour. The constructor registers with the data source
 * manager so that handlers are attached to and detached from connections as they come and go, and
 * Start also attaches to every connection already present. Each received entry is handled on the
 * thread pool: depending on the time window and notification mode, it is either sent at once or
 * put into a blocking queue. A background loop started by Start wakes about hourly and, when
 * inside the window, drains the queue into one mail. Stop cancels that loop, discards queued
 * entries and detaches the handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Client;
using Communication.Connection;
using Communication.Manager;
using Common.Settings;
using Common.Util;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using MailKit.Security;
using ZENROVEX.MVVM.Navigation;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.Model.Diagnosis.Errors.Service;

internal class ErrorLogsMailService : IErrorLogsMailService, IDataSourceAsyncEventListener, IDisposable
{
    /// <summary>
    /// -1 means TryAdd waits without a time limit; the queue is created without a capacity, so
    /// there is never a wait for space.
    /// </summary>
    private const int BLOCKING_COLLECTION_TIMEOUT_MS = -1;
    private readonly ILog _logger = Logger.Default();
    private IMailerSettings _mailerSettings;
    private ErrorLogsMailer _mailer;

    /// <summary>
    /// Holds entries waiting for the hourly batch. It is replaced on each Start and is completed
    /// and disposed by Stop.
    /// </summary>
    private BlockingCollection<ErrorEntry> _messages;
    private CancellationTokenSource _notificationCancellationTokenSource;

    /// <summary>
    /// Records what the caller last asked for and is set before the IsRunning check in both Start
    /// and Stop. The background loop reads it to decide whether to restart after an exception.
    /// </summary>
    private bool _shouldBeRunning;
    public bool IsRunning { get; private set; }

    public ErrorLogsMailService(IMailerSettings mailSettings, ICultureSettings cultureSettings)
    {
        // Settings are validated first, so a null argument throws before the instance registers
        // with the data source manager.
        UpdateSettings(mailSettings, cultureSettings);

        SimpleIoc.Default.GetInstance<IDataSourceManager>().SubscribeToEvents(this);
    }

    /// <summary>
    /// Replaces the settings and builds a new mailer from them. A running loop and queue keep going
    /// and use the new values on their next access. Throws ArgumentNullException for either null
    /// argument.
    /// </summary>
    public void UpdateSettings(IMailerSettings settings, ICultureSettings cultureSettings)
    {
        if (settings == null)
        {
            throw new ArgumentNullException(nameof(settings),
                "You have to provide valid mailer settings to apply to the notification service.");
        }

        if (cultureSettings == null)
        {
            throw new ArgumentNullException(nameof(cultureSettings),
                "You have to provide valid culture settings to apply to the notification service.");
        }

        _logger.Debug("[ErrorLogsMailService] Updating settings for notification service.");
        _mailerSettings = settings;
        _mailer = new ErrorLogsMailer(settings, cultureSettings);
    }

    /// <summary>
    /// Returns true when the service is running afterwards, including when it already was. Returns
    /// false when setup throws any exception other than OperationCanceledException.
    /// </summary>
    public bool Start()
    {
        _shouldBeRunning = true;
        if (IsRunning)
        {
            Logger.Default().Debug($"[ErrorLogsMailService] Notification service is already running.");
            return true;
        }

        _logger.Debug($"[ErrorLogsMailService] Starting notification service.");

        var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
        try
        {
            foreach (var connection in connectionsManager.AvailableConnections.Values)
            {
                // Removing before adding keeps a handler from being attached twice, for example
                // when OnDataSourceAddedAsync already attached it or Start runs again after Stop.
                connection.OnErrorLogReceived -= Connection_OnErrorLogReceived;
                connection.OnErrorLogReceived += Connection_OnErrorLogReceived;
            }

            _messages = new BlockingCollection<ErrorEntry>();

            // A token source left over from an earlier run is disposed before a new one is made.
            _notificationCancellationTokenSource?.SafeDispose();

            _notificationCancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = _notificationCancellationTokenSource.Token;

            // The loop task is not awaited; its exceptions are handled inside and never reach
            // Start.
            _ = Task.Run(
                async () =>
                {
                    var doRestartLoop = false;
                    do
                    {
                        try
                        {
                            await MessageReportLoopAsync(cancellationToken);
                            doRestartLoop = false;
                        }
                        catch (Exception e)
                        {
                            // An exception restarts the loop only while the service is still meant
                            // to run. After Stop, the resulting cancellation ends the loop without
                            // logging, while other exception types are still logged.
                            doRestartLoop = _shouldBeRunning;
                            if (doRestartLoop || e is not OperationCanceledException)
                            {
                                _logger.Error($"[{nameof(ErrorLogsMailService)}] Message report loop crashed. Restart loop: {doRestartLoop}", e);
                            }
                        }
                    } while (doRestartLoop);
                },
                cancellationToken).ConfigureAwait(false);

            IsRunning = true;
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
        catch (Exception e)
        {
            _logger.Error("[ErrorLogsMailService] Error occurred on consuming error entries", e);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Like Start, returns true when the service is already stopped. Cancelling the token ends the
    /// background loop's wait, and entries still in the queue are drained and dropped without being
    /// mailed.
    /// </summary>
    public bool Stop()
    {
        _shouldBeRunning = false;
        if (!IsRunning)
        {
            _logger.Debug($"[ErrorLogsMailService] Notification service is already stopped.");
            return true;
        }

        _logger.Debug($"[ErrorLogsMailService] Stopping notification service.");

        var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
        try
        {
            foreach (var connection in connectionsManager.AvailableConnections.Values)
            {
                connection.OnErrorLogReceived -= Connection_OnErrorLogReceived;
            }

            if (_notificationCancellationTokenSource != null)
            {
                if (!_notificationCancellationTokenSource.IsCancellationRequested)
                {
                    _notificationCancellationTokenSource.Cancel();
                }
                _notificationCancellationTokenSource.SafeDispose();
                _notificationCancellationTokenSource = null;
            }

            if (_messages != null)
            {
                // Adding is completed first, so further adds fail while the queue is being emptied
                // and disposed.
                _messages.CompleteAdding();
                while (_messages.TryTake(out _))
                {
                    // Take all messages.
                }
                _messages.Dispose();
            }
            IsRunning = false;
        }
        catch (Exception e)
        {
            _logger.Error("[ErrorLogsMailService] Error occurred on stopping notification service", e);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unregisters from the data source manager so connections added later are no longer hooked,
    /// and stops the service if it is running.
    /// </summary>
    public void Dispose()
    {
        SimpleIoc.Default.GetInstance<IDataSourceManager>().UnsubscribeFromEvents(this);
        if (IsRunning)
        {
            Stop();
        }
    }

    /// <summary>
    /// Each pass sleeps until roughly the next full hour. Then, if not cancelled and inside the
    /// window, it takes every queued entry without waiting and sends them as one mail. Outside the
    /// window the queue is left untouched and keeps growing until a later hour falls inside it.
    /// </summary>
    private async Task MessageReportLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var nextFullHour = GetIntervalToNextFullHour();
            await Task.Delay(nextFullHour, cancellationToken).ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested || !InNotificationTimespan()) continue;

            var content = new List<ErrorEntry>();
            while (!_messages.IsCompleted || !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // A timeout of 0 makes TryTake return false as soon as the queue is empty,
                    // which ends the drain through the break below.
                    if (_messages.TryTake(out var entry, 0, cancellationToken))
                    {
                        if (entry != null)
                        {
                            _logger.Debug("[ErrorLogsMailService] Add message to content list to be sent: " + entry?.ToString());
                            content.Add(entry);
                        }
                        else
                        {
                            _logger.Error("[ErrorLogsMailService] Got invalid entry from queue!");
                        }
                    }
                    else
                    {
                        _logger.Debug("[ErrorLogsMailService] No messages available in queue.");
                        break;
                    }
                }
                catch (InvalidOperationException) { /* Do not break message loop here*/ }
            }

            if (content.Count > 0)
            {
                await SendNotificationsAsync(content).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Adds the minutes and seconds left in the current hour; for example, at 14:10:30 this gives
    /// 50 minutes and 30 seconds.
    /// </summary>
    private static TimeSpan GetIntervalToNextFullHour()
    {
        var now = DateTime.Now;
        return new TimeSpan(0, 60 - now.Minute, 60 - now.Second);
    }

    /// <summary>
    /// Checks the window against the local time of day. A begin below one minute, combined with an
    /// end below one minute or at 23:59 or later, counts as the whole day. When begin is after end
    /// the window wraps past midnight: begin 22:00 and end 06:00 accepts 23:30 and 05:00 but
    /// rejects 12:00.
    /// </summary>
    private bool InNotificationTimespan()
    {
        _logger.Debug($"[ErrorLogsMailService] Check notification timespan: {_mailerSettings.SmtpNotificationTimeframeBegin} and {_mailerSettings.SmtpNotificationTimeframeEnd}");
        var begin = _mailerSettings.SmtpNotificationTimeframeBegin;
        var end = _mailerSettings.SmtpNotificationTimeframeEnd;

        // All timespan between 00:00:00 and 00:00:59 should count as 24h so we don't need to check more.
        if (begin.TotalMinutes < 1.0)
        {
            if (end.TotalMinutes < 1.0 || end.TotalMinutes >= 23.0 * 60 + 59.0)
            {
                return true;
            }
        }

        var now = DateTime.Now;
        var current = new TimeSpan(0, now.Hour, now.Minute, now.Second, now.Millisecond);

        if (begin <= end)
        {
            // Both ends are inclusive here, while the wrapping case below excludes them.
            return begin <= current && end >= current;
        }

        return begin < current || end > current;
    }

    /// <summary>
    /// Outside the window every entry is queued, whatever the mode. Inside it, INSTANT mails each
    /// entry at once, DOWNTIME mails only ERROR severity at once and queues the rest, and any other
    /// mode queues everything for the hourly batch.
    /// </summary>
    private async Task HandleErrorEntryAsync(ErrorEntry entry)
    {
        _logger.Debug("[ErrorLogsMailService] Handle incoming message: " + entry?.ToString());

        if (!InNotificationTimespan())
        {
            _logger.Debug("[ErrorLogsMailService] Currently out of notification timespan. Adding message to queue: " + entry?.ToString());
            _messages.TryAdd(entry, BLOCKING_COLLECTION_TIMEOUT_MS, _notificationCancellationTokenSource.Token);
            return;
        }

        switch (_mailerSettings.SmtpNotificationMode)
        {
            case IMailerSettings.NotificationMode.INSTANT:
                _logger.Debug("[ErrorLogsMailService] Sending message immediately: " + entry?.ToString());
                await SendNotificationAsync(entry).ConfigureAwait(false);
                break;

            case IMailerSettings.NotificationMode.DOWNTIME:
                if (entry.Severity == Communication.Common.Api.Requests.Errors.Severity.ERROR)
                {
                    _logger.Debug("[ErrorLogsMailService] Sending message immediately because of an error: " + entry?.ToString());
                    await SendNotificationAsync(entry).ConfigureAwait(false);
                }
                else
                {
                    _logger.Debug("[ErrorLogsMailService] Adding message to queue: " + entry?.ToString());
                    _messages.TryAdd(entry, BLOCKING_COLLECTION_TIMEOUT_MS, _notificationCancellationTokenSource.Token);
                }
                break;

            default:
                _logger.Debug("[ErrorLogsMailService] Adding message to queue: " + entry?.ToString());
                _messages.TryAdd(entry, BLOCKING_COLLECTION_TIMEOUT_MS, _notificationCancellationTokenSource.Token);
                break;
        }
    }

    /// <summary>
    /// Wraps one entry in a list so single and batched sends share the same mailer call; a null
    /// entry is logged and skipped.
    /// </summary>
    private Task SendNotificationAsync(ErrorEntry entry)
    {
        if (entry == null)
        {
            _logger.Warn($"[ErrorLogsMailService] Sending message: Parameter was null");
            return Task.CompletedTask;
        }

        _logger.Debug("[ErrorLogsMailService] Sending message: " + entry?.ToString());
        var list = new List<ErrorEntry> { entry };
        return SendNotificationsAsync(list);
    }

    /// <summary>
    /// Errors from the mailer are logged and shown to the user in a dialog rather than thrown, so a
    /// failed hourly batch does not end the background loop. The entries of a failed send are not
    /// put back in the queue.
    /// </summary>
    private async Task SendNotificationsAsync(IList<ErrorEntry> entries)
    {
        if (entries.Count == 0)
        {
            return;
        }

        _logger.Debug("[ErrorLogsMailService] Sending messages:" + "\n\t" + string.Join("\n\t", entries));
        try
        {
            await _mailer.SendErrorDetectionMailAsync(entries, _notificationCancellationTokenSource.Token).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Inform user about the failing send progress.
            _logger.Error("[ErrorLogsMailService] Error while sending notification.", e);
            await ShowErrorDialogAsync(e).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Picks a dedicated message for MailKit authentication failures and a general one otherwise;
    /// the dialog can be minimized and does not darken the background.
    /// </summary>
    private static async Task ShowErrorDialogAsync(Exception e)
    {
        var dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
        if (dialogController == null)
        {
            Logger.Default().Error("[ErrorLogsMailService] Dialog controller was null.");
            return;
        }

        var title = ViewLocalizationManager.Instance.DIAG_ERROR_MAIL_TITLE;
        var message = e is AuthenticationException
            ? ViewLocalizationManager.Instance.DIAG_ERROR_MAIL_MESSAGE_AUTH
            : ViewLocalizationManager.Instance.DIAG_ERROR_MAIL_MESSAGE_DEFAULT;
        var viewModel = GenericDialogViewModelBuilder.FromError(title, message)
            .SetException(e)
            .SetAllowMinimize(true)
            .SetDoDarkenBackground(false)
            .SetDetails(e.Message)
            .Build();

        await dialogController.ShowDialogAsync(viewModel).ConfigureAwait(false);
    }

    /// <summary>
    /// Entries are dropped, not queued, when mailing is deactivated in settings or the service is
    /// not running. Handling runs on the thread pool so the connection raising the event is not
    /// held up by mail sending, and exceptions there are only logged.
    /// </summary>
    private void Connection_OnErrorLogReceived(object sender, NewErrorLogEventArgs e)
    {
        _logger.Debug("[ErrorLogsMailService] Error log received.");
        if (!_mailerSettings.IsActivated)
        {
            _logger.Debug($"[ErrorLogsMailService] Service is currently deactivated. The error log is ignored.");
            return;
        }

        if (!IsRunning)
        {
            _logger.Fatal($"[ErrorLogsMailService] Service is currently activated, but not running. The error log could not be handled.");
            return;
        }

        // Execute sending of notification on a different thread.
        _ = Task.Run(async () =>
        {
            try
            {
                await HandleErrorEntryAsync(new ErrorEntry(e.Entry, e.CacheKey)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Error("[ErrorLogsMailService.Connection_OnErrorLogReceived] An exception occurred.", exception);
                // Ignore
            }
        });
    }

    /// <summary>
    /// Returns false only when no connection exists for the new id. Handlers are attached whether
    /// or not the service is running, since the handler itself checks IsRunning.
    /// </summary>
    public Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
    {
        if (!eventArgs.IsConnection)
        {
            // Only handle connections
            return Task.FromResult(true);
        }

        _logger.Debug($"[ErrorLogsMailService] New connection detected. Attach to new error log entry event.");
        var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();

        var connectionId = eventArgs.SourceInfo.SourceId;
        var connection = connectionsManager.GetConnection(connectionId);
        if (connection == null)
        {
            _logger.Error($"[ErrorLogsMailService] No connection found for given connection Id: " + connectionId);
            return Task.FromResult(false);
        }

        connection.OnErrorLogReceived -= Connection_OnErrorLogReceived;
        connection.OnErrorLogReceived += Connection_OnErrorLogReceived;
        return Task.FromResult(true);
    }

    /// <summary>
    /// There is nothing to do before removal, so this always reports success.
    /// </summary>
    public Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// Mirrors OnDataSourceAddedAsync by detaching the handler, and returns false if the connection
    /// can no longer be found.
    /// </summary>
    public Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
    {
        if (!eventArgs.IsConnection)
        {
            // Only handle connections
            return Task.FromResult(true);
        }

        _logger.Debug($"[ErrorLogsMailService] Connection will be removed. Detach from new error log entry event.");
        var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();

        var connectionId = eventArgs.SourceInfo.SourceId;
        var connection = connectionsManager.GetConnection(connectionId);
        if (connection == null)
        {
            _logger.Error($"[ErrorLogsMailService] No connection found for given connection Id: " + connectionId);
            return Task.FromResult(false);
        }

        connection.OnErrorLogReceived -= Connection_OnErrorLogReceived;
        return Task.FromResult(true);
    }
}
