using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;
using Communication.Common.Connection.Proxy;
using Communication.Common.Values;
using Communication.Common.Values.Service;

namespace Communication.Legacy.Service;

/// <summary>
/// Live values of a legacy connection. The controller does not push most values, so while anybody
/// subscribes, the subscribed ids that the user may see are polled through the connection proxy
/// every <see cref="RequestInterval"/>. Values the client receives otherwise (writes, controller
/// updates) go into the same cache. Created in two stages: at the connect (to take the initial
/// values), then by <see cref="Initialize"/> when the connection first hands out its data service.
/// </summary>
internal sealed class LegacyValueDataService : AbstractValueDataServiceBase
{
    private readonly IConnectionProxy _proxy;
    private readonly object _pollLock = new();
    private HashSet<string> _availableValueIds = new();
    private Timer _pollTimer;
    private bool _isInitialized;
    private bool _isEnabled;
    private bool _isPolling;
    private bool _isDisposed;
    private TimeSpan _requestInterval = TimeSpan.FromSeconds(1);

    private LegacyValueDataService(IConnectionProxy proxy) : base(true)
    {
        _proxy = proxy ?? throw new ArgumentNullException(nameof(proxy));
    }

    /// <summary>
    /// A service that caches values but does not poll before <see cref="Initialize"/>.
    /// </summary>
    public static LegacyValueDataService CreatePartialInitialized(IConnectionProxy proxy)
    {
        return new LegacyValueDataService(proxy);
    }

    public override string ConnectionId => _proxy.ConnectionId;

    public override TimeSpan RequestInterval
    {
        get => _requestInterval;
        set
        {
            _requestInterval = value > TimeSpan.Zero ? value : TimeSpan.FromSeconds(1);
            UpdateTimer();
        }
    }

    public void Initialize(TimeSpan initialInterval)
    {
        _isInitialized = true;
        RequestInterval = initialInterval;
    }

    /// <summary>
    /// Only these ids are polled; others stay subscribed but are not requested.
    /// </summary>
    public void UpdateAvailableValues(IReadOnlyList<IValueDescriptor> availableValues)
    {
        _availableValueIds = availableValues?.Select(x => x.Id).ToHashSet() ?? new HashSet<string>();
    }

    public void OnValueUpdateReceived(IValue value)
    {
        if (value != null)
        {
            OnValueUpdatesReceived(new[] { value });
        }
    }

    /// <summary>
    /// Stores the values and passes on those that differ from the cached ones.
    /// </summary>
    public void OnValueUpdatesReceived(IReadOnlyList<IValue> values)
    {
        if (values == null || values.Count == 0 || _isDisposed)
        {
            return;
        }

        var changed = new List<IValue>(values.Count);
        lock (ValueCacheLock)
        {
            foreach (var value in values)
            {
                if (!ValueCache.TryGetValue(value.Id, out var cached) || !cached.EqualsIgnoreTimestamp(value))
                {
                    changed.Add(value);
                }

                ValueCache[value.Id] = value;
            }
        }

        if (changed.Count > 0)
        {
            NotifyObservers(changed);
        }
    }

    /// <summary>
    /// After a configuration change: forget every cached value and poll at once.
    /// </summary>
    public void ClearCachesAndTriggerReload()
    {
        ClearCache();
        _pollTimer?.Change(TimeSpan.Zero, _requestInterval);
    }

    protected override void OnEnable()
    {
        _isEnabled = true;
        UpdateTimer();
    }

    protected override void OnDisable()
    {
        _isEnabled = false;
        UpdateTimer();
    }

    protected override void OnSubscriptionsChanged(IReadOnlyList<string> oldIdsOfInterest, IReadOnlyList<string> currentIdsOfInterest)
    {
        if (currentIdsOfInterest.Except(oldIdsOfInterest).Any())
        {
            _pollTimer?.Change(TimeSpan.Zero, _requestInterval);
        }
    }

    protected override void OnConnectionStatusChanged(ConnectionStatusChangedEventArgs eventArgs)
    {
        if (eventArgs.Status == ConnectionStatus.Connected)
        {
            _pollTimer?.Change(TimeSpan.Zero, _requestInterval);
        }
    }

    private void UpdateTimer()
    {
        lock (_pollLock)
        {
            if (_isDisposed)
            {
                return;
            }

            if (_isInitialized && _isEnabled)
            {
                _pollTimer ??= new Timer(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
                _pollTimer.Change(TimeSpan.Zero, _requestInterval);
            }
            else
            {
                _pollTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
    }

    private void Poll()
    {
        lock (_pollLock)
        {
            // A poll still running (a slow link) makes the next tick a no-op.
            if (_isPolling || _isDisposed)
            {
                return;
            }

            _isPolling = true;
        }

        try
        {
            var available = _availableValueIds;
            var ids = GetCurrentSubscribedValues().Where(available.Contains).ToList();
            if (ids.Count == 0 || _proxy.ConnectionStatus == ConnectionStatus.Disconnected)
            {
                return;
            }

            var response = _proxy.GetValuesAsync(new GetValuesRequest(ids)).GetAwaiter().GetResult();
            if (response.WasSuccessful)
            {
                OnValueUpdatesReceived(response.Values);
            }
            else
            {
                Logger.Debug($"[{nameof(LegacyValueDataService)}] Polling {ids.Count} values failed: {response.StatusCode}");
            }
        }
        catch (Exception e)
        {
            Logger.Warn($"[{nameof(LegacyValueDataService)}] Polling failed: {e.Message}");
        }
        finally
        {
            lock (_pollLock)
            {
                _isPolling = false;
            }
        }
    }

    public override void Dispose()
    {
        lock (_pollLock)
        {
            _isDisposed = true;
            _pollTimer?.Dispose();
            _pollTimer = null;
        }

        base.Dispose();
    }
}
