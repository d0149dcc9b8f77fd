using Common.Concurrency;
using Common.Util;
using Communication.Common.Client;
using Logging;

namespace Communication.Common.Values.Service;

/// <summary>
///     Base class for all value data services.
/// </summary>
internal abstract class AbstractValueDataServiceBase : IValueDataService
{
    private readonly bool _doLogEnableDisable;
    private readonly List<string> _subscribedValueIds = new();
    private readonly object _subscribedValueIdsLock = new();

    private readonly List<ValueDataServiceSubscription> _subscriptions = new();

    /// <summary>
    /// Recursion is needed because UpdateSubscriptionAdd calls Register while already holding the
    /// write lock.
    /// </summary>
    private readonly ReaderWriterLockSlim _subscriptionsLock =
        new(LockRecursionPolicy.SupportsRecursion);

    /// <summary>
    /// Serializes rebuilds of the values of interest list and the enable state.
    /// </summary>
    private readonly object _rebuildLock = new();

    /// <summary>
    /// Read and written only while holding the rebuild lock.
    /// </summary>
    private bool _isEnabled;
    private ConnectionStatusChangedEventArgs? _lastConnectionStatusChangedEventArgs;

    /// <summary>
    ///     The logger.
    /// </summary>
    protected readonly log4net.ILog Logger = Logging.Logger.Default();

    /// <summary>
    ///     A cache of <see cref="IValue" />s to avoid data duplication.
    /// </summary>
    protected readonly Dictionary<string, IValue> ValueCache;

    /// <summary>
    ///     A lock object for the value cache.
    /// </summary>
    protected readonly object ValueCacheLock = new();

    /// <summary>
    ///     Creates a new instance of <see cref="AbstractValueDataServiceBase" />.
    /// </summary>
    /// <param name="doLogEnableDisable">
    ///     Whether to log enabling/disabling the service.
    ///     Disable for minor non-network services.
    /// </param>
    protected AbstractValueDataServiceBase(bool doLogEnableDisable)
    {
        ValueCache = new Dictionary<string, IValue>();
        _doLogEnableDisable = doLogEnableDisable;
    }

    /// <summary>
    ///     Gets the value of interest.
    /// </summary>
    public IReadOnlyList<string> CurrentSubscribedValueIds
    {
        get
        {
            lock (_subscribedValueIdsLock)
            {
                return _subscribedValueIds.ToList();
            }
        }
    }

    /// <summary>
    ///     Gets or sets the value cache update interval.
    /// </summary>
    public abstract TimeSpan RequestInterval { get; set; }


    /// <inheritdoc />
    public abstract string ConnectionId { get; }

    /// <summary>
    ///     Register a <see cref="IValueObserver" />, allowing him receiving updates to the <see cref="IValue" />s he is
    ///     interested in.
    /// </summary>
    /// <param name="observer">
    ///     The <see cref="IValueObserver" /> (e.g. a value object) which shall receive updates for
    ///     its corresponding <see cref="IValue" />.
    /// </param>
    /// <param name="mode">The notify mode as defined in <see cref="IValueDataService.NotifyMode" />.</param>
    public void Register(IValueObserver observer, IValueDataService.NotifyMode mode)
    {
        // Register takes the write lock itself, so it can be called alone or nested inside
        // UpdateSubscriptionAdd.
        if (observer == null) throw new ArgumentNullException(nameof(observer));

        using (_subscriptionsLock.EnterWriteLockDisposable())
        {
            var info = _subscriptions.FirstOrDefault(x => x.Observer == observer);
            if (info == null)
            {
                info = new ValueDataServiceSubscription(observer, mode);
                _subscriptions.Add(info);
            }
            else if (info.NotifyMode != mode)
            {
                Logger.Warn($"The observer is already subscribed! Updating notification mode to {mode}");
                info.NotifyMode = mode;
            }
            else
            {
                Logger.Debug($"The observer is already subscribed with the same mode: {mode}.");
            }
        }

        // Notify observer if status event was already received
        if (_lastConnectionStatusChangedEventArgs != null)
            observer.OnConnectionStatusChanged(this, _lastConnectionStatusChangedEventArgs);
    }

    /// <summary>
    ///     Unregister a <see cref="IValueObserver" />, stopping him from receiving any updates.
    /// </summary>
    /// <param name="observer">The <see cref="IValueObserver" /> which shall stop receiving updates.</param>
    public void UnregisterObserver(IValueObserver observer)
    {
        if (observer == null) throw new ArgumentNullException(nameof(observer));

        // Individual try to check whether still subscribed
        using (_subscriptionsLock.EnterWriteLockDisposable())
        {
            var info = _subscriptions.FirstOrDefault(x => x.Observer == observer);
            if (info == null) return;
            _subscriptions.Remove(info);
        }

        // Rebuilding happens after the lock is released, because the rebuild takes its own read
        // lock and calls the OnEnable and OnDisable hooks.
        RebuildValuesOfInterestList();
    }

