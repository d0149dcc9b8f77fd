/*
 * Reference-counts value subscriptions keyed by connection and value id, and forwards them to each
 * connection's value data service so that updates reach one observer given at construction. Two
 * dictionaries hold the state, each behind its own lock: the subscription counts, and the data
 * service known for each connection cache key. Add and remove calls update the counts first and
 * only then touch a data service. A subscription made before its connection exists is therefore
 * kept, and it is sent to the service once the data source manager reports that connection as
 * added. Removing a connection unregisters the observer and forgets the service; disposing leaves
 * the manager's events, clears everything and drops the observer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Communication.Common.Caching;
using Communication.Common.Values.Service;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using log4net;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Manager;

namespace Visualization.App.Model.SystemSchema.Source;

/// <summary>
/// Record for one subscribed key: the connection cache key and value id it belongs to, plus how
/// many callers currently hold it.
/// </summary>
internal class SubscriptionHelperInfo
{
    public CacheKey CacheKey { get; }
    public string ValueId { get; }
    
    // used to get rid of external counters (often used for visibility of objects)
    public int SubscribersCounter { get; set; }
    
    public SubscriptionHelperInfo(CacheKey cacheKey, string valueId)
    {
        CacheKey = cacheKey;
        ValueId = valueId;
    }
}

internal class SubscriptionHelper : ISubscriptionHelper, IDataSourceAsyncEventListener, IDisposable
{
    /// <summary>
    /// Holds an entry for a key only while its counter is above zero, which lets RemoveSubscription
    /// detect the last subscriber.
    /// </summary>
    private readonly Dictionary<ConnectionAndValueKey, SubscriptionHelperInfo> _subscriptionInfos;
    /// <summary>
    /// Filled from the connections available at construction and then kept current by the data
    /// source added and remove events.
    /// </summary>
    private readonly Dictionary<CacheKey, IValueDataService> _connectionDataServices;

    private readonly object _subscriptionInfosLock = new object();
    private readonly object _connectionDataServicesLock = new object();

    /// <summary>
    /// Set in the constructor and cleared only by Dispose; methods copy it to a local first and
    /// stop when it is null.
    /// </summary>
    private IValueObserver? _valueUpdatesCallback;
    private bool _isDisposed;
    private readonly log4net.ILog _logger = Logging.Logger.Default();
    
    public SubscriptionHelper(IValueObserver callback)
    {
        _valueUpdatesCallback = callback ?? throw new ArgumentNullException(nameof(callback));
        _subscriptionInfos = new Dictionary<ConnectionAndValueKey, SubscriptionHelperInfo>();
        _connectionDataServices = new Dictionary<CacheKey, IValueDataService>();

        // Events are subscribed before the initial fill, so a connection added in between still
        // reaches the map through OnDataSourceAddedAsync.
        SimpleIoc.Default.GetInstance<IDataSourceManager>().SubscribeToEvents(this);
        
        FillInitialDataServicesMap();
    }
    
    public void AddSubscription(ConnectionAndValueKey key)
    {
        IValueObserver? valueObserver;
        lock (_subscriptionInfosLock)
        {
            // A repeated key only bumps the counter. For example, two calls for the same key
            // followed by one RemoveSubscription leave the value subscribed with a counter of 1.
            if (_subscriptionInfos.TryGetValue(key, out var subscriptionInfo))
            {
                subscriptionInfo.SubscribersCounter++;
            }
            else
            {
                _subscriptionInfos[key] = new SubscriptionHelperInfo(key.CacheKey, key.ValueId) { SubscribersCounter = 1 };
            }
        }
        
        valueObserver = _valueUpdatesCallback;
        if (valueObserver == null)
        {
            return;
        }
        
        // Without a data service for this connection only the count is recorded;
        // InitialSubscribeValuesForCacheKey sends it when the connection is added. The service is
        // asked to add the value even when the key was already counted.
        lock (_connectionDataServicesLock)
        {
            if (_connectionDataServices.TryGetValue(key.CacheKey, out var dataService))
            {
                dataService.UpdateSubscriptionAdd(valueObserver, new List<string>() { key.ValueId });
            }
        }
    }
    
    public void AddSubscriptionRange(IEnumerable<ConnectionAndValueKey> subscriptions)
    {
        // Groups value ids by connection so that each data service gets a single
        // UpdateSubscriptionAdd call; keys that were already subscribed are sent again along with
        // new ones.
        Dictionary<CacheKey, List<string>> newSubscribedTags = new Dictionary<CacheKey, List<string>>();
        
        lock (_subscriptionInfosLock)
        {
            foreach (var key in subscriptions)
            {
                if (_subscriptionInfos.TryGetValue(key, out var subscriptionInfo))
                {
                    subscriptionInfo.SubscribersCounter++;
                }
                else
                {
                    _subscriptionInfos[key] = new SubscriptionHelperInfo(key.CacheKey, key.ValueId) { SubscribersCounter = 1 };
                }
                
                if (newSubscribedTags.TryGetValue(key.CacheKey, out var tags))
                {
                    tags.Add(key.ValueId);
                    continue;
                }
                
                newSubscribedTags[key.CacheKey] = new List<string> { key.ValueId };
            }
        }

        // Empty input ends here without taking the second lock.
        if (newSubscribedTags.Count == 0)
        {
            return;
        }
        
        lock (_connectionDataServicesLock)
        {
            foreach (var (cacheKey, newKeys) in newSubscribedTags)
            {
                if (_connectionDataServices.TryGetValue(cacheKey, out var dataService))
                {
                    IValueObserver? valueObserver = _valueUpdatesCallback;
                    if (valueObserver == null)
                    {
                        return;
                    }
                    
                    dataService.UpdateSubscriptionAdd(valueObserver, newKeys);
                }
            }
        }
    }

    public void RemoveSubscription(ConnectionAndValueKey key)
    {
        var dispatch = false;
        
        var lastTagSubscription = false;
        lock (_subscriptionInfosLock)
        {
            if (_subscriptionInfos.TryGetValue(key, out var subscriptionInfo))
            {
                subscriptionInfo.SubscribersCounter--;
                // A counter going from 1 to 0 sets dispatch; only then is the key dropped and the
                // data service contacted.
                dispatch = subscriptionInfo.SubscribersCounter <= 0;

                if (dispatch)
                {
                    _subscriptionInfos.Remove(key);
                    // Computed after the removal: true when no remaining subscription uses the
                    // same connection.
                    lastTagSubscription = _subscriptionInfos.Values.All(x => x.CacheKey != key.CacheKey);
                }
            }
        }

        if (!dispatch)
        {
            return;
        }
        
        var valueObserver = _valueUpdatesCallback;
        if (valueObserver == null)
        {
            return;
        }

        lock (_connectionDataServicesLock)
        {
            if (!_connectionDataServices.TryGetValue(key.CacheKey, out var dataService))
            {
                return;
            }
            
            // When the connection has no subscriptions left, the observer is unregistered from
            // that service as a whole instead of removing one value id.
            if (lastTagSubscription)
            {
                dataService.UnregisterObserver(valueObserver);
                return;
            }
            
            dataService.UpdateSubscriptionRemove(valueObserver, new List<string>() { key.ValueId });
        }
    }

    /// <summary>
    /// Counts are cleared and the observer is unregistered from every known data service, but the
    /// service map itself is kept so that later subscriptions still find their services.
    /// </summary>
    public void ClearSubscriptions()
    {
        IValueObserver? valueObserver;
        
        lock (_subscriptionInfosLock)
        {
            _subscriptionInfos.Clear();
        }
        
        valueObserver = _valueUpdatesCallback;
        if (valueObserver == null)
        {
            return;
        }
        
        lock (_connectionDataServicesLock)
        {
            foreach (var dataService in _connectionDataServices.Values)
            {
                dataService.UnregisterObserver(valueObserver);
            }
        }
    }
    
    /// <summary>
    /// Only stores the services and registers nothing, since the constructor runs it before any
    /// subscription can exist.
    /// </summary>
    private void FillInitialDataServicesMap()
    {
        var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
        lock (_connectionDataServicesLock)
        {
            foreach (var connection in connectionsManager.AvailableConnections.Values)
            {
                var connKey = connection.CacheKey;
                var dataService = connection.DataService;

                // store the data service
                _connectionDataServices[connKey] = dataService;
            }
        }
    }

    /// <summary>
    /// Runs after the service has been stored. It registers the observer in only-changed-values
    /// mode and adds every value id already counted for this connection; with no such ids nothing
    /// is registered.
    /// </summary>
    private void InitialSubscribeValuesForCacheKey(CacheKey connKey, IValueDataService dataService)
    {
        // get all subscribed value ids that are connected to the newly available data service (using the cache key)
        // then add subscriptions to the value service and add the defined callback to it
        var values = new List<string>();
        lock (_subscriptionInfosLock)
        {
            values = _subscriptionInfos.Values.Where(x => x.CacheKey == connKey).Select(x => x.ValueId).ToList();
        }

        if (values.Count == 0)
        {
            return;
        }

        dataService.Register(_valueUpdatesCallback!, IValueDataService.NotifyMode.OnlyChangedValues);
        dataService.UpdateSubscriptionAdd(_valueUpdatesCallback!, values);
    }

    /// <summary>
    /// Sources that are not connections are ignored, and the result is true even when the
    /// connection lookup fails.
    /// </summary>
    public Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
    {
        if (!eventArgs.IsConnection)
        {
            return Task.FromResult(true);
        }
        
        var idDataSource = eventArgs.SourceInfo.SourceId;
        var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(idDataSource);
        if (connection == null)
        {
            _logger.Warn($"[{nameof(SubscriptionHelper)}.{nameof(OnDataSourceAddedAsync)}] Connection was null.");
            return Task.FromResult(true);
        }
        
        var connKey = connection.CacheKey;
        var dataService = connection.DataService;
        lock (_connectionDataServicesLock)
        {
            // store the data service
            _connectionDataServices[connKey] = dataService;
        }

        InitialSubscribeValuesForCacheKey(connKey, dataService);
        return Task.FromResult(true);
    }

    public Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Counts in _subscriptionInfos are left as they are, so if the connection is added again its
    /// values are subscribed anew through OnDataSourceAddedAsync.
    /// </summary>
    public Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
    {
        if (!eventArgs.IsConnection)
        {
            return Task.FromResult(true);
        }
        
        var idDataSource = eventArgs.SourceInfo.SourceId;

        var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(idDataSource);
        if (connection == null)
        {
            _logger.Warn($"[{nameof(SubscriptionHelper)}.{nameof(OnDataSourceRemoveAsync)}] Connection was null.");
            return Task.FromResult(true);
        }
        
        // Unsubscribe this component from the value service. This way 
        // only the currently used callback will receive updates on data service change
        connection.DataService.UnregisterObserver(_valueUpdatesCallback);
        
        // remove the cached data service of this connection
        var connKey = connection.CacheKey;
        lock (_connectionDataServicesLock)
        {
            _connectionDataServices.Remove(connKey);
        }

        return Task.FromResult(true);
    }

    public void Dispose()
    {
        // Repeated calls return here, so unsubscribing and clearing happen once.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        SimpleIoc.Default.GetInstance<IDataSourceManager>().UnsubscribeFromEvents(this);
        
        // we need to do this here already, 'cause after removing the callback we won't get a notification when a connection is lost
        ClearSubscriptions();
        _valueUpdatesCallback = null;
    }
}
