/*
 * Runs while connected. A one-shot timer, re-armed by its own callback, sends a system-date-time
 * request as a keep-alive: every 60 s while the status is Connected, and every 5 s otherwise or
 * after a failed request. Response status codes feed a connection quality helper, and its health
 * ratio sets the status to Connected or BadQuality. Below 0.1 it also posts a repeated-timeouts
 * event. A lock guards the keep-alive flag and the timer, so exit and dispose stop the callback
 * from re-arming.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using static Communication.Common.Api.Requests.ResponseState;
using Communication.Common.Api.Requests.System;
using Communication.Common.Client;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.RestApi.Shared.Requests;
using Common.Util;
using Communication.Common.Data.Text;

namespace Communication.REST.State.States;

internal class ConnectedState : AbstractState, IDisposable
{
    /// <summary>Time [ms] to send a keep-alive request to the ModelApi.</summary>
    private const int SESSION_KEEP_ALIVE_PING_DEFAULT_MS = 60000; // 1 minute = 60s = 60000ms
    /// <summary>Time [ms] to send a keep-alive request to the ModelApi after a failed one.</summary>
    private const int SESSION_KEEP_ALIVE_PING_FAST_MS = 5000; // 5 seconds = 5000ms
    /// <summary>Percentage of Successful to Total request [0.0...1.0] which will trigger a bad connection quality warning.</summary>
    private const double TRIGGER_BAD_CONN_QUALITY_THRESHOLD = 0.9;
    /// <summary>Percentage of Timeout to Total request [0.0...1.0] which will trigger a repeated timeouts event.</summary>
    private const double TRIGGER_REPEATED_TIMEOUT_CONN_QUALITY_THRESHOLD = 0.1;

    private readonly object _keepAliveLock = new();
    private Timer? _keepAliveTimer;
    private TimeSpan _keepAliveDueTime;
    private bool _doKeepAlive;
    private readonly ConnectionQualityHelper _connectionQualityHelper;

    public ConnectedState(Context context) : base(context)
    {
        _connectionQualityHelper = new ConnectionQualityHelper(3);
    }

    public override State State => State.Connected;

    public override async Task OnEnterAsync()
    {
        await base.OnEnterAsync().ConfigureAwait(false);
        try
        {
            // The first keep-alive uses the 5 s interval. After that, the callback chooses the
            // interval from each result.
            _keepAliveDueTime = TimeSpan.FromMilliseconds(SESSION_KEEP_ALIVE_PING_FAST_MS);
            Logger.Debug($"[{nameof(ConnectedState)}.{nameof(OnEnterAsync)}] Changing keep-alive timer -> {_keepAliveDueTime.TotalSeconds} seconds.");
            lock (_keepAliveLock)
            {
                _doKeepAlive = true;
                // Created disarmed, then armed once with an infinite period. Each tick fires once,
                // and OnSessionKeepAlive re-arms it only after its request returns, so callbacks
                // never overlap.
                _keepAliveTimer = new Timer(OnSessionKeepAlive, null, Timeout.Infinite, Timeout.Infinite);
                _keepAliveTimer.Change(_keepAliveDueTime, Timeout.InfiniteTimeSpan);
            }
            // Restarts health at 1.0, so samples from an earlier connection do not count.
            _connectionQualityHelper.Reset(1.0);
            Context.UpdateConnectionStatus(ConnectionStatus.Connected, 1.0, true);
            var initialValues = Context.Cache.GetUiStructureCache()?.InitialValues;
            // Pushes the cached initial values to the data service on entry, but only when at
            // least one exists.
            if(initialValues is { Count: > 0 }) Context.DataService?.Notify(initialValues);
        }
        finally
        {
            // Placed in finally, so a pending configuration-changed flag is reported and reset
            // even if setup throws.
            if (Context.Cache.GetConfigurationChangedFlag())
            {
                Context.RaiseOnConfigurationChanged(new ConfigurationChangedEventArgs(EventReason.ConfigurationReloaded));
                Context.Cache.ResetConfigurationChangedFlag();
            }
        }
    }

    public override async Task OnExitAsync()
    {
        await base.OnExitAsync().ConfigureAwait(false);
        Logger.Debug($"[{nameof(ConnectedState)}.{nameof(OnExitAsync)}] Changing keep-alive timer -> disabled");
        lock (_keepAliveLock)
        {
            // Clearing the flag under the lock stops a callback that is already running from
            // re-arming the timer after this point.
            _doKeepAlive = false;
            _keepAliveTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _keepAliveTimer?.SafeDispose();
            _keepAliveTimer = null;
        }
    }

    public override void OnResponseStatus(StatusCode responseStatusCode)
    {
        // ReSharper disable once RedundantIfElseBlock
        if (!_connectionQualityHelper.OnResponse(responseStatusCode))
        {
            return;
        }
        var healthRatio = _connectionQualityHelper.Health;
        // For example, health 0.05 gives BadQuality plus RestApiRepeatedTimeouts, 0.5 gives
        // BadQuality only, and 0.95 gives Connected.
        if (healthRatio < TRIGGER_REPEATED_TIMEOUT_CONN_QUALITY_THRESHOLD)
        {
            // The main use-case for this mechanism with "too less" successful responses is when "StatusCode.Timeout" is reported repeatedly.
            Context.UpdateConnectionStatus(ConnectionStatus.BadQuality, healthRatio, true);
            Context.PostEvent(Event.RestApiRepeatedTimeouts);
        }
        else if (healthRatio < TRIGGER_BAD_CONN_QUALITY_THRESHOLD)
        {
            Context.UpdateConnectionStatus(ConnectionStatus.BadQuality, healthRatio, true);
        }
        else
        {
            Context.UpdateConnectionStatus(ConnectionStatus.Connected, healthRatio, true);
        }
    }
        
    private void OnSessionKeepAlive(object? state)
    {
        var stableConnLogger = Context.StableConnectionLogger;
        bool doKeepAlive;
            
        lock (_keepAliveLock)
        {
            // The flag is copied under the lock and the lock is released, so the blocking request
            // below runs without holding it.
            doKeepAlive = _doKeepAlive;
        }

        if (!doKeepAlive)
        {
            stableConnLogger.Warn($"[{nameof(ConnectedState)}.{nameof(OnSessionKeepAlive)}] Keep-alive flag was false.");
            return;
        }

        var restApi = Context.RestApiImpl;
        GetSystemDateTimeResponse response;
        // A missing REST API counts as a ConnectionError response, so it takes the fast-interval
        // path.
        if (restApi == null)
        {
            stableConnLogger.Fatal($"[{nameof(ConnectedState)}.{nameof(OnSessionKeepAlive)}] Current REST API implementation was null.");
            response = new GetSystemDateTimeResponse(StatusCode.ConnectionError);
        }
        else
        {
            response = restApi.ProcessRequest(new GetSystemDateTimeRequest());
        }

        if (response.StatusCode == StatusCode.Success)
        {
            // After a success, the 60 s interval is used only while the status is Connected.
            // During BadQuality, pings continue every 5 s.
            var newDueTime = Context.GetConnectionStatus().Item1 == ConnectionStatus.Connected
                ? TimeSpan.FromMilliseconds(SESSION_KEEP_ALIVE_PING_DEFAULT_MS)
                : TimeSpan.FromMilliseconds(SESSION_KEEP_ALIVE_PING_FAST_MS);
            if (!_keepAliveDueTime.Equals(newDueTime))
            {
                stableConnLogger.Debug($"[{nameof(ConnectedState)}.{nameof(OnSessionKeepAlive)}] Switching to interval of {newDueTime.TotalSeconds} seconds.");
            }
            _keepAliveDueTime = newDueTime;
        }
        else
        {
            // Timeout or connection error (e.g. network unreachable)
            var newDueTime = TimeSpan.FromMilliseconds(SESSION_KEEP_ALIVE_PING_FAST_MS);
            stableConnLogger.Warn($"[{nameof(ConnectedState)}.{nameof(OnSessionKeepAlive)}] Keep alive request failed: {response.StatusCode} -> Switching to fast interval of {newDueTime.TotalSeconds} seconds.");
            _keepAliveDueTime = newDueTime;
        }

        lock (_keepAliveLock)
        {
            // Re-arms only if still enabled. An exit that happens during the request leaves the
            // timer stopped.
            if (_doKeepAlive)
            {
                _keepAliveTimer?.Change(_keepAliveDueTime, Timeout.InfiniteTimeSpan);
            }
        }
    }

    public void Dispose()
    {
        lock (_keepAliveLock)
        {
            _doKeepAlive = false;
            _keepAliveTimer?.SafeDispose();
            _keepAliveTimer = null;
        }
        // Reset outside the lock after the timer is released.
        _keepAliveDueTime = Timeout.InfiniteTimeSpan;
    }
}