    /// <summary>
    ///     Add ids of interest for the observer.
    /// </summary>
    /// <param name="observer">The observer who is interested in the values.</param>
    /// <param name="valueIds">The list of id's in interest.</param>
    public void UpdateSubscriptionAdd(IValueObserver observer, IReadOnlyCollection<string> valueIds)
    {
        using (_subscriptionsLock.EnterWriteLockDisposable())
        {
            // If observer is not yet subscribed, register with notify mode OnChangesOnly
            if (_subscriptions.All(x => x.Observer != observer))
                Register(observer, IValueDataService.NotifyMode.OnChangesOnly);

            var info = _subscriptions.First(x => x.Observer == observer);
            info.AddIds(valueIds);
            // Cached values are sent immediately, so a new subscriber does not wait for the next
            // poll; they are sent while the write lock is still held.
            if (valueIds.Any()) InitialNotify(observer, valueIds, info.NotifyMode);
        }

        RebuildValuesOfInterestList();
    }

    /// <summary>
    ///     Removes ids of interest for the observer.
    /// </summary>
    /// <param name="observer">The observer who is interested in the values.</param>
    /// <param name="valueIds">The list of id's in interest.</param>
    public void UpdateSubscriptionRemove(IValueObserver observer, IReadOnlyCollection<string> valueIds)
    {
        using (_subscriptionsLock.EnterWriteLockDisposable())
        {
            var info = _subscriptions.FirstOrDefault(x => x.Observer == observer);
            // Unknown observers are ignored, and the list is then not rebuilt.
            if (info == null) return;
            info.RemoveIds(valueIds);
        }

        RebuildValuesOfInterestList();
    }

    /// <summary>
    ///     Disposes the service.
    /// </summary>
    public virtual void Dispose()
    {
        lock (_subscribedValueIdsLock)
        {
            _subscribedValueIds.Clear();
        }

        using (_subscriptionsLock.EnterWriteLockDisposable())
        {
            _subscriptions.Clear();
        }

        _subscriptionsLock.SafeDispose();

        lock (ValueCacheLock)
        {
            ValueCache.Clear();
        }
    }

    /// <summary>
    /// Works out the union of all observers' ids and enables the service on the first id and
    /// disables it when the last one goes.
    /// </summary>
    private void RebuildValuesOfInterestList()
    {
        lock (_rebuildLock)
        {
            List<string>? newList = null;
            List<string>? oldList;

            var uniqueValueIds = new HashSet<string>();
            using (_subscriptionsLock.EnterReadLockDisposable())
            {
                // Determine unique value ids
                foreach (var id in _subscriptions.SelectMany(info => info.SubscribedIds)) uniqueValueIds.Add(id);
            }


            // Update values of interest list
            lock (_subscribedValueIdsLock)
            {
                // Backup
                oldList = _subscribedValueIds.ToList();

                // Clear old values and set new ones
                _subscribedValueIds.Clear();
                // The HashSet gives no fixed order, so the same ids in a new order can count as a
                // change and trigger OnSubscriptionsChanged.
                _subscribedValueIds.AddRange(uniqueValueIds);
                _subscribedValueIds.TrimExcess();

                // Check whether the list has changed
                if (!oldList.SequenceEqual(_subscribedValueIds)) newList = _subscribedValueIds.ToList();
            }

            var hasAtLeastOneValue = uniqueValueIds.Count > 0;
            // Enable runs before the change callback and disable after it, so implementations only see
            // id changes while enabled.
            if (hasAtLeastOneValue && !_isEnabled)
            {
                if (_doLogEnableDisable)
                    Logger.Debug("Enabling value data service...");
                _isEnabled = true;
                OnEnable();
            }

            if (newList != null) OnSubscriptionsChanged(oldList, newList);

            if (!hasAtLeastOneValue && _isEnabled)
            {
                if (_doLogEnableDisable)
                    Logger.Debug("Disabling value data service...");
                _isEnabled = false;
                OnDisable();
            }
        }
    }

    private void InitialNotify(IValueObserver observer, IReadOnlyCollection<string> valueIds,
        IValueDataService.NotifyMode mode)
    {
        lock (ValueCacheLock)
        {
            // Only ids already cached are sent; ids never received yet simply produce no event.
            var updates = ValueCache.Where(x => valueIds.Contains(x.Key)).Select(x => x.Value)
                .ToList();
            if (updates.Any())
                observer.OnValuesReceived(this, new ValueChangedEventArgs(ConnectionId, updates, mode, DateTime.Now));
        }
    }

    /// <summary>
    ///     Method called when list of subscribed id's is no longer empty (called once).
    /// </summary>
    protected abstract void OnEnable();

    /// <summary>
    ///     Method called when list of subscribed id's is empty again (called once).
    /// </summary>
    protected abstract void OnDisable();

