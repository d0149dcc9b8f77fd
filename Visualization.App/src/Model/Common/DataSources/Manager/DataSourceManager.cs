/*
 * Opening a connection or importing a path first stores the source's display name (and, for a
 * connection, its info in _liveSources), then tells each subscribed listener through
 * NotifySourceAddedAsync. Closing runs the other way: unless forced, CheckIsInActiveUse and a
 * remove-request round can refuse it. Then all listeners hear the removal before the connection or
 * file is closed and the name is dropped. Live sources are tracked here and imported ones in the
 * import manager's AvailableDataSources, so lookups check both. Listeners are called one at a time
 * on a snapshot, and a throwing listener is logged and skipped.
 */
using System.Collections.Concurrent;
using Common;
using Communication;
using Communication.Common.Client;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Manager;
using Visualization.App.Model.Connections;
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.Model.TrendSystem.Manager;
using Logger = Logging.Logger;

namespace Visualization.App.Model.Common.DataSources.Manager;

/// <summary>
/// The hub of all data sources: opens live connections through the boiler connections manager,
/// imports files through the import manager, keeps the display names of the sources and tells the
/// subscribed listeners about added and removed sources (a listener may veto a removal).
/// </summary>
internal class DataSourceManager : IDataSourceManager
{
    private readonly ILog _logger = Logger.Default();
    private readonly IDataSourceImportManager _importManager = new DataSourceImportManager();
    /// <summary>
    /// Kept without duplicates. Events go to a copy taken by GetListeners, so a listener may
    /// subscribe or unsubscribe during a callback.
    /// </summary>
    private readonly List<IDataSourceAsyncEventListener> _listeners = new();
    private readonly object _listenersLock = new();
    /// <summary>
    /// Keyed by source id, which for a live source is its connection id; imported sources are not
    /// kept here.
    /// </summary>
    private readonly ConcurrentDictionary<string, LiveDataSourceInfo> _liveSources = new();
    /// <summary>
    /// Display names of both live and imported sources, keyed by source id; an entry goes when its
    /// source closes or its import fails.
    /// </summary>
    private readonly ConcurrentDictionary<string, DataSourceName> _sourceNames = new();

    /// <summary>
    /// Raised synchronously by SetSourceName after each change, on the caller's thread.
    /// </summary>
    public event EventHandler<DataSourceManagerEventArgs> OnDataSourceRenamed;

    /// <summary>
    /// Resolved from the container on every use, not cached.
    /// </summary>
    private static IBoilerConnectionsManager ConnectionsManager =>
        SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();

    public void SubscribeToEvents(IDataSourceAsyncEventListener listener)
    {
        // A null listener is ignored instead of throwing.
        if (listener == null)
        {
            return;
        }

        lock (_listenersLock)
        {
            // Subscribing the same listener twice keeps one entry, so it hears each event once.
            if (!_listeners.Contains(listener))
            {
                _listeners.Add(listener);
            }
        }
    }

    public void UnsubscribeFromEvents(IDataSourceAsyncEventListener listener)
    {
        lock (_listenersLock)
        {
            // Removing a listener that was never subscribed does nothing.
            _listeners.Remove(listener);
        }
    }

    public bool CheckIsInActiveUse(string sourceId, out CloseResultCodeFlags closePreventFlags)
    {
        // Flags accumulate, so several reasons come back at once; an auto export that is enabled
        // and running gives AutoExportEnabled | ActiveExport.
        closePreventFlags = 0;
        // ContainsCreated asks only about an existing instance, so the export manager is not
        // created just for this check; without one, no export flag is set.
        if (SimpleIoc.Default.ContainsCreated<IAutoTrendExportManager>())
        {
            var exportState = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>().GetCurrentAutoExportState(sourceId);
            if (exportState?.IsEnabled == true)
            {
                closePreventFlags |= CloseResultCodeFlags.AutoExportEnabled;
            }

            if (exportState?.IsCurrentlyExporting == true)
            {
                closePreventFlags |= CloseResultCodeFlags.ActiveExport;
            }
        }

        // Applies only to live sources, and any connected client blocks the close, whether or not
        // it reads this source.
        if (_liveSources.ContainsKey(sourceId) && SimpleIoc.Default.ContainsCreated<IOpcUaPluginManager>())
        {
            var opcManager = SimpleIoc.Default.GetInstance<IOpcUaPluginManager>();
            if (opcManager.IsRunning && opcManager.ConnectedClients > 0)
            {
                closePreventFlags |= CloseResultCodeFlags.ActiveOpcUaSubscription;
            }
        }

        // closePreventFlags stays 0 exactly when this returns false.
        return closePreventFlags != 0;
    }

