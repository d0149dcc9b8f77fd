/*
 * Keeps a system schema source for each live data source, indexed by source id and by connection
 * cache key, and merges their available values into one cached dictionary. The base class reports
 * data sources being added and removed. Sources are created and loaded on add and disposed on
 * remove. Both steps mark the merged cache dirty, bump a version counter and raise
 * OnOverallAvailableValuesChanged, and so do change events from any source and controller
 * configuration changes. Readers get the cached dictionary while it is clean; otherwise it is
 * rebuilt from all sources. Each group of maps and the cache have their own lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using log4net;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.SystemSchema.Source;

namespace Visualization.App.Model.SystemSchema;

internal class SystemSchemaModel : AbstractMultiSourceModel, ISystemSchemaModel
{
    public event Action? OnOverallAvailableValuesChanged;
    /// <summary>
    /// Returns the cache key recorded when the source's schema loaded; blank ids are logged as
    /// errors and return false with a default key.
    /// </summary>
    public bool TryGetCacheKeyForConnectionId(string connectionId, out CacheKey key)
    {
        if (string.IsNullOrWhiteSpace(connectionId))
        {
            _logger.Error($"[{nameof(SystemSchemaModel)}.{nameof(TryGetCacheKeyForConnectionId)}] Empty or null source ID.");
            key = default;
            return false;
        }

        lock (_cacheKeysMapLock)
        {
            return _cacheKeysMap.TryGetValue(connectionId, out key);
        }
    }

    public ISystemSchemaSource? GetSchemaSource(string sourceId)
    {
        if (string.IsNullOrWhiteSpace(sourceId))
        {
            _logger.Error($"[{nameof(SystemSchemaModel)}.{nameof(GetSchemaSource)}] Empty or null source ID.");
            return null;
        }

        ISystemSchemaSource? schemaSource;
        lock (_sourcesMapLock)
        {
            _sourcesMap.TryGetValue(sourceId, out schemaSource);
        }

        if (schemaSource == null)
        {
            _logger.Warn($"[{nameof(SystemSchemaModel)}.{nameof(GetSchemaSource)}] Source not found for ID {sourceId}");
        }

        return schemaSource;
    }

    /// <summary>
    /// The default cache key counts as absent; unlike the id overload, a miss here is not logged.
    /// </summary>
    public ISystemSchemaSource? GetSchemaSource(CacheKey cacheKey)
    {
        if (cacheKey == default)
        {
            _logger.Error($"[{nameof(SystemSchemaModel)}.{nameof(GetSchemaSource)}] Empty or null cache key.");
            return null;
        }
        
        ISystemSchemaSource? schemaSource;
        lock (_sourcesMapLock)
        {
            _sourcesMapFromKey.TryGetValue(cacheKey, out schemaSource);
        }

        return schemaSource;
    }
    
    /// <summary>
    /// While clean, the current cache object is returned without copying; when dirty, the rebuild
    /// runs outside the lock, so concurrent callers may each rebuild.
    /// </summary>
    public async Task<IReadOnlyDictionary<ConnectionAndValueKey, IValueDescriptor>> GetAvailableValuesForAllSourcesAsync()
    {
        lock (_availableValuesCacheLock)
        {
            if (!_isAvailableValuesDirty)
            {
                return _availableValuesCache;
            }
        }
        
        return await RefreshAvailableValuesCacheAsync().ConfigureAwait(false);
    }
    
    public void OnControllerConfigurationChanged(ConfigurationChangedEventArgs e)
    {
        // The args are marked with this model's name, so the same args reaching this model again
        // cause only one invalidation.
        const string handlerName = $"{nameof(SystemSchemaModel)}";
        if (e.IsHandledBy(handlerName))
        {
            return;
        }
        
        OnSchemaSourceAvailableValuesChanged();
        e.SetHandledBy(handlerName);
    }

    protected override async Task<bool> OnSourceAddedInternalAsync(AbstractDataSourceInfo sourceInfo)
    {
        // Only live data sources get a schema; any other source is accepted with true and nothing
        // is stored.
        if (sourceInfo is not LiveDataSourceInfo liveSourceInfo)
        {
            return true;
        }
        
        var schemaSource = new SystemSchemaSource(liveSourceInfo);


        try
        {
            // The schema loads before anything is stored, so a failing load leaves the maps
            // untouched and the method returns false.
            await schemaSource.LoadSchemaAsync().ConfigureAwait(false);
            
            lock (_sourcesMapLock)
            {
                _sourcesMap[liveSourceInfo.SourceId] = schemaSource;
                _sourcesMapFromKey[schemaSource.CacheKey] = schemaSource;
            }
                
            var key = GetCacheKeyFromDataSource(liveSourceInfo);
            lock (_cacheKeysMapLock)
            {
                _cacheKeysMap[liveSourceInfo.SourceId] = key;
            }
            
            // Attached after the maps are filled; the handler marks the merged cache dirty and
            // raises the overall event.
            schemaSource.OnAvailableValuesChanged += OnSchemaSourceAvailableValuesChanged;
            lock (_availableValuesCacheLock)
            {
                _isAvailableValuesDirty = true;
                _availableValuesVersion++;
            }

            OnOverallAvailableValuesChanged?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            _logger.Fatal("Failed to load schema source.", ex);
            return false;
        }
    }

    protected override Task<bool> OnSourceRemoveInternalAsync(AbstractDataSourceInfo sourceInfo)
    {
        if (string.IsNullOrWhiteSpace(sourceInfo.SourceId))
        {
            return Task.FromResult(true);
        }
        
        ISystemSchemaSource? schemaSource;
        lock (_sourcesMapLock)
        {
            // Both maps change under one lock so that lookups by id and by key agree; afterwards
            // the source is detached from its change event and then disposed.
            _sourcesMap.Remove(sourceInfo.SourceId, out schemaSource);

            if (schemaSource != null)
            {
                _sourcesMapFromKey.Remove(schemaSource.CacheKey);
            }

        }

        lock (_cacheKeysMapLock)
        {
            _cacheKeysMap.Remove(sourceInfo.SourceId);
        }

        if (schemaSource != null)
        {
            schemaSource.OnAvailableValuesChanged -= OnSchemaSourceAvailableValuesChanged;

            if (schemaSource is IDisposable disposableSource)
            {
                disposableSource.Dispose();
            }
        }
        
        // The cache is marked dirty even when no source was found for the id.
        lock (_availableValuesCacheLock)
        {
            _isAvailableValuesDirty = true;
            _availableValuesVersion++;
        }

        OnOverallAvailableValuesChanged?.Invoke();
        
        return Task.FromResult(true);
    }

    protected override Task<bool> OnSourceRemoveRequestedAsync(AbstractDataSourceInfo sourceInfo)
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// Throws ArgumentException when the connection manager no longer knows the source id; in
    /// OnSourceAddedInternalAsync the catch turns that into a false result.
    /// </summary>
    private static CacheKey GetCacheKeyFromDataSource(LiveDataSourceInfo dataSourceInfo)
    {
        var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(dataSourceInfo.SourceId);
        if (connection == null)
        {
            throw new ArgumentException("DataSourceInfo is not reference to a valid connection", nameof(dataSourceInfo));
        }

        return connection.CacheKey;
    }

    private readonly Dictionary<string, CacheKey> _cacheKeysMap = new Dictionary<string, CacheKey>();
    private readonly object _cacheKeysMapLock = new object();
    
    private readonly Dictionary<string, ISystemSchemaSource> _sourcesMap = new Dictionary<string, ISystemSchemaSource>();
    private readonly Dictionary<CacheKey, ISystemSchemaSource> _sourcesMapFromKey = new Dictionary<CacheKey, ISystemSchemaSource>();
    private readonly object _sourcesMapLock = new object();

    private bool _isAvailableValuesDirty = true;
    /// <summary>
    /// Incremented on every change; a rebuild clears the dirty flag only if this value is unchanged
    /// since the rebuild started.
    /// </summary>
    private long _availableValuesVersion;
    private IReadOnlyDictionary<ConnectionAndValueKey, IValueDescriptor> _availableValuesCache = new Dictionary<ConnectionAndValueKey, IValueDescriptor>(capacity: 0);
    private readonly object _availableValuesCacheLock = new object();

    private readonly ILog _logger = Logger.Default();

    private void OnSchemaSourceAvailableValuesChanged()
    {
        lock (_availableValuesCacheLock)
        {
            _isAvailableValuesDirty = true;
            _availableValuesVersion++;
        }

        OnOverallAvailableValuesChanged?.Invoke();
    }

    /// <summary>
    /// Snapshots the version and the source list, then awaits each source in turn. A value key
    /// reported by more than one source keeps the descriptor from whichever source is enumerated
    /// last.
    /// </summary>
    private async Task<IReadOnlyDictionary<ConnectionAndValueKey, IValueDescriptor>> RefreshAvailableValuesCacheAsync()
    {
        // Example: a rebuild starts at version 4 and a change raises it to 5 during the awaits;
        // the result is still stored and returned.
        long version;
        lock (_availableValuesCacheLock)
        {
            version = _availableValuesVersion;
        }

        IReadOnlyList<ISystemSchemaSource> sources;
        lock (_sourcesMapLock)
        {
            sources = _sourcesMap.Values.ToList();
        }

        var newCache = new Dictionary<ConnectionAndValueKey, IValueDescriptor>();

        foreach (var source in sources)
        {
            var availableValues = await source.GetAvailableValuesAsync().ConfigureAwait(false);
            foreach (var (key, descriptor) in availableValues)
            {
                newCache[key] = descriptor;
            }
        }

        newCache.TrimExcess();
        
        lock (_availableValuesCacheLock)
        {
            _availableValuesCache = newCache;
            // A change that arrives while the rebuild is running keeps the dirty mark, so the next
            // request rebuilds the cache again.
            if (_availableValuesVersion == version)
            {
                _isAvailableValuesDirty = false;
            }
        }

        return newCache;
    }
}
