/*
 * Keeps one system configuration data source per source ID and routes configuration reads, imports
 * and exports through them. Live sources are created for every connection available at
 * construction and for each live source added later. Imported sources are registered by
 * InitializeImportedDataSourceAsync from a successful import result. A single lock guards both the
 * source dictionary and the list of locked IDs. A locked ID makes OnSourceRemoveRequestedAsync
 * refuse removal until LockConnection unlocks it or CloseDataSource drops it. Import and export
 * failures are mostly returned as result objects rather than thrown.
 */
using Common;
using Common.Util;
using Communication.Common.Data.Configuration;
using Communication.Connection;
using Communication.Legacy.Ibn.Data;
using Communication.Manager;
using Communication.REST.Data;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CancellationToken = System.Threading.CancellationToken;

using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Diagnosis.Errors.IO;
using Visualization.App.Model.SystemConfiguration.IO;
using Visualization.App.Model.SystemConfiguration.IO.IBN;
using Visualization.App.Model.SystemConfiguration.IO.IBNZ;
using Visualization.App.Model.SystemConfiguration.IO.Shared;
using Visualization.App.Model.SystemConfiguration.Source;
using Visualization.App.Model.TrendSystem.IO.Import;

namespace Visualization.App.Model.SystemConfiguration;

internal class SystemConfigurationModel : AbstractMultiSourceModel, ISystemConfigurationModel
{
    /// <summary>
    /// Keyed by source ID; Dictionary.Add throws on a duplicate key, so registering a second source
    /// under an existing ID fails.
    /// </summary>
    private readonly Dictionary<string, ISystemConfigurationDataSource> _dataSources;
    /// <summary>
    /// Guards both _dataSources and _lockedDataSources; reads from data sources happen outside it,
    /// while disposal in CloseDataSource happens inside it.
    /// </summary>
    private readonly object _dataSourcesLock = new();

    /// <summary>
    /// IDs whose removal is currently refused; an entry need not match a registered source.
    /// </summary>
    private readonly List<string> _lockedDataSources;
    private readonly ILog _logger = Logger.Default();

    public SystemConfigurationModel()
    {
        _dataSources = new Dictionary<string, ISystemConfigurationDataSource>();
        _lockedDataSources = new List<string>();

        // Each connection the manager offers at this moment gets a live source keyed by its ID;
        // connections added later arrive through OnSourceAddedInternalAsync.
        var connections = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().AvailableConnections;
        foreach (var (_, connection) in connections)
        {
            CreateLiveDataSource(new LiveDataSourceInfo(connection));
        }
    }

    protected override Task<bool> OnSourceAddedInternalAsync(AbstractDataSourceInfo sourceInfo)
    {
        // Imported sources need no work here and report true, since
        // InitializeImportedDataSourceAsync registers them itself.
        if (sourceInfo.SourceType == DataSourceType.Live)
        {
            return Task.FromResult(CreateLiveDataSource(sourceInfo));
        }

        return Task.FromResult(true);
    }

    protected override Task<bool> OnSourceRemoveInternalAsync(AbstractDataSourceInfo sourceInfo)
    {
        // A null info or a blank ID is ignored and still reports true.
        string? sourceId = sourceInfo?.SourceId;
        if (!string.IsNullOrWhiteSpace(sourceId))
        {
            CloseDataSource(sourceId);
        }

        return Task.FromResult(true);
    }

    protected override Task<bool> OnSourceRemoveRequestedAsync(AbstractDataSourceInfo sourceInfo)
    {
        string sourceId = sourceInfo.SourceId;
        bool locked;
        lock (_dataSourcesLock)
        {
            locked = _lockedDataSources.Contains(sourceId);
        }

        // Returning false vetoes the removal while the ID is locked.
        return Task.FromResult(!locked);
    }