    public async Task<ConnectResult> OpenConnectionAsync(ConnectArguments connectArguments,
        ILanguageFileHandler languageFileHandler,
        Func<IBoilerConnection, bool> registerConnectionNameMappingFunction,
        EventHandler<ConnectProgressEventArgs>? progressEventHandler = null,
        CancellationToken cancellationToken = default)
    {
        var (resultCode, connection) = await ConnectionsManager
            .OpenConnectionAsync(connectArguments, languageFileHandler, cancellationToken, progressEventHandler)
            .ConfigureAwait(false);
        // A reported success without a connection is still a failure and becomes UnknownError, so
        // an error result never carries a success code.
        if (resultCode != ConnectResultCode.Success || connection == null)
        {
            return ConnectResult.FromError(resultCode == ConnectResultCode.Success ? ConnectResultCode.UnknownError : resultCode);
        }

        // A failed mapping is only logged; the connection still becomes a data source.
        if (registerConnectionNameMappingFunction != null && !registerConnectionNameMappingFunction(connection))
        {
            _logger.Warn($"[{nameof(DataSourceManager)}] The connection {connection.ConnectionId} could not be mapped to its connection entry.");
        }

        var sourceInfo = new LiveDataSourceInfo(connection);
        // Info and name are stored before the listeners hear of the source, so a listener can
        // already look both up.
        _liveSources[sourceInfo.SourceId] = sourceInfo;
        _sourceNames[sourceInfo.SourceId] = CreateLiveSourceName(connection);

        // A listener that throws or returns false does not undo the open; the result is a success
        // either way.
        await NotifySourceAddedAsync(sourceInfo).ConfigureAwait(false);

        // The connection finishes its own connect procedure once the UI shows its tab.
        return ConnectResult.FromSuccess(sourceInfo, connection.SetInitialConnectProcedureFinished);
    }

    public async Task<ImportResult> ImportDataSourceAsync(string path, bool isDirectory,
        EventHandler<ProgressChangedEventArgs>? progressEventHandler = null,
        CancellationToken cancellationToken = default)
    {
        // The name is known before the models initialize the source, so they can show it at once.
        ImportResult result = await _importManager.ImportPathAsync(path, isDirectory,
                info => _sourceNames[info.SourceId] = new DataSourceName(info.SourceId, info.FileName),
                progressEventHandler, cancellationToken)
            .ConfigureAwait(false);
        // The name stored early by the callback is removed again when the result names the source,
        // and no listener hears of a failed import.
        if (!result.WasSuccessful)
        {
            if (result.DataSourceInfo != null)
            {
                _sourceNames.TryRemove(result.DataSourceInfo.SourceId, out _);
            }

            return result;
        }

        await NotifySourceAddedAsync(result.DataSourceInfo).ConfigureAwait(false);
        return result;
    }

