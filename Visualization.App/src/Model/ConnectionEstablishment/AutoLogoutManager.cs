/*
 * Keeps one single-fire logout timer per connection data source, keyed by the source ID, and logs
 * the connection out when its timer fires while the user still holds at least the minimum
 * permission. Enable arms timers for every live source and subscribes to data-source and
 * user-change events; sources added later are handled in OnDataSourceAddedAsync. A user change
 * restarts or drops that connection's timer depending on the new permission. When a timer fires it
 * is disposed and the logout runs in a background task: on success the license is removed and a
 * warning dialog shown, on failure a short retry timer is armed. Every dictionary access goes
 * through one lock, and Disable and Dispose stop and dispose all timers.
 */
namespace Visualization.App.Model.ConnectionEstablishment;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using global::Common.Timer;
using global::Common.Util;
using global::Common.Licensing;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Login;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Model;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Generic;
using log4net;

/// <summary>
/// Provides a simple timer-based logout for data-sources in Installer/Service mode.
/// </summary>
internal class AutoLogoutManager : IDataSourceAsyncEventListener, IDisposable
{
    /// <summary>
    /// The 180-minute window counts from when the timer was set up: enabling, adding the source, or
    /// the last user change that keeps the permission at or above the minimum.
    /// </summary>
    private const int AUTO_LOGOUT_MINUTES = 180;
    /// <summary>
    /// After a failed logout the timer is re-armed with this delay, so retries repeat every two
    /// minutes until one succeeds, the permission drops, the source is removed or the manager is
    /// disabled.
    /// </summary>
    private const int RESCHEDULE_ON_ERROR_MINUTES = 2;

    /// <summary>
    /// Comparisons rely on the enum's ordering: users at or above this value get logged out, while
    /// below it the timer is removed or the elapsed handler returns early.
    /// </summary>
    private const Permission LOGOUT_PERMISSION_MIN = Permission.TechnicianHybridIsOwner;

    /// <summary>
    /// Maps the connection ID to its timer; the same ID is the timer's argument, so the elapsed
    /// handler can find its entry. Only touched under _logoutTimersLock.
    /// </summary>
    private readonly Dictionary<string, TimerWithArgument> _logoutTimers = new();
    private readonly object _logoutTimersLock = new();
    private readonly ILog _logger = Logger.Default();
    private bool _isDisposed;

    public bool IsEnabled { get; private set; }

    public void Enable()
    {
        this._logger.Info("Enabling auto logout timers.");
        this.IsEnabled = true;

        var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
        // Subscribing before reading the live list can give a source added in between a timer from
        // both paths; SetupAutoLogoutTimer replaces the duplicate, so one timer remains.
        dataSourceManager.SubscribeToEvents(this);
        var infos = dataSourceManager.GetLiveDataSourceInfos();
        foreach (var sourceInfo in infos)
        {
            // Every live source gets a timer whatever its current permission; permission is
            // checked again when the timer elapses.
            this.SetupAutoLogoutTimer(sourceInfo.SourceId, AUTO_LOGOUT_MINUTES);
        }

        // Setup permission-change-related auto logout. This may start the respective logout timers.
        var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
        foreach (var connection in connectionsManager.AvailableConnections.Values)
        {
            // Removing before adding keeps a single subscription even if Enable runs repeatedly or
            // OnDataSourceAddedAsync already subscribed this connection.
            connection.OnUserChanged -= this.ConnectionOnUserChanged;
            connection.OnUserChanged += this.ConnectionOnUserChanged;
        }
    }

    public void Disable()
    {
        this._logger.Info("Disabling auto logout timers.");
        this.IsEnabled = false;
        lock (this._logoutTimersLock)
        {
            // Each timer is stopped and its handler detached before disposal so a pending tick
            // cannot re-enter; Clear then drops all entries.
            foreach (var (_, timer) in this._logoutTimers)
            {
                timer.Stop();
                timer.Elapsed -= this.OnAutoLogoutTimerElapsed;
                timer.SafeDispose(cause: "Disable");
            }

            this._logoutTimers.Clear();
        }

        // Disable permission-change-related auto logout.
        var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
        // After this, user changes no longer arm timers, and OnDataSourceAddedAsync skips setup
        // because IsEnabled is false.
        foreach (var connection in connectionsManager.AvailableConnections.Values)
        {
            connection.OnUserChanged -= this.ConnectionOnUserChanged;
        }
    }

