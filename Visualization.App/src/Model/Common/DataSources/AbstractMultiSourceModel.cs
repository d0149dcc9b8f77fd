/*
 * Keeps a lock-protected list of data sources and keeps it in step with the data source manager.
 * The constructor fills the list with a live entry for each connection the connections manager
 * already holds, then registers this object as an async event listener. Add, remove-request and
 * remove notifications look entries up by ordinal source id, update the list, and then call the
 * abstract hooks that a subclass implements, raising OnDataSourceAdded or OnDataSourceRemove along
 * the way. Subclasses push imported sources in through ImportedSourceAddedAsync. Dispose
 * unregisters the listener and empties the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;

namespace Visualization.App.Model.Common.DataSources;

internal abstract class AbstractMultiSourceModel : IAbstractMultiSourceModel, IDataSourceAsyncEventListener, IDisposable
{
    /// <summary>
    /// Reads and writes go through _sourcesLock, except the filling in Initialize, which runs in
    /// the constructor before this object is registered for manager events.
    /// </summary>
    private readonly List<AbstractDataSourceInfo> _sources;
    private readonly ILog _logger;

    protected AbstractMultiSourceModel()
    {
        _logger = Logger.Default();
        _sources = new List<AbstractDataSourceInfo>();
        Initialize();
        SubscribeDataSourceManagerEvents();
    }

    /// <summary>
    /// Called after the source is already in the list; returning false suppresses
    /// OnDataSourceAdded.
    /// </summary>
    protected abstract Task<bool> OnSourceAddedInternalAsync(AbstractDataSourceInfo sourceInfo);

    /// <summary>
    /// Called after the source has left the list and OnDataSourceRemove has fired; returning false
    /// makes the caller put the source back.
    /// </summary>
    protected abstract Task<bool> OnSourceRemoveInternalAsync(AbstractDataSourceInfo sourceInfo);

    /// <summary>
    /// Lets the subclass refuse a removal; false marks the request as canceled.
    /// </summary>
    protected abstract Task<bool> OnSourceRemoveRequestedAsync(AbstractDataSourceInfo sourceInfo);

    /// <summary>
    /// Returns a copy taken under the lock, so later changes to the list do not affect it.
    /// </summary>
    public IReadOnlyList<AbstractDataSourceInfo> AvailableSources
    {
        get
        {
            lock (_sourcesLock)
            {
                return _sources.ToList().AsReadOnly();
            }
        }
    }

    public event EventHandler<DataSourceAddedEventArgs> OnDataSourceAdded;

    public event EventHandler<DataSourceRemoveEventArgs> OnDataSourceRemove;

    protected async Task<bool> ImportedSourceAddedAsync(AbstractDataSourceInfo sourceInfo)
    {
        lock (_sourcesLock)
        {
            _sources.Add(sourceInfo);
        }

        // The list is updated first because await is not allowed inside a lock, so the hook
        // already sees the new source in AvailableSources. After ConfigureAwait(false) the event
        // below may be raised on a thread pool thread.
        bool result = await OnSourceAddedInternalAsync(sourceInfo)
            .ConfigureAwait(false);
        if (result)
        {
            var eventArgs = new DataSourceAddedEventArgs(sourceInfo);
            OnDataSourceAdded?.Invoke(this, eventArgs);
        }

        return result;
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the lock exists before any member
    /// uses it, even though it is declared further down.
    /// </summary>
    private readonly object _sourcesLock = new();

    private void Initialize()
    {
        // The id from the manager's pairs is not used; each entry's id comes from the
        // LiveDataSourceInfo built around the connection.
        foreach ((var connId, IBoilerConnection conn) in SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                     .AvailableConnections)
        {
            _sources.Add(new LiveDataSourceInfo(conn));
        }
    }

    private void SubscribeDataSourceManagerEvents()
    {
        SimpleIoc.Default.GetInstance<IDataSourceManager>()
            .SubscribeToEvents(this);
    }

    private void UnsubscribeDataSourceManagerEvents()
    {
        SimpleIoc.Default.GetInstance<IDataSourceManager>()
            .UnsubscribeFromEvents(this);
    }

    private async Task<bool> OnConnectionAddInternalAsync(DataSourceAddedEventArgs args)
    {
        string connId = args.SourceInfo.SourceId;
        // Messages about this add go to the source's own logger, not the model's.
        ILog logger = args.SourceInfo.GetLogger();

        AbstractDataSourceInfo info;
        lock (_sourcesLock)
        {
            // The duplicate check and the insert share one lock, so two concurrent add
            // notifications for the same id cannot both insert it.
            info = _sources.FirstOrDefault(x => x.SourceId.Equals(connId, StringComparison.Ordinal));
            if (info != null)
            {
                logger.Error("[" + GetType().Name + "] A source with this id already exists! ID: " + connId);
                return false;
            }

            // The connection is fetched again by id; the event's source info supplies only the id
            // and the logger.
            IBoilerConnection conn = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                .GetConnection(connId);
            info = new LiveDataSourceInfo(conn);
            _sources.Add(info);
        }

        if (await OnSourceAddedInternalAsync(info)
                .ConfigureAwait(false))
        {
            logger.Debug($"[{GetType().Name}] Source added: {info} ({GetType().Name})");
            var eventArgs = new DataSourceAddedEventArgs(info);
            OnDataSourceAdded?.Invoke(this, eventArgs);
            return true;
        }

        logger.Error($"[{GetType().Name}] Failed to initialize source {info} ({GetType().Name})");
        return false;
    }

    private async Task<bool> OnDataSourceRemoveRequestedInternalAsync(DataSourceRemoveRequestedEventArgs args)
    {
        AbstractDataSourceInfo sourceInfo;
        lock (_sourcesLock)
        {
            sourceInfo = _sources.FirstOrDefault(x =>
                x.SourceId.Equals(args.SourceInfo.SourceId, StringComparison.Ordinal));
        }

        // An id this model does not hold needs no consent, so the request is approved.
        if (sourceInfo == null)
        {
            return true;
        }

        bool wasSuccessful = await OnSourceRemoveRequestedAsync(sourceInfo)
            .ConfigureAwait(false);
        if (!wasSuccessful)
        {
            _logger.Info("Removal not possible in the current state. Aborting the removal. ID: " +
                         args.SourceInfo.SourceId);
            // The veto reaches the manager through IsCanceled on the shared args; the returned
            // bool is dropped, because the interface method returns a plain Task.
            args.IsCanceled = true;
        }

        return wasSuccessful;
    }

    private async Task<bool> OnDataSourceRemoveInternalAsync(DataSourceRemoveEventArgs args)
    {
        var sourceId = args.SourceInfo.SourceId;
        AbstractDataSourceInfo sourceInfo;
        lock (_sourcesLock)
        {
            sourceInfo =
                _sources.FirstOrDefault(x => x.SourceId.Equals(sourceId, StringComparison.Ordinal));
            if (sourceInfo == null)
            {
                return true;
            }
        }

        // Another thread may remove the entry between the two lock blocks, which is why Contains
        // is checked again before Remove.
        lock (_sourcesLock)
        {
            if (_sources.Contains(sourceInfo))
            {
                if (!_sources.Remove(sourceInfo))
                {
                    _logger.Error($"[{GetType().Name}] Failed to remove source from lookup table: {sourceInfo}");
                }
            }
        }

        // Raised with the manager's original args, after the list update and before the subclass
        // hook.
        OnDataSourceRemove?.Invoke(this, args);

        bool wasRemoved = await OnSourceRemoveInternalAsync(sourceInfo)
            .ConfigureAwait(false);
        if (!wasRemoved)
        {
            // If the hook fails, the entry is added back unless another add has already restored
            // it.
            lock (_sourcesLock)
            {
                if (!_sources.Contains(sourceInfo))
                {
                    _sources.Add(sourceInfo);
                }
            }

            _logger.Warn($"[{GetType().Name}] Failed to remove source: {sourceInfo}");
        }

        return wasRemoved;
    }

    public virtual void Dispose()
    {
        // Unsubscribing first stops manager notifications from refilling the list after it is
        // cleared.
        UnsubscribeDataSourceManagerEvents();

        lock (_sourcesLock)
        {
            _sources.Clear();
        }
    }

    Task<bool> IDataSourceAsyncEventListener.OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
    {
        // Only connection additions are handled; any other addition is answered with true and
        // leaves the list untouched.
        return eventArgs.IsConnection
            ? OnConnectionAddInternalAsync(eventArgs)
            : Task.FromResult(true);
    }

    Task IDataSourceAsyncEventListener.OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
    {
        return OnDataSourceRemoveRequestedInternalAsync(eventArgs);
    }

    Task IDataSourceAsyncEventListener.OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
    {
        return OnDataSourceRemoveInternalAsync(eventArgs);
    }
}