    /// <summary>
    ///     Method called when the interested Ids changed.
    /// </summary>
    /// <param name="oldIdsOfInterest">The old ids of interest.</param>
    /// <param name="currentIdsOfInterest">The current ids of interest.</param>
    protected abstract void OnSubscriptionsChanged(IReadOnlyList<string> oldIdsOfInterest,
        IReadOnlyList<string> currentIdsOfInterest);

    /// <summary>
    ///     Notify observers of updated values.
    /// </summary>
    /// <param name="updates">The updated values.</param>
    protected void NotifyObservers(IReadOnlyList<IValue> updates)
    {
        // One timestamp is shared by every event of this batch.
        var timeNow = DateTime.Now;
        List<(IValueObserver observer, ValueChangedEventArgs eventArgs)>? eventsToNotify = null;
        // Determine which observers to notify
        using (_subscriptionsLock.EnterReadLockDisposable())
        {
            foreach (var observerInfo in _subscriptions)
            {
                var interestedIds = observerInfo.SubscribedIds;

                var mode = observerInfo.NotifyMode;
                var notifyingUpdates = updates.Where(x => interestedIds.Contains(x.Id)).ToList();
                // Observers in RequestedSamplingRate mode get an event even with no matching
                // updates, as a tick at each request.
                if (notifyingUpdates.Count <= 0 && (mode != IValueDataService.NotifyMode.RequestedSamplingRate))
                    continue;

                var eventArgs = new ValueChangedEventArgs(ConnectionId, notifyingUpdates, mode,
                    timeNow);

                eventsToNotify ??=
                    new List<(IValueObserver observer, ValueChangedEventArgs eventArgs)>();
                eventsToNotify.Add((observerInfo.Observer, eventArgs));
            }
        }

        // Notify all subscribers for their respective ids
        if (eventsToNotify != null)
        {
            // Observers are called outside the read lock, so a callback may register or unregister
            // without deadlocking.
            foreach (var (observer, eventArgs) in eventsToNotify)
            {
                observer.OnValuesReceived(this, eventArgs);
            }
        }
    }

    /// <summary>
    ///     Overridable method for additional <see cref="ConnectionStatusChangedEventArgs" /> handling.
    /// </summary>
    /// <param name="eventArgs">The connection status changed arguments.</param>
    protected virtual void OnConnectionStatusChanged(ConnectionStatusChangedEventArgs eventArgs)
    {
    }

    /// <summary>
    ///     Notifies all observers registered in this service of a connection status change.
    ///     This is separated from the connection provider, as the connection is essentially independent from the service.
    /// </summary>
    /// <param name="connectionStatusChangedEvent">The connection status changed event.</param>
    public void NotifyObservers(ConnectionStatusChangedEventArgs connectionStatusChangedEvent)
    {
        _lastConnectionStatusChangedEventArgs = connectionStatusChangedEvent;
        // On disconnect the cache is emptied before observers are told, so they cannot read stale
        // values from it.
        if (connectionStatusChangedEvent.Status == ConnectionStatus.Disconnected)
        {
            lock (ValueCacheLock)
            {
                ValueCache.Clear();
            }
        }

        // Always true here since the field was just set; the status is stored without a lock.
        if (_lastConnectionStatusChangedEventArgs != null)
        {
            List<IValueObserver> copy;
            using (_subscriptionsLock.EnterReadLockDisposable())
            {
                copy = _subscriptions.Select(x => x.Observer).ToList();
            }

            copy.ForEach(x => x.OnConnectionStatusChanged(this, connectionStatusChangedEvent));

            OnConnectionStatusChanged(_lastConnectionStatusChangedEventArgs);
        }
    }

    /// <summary>
    ///     Clear the value cache of this service.
    /// </summary>
    public void ClearCache()
    {
        lock (ValueCacheLock)
        {
            // Emptied under the same lock that InitialNotify and TryGetCachedValue use.
            ValueCache?.Clear();
        }
    }

    /// <summary>
    ///     Attempt to get a cached value.
    /// </summary>
    /// <param name="valueId">The id of the value to be retrived.</param>
    /// <param name="cachedValue">The cached value, if one exists.</param>
    /// <returns>True if a cached value was found for this id, false otherwise.</returns>
    public bool TryGetCachedValue(string valueId, out IValue? cachedValue)
    {
        // Blank ids are refused before taking the lock; the cache is keyed by exact id.
        if (string.IsNullOrWhiteSpace(valueId))
        {
            cachedValue = default;
            return false;
        }

        lock (ValueCacheLock)
        {
            return ValueCache.TryGetValue(valueId, out cachedValue);
        }
    }

    /// <summary>
    ///     Gets the value of interest.
    /// </summary>
    protected IReadOnlyList<string> GetCurrentSubscribedValues()
    {
        lock (_subscribedValueIdsLock)
        {
            return _subscribedValueIds.ToList();
        }
    }
}