    public Task<ISystemConfiguration?> GetSystemConfigurationAsync(string sourceId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sourceId))
        {
            _logger.Error($"[GetSystemConfigurationAsync] Source ID was null or empty.");
            return Task.FromResult<ISystemConfiguration?>(null);
        }

        // Cancellation is checked before and after the lookup. The lookup runs under the lock, but
        // the actual read runs outside it, so a slow live request does not block other callers of
        // the lock.
        cancellationToken.ThrowIfCancellationRequested();

        ISystemConfigurationDataSource dataSource;
        lock (_dataSourcesLock)
        {
            _dataSources.TryGetValue(sourceId, out dataSource!);
        }

        cancellationToken.ThrowIfCancellationRequested();
        
        // An unknown or already closed ID yields null with an error log instead of an exception.
        if (dataSource is null)
        {
            _logger.Error($"[GetSystemConfigurationAsync] Data source was not available (anymore).");
            return Task.FromResult<ISystemConfiguration?>(null);
        }

        return dataSource.GetSystemConfigurationAsync(cancellationToken);
    }

    public async Task<MultiImportResults?> ImportConfigurationAsync(
        string filePath, 
        EventHandler<ProgressChangedEventArgs>? progressEventHandler, 
        CancellationToken cancellationToken, 
        bool isJustForTransfer
    ) {
        _logger.Info($"[{nameof(ImportConfigurationAsync)}] filePath='{filePath}'");

        ISystemConfigurationImporter? importer = null;
        try
        {
            // The path is made absolute first, and the extension is trimmed and upper-cased, so
            // 'data.ibn' and 'DATA.IBN' pick the same importer.
            filePath = Path.GetFullPath(filePath);
            string fileEnding = Path.GetExtension(filePath).Trim().ToUpperInvariant();

            // .IBN and .CFG share IbnFileImporter, while the archive importer also receives the
            // path at construction. Any other extension throws NotSupportedException, which the
            // catch below turns into a failed result.
            importer = fileEnding switch
            {
                ".IBN" => new IbnFileImporter(),
                ".CFG" => new IbnFileImporter(),
                ".IBNZ" => new IbnZipArchiveImporter(filePath),
                _ => throw new NotSupportedException($"File type {fileEnding} is not supported!"),
            };

            if (progressEventHandler != null)
            {
                importer.OnProgressChanged += progressEventHandler;
            }

            return await importer.ImportAsync(filePath, cancellationToken, isJustForTransfer).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure, including an invalid path or an unsupported extension, becomes a result
            // whose configuration part is built from the exception. No data source info is set,
            // which MultiImportResults accepts only because the exception is set too.
            var result = new MultiImportResults.Builder();

            return result
                .SetConfigurationImportResult(SystemConfigurationImportResult.FromException(ex))
                .SetException(ex)
                .Build();
        }
        finally
        {
            // The handler is detached before disposal on every path; importer is still null only
            // when the failure happened before it was created.
            if (progressEventHandler != null && importer != null)
            {
                importer.OnProgressChanged -= progressEventHandler;
            }

            (importer as IDisposable)?.Dispose();
        }
    }

    public async Task<ISystemConfigurationDataSource> InitializeImportedDataSourceAsync(SystemConfigurationImportResult importResult)
    {
        if (importResult is null) throw new ArgumentNullException(nameof(importResult));

        // Only a successful configuration import can become a data source; a failed one throws
        // InvalidOperationException.
        if (!importResult.WasSuccessful)
        {
            throw new InvalidOperationException($"Cannot add failed import: {importResult.ResultCode}");
        }

        ISystemConfigurationDataSource? dataSource = null;
        var info = importResult.DataSourceInfo;

        try
        {
            dataSource = new ImportedSystemConfigurationDataSource(importResult.DataSourceInfo, importResult.Configuration);
            lock (_dataSourcesLock)
            {
                // The source is registered before the base class is notified, and the catch below
                // undoes the registration if notification returns false or anything throws.
                _dataSources.Add(info.SourceId, dataSource);
            }

            bool addResult = await ImportedSourceAddedAsync(info).ConfigureAwait(false);
            if (!addResult)
            {
                throw new Exception("Failed to import trend!");
            }

            return dataSource;
        }
        catch
        {
            // Rollback removes the ID from the dictionary, disposes the new source and rethrows
            // the original exception to the caller.
            string? sourceId = info?.SourceId;
            if (sourceId != null)
            {
                lock (_dataSourcesLock)
                {
                    _dataSources.Remove(sourceId);
                }
            }

            (dataSource as IDisposable)?.SafeDispose();
            throw;
        }
    }

    public async Task<ExportResult> ExportConfigurationAsync(
        string filePath, 
        ISystemConfiguration configuration,
        FileHeader fileHeader, 
        EventHandler<ProgressChangedEventArgs>? progressEventHandler, 
        CancellationToken cancellationToken
    ) {
        _logger.Info($"[{nameof(ExportConfigurationAsync)}] filePath='{filePath}'");

        // Invalid arguments and exceptions are reported through ExportResult, so this method does
        // not throw for them.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return ExportResult.FromException(new ArgumentNullException(nameof(filePath)));
        }

        if (configuration is null)
        {
            return ExportResult.FromException(new ArgumentNullException(nameof(configuration)));
        }

        try
        {
            // Dispatch is on the configuration's runtime type; a type matching neither branch gets
            // a NotSupported result.
            if (configuration is IbnConfiguration ibnConfig)
            {
                return await ExportIbnConfigurationAsync(filePath, ibnConfig, fileHeader, progressEventHandler, cancellationToken).ConfigureAwait(false);
            }

            if (configuration is IbnZipConfiguration ibnZipConfig)
            {
                return await ExportIbnZipConfigurationAsync(filePath, ibnZipConfig, fileHeader, progressEventHandler, cancellationToken).ConfigureAwait(false);
            }

            return ExportResult.FromError(
                ExportResultCode.NotSupported,
                new NotSupportedException($"Export of configuration type '{configuration.GetType().Name}' is not supported!")
            );
        }
        catch (Exception ex)
        {
            return ExportResult.FromException(ex);
        }
    }

    public bool CloseDataSource(string sourceId)
    {
        // Unlike the other ID checks in this class, a blank ID here throws instead of logging.
        if (string.IsNullOrWhiteSpace(sourceId))
        {
            throw new ArgumentNullException(nameof(sourceId));
        }

        lock (_dataSourcesLock)
        {
            // An unknown ID reports false. Otherwise, under the lock, the source is disposed and
            // its ID is cleared from both the dictionary and the lock list, so a closed source
            // loses its lock too.
            if (!_dataSources.TryGetValue(sourceId, out var source))
            {
                return false;
            }

            (source as IDisposable)?.SafeDispose();

            _dataSources.Remove(sourceId);
            _lockedDataSources.Remove(sourceId);
        }

        return true;
    }

    public IEnumerable<IBoilerConnection> GetCompatibleConnection(ISystemConfiguration.ConfigurationType configType, BoilerControllerType? controllerType)
    {
        // The query is deferred, so the filter runs against the manager's current connections each
        // time the result is enumerated.
        return SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
            .AvailableConnections
            .Where(x => {

                // A given controller type must match exactly, and then the configuration type
                // decides. Ibn accepts PMU400 or Unknown controllers, Ibnz only GTC, Cfg only MCC,
                // and any other type matches nothing. For example, Ibn with no controller type
                // keeps a PMU400 connection but drops a GTC one.
                BoilerControllerType connectionControllerType = x.Value.ConnectionInfo.ControllerType;
                if (controllerType.HasValue && connectionControllerType != controllerType.Value)
                {
                    return false;
                }

                if (configType == ISystemConfiguration.ConfigurationType.Ibn)
                {
                    return connectionControllerType == BoilerControllerType.PMU400 || connectionControllerType == BoilerControllerType.Unknown;
                } 
                else if (configType == ISystemConfiguration.ConfigurationType.Ibnz)
                {
                    return connectionControllerType == BoilerControllerType.GTC;
                }
                return configType == ISystemConfiguration.ConfigurationType.Cfg && connectionControllerType == BoilerControllerType.MCC;
            })
            .Select(x => { return x.Value; });
    }

    public void LockConnection(string connectionId, bool doLock)
    {
        if (string.IsNullOrWhiteSpace(connectionId))
        {
            _logger.Error($"[LockConnection] ID was null or empty.");
            return;
        }

        // Locking is idempotent because an ID is added only once, and unlocking an ID that was
        // never locked does nothing.
        lock (_dataSourcesLock)
        {
            if (doLock)
            {
                if (!_lockedDataSources.Contains(connectionId))
                {
                    _lockedDataSources.Add(connectionId);
                }
            }
            else
            {
                _lockedDataSources.Remove(connectionId);
            }
        }
    }

    public bool IsLocked(string connectionId)
    {
        // A blank ID is logged and treated as not locked.
        if (string.IsNullOrWhiteSpace(connectionId))
        {
            _logger.Error($"[IsLocked] ID was null or empty.");
            return false;
        }

        lock (_dataSourcesLock)
        {
            return _lockedDataSources.Contains(connectionId);
        }
    }

    #region Helper Methods

    private bool CreateLiveDataSource(AbstractDataSourceInfo sourceInfo)
    {
        // Non-live info is rejected with an error log and false, leaving the dictionary unchanged.
        if (sourceInfo.SourceType != DataSourceType.Live)
        {
            _logger.Error($"Called {nameof(CreateLiveDataSource)} for an imported file!");
            return false;
        }

        if (sourceInfo is LiveDataSourceInfo info)
        {
            // The live source constructor throws KeyNotFoundException if the manager does not know
            // the ID, and Add throws on a duplicate ID; both propagate to the caller.
            var source = new LiveSystemConfigurationDataSource(info);

            lock (_dataSourcesLock)
            {
                _dataSources.Add(info.SourceId, source);
            }

            return true;
        }

        // should not happen!
        _logger.Error($"Called {nameof(CreateLiveDataSource)} for with an unexpected source info implementation!");
        return false;
    }

    private async Task<ExportResult> ExportIbnConfigurationAsync(
        string filePath, 
        IbnConfiguration configuration,
        FileHeader fileHeader,
        EventHandler<ProgressChangedEventArgs>? progressEventHandler, 
        CancellationToken cancellationToken
    ) {
        _logger.Info($"[{nameof(ExportIbnConfigurationAsync)}] filePath='{filePath}'");

        // Same argument checks as ExportConfigurationAsync, returned as failure results.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return ExportResult.FromException(new ArgumentNullException(nameof(filePath)));
        }
        if (configuration is null)
        {
            return ExportResult.FromException(new ArgumentNullException(nameof(configuration)));
        }

        var exporter = new IbnFileExporter();
        try
        {
            // Exporter exceptions become failure results, and the finally block detaches the
            // handler and disposes the exporter whichever way the export ends.
            if (progressEventHandler != null)
            {
                exporter.OnProgressChanged += progressEventHandler;
            }

            return await exporter.ExportAsync(filePath, configuration, fileHeader, true, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return ExportResult.FromException(ex);
        }
        finally
        {
            if (progressEventHandler != null)
            {
                exporter.OnProgressChanged -= progressEventHandler;
            }

            (exporter as IDisposable)?.Dispose();
        }
    }

    private async Task<ExportResult> ExportIbnZipConfigurationAsync(
        string filePath,
        IbnZipConfiguration configuration,
        FileHeader fileHeader,
        EventHandler<ProgressChangedEventArgs>? progressEventHandler,
        CancellationToken cancellationToken
    ) {
        _logger.Info($"[{nameof(ExportIbnZipConfigurationAsync)}] filePath='{filePath}'");

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return ExportResult.FromException(new ArgumentNullException(nameof(filePath)));
        }
        if (configuration is null)
        {
            return ExportResult.FromException(new ArgumentNullException(nameof(configuration)));
        }

        try
        {
            // The archive's stored bytes are written unchanged, creating or overwriting the file.
            // Success is reported only after the write completes, and any I/O error or
            // cancellation becomes a failure result.
            await File.WriteAllBytesAsync(filePath, configuration.FileBytes, cancellationToken).ConfigureAwait(false);
            return ExportResult.FromSuccess();
        }
        catch (Exception ex)
        {
            return ExportResult.FromException(ex);
        }
    }

    #endregion
}