    /// <summary>
    /// The new timer is created and started outside the lock, then swapped in under it, disposing
    /// any previous timer for the same ID. Example: two calls for "A" leave only the second timer
    /// running.
    /// </summary>
    private void SetupAutoLogoutTimer(string connId, int minutes = AUTO_LOGOUT_MINUTES)
    {
        if (string.IsNullOrWhiteSpace(connId))
        {
            this._logger.Fatal("Tried to schedule auto-logout without an valid connection ID.");
            return;
        }

        this._logger.Debug($"Adding auto-logout timer for {connId}");
        var timer = new TimerWithArgument(connId);
        // An infinite period makes the timer fire once, after the given minutes.
        timer.StartOrUpdate(TimeSpan.FromMinutes(minutes), Timeout.InfiniteTimeSpan);
        timer.Elapsed += this.OnAutoLogoutTimerElapsed;

        lock (this._logoutTimersLock)
        {
            // Handle replacement of existing timer
            if (this._logoutTimers.TryGetValue(connId, out var t))
            {
                t.Stop();
                t.Elapsed -= this.OnAutoLogoutTimerElapsed;
                t.SafeDispose(cause: nameof(this.SetupAutoLogoutTimer));
            }

            // Entry will always be replaced, since we can't retrieve some well-known id in
            // OnAutoLogoutTimerElapsed and must re-use the source ID as the dictionary-key
            this._logoutTimers[connId] = timer;
        }
    }

    /// <summary>
    /// Reads the connection's current permission from the manager rather than from the event, which
    /// only carries the ID.
    /// </summary>
    private void ConnectionOnUserChanged(string connectionId)
    {
        if (string.IsNullOrWhiteSpace(connectionId))
        {
            this._logger.Error("[ConnectionOnUserChanged] Connection ID was null or empty.");
            return;
        }

        var connMngr = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
        var conn = connMngr.GetConnection(connectionId);
        if (conn == null)
        {
            this._logger.Warn("[ConnectionOnUserChanged] Connection was not available anymore.");
            return;
        }

        // At or above the minimum, a fresh 180-minute timer replaces any running one; below it,
        // the timer is stopped and removed, so a lower-privileged user is not logged out by it.
        if (conn.StatusInfo.CurrentPermission >= LOGOUT_PERMISSION_MIN)
        {
            this.SetupAutoLogoutTimer(connectionId, AUTO_LOGOUT_MINUTES);
        }
        else
        {
            // Stop&dispose existing timer and remove it from dictionary
            lock (this._logoutTimersLock)
            {
                if (this._logoutTimers.TryGetValue(connectionId, out var t))
                {
                    t.Stop();
                    t.Elapsed -= this.OnAutoLogoutTimerElapsed;
                    t.SafeDispose(cause: nameof(this.ConnectionOnUserChanged));
                    this._logoutTimers.Remove(connectionId, out _);
                }
            }
        }
    }

