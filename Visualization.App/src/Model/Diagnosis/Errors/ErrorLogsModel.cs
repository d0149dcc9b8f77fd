/*
 * Keeps one error-entry data source per source ID and relays entries pushed by any registered
 * source through one OnErrorLogReceived event. Live sources are tied to device connections, and
 * imported ones are built from parsed CSV error logs. Live sources are created in the constructor
 * for those already known, and later through the source-added and source-removed overrides.
 * Imports take two steps: ImportErrorLogsAsync only parses, and InitializeImportedDataSourceAsync
 * registers the result. Fetch, export and close calls work on whatever is registered at the time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.Data.Id;
using Common.Util;
using Common.Util.Tools;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Diagnosis.Errors.IO;
using Visualization.App.Model.Diagnosis.Errors.Source;

namespace Visualization.App.Model.Diagnosis.Errors;

internal sealed class ErrorLogsModel : AbstractMultiSourceModel, IErrorLogsModel
{
    private readonly ILog _logger = Logger.Default();

    /// <summary>
    /// Guards every access to _dataSources after construction.
    /// </summary>
    private readonly object _dataSourcesLock = new();

    private readonly Dictionary<string, IErrorEntriesDataSource> _dataSources;

    public ErrorLogsModel()
    {
        _dataSources = new Dictionary<string, IErrorEntriesDataSource>();
        // If any step of preloading throws, the error is only logged, the sources registered
        // before it stay, and the model is still constructed.
        try
        {
            var availableDataSources = SimpleIoc.Default.GetInstance<IDataSourceManager>().GetLiveDataSourceInfos();
            var boilerConnectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();

            foreach (var dataSourceInfo in availableDataSources)
            {
                var connection = boilerConnectionsManager.GetConnection(dataSourceInfo.SourceId);
                var dataSource = new LiveErrorEntriesDataSource(dataSourceInfo, connection);
                _dataSources.Add(dataSource.DataSourceInfo.SourceId, dataSource);
                dataSource.OnNewErrorEntryReceived += DataSourceOnErrorEntryReceived;
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to correctly initialize the diagnosis model.", ex);
        }
    }

    protected override Task<bool> OnSourceAddedInternalAsync(AbstractDataSourceInfo sourceInfo)
    {
        // Non-live sources are accepted without being registered here; imported error logs are
        // registered by InitializeImportedDataSourceAsync instead.
        if (sourceInfo.SourceType == global::Common.DataSourceType.Live)
        {
            var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(sourceInfo.SourceId);
            if (connection == null)
            {
                Logger.Default().Error("Could not fetch connection in source added callback (diagnosis model).");
                return Task.FromResult(false);
            }

            // Ensures the live data source always receives a LiveDataSourceInfo, building one from
            // the connection when the passed info has another type.
            var lSourceInfo = sourceInfo as LiveDataSourceInfo ?? new LiveDataSourceInfo(connection);

            var dataSource = new LiveErrorEntriesDataSource(lSourceInfo, connection);
            lock (_dataSourcesLock)
            {
                // Check and insert share one lock, so of two adds with the same ID only one
                // succeeds; the other disposes its new source, which drops its connection
                // subscription, and reports false.
                if (_dataSources.ContainsKey(dataSource.DataSourceInfo.SourceId))
                {
                    _logger.Fatal("Duplicate source ID in diagnosis model!");
                    dataSource.Dispose();
                    return Task.FromResult(false);
                }

                _dataSources[dataSource.DataSourceInfo.SourceId] = dataSource;
            }

            dataSource.OnNewErrorEntryReceived += DataSourceOnErrorEntryReceived;
        }
        

        return Task.FromResult(true);
    }

    protected override Task<bool> OnSourceRemoveInternalAsync(AbstractDataSourceInfo sourceInfo)
    {
        lock (_dataSourcesLock)
        {
            // Unsubscribing first means nothing from the departing source is relayed afterwards;
            // an unknown ID is ignored and true is still returned.
            if (_dataSources.TryGetValue(sourceInfo.SourceId, out var eds))
            {
                eds.OnNewErrorEntryReceived -= DataSourceOnErrorEntryReceived;
                _dataSources.Remove(sourceInfo.SourceId);
                (eds as IDisposable)?.Dispose();
            }
        }

        return Task.FromResult(true);
    }

    protected override Task<bool> OnSourceRemoveRequestedAsync(AbstractDataSourceInfo sourceInfo)
    {
        return Task.FromResult(true);
    }

    public Task<ErrorLogsImportResult> ImportErrorLogsAsync(
        string filePath,
        EventHandler<ProgressChangedEventArgs> progressEventHandler,
        CancellationToken cancellationToken)
    {
        _logger.Info($"[{nameof(ImportErrorLogsAsync)}] filePath='{filePath}'");

        // Parsing runs on the thread pool, and cancellation is checked once before it starts. Any
        // exception, cancellation included, becomes a failed ErrorLogsImportResult rather than a
        // faulted task, and the importer is disposed either way.
        return Task.Run(() =>
        {
            IErrorLogImporter importer = new ErrorLogCsvImporter();
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                filePath = System.IO.Path.GetFullPath(filePath);
                return importer.Parse(filePath);
            }
            catch (Exception ex)
            {
                return ErrorLogsImportResult.FromException(ex);
            }
            finally
            {
                (importer as IDisposable)?.Dispose();
            }
        });
    }

    public async Task<IErrorEntriesDataSource> InitializeImportedDataSourceAsync(ErrorLogsImportResult importResult)
    {
        if (importResult == null)
        {
            throw new ArgumentNullException(nameof(importResult));
        }

        if (!importResult.WasSuccessful)
        {
            throw new InvalidOperationException($"Cannot add failed import: {importResult.ResultCode}");
        }

        var info = importResult.DataSourceInfo;
        IErrorEntriesDataSource source = null;

        try
        {
            source = new ImportedErrorEntriesDataSource(importResult.DataSourceInfo, importResult.ErrorLogs);

            // The source is registered before ImportedSourceAddedAsync is awaited; a false answer
            // is turned into an exception so the catch block performs the rollback.
            lock (_dataSourcesLock)
            {
                _dataSources.Add(info.SourceId, source);
            }

            if (!await ImportedSourceAddedAsync(info).ConfigureAwait(false))
            {
                throw new Exception("Failed to import trend!");
            }

            return source;
        }
        catch
        {
            // Any failure in the try block is undone by removing the ID and disposing the source
            // if it is disposable; the original exception is then rethrown.
            if (info?.SourceId != null)
            {
                lock (_dataSourcesLock)
                {
                    _dataSources.Remove(info.SourceId);
                }
            }

            (source as IDisposable)?.SafeDispose();

            throw;
        }
    }

    public event EventHandler<ErrorEntryEventArgs> OnErrorLogReceived;

    /// <summary>
    /// Live sources query their connection and imported ones return their stored list; an ID no
    /// longer registered yields an empty list rather than an error.
    /// </summary>
    public Task<IReadOnlyList<ErrorEntry>> FetchErrorLogEntriesAsync(AbstractDataSourceInfo sourceInfo, CancellationToken cancellationToken)
    {
        if (sourceInfo == default)
        {
            _logger.Error("[ErrorLogsModel] You have to provide a valid data source info.");
            return default;
        }

        cancellationToken.ThrowIfCancellationRequested();

        IErrorEntriesDataSource ds;
        lock (_dataSourcesLock)
        {
            _dataSources.TryGetValue(sourceInfo.SourceId, out ds);
        }

        cancellationToken.ThrowIfCancellationRequested();

        if (ds == null)
        {
            Logger.Default()
                .Error("Could not find data source to fetch error entries. Might be already closed?");
            return Task.FromResult((IReadOnlyList<ErrorEntry>)new List<ErrorEntry>(0));
        }

        return ds.GetErrorLogEntriesAsync(cancellationToken);
    }

    public async Task<ExportResult> ExportErrorLogsAsync(string filePath, IReadOnlyList<ErrorEntry> errorEntries, FileHeader fileHeader, ChecksummingCsvExporter.ChecksumMode mode, EventHandler<ProgressChangedEventArgs> progressEventHandler)
    {
        var exporter = new ErrorLogCsvExporter();
        try
        {
            // The caller's progress handler is attached only for this export and detached in
            // finally, so the exporter keeps no reference to it after success or failure; failures
            // come back as a failed ExportResult.
            if (progressEventHandler != null)
            {
                exporter.OnProgressChanged += progressEventHandler;
            }

            var exportSettings = new ErrorLogCsvExporter.ExportSettings
            {
                Path = filePath,
                ChecksumMode = mode
            };
            return await exporter.ExportAsync(exportSettings, errorEntries, fileHeader, true).ConfigureAwait(false);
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
        }
    }

    /// <summary>
    /// Shared by all sources; forwards the original sender and args unchanged and drops events
    /// whose args or entry are null.
    /// </summary>
    private void DataSourceOnErrorEntryReceived(object sender, ErrorEntryEventArgs e)
    {
        if (e?.Entry == default)
        {
            _logger.Error("Received an invalid error log entry event. The event args itself or the error object was null.");
            return;
        }
        OnErrorLogReceived?.Invoke(sender, e);
    }

    /// <summary>
    /// Disposes and unregisters a source by ID under the lock; a null or blank ID throws, and an
    /// unknown ID returns false.
    /// </summary>
    public bool CloseDataSource(string sourceId)
    {
        if (string.IsNullOrWhiteSpace(sourceId))
        {
            throw new ArgumentNullException(nameof(sourceId));
        }

        lock (_dataSourcesLock)
        {
            if (!_dataSources.TryGetValue(sourceId, out var ds))
            {
                return false;
            }

            (ds as IDisposable)?.SafeDispose();
            _dataSources.Remove(sourceId);
        }

        return true;
    }
}
