/*
 * Keeps one components data source per source ID and routes component queries and value-observer
 * subscriptions to the matching source. Live sources are built from boiler connections, both at
 * construction and when the base model adds a source. Imported sources are built from a successful
 * import result. Every read or write of the shared dictionary goes through _dataSourcesLock.
 * Removing a source, or disposing the model, disposes the data sources that implement IDisposable,
 * and Dispose also cancels the token handed to pending component queries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Util;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Components.Source;

namespace Visualization.App.Model.Components;

/// <summary>
///     Provides the components of the configured live and imported data sources.
/// </summary>
internal sealed class ComponentsModel : AbstractMultiSourceModel, IComponentsModel
{
    /// <summary>
    /// One cancellation source shared by every GetComponentsAsync call, so Dispose can cancel all
    /// running component queries at once.
    /// </summary>
    private CancellationTokenSource _tokenSource = new();

    private readonly ILog _logger = Logger.Default();

    /// <summary>
    /// Keyed by SourceId. Adds use the indexer, so a second add for the same ID replaces the
    /// earlier entry instead of throwing.
    /// </summary>
    private readonly Dictionary<string, IComponentsDataSource> _dataSources = new();
    /// <summary>
    /// Guards _dataSources only. Data source methods are called after the lock is released.
    /// </summary>
    private readonly object _dataSourcesLock = new();

    /// <summary>
    ///     Default constructor, which starts the initialization of the components model.
    /// </summary>
    public ComponentsModel()
    {
        // Registers live data sources for connections the data source manager already knows, so
        // they can be queried before any source-added callback arrives.
        InitExistingConnections();
    }

    /// <inheritdoc cref="IDisposable.Dispose" />
    public override void Dispose()
    {
        base.Dispose();

        // The token source is set to null below, so a second Dispose call skips this block.
        if (_tokenSource != null!)
        {
            if (!_tokenSource.IsCancellationRequested)
            {
                _tokenSource.Cancel();
            }

            _tokenSource.Dispose();
            // Marks the token source as released. GetComponentsAsync reads _tokenSource.Token, so
            // it relies on the model not being disposed.
            _tokenSource = null!;
        }

        lock (_dataSourcesLock)
        {
            // Entries that do not implement IDisposable are not disposed; they are only dropped by
            // the Clear below.
            foreach ((_, IComponentsDataSource componentsDataSource) in _dataSources)
            {
                (componentsDataSource as IDisposable)?.SafeDispose();
            }

            _dataSources.Clear();
        }
    }

    /// <summary>
    /// Has no arguments, so listeners cannot tell which source changed and must reload whatever
    /// they show.
    /// </summary>
    public event Action? OnComponentsReloaded;

    /// <inheritdoc cref="IComponentsModel.InitializeImportedDataSourceAsync" />
    public async Task InitializeImportedDataSourceAsync(ImportResult? importResult)
    {
        // A failed import, a missing UI structure or missing source info returns without
        // registering anything. The property pattern both null-checks UiStructure and binds it.
        if (importResult is not { WasSuccessful: true } || importResult.UiStructure is not { } uiStructure || importResult.DataSourceInfo is null)
        {
            return;
        }

        ImportedDataSourceInfo dataSourceInfo = importResult.DataSourceInfo;

        // The source is first announced to the base model, whose import branch in
        // OnSourceAddedInternalAsync returns true without adding anything. A false result throws,
        // unlike the silent return above.
        if (!await ImportedSourceAddedAsync(dataSourceInfo).ConfigureAwait(false))
        {
            _logger.Error($"[{nameof(ComponentsModel)}.{nameof(InitializeImportedDataSourceAsync)}] Failed to initialize components model.");
            throw new Exception("Failed to initialize import!");
        }

        var dataSource = new ImportedComponentsDataSource(dataSourceInfo, uiStructure);
        lock (_dataSourcesLock)
        {
            // Re-importing with the same SourceId replaces the earlier data source in the
            // dictionary.
            _dataSources[dataSourceInfo.SourceId] = dataSource;
        }
    }

    /// <inheritdoc cref="IComponentsModel.GetDataSource" />
    public IComponentsDataSource? GetDataSource(string sourceId)
    {
        // Passes false so an unknown ID is not logged; both a null and an unknown ID yield null.
        if (GetDataSource(sourceId, out IComponentsDataSource? dataSource, false))
        {
            return dataSource;
        }

        return null;
    }

    /// <inheritdoc cref="IComponentsModel.GetComponentsAsync" />
    public async Task<IReadOnlyCollection<Component>?> GetComponentsAsync(string sourceId, bool doIncludeComponents, bool doIncludeHardwareComponents)
    {
        // Catches the empty string as well. GetDataSource only rejects null.
        if (string.IsNullOrEmpty(sourceId))
        {
            _logger.Error($"[{nameof(ComponentsModel)}.{nameof(GetComponentsAsync)}] Passed invalid connection ID!");
            return null;
        }

        // Requesting neither kind returns an empty collection without touching any data source.
        if (!doIncludeComponents && !doIncludeHardwareComponents)
        {
            _logger.Warn($"[{nameof(ComponentsModel)}.{nameof(GetComponentsAsync)}] Did not request any components.");
            return Array.Empty<Component>();
        }

        // An unknown source gives an empty collection, while an invalid ID gives null, so callers
        // can tell the two cases apart.
        if (!GetDataSource(sourceId, out IComponentsDataSource? dataSource, true))
        {
            return Array.Empty<Component>();
        }

        // dataSource is non-null here because GetDataSource returned true.
        return await dataSource!.GetComponentsAsync(doIncludeComponents, doIncludeHardwareComponents, _tokenSource.Token);
    }

    /// <inheritdoc cref="IComponentsModel.RegisterForValueChanges" />
    public void RegisterForValueChanges(string sourceId, IValueObserver observer)
    {
        if (!GetDataSource(sourceId, out IComponentsDataSource? dataSource, true))
        {
            return;
        }

        // The observer is registered to be notified when values change.
        dataSource!.GetValueDataService().Register(observer, IValueDataService.NotifyMode.OnValueChange);
    }

    /// <inheritdoc cref="IComponentsModel.UnregisterFromValueChanges" />
    public void UnregisterFromValueChanges(string sourceId, IValueObserver observer)
    {
        // Passes false so unregistering from a source that was already removed is ignored without
        // an error log.
        if (!GetDataSource(sourceId, out IComponentsDataSource? dataSource, false))
        {
            return;
        }

        dataSource!.GetValueDataService().UnregisterObserver(observer);
    }

    /// <inheritdoc cref="IComponentsModel.UpdateValueSubscriptionAdd" />
    public void UpdateValueSubscriptionAdd(string sourceId, IValueObserver observer, IReadOnlyCollection<string> valueIds)
    {
        if (!GetDataSource(sourceId, out IComponentsDataSource? dataSource, true))
        {
            return;
        }

        dataSource!.GetValueDataService().UpdateSubscriptionAdd(observer, valueIds);
    }

    /// <inheritdoc cref="IComponentsModel.UpdateValueSubscriptionRemove" />
    public void UpdateValueSubscriptionRemove(string sourceId, IValueObserver observer, IReadOnlyCollection<string> valueIds)
    {
        if (!GetDataSource(sourceId, out IComponentsDataSource? dataSource, true))
        {
            return;
        }

        dataSource!.GetValueDataService().UpdateSubscriptionRemove(observer, valueIds);
    }

    /// <inheritdoc cref="IComponentsModel.GetCacheKey" />
    public CacheKey GetCacheKey(string sourceId)
    {
        // Looks in the base model's AvailableSources, not in _dataSources, so this works for any
        // configured source, including an import whose data source is not built yet.
        AbstractDataSourceInfo? dataSourceInfo = AvailableSources.FirstOrDefault(x => x.SourceId == sourceId);
        if (dataSourceInfo == null)
        {
            _logger.Error($"[{nameof(ComponentsModel)}.{nameof(GetCacheKey)}] Requested source is not configured in this model!");
            // default is returned for an unknown source or a missing connection, and callers must
            // handle it.
            return default;
        }

        if (dataSourceInfo.SourceType == DataSourceType.Import)
        {
            // An import has no connection, so its key is built from the source ID alone.
            return new CacheKey(dataSourceInfo.SourceId);
        }

        IBoilerConnectionsManager connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
        Communication.Connection.IBoilerConnection? connection = connectionsManager.GetConnection(sourceId);

        if (connection == null)
        {
            _logger.Error($"[{nameof(ComponentsModel)}.{nameof(GetCacheKey)}] Failed to fetch a connection with the given connection ID! Cannot register for value updates.");
            return default;
        }

        return connection.CacheKey;
    }

    /// <inheritdoc cref="IComponentsModel.OnControllerConfigurationChanged" />
    public void OnControllerConfigurationChanged(ConfigurationChangedEventArgs e)
    {
        // The event args record which models handled them, so the cache clear and reload event
        // happen once per args instance even if this is called repeatedly.
        if (e.IsHandledBy(nameof(ComponentsModel)))
        {
            return;
        }

        lock (_dataSourcesLock)
        {
            // Only live sources have a cache to clear. The as cast skips imported sources.
            if (_dataSources.TryGetValue(e.ConnectionId, out IComponentsDataSource? dataSource))
            {
                (dataSource as LiveComponentsDataSource)?.ClearCache();
            }
        }

        e.SetHandledBy(nameof(ComponentsModel));

        // Raised even when no data source matches e.ConnectionId.
        OnComponentsReloaded?.Invoke();
    }

    /// <inheritdoc cref="AbstractMultiSourceModel.OnSourceAddedInternalAsync" />
    protected override Task<bool> OnSourceAddedInternalAsync(AbstractDataSourceInfo sourceInfo)
    {
        // Imported data sources are created in InitializeImportedDataSourceAsync after the base
        // model accepts them.
        if (sourceInfo.SourceType == DataSourceType.Import)
        {
            // Imported sources are initialized as soon as the import is read!
            return Task.FromResult(true);
        }

        LiveDataSourceInfo? liveDataSourceInfo = sourceInfo as LiveDataSourceInfo;

        // A live data source can only get added when connection was initialized correctly.
        IBoilerConnectionsManager connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
        // Expects a LiveDataSourceInfo and a connection already registered under the same ID in
        // the connections manager.
        var dataSource = new LiveComponentsDataSource(liveDataSourceInfo!, connectionsManager.GetConnection(sourceInfo.SourceId)!);
        lock (_dataSourcesLock)
        {
            // May replace an entry created by InitExistingConnections for the same ID.
            _dataSources[sourceInfo.SourceId] = dataSource;
        }

        return Task.FromResult(true);
    }

    /// <inheritdoc cref="AbstractMultiSourceModel.OnSourceRemoveInternalAsync" />
    protected override Task<bool> OnSourceRemoveInternalAsync(AbstractDataSourceInfo sourceInfo)
    {
        IComponentsDataSource? componentsDataSource;
        lock (_dataSourcesLock)
        {
            // An unknown ID leaves componentsDataSource null, and the ?. below then skips
            // disposal. Disposal runs outside the lock.
            _dataSources.Remove(sourceInfo.SourceId, out componentsDataSource);
        }

        (componentsDataSource as IDisposable)?.SafeDispose();

        return Task.FromResult(true);
    }

    /// <inheritdoc cref="AbstractMultiSourceModel.OnSourceRemoveRequestedAsync" />
    protected override Task<bool> OnSourceRemoveRequestedAsync(AbstractDataSourceInfo sourceInfo)
    {
        // Nothing to do here. The connections manager will deal with this.
        return Task.FromResult(true);
    }

    /// <summary>
    ///     Checks the existing connections and adds a data source for each of them.
    /// </summary>
    private void InitExistingConnections()
    {
        // Both services are resolved from SimpleIoc, so they must be registered before this model
        // is constructed.
        IReadOnlyCollection<LiveDataSourceInfo> sources = SimpleIoc.Default.GetInstance<IDataSourceManager>().GetLiveDataSourceInfos();
        var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();

        foreach (LiveDataSourceInfo sourceInfo in sources)
        {
            ILog logger = sourceInfo.GetLogger();
            // Each source gets its own try, so one failing connection is logged with that source's
            // logger and the rest are still added.
            try
            {
                var connection = connectionsManager.GetConnection(sourceInfo.SourceId);
                var dataSource = new LiveComponentsDataSource(sourceInfo, connection!);
                lock (_dataSourcesLock)
                {
                    _dataSources[sourceInfo.SourceId] = dataSource;
                }

                logger.Debug($"Source added: {sourceInfo} ({nameof(ComponentsModel)})");
            }
            catch (Exception e)
            {
                logger.Error("Failed to correctly initialize the components model.", e);
            }
        }
    }

    /// <summary>
    /// Shared lookup. A null ID is always logged; doLogError only controls logging for IDs that are
    /// not in the dictionary.
    /// </summary>
    private bool GetDataSource(string sourceId, out IComponentsDataSource? dataSource, bool doLogError = true)
    {
        if (sourceId is null)
        {
            _logger.Error($"[{nameof(ComponentsModel)}.{nameof(RegisterForValueChanges)}] Passed null as source ID!");
            dataSource = null;
            return false;
        }

        lock (_dataSourcesLock)
        {
            // The found instance is used by callers after the lock is released, so it can be
            // removed and disposed concurrently.
            _dataSources.TryGetValue(sourceId, out dataSource);
        }

        if (dataSource == null)
        {
            if (doLogError)
            {
                _logger.Error($"[{nameof(ComponentsModel)}.{nameof(RegisterForValueChanges)}] Requested source is not configured in this model!");
            }

            return false;
        }

        return true;
    }
}