    /// <summary>
    /// e is the argument given to the TimerWithArgument constructor, which SetupAutoLogoutTimer
    /// sets to the connection ID.
    /// </summary>
    private void OnAutoLogoutTimerElapsed(object sender, object e)
    {
        this._logger.Info($"[{nameof(this.OnAutoLogoutTimerElapsed)}] " + e);

        // We used the source ID as key, so we can retrieve it here
        if (e is not string connectionId)
        {
            Debug.Assert(false, $"{nameof(this.OnAutoLogoutTimerElapsed)} called with invalid argument.");
            this._logger.Fatal("Auto logout timer elapsed with an invalid argument.");
            return;
        }

        // Drops ticks that race with Disable or Dispose.
        if (!this.IsEnabled || this._isDisposed)
        {
            return;
        }

        var connMngr = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
        var connection = connMngr.GetConnection(connectionId);
        if (connection == null)
        {
            this._logger.Warn("Auto logout timer elapsed, but the connection was not available anymore.");
            return;
        }

        // The fired timer is disposed but its entry stays in the dictionary until
        // SetupAutoLogoutTimer replaces it or Disable clears it.
        lock (this._logoutTimersLock)
        {
            if (this._logoutTimers.TryGetValue(connectionId, out var timer))
            {
                timer.Stop();
                timer.Elapsed -= this.OnAutoLogoutTimerElapsed;
                timer.SafeDispose(cause: nameof(this.OnAutoLogoutTimerElapsed));
            }
        }

        // A user who dropped below the minimum ends here with no timer left running and no retry.
        if (connection.StatusInfo.CurrentPermission < LOGOUT_PERMISSION_MIN)
        {
            return;
        }

        // The handler returns without awaiting the logout, so the timer callback is not held up by
        // the request or the dialog.
        TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
        {
            var response = await connection.LogoutAsync(new LogoutRequest(CancellationToken.None)).ConfigureAwait(false);
            if (response.WasSuccessful)
            {
                // Remove licenses on automatic logout
                SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().RemoveLicense(connectionId);

                // The dialog is only shown after a successful logout and license removal.
                var title = ViewLocalizationManager.Instance.DIAG_AUTO_LOGOUT_TITLE;
                var msg = ViewLocalizationManager.Instance.DIAG_AUTO_LOGOUT_MSG;
                var finalDialog = GenericDialogViewModel.FromWarning(title, msg).Build();
                await SimpleIoc.Default.GetInstance<ZENROVEX.MVVM.Navigation.IDialogController>().ShowDialogAsync(finalDialog).ConfigureAwait(false);
            }
            else
            {
                this._logger.Warn("Auto logout failed. Rescheduling timer.");
                // Goes through SetupAutoLogoutTimer, which replaces the disposed entry left for
                // this ID.
                this.SetupAutoLogoutTimer(connectionId, RESCHEDULE_ON_ERROR_MINUTES);
            }
        }));
    }

    /// <summary>
    /// Only connection sources get a timer and a user-change subscription, and only while enabled;
    /// the result is always true.
    /// </summary>
    public Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
    {
        if (!eventArgs.IsConnection)
        {
            return Task.FromResult(true);
        }

        if (this.IsEnabled)
        {
            var connId = eventArgs.SourceInfo.SourceId;
            this.SetupAutoLogoutTimer(connId, AUTO_LOGOUT_MINUTES);

            var connMngr = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var conn = connMngr.GetConnection(connId);
            if (conn == null)
            {
                this._logger.Error("Tried to subscribe for user changes in auto-logout setup, but connection was not available.");
            }
            else
            {
                conn.OnUserChanged -= this.ConnectionOnUserChanged;
                conn.OnUserChanged += this.ConnectionOnUserChanged;
            }
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Nothing is done at request time; cleanup happens in OnDataSourceRemoveAsync.
    /// </summary>
    public Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
    {
        return Task.CompletedTask;
    }

    public Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
    {
        if (!eventArgs.IsConnection)
        {
            return Task.FromResult(true);
        }

        var connId = eventArgs.SourceInfo.SourceId;
        if (string.IsNullOrWhiteSpace(connId))
        {
            this._logger.Fatal("Tried to remove auto-logout timer without an valid connection ID.");
            return Task.FromResult(true);
        }

        // The timer is looked up under the lock but stopped outside it; a source without an entry
        // returns before the user-change handler is detached.
        TimerWithArgument timer;
        lock (this._logoutTimersLock)
        {
            if (!this._logoutTimers.TryGetValue(connId, out timer))
            {
                return Task.FromResult(true);
            }
        }

        if (timer != null)
        {
            timer.Stop();
            timer.Elapsed -= this.OnAutoLogoutTimerElapsed;
            timer.SafeDispose(cause: nameof(this.OnDataSourceRemoveAsync));
        }

        var connMngr = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
        var conn = connMngr.GetConnection(connId);
        if (conn == null)
        {
            this._logger.Error("Tried to unsubscribe for user changes in auto-logout teardown, but connection was not available.");
        }
        else
        {
            conn.OnUserChanged -= this.ConnectionOnUserChanged;
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Repeat calls return at once via _isDisposed; after unsubscribing from data-source events,
    /// Disable disposes the timers and detaches user-change handlers.
    /// </summary>
    public void Dispose()
    {
        if (this._isDisposed)
        {
            return;
        }

        this._isDisposed = true;
        this.IsEnabled = false;

        var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
        dataSourceManager.UnsubscribeFromEvents(this);
        this.Disable();
    }
}