    public async Task<CloseResult> CloseDataSourceAsync(string sourceId, bool doForce = false, bool waitUntilClosed = false)
    {
        // Looks in the live sources first, then in the import manager.
        AbstractDataSourceInfo sourceInfo = FindSourceInfo(sourceId);
        if (sourceInfo == null)
        {
            _logger.Warn($"[{nameof(DataSourceManager)}] Tried to close the unknown data source {sourceId}.");
            // A blank or unknown id gives UnknownError before any listener is called.
            return CloseResult.FromError(CloseResultCodeFlags.UnknownError);
        }

        // With doForce both the in-use check and the veto round are skipped.
        if (!doForce)
        {
            // An active use refuses the close before any listener is asked.
            if (CheckIsInActiveUse(sourceId, out var inUseFlags))
            {
                return CloseResult.FromError(inUseFlags);
            }

            var requestArgs = new DataSourceRemoveRequestedEventArgs(sourceInfo);
            // Every listener is asked in turn with the same args object, and only the value of
            // IsCanceled after the last one counts.
            foreach (var listener in GetListeners())
            {
                await InvokeListenerAsync(() => listener.OnDataSourceRemoveRequestAsync(requestArgs)).ConfigureAwait(false);
            }

            if (requestArgs.IsCanceled)
            {
                return CloseResult.FromError(CloseResultCodeFlags.ClosingPrevented);
            }
        }

        // From here the close goes ahead; listeners hear the removal while the source is still
        // open.
        var removeArgs = new DataSourceRemoveEventArgs(sourceInfo);
        foreach (var listener in GetListeners())
        {
            await InvokeListenerAsync(() => listener.OnDataSourceRemoveAsync(removeArgs)).ConfigureAwait(false);
        }

        CloseResult result;
        try
        {
            if (sourceInfo is LiveDataSourceInfo)
            {
                // The live entry is dropped before closing, so the source is no longer found even
                // if the close then fails or throws.
                _liveSources.TryRemove(sourceId, out _);
                bool wasClosed = await ConnectionsManager.CloseConnectionAsync(sourceId, waitUntilClosed).ConfigureAwait(false);
                result = wasClosed ? CloseResult.FromSuccess() : CloseResult.FromError(CloseResultCodeFlags.UnknownError);
            }
            else
            {
                // doForce is passed on unchanged to the import manager.
                result = await _importManager.CloseFileAsync(sourceId, doForce).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            // Any exception becomes an UnknownError result carrying it, so closing does not throw
            // to the caller.
            _logger.Error($"[{nameof(DataSourceManager)}] Failed to close the data source {sourceId}.", e);
            result = CloseResult.FromError(CloseResultCodeFlags.UnknownError, e);
        }

        // The name is dropped whatever the outcome, a failed close included.
        _sourceNames.TryRemove(sourceId, out _);
        return result;
    }

    public IReadOnlyCollection<ImportedDataSourceInfo> GetImportedDataSourceInfos()
    {
        // Copied into a new list, so callers get a snapshot.
        return _importManager.AvailableDataSources.Values
            .Select(x => x.DataSourceInfo)
            .ToList();
    }

    public IReadOnlyCollection<LiveDataSourceInfo> GetLiveDataSourceInfos()
    {
        return _liveSources.Values.ToList();
    }

    public IReadOnlyCollection<AbstractDataSourceInfo> GetCombinedDataSourceInfos()
    {
        // Imported sources come first, then live ones.
        return GetImportedDataSourceInfos()
            .Cast<AbstractDataSourceInfo>()
            .Concat(GetLiveDataSourceInfos())
            .ToList();
    }

    public DataSourceName GetSourceName(AbstractDataSourceInfo sourceInfo)
    {
        // A null info or an unknown id gives null instead of throwing.
        return sourceInfo == null ? null : GetSourceName(sourceInfo.SourceId);
    }

    public DataSourceName GetSourceName(string sourceId)
    {
        return sourceId != null && _sourceNames.TryGetValue(sourceId, out var name) ? name : null;
    }

    public void SetSourceName(AbstractDataSourceInfo sourceInfo, string name, bool isCustomName)
    {
        if (sourceInfo == null)
        {
            return;
        }

        // A source without a name entry gets one with an empty default name, so a custom name can
        // be set before any default.
        var sourceName = _sourceNames.GetOrAdd(sourceInfo.SourceId, id => new DataSourceName(id, string.Empty));
        // Only the chosen part changes; the other keeps its value.
        if (isCustomName)
        {
            sourceName.CustomName = name;
        }
        else
        {
            sourceName.DefaultName = name;
        }

        // A live source keeps its name in its connection entry, so the next connect shows it again.
        if (sourceInfo is LiveDataSourceInfo && SimpleIoc.Default.IsRegistered<IConnectionEntriesModel>())
        {
            var entriesModel = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();
            if (entriesModel.IsConnectionIdRegistered(sourceInfo.SourceId))
            {
                // Passes sourceName.Name as DataSourceName gives it, not the raw argument.
                entriesModel.SetConnectionName(sourceInfo.SourceId, sourceName.Name, isCustomName);
            }
        }

        // Raised even when the name is unchanged and no connection entry was updated.
        OnDataSourceRenamed?.Invoke(this, new DataSourceManagerEventArgs(sourceInfo));
    }

    public async ValueTask DisposeAsync()
    {
        // Forced closes skip the in-use checks and vetoes and wait for each connection; the
        // sources close one after another.
        foreach (var sourceInfo in GetCombinedDataSourceInfos())
        {
            await CloseDataSourceAsync(sourceInfo.SourceId, true, true).ConfigureAwait(false);
        }

        lock (_listenersLock)
        {
            // Cleared only after every source is closed, so listeners still hear each removal.
            _listeners.Clear();
        }
    }

    private AbstractDataSourceInfo FindSourceInfo(string sourceId)
    {
        // Null, empty and whitespace ids count as unknown.
        if (string.IsNullOrWhiteSpace(sourceId))
        {
            return null;
        }

        if (_liveSources.TryGetValue(sourceId, out var liveInfo))
        {
            return liveInfo;
        }

        return _importManager.AvailableDataSources.TryGetValue(sourceId, out var imported)
            ? imported.DataSourceInfo
            : null;
    }

    /// <summary>
    /// The default name of a connection is its plant name, else its boiler id, else its connection
    /// string; a custom name stored in the connection entry wins.
    /// </summary>
    private static DataSourceName CreateLiveSourceName(IBoilerConnection connection)
    {
        var info = connection.ConnectionInfo;
        // A plant name counts only when it holds a right-side value that is not blank. Example: no
        // plant name and BoilerId 1234 gives "000001234" (nine digits, invariant culture); with
        // neither, the connection string, or the connection id when info or the string is null.
        string defaultName = info?.BoilerPlantName is { IsLeft: false } plantName && !string.IsNullOrWhiteSpace(plantName.RightTypeValue)
            ? plantName.RightTypeValue
            : info?.BoilerId > 0
                ? info.BoilerId.ToString("D9", System.Globalization.CultureInfo.InvariantCulture)
                : info?.ConnectionString ?? connection.ConnectionId;

        // A stored name not marked custom is ignored, since the default is computed fresh above.
        string customName = null;
        if (SimpleIoc.Default.IsRegistered<IConnectionEntriesModel>())
        {
            var entriesModel = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();
            if (entriesModel.IsConnectionIdRegistered(connection.ConnectionId))
            {
                var (storedName, isCustomName) = entriesModel.ResolveConnectionName(connection.ConnectionId);
                customName = isCustomName ? storedName : null;
            }
        }

        return new DataSourceName(connection.ConnectionId, defaultName, customName);
    }

    private async Task NotifySourceAddedAsync(AbstractDataSourceInfo sourceInfo)
    {
        var addedArgs = new DataSourceAddedEventArgs(sourceInfo);
        foreach (var listener in GetListeners())
        {
            await InvokeListenerAsync(async () =>
            {
                // A false result is only logged; the source stays added and the remaining
                // listeners are still told.
                if (!await listener.OnDataSourceAddedAsync(addedArgs).ConfigureAwait(false))
                {
                    _logger.Warn($"[{nameof(DataSourceManager)}] {listener.GetType().Name} failed to add the source {sourceInfo}.");
                }
            }).ConfigureAwait(false);
        }
    }

    private IReadOnlyList<IDataSourceAsyncEventListener> GetListeners()
    {
        lock (_listenersLock)
        {
            // A copy made under the lock, so events are delivered without holding it while the
            // list may change.
            return _listeners.ToList();
        }
    }

    /// <summary>
    /// A failing listener is logged and does not keep the others from hearing the event.
    /// </summary>
    private async Task InvokeListenerAsync(Func<Task> call)
    {
        try
        {
            // The task is awaited inside the try, so both a synchronous throw and a faulted task
            // are caught.
            await call().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.Error($"[{nameof(DataSourceManager)}] A data source listener failed.", e);
        }
    }
}
