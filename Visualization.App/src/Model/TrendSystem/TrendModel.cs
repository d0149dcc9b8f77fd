/*
 * Coordinates the trend system by keeping three collections under three locks: a table from source
 * IDs to constant source IDs, the trend data sources keyed by constant ID, and the open trend
 * system handles. When a source is added, the ID mapping is stored first, because
 * InitializeTrendDataSourceAsync reads it to build or find the data source; the source is then
 * offered to matching handles and their configuration models. CreateHandle combines a data source,
 * a fresh configuration model and a loader service into a handle, and the handle's OnDisposing
 * callback removes it from the list again. Imports produce ImportedTrendDataSource instances that
 * must be stored before the base model is told about them. Exports collect data providers from the
 * stored sources and pass them to a CSV exporter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests.Components;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Settings;
using Visualization.App.Model.TrendSystem.Config;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.IO.Export;
using Visualization.App.Model.TrendSystem.IO.Import;
using Visualization.App.Model.TrendSystem.Manager;
using Visualization.App.Model.TrendSystem.Service;
using Visualization.App.Model.TrendSystem.Source;
using Common;
using Common.Data;
using Common.DataSources;
using Common.Settings;
using Common.Util;
using Communication.Common.Caching;
using Communication.Common.Api.Requests;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Trend.Db.Dao;
using Visualization.App.Model.Components;

namespace Visualization.App.Model.TrendSystem
{
    /// <summary>
    /// The main trend-system entry-point for all related components.
    /// </summary>
    internal class TrendModel : AbstractMultiSourceModel, ITrendModel, IGetAvailableValuesProxy
    {
        /// <summary>
        /// Internal logger instance.
        /// </summary>
        private readonly ILog _logger = Logger.Default();

        /// <summary>
        /// Internal handle management lock.
        /// </summary>
        private readonly object _handlesLock = new();

        /// <summary>
        /// Internal trend data source management lock.
        /// </summary>
        private readonly object _dataSourcesLock = new();

        /// <summary>
        /// Internal lock object for the source ID lookup table.
        /// </summary>
        private readonly object _sourceIdLookupTableLock = new();

        /// <summary>
        /// Internal trend system handle management.
        /// </summary>
        private readonly List<TrendSystemHandle> _handles;

        /// <summary>
        /// Internal trend data source management.
        /// </summary>
        private readonly Dictionary<string, ITrendDataSource> _dataSources;

        /// <summary>
        /// Internal source-id lookup table.
        /// </summary>
        private readonly Dictionary<string, string> _sourceIdLookupTable;

        /// <summary>
        /// TimeSpan.MinValue marks the interval as not yet loaded, so the first read of
        /// RequestInterval pulls the value from the application settings.
        /// </summary>
        private TimeSpan _backingFieldRequestInterval = TimeSpan.MinValue;

        public TrendModel()
        {
            // All three collections start empty and are filled only through the source-added,
            // import and CreateHandle paths.
            _handles = new List<TrendSystemHandle>();
            _dataSources = new Dictionary<string, ITrendDataSource>();
            _sourceIdLookupTable = new Dictionary<string, string>();
        }

        /// <inheritdoc/>
        protected override async Task<bool> OnSourceAddedInternalAsync(AbstractDataSourceInfo sourceInfo)
        {
            // By default the constant ID equals the source ID itself. An imported source "abc"
            // therefore maps to "abc", and only live sources with a reachable connection get a
            // different ID.
            var mappedConstantId = sourceInfo.SourceId;
            lock (_sourceIdLookupTableLock)
            {
                if (sourceInfo.SourceType == DataSourceType.Live)
                {
                    // For live sources the constant ID comes from the connection's cache key, so
                    // the rest of the model addresses a live source by that key string rather than
                    // by the connection's source ID.
                    var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(sourceInfo.SourceId);
                    if (connection == null)
                    {
                        // The mapping then falls back to the plain source ID, and
                        // InitializeTrendDataSourceAsync will still fetch the same null connection
                        // and throw ArgumentNullException from CreateLiveDataSourceAsync.
                        _logger.Error("Connection was null while trying to get primary source ID.");
                    }
                    else
                    {
                        mappedConstantId = connection.CacheKey.GetIdString();
                        // Reading RequestInterval here may load it from settings, so a newly added
                        // connection polls at the same interval as every other connection.
                        connection.DataService.RequestInterval = RequestInterval;
                    }
                }
                // Dictionary.Add throws ArgumentException when the same source ID is added twice,
                // so a duplicate source-added call fails here, before any data source is created.
                _sourceIdLookupTable.Add(sourceInfo.SourceId, mappedConstantId);
            }
            

            // Following call will store the data source with the new mapping
            var source = await InitializeTrendDataSourceAsync(sourceInfo).ConfigureAwait(false);
            // A null result is reported to the caller as failure, and neither the handles nor the
            // configuration models are touched.
            if (source == null)
            {
                return false;
            }

            // Make the data source available to all running trend system handles
            lock (_handlesLock)
            {
                // A source is handed only to loader services whose source type of interest equals
                // the source's type, so a live session never receives imported sources and the
                // reverse.
                foreach (var handle in _handles)
                {
                    if (source.DataSourceInfo.SourceType == handle.LoaderService.SourceTypesOfInterest)
                    {
                        handle.LoaderService.AddAvailableSource(source);
                    }
                }
            }

            // Add values to all configuration models
            if (!UpdateConfigurationModels(source, mappedConstantId))
            {
                // UpdateConfigurationModels returns false only for a null source, which was
                // already excluded above, so in practice this branch is only a log path and the
                // method still returns true.
                _logger.Error("Failed to update existing trend configuration models with new trend data source.");
            }
            // Only live sources carrying a LiveDataSourceInfo are registered with the automatic
            // export manager; imported sources are skipped.
            if (sourceInfo.SourceType == DataSourceType.Live && sourceInfo is LiveDataSourceInfo liveSourceInfo)
            {
                SimpleIoc.Default.GetInstance<IAutoTrendExportManager>().OnSourceAdded(liveSourceInfo, source);
            }
            return true;
        }

        /// <inheritdoc/>
        protected override Task<bool> OnSourceRemoveInternalAsync(AbstractDataSourceInfo sourceInfo)
        {
            // The mapping is read and removed under the same lock, so a second concurrent remove
            // for the same source ID finds nothing and returns early.
            string? primaryId = null;
            lock (_sourceIdLookupTableLock)
            {
                if (_sourceIdLookupTable.ContainsKey(sourceInfo.SourceId))
                {
                    primaryId = _sourceIdLookupTable[sourceInfo.SourceId];
                    _sourceIdLookupTable.Remove(sourceInfo.SourceId);
                }
            }
            

            // A source with no mapping was never added, or was already removed, and counts as
            // successfully removed.
            if (primaryId == null)
            {
                return Task.FromResult(true);
            }

            ITrendDataSource? dataSource = null;
            lock (_dataSourcesLock)
            {
                // The source is disposed and unsubscribed while the lock is held, so no other
                // thread can fetch it from the dictionary between disposal and removal.
                if (_dataSources.ContainsKey(primaryId))
                {
                    dataSource = _dataSources[primaryId];

                    dataSource.Dispose();
                    dataSource.OnAvailableValuesChanged -= SourceOnAvailableValuesChanged;

                    _dataSources.Remove(primaryId);
                }
                else
                {
                    // This case can arise when the mapping exists but the data source was never
                    // stored, for example after InitializeTrendDataSourceAsync threw during the
                    // add.
                    _logger.Warn($"Could not remove trend source for {sourceInfo}. No source instance found.");
                }
            }

            // The auto-export manager is notified with the source ID, not the constant ID, and
            // this happens even when no data source instance was found.
            if (sourceInfo.SourceType == DataSourceType.Live)
            {
                SimpleIoc.Default.GetInstance<IAutoTrendExportManager>().OnSourceRemove(sourceInfo.SourceId);
            }
            
            // Without a data source instance there is nothing to unregister from the loader
            // services.
            if (dataSource == null)
            {
                return Task.FromResult(true);
            }

            // Ensure to unregister the data sources from any old loader services
            lock (_handlesLock)
            {
                // Unlike the add path, removal is not filtered by source type; every loader
                // service is asked to drop the source.
                foreach (var handle in _handles)
                {
                    handle.LoaderService.RemoveAvailableSource(dataSource);
                }
            }

            return Task.FromResult(true);
        }

        /// <inheritdoc/>
        protected override Task<bool> OnSourceRemoveRequestedAsync(AbstractDataSourceInfo sourceInfo)
        {
            // Removal requests are approved unconditionally; the actual cleanup happens in
            // OnSourceRemoveInternalAsync.
            return Task.FromResult(true);
        }

        /// <inheritdoc/>
        public event EventHandler<AvailableValuesChangedEventArgs>? OnAvailableValuesChanged;

        /// <inheritdoc />
        public TimeSpan RequestInterval
        {
            get
            {
                // The settings value is read only once. Later reads return the cached field until
                // the setter replaces it.
                if (_backingFieldRequestInterval == TimeSpan.MinValue)
                {
                    var settings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
                    _backingFieldRequestInterval = TimeSpan.FromMilliseconds(settings.TrendSystemSettings.RequestInterval);
                }
                return _backingFieldRequestInterval;
            }
            set
            {
                // Setting the same interval again returns early, which skips both the push to
                // every connection and the settings save.
                if (_backingFieldRequestInterval.Equals(value)) { return; }
                _backingFieldRequestInterval = value;
                _logger.Info($"Updating request interval to {_backingFieldRequestInterval.TotalMilliseconds} ms for all connections.");
                var connections = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().AvailableConnections;
                // Every connection the connections manager knows about gets the new interval, not
                // only those with a trend data source.
                foreach (var (_, connection) in connections)
                {
                    connection.DataService.RequestInterval = _backingFieldRequestInterval;
                }
                var settings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
                // Convert.ToInt32 rounds the double to the nearest integer with ties to even, so
                // 1500.5 ms is stored as 1500 and 1501.5 ms as 1502. Values beyond the int range
                // throw OverflowException after the connections were already updated.
                settings.TrendSystemSettings.RequestInterval = Convert.ToInt32(_backingFieldRequestInterval.TotalMilliseconds);
                settings.SaveSettings();
            }
        }

        /// <inheritdoc />
        public TrendSystemHandle CreateHandle(string sourceId)
        {
            // An unknown source ID yields a null constant ID, and TryGetValue on a Dictionary
            // throws ArgumentNullException for a null key rather than reaching the
            // KeyNotFoundException below.
            var constantSourceId = GetConstantSourceId(sourceId);
            ITrendDataSource primaryDataSource;
            lock (_dataSourcesLock)
            {
                if (!_dataSources.TryGetValue(constantSourceId, out primaryDataSource))
                {
                    throw new KeyNotFoundException("Did not find a matching trend data source while initializing the trend system.");
                }
            }

            // If this is not the first instance of a trend system for this specific boiler connection,
            // we need to find an instance index that is not used by another trend system handle.
            List<int> candidates;
            lock (_handlesLock)
            {
                // Collects the instance indices already used by handles for this source ID, in
                // ascending order, so the loop below can find the lowest free index.
                candidates = _handles.Where(x => 
                    x.PrimarySourceId.Equals(sourceId, StringComparison.Ordinal))
                    .Select(x => x.InstanceIndex)
                    .OrderBy(x => x)
                    .ToList();
            }

            int instanceIndex = -1;
            // The first position whose value differs from its position is a gap. For example, [0,
            // 1, 3] yields 2, [0, 1, 2] finds no gap and falls through to 3, and an empty list
            // yields 0.
            for (var i = 0; i < candidates.Count; ++i)
            {
                if (candidates[i] != i)
                {
                    instanceIndex = i;
                    break;
                }
            }
            if (instanceIndex == -1)
            {
                instanceIndex = candidates.Count;
            }

            // The instance index doubles as the configuration index, so each concurrent session
            // for one source gets its own configuration slot.
            if (!InitializeTrendConfigurationModel(primaryDataSource, instanceIndex, out var configurationModel))
            {
                throw new Exception("Failed to initialize trend configuration.");
            }

            // The loader service is built only after the configuration model succeeded, so a
            // failed configuration leaves no loader service behind.
            var loaderService = CreateNewTrendDataService(primaryDataSource);

            var handle = new TrendSystemHandle(sourceId, configurationModel, loaderService, instanceIndex);
            // Subscribing here lets a handle remove itself from _handles when it is disposed,
            // without the caller having to tell the model.
            handle.OnDisposing += OnTrendSystemHandleDisposing;

            // The handle becomes visible to the source add and remove paths only after it is fully
            // built.
            lock (_handlesLock)
            {
                _handles.Add(handle);
            }

            return handle;
        }

        /// <summary>
        /// Unsubscribes first so a repeated dispose notification cannot reach this handler again,
        /// then removes the handle from the list. A handle that is already gone, for example after
        /// Dispose cleared the list, is only logged.
        /// </summary>
        private void OnTrendSystemHandleDisposing(TrendSystemHandle handle)
        {
            handle.OnDisposing -= OnTrendSystemHandleDisposing;
            bool success;
            lock (_handlesLock)
            {
                success = _handles.Remove(handle);
            }
            if (!success)
            {
                _logger.Warn("Did not find a matching handle in the internal cached collection while it was being disposed.");
            }
        }
        /// <inheritdoc/>
        public TrendTabsConfigurationModel? GetConfigurationModel(string constantSourceId)
        {
            if (string.IsNullOrEmpty(constantSourceId))
            {
                return null;
            }

            lock (_handlesLock)
            {
                // With several handles for the same source, the configuration model of the
                // earliest added handle is returned, because List keeps insertion order.
                return _handles.Select(x => x.ConfigurationModel).FirstOrDefault(x => x.PrimarySourceId.Equals(constantSourceId, StringComparison.Ordinal));
            }
        }

        /// <inheritdoc />
        public string? GetConstantSourceId(string sourceId)
        {
            // Unknown IDs return null. A null sourceId makes ContainsKey throw
            // ArgumentNullException.
            lock (_sourceIdLookupTableLock)
            {
                if (_sourceIdLookupTable.ContainsKey(sourceId))
                {
                    return _sourceIdLookupTable[sourceId];
                }
            }
            return null;
        }

        /// <inheritdoc />
        public string? GetSourceIdFromConstantId(string constantSourceId)
        {
            lock (_sourceIdLookupTableLock)
            {
                // The reverse lookup scans all entries. If several source IDs map to the same
                // constant ID, whichever one the dictionary enumerates first is returned.
                if (_sourceIdLookupTable.ContainsValue(constantSourceId))
                {
                    var first = _sourceIdLookupTable.First(x => x.Value.Equals(constantSourceId, StringComparison.Ordinal));
                    return first.Key;
                }
            }

            return null;
        }

        /// <inheritdoc />
        public CacheKey GetCacheKey(string constantSourceId)
        {
            // Null and unknown IDs both yield the default CacheKey, so callers cannot tell them
            // apart by the result. An empty string is looked up like any other key.
            if (constantSourceId == null)
            {
                return default;
            }
            lock (_dataSourcesLock)
            {
                if (_dataSources.TryGetValue(constantSourceId, out var source))
                {
                    return source.CacheKey;
                }
            }
            return default;
        }

        /// <inheritdoc />
        public IReadOnlyList<ITrendLine>? GetTrendLines(string constantSourceId, TrendLineFilter mode)
        {
            // Null or empty IDs and unknown IDs both return null instead of throwing.
            if (string.IsNullOrEmpty(constantSourceId))
            {
                return null;
            }

            ITrendDataSource dataSource;
            lock (_dataSourcesLock)
            {
                if (!_dataSources.TryGetValue(constantSourceId, out dataSource))
                {
                    return null;
                }
            }

            // GetTrendLines on the source runs outside the lock, so a concurrent removal may
            // dispose the source while this call is in progress.
            return dataSource.GetTrendLines(mode);
        }

        /// <inheritdoc />
        public IReadOnlyList<Component>? GetComponents(string constantSourceId, TrendLineFilter mode)
        {
            // Null or empty IDs and unknown IDs both return null, as in GetTrendLines.
            if (string.IsNullOrEmpty(constantSourceId))
            {
                return null;
            }

            ITrendDataSource dataSource;
            lock (_dataSourcesLock)
            {
                if (!_dataSources.TryGetValue(constantSourceId, out dataSource))
                {
                    return null;
                }
            }

            // GetComponents on the source also runs outside the lock.
            return dataSource.GetComponents(mode);
        }

        /// <inheritdoc />
        public IValueVisibilityEvaluator? GetValueVisibilityEvaluator(string sourceId)
        {
            if (string.IsNullOrEmpty(sourceId))
            {
                return null;
            }

            ITrendDataSource? dataSource;
            lock (_dataSourcesLock)
            {
                // The ID is used directly as the dictionary key, which holds constant IDs, so a
                // missing entry leaves dataSource null and leads to the fallback below.
                _dataSources.TryGetValue(sourceId, out dataSource);
            }

            var evaluator = dataSource?.GetComponentVisibilityEvaluator();
            if (evaluator == null)
            {
                _logger.Error($"[TrendModel.GetValueVisibilityEvaluator] Using fallback evaluator. Result was null.");
                // The fallback evaluator is built from the two permissions shown here. It is used
                // both for unknown sources and for sources that return no evaluator.
                evaluator = ValueVisibilityEvaluators.GetForPermission(
                        Permission.ReadStandard,
                        Permission.Disabled
                    );
            }
            return evaluator;
        }

        /// <inheritdoc />
        public async Task OnControllerConfigurationChangedAsync(ConfigurationChangedEventArgs e)
        {
            // Avoid this event being processed by all components
            if (e.IsHandledBy("TrendModel"))
            {
                // The handled marker is set only at the end of a successful run, so every early
                // return below leaves the event unmarked.
                return;
            }

            // The event carries the connection's source ID, which must be translated to the
            // constant ID that keys the data source dictionary.
            var constantId = GetConstantSourceId(e.ConnectionId);
            if (string.IsNullOrEmpty(constantId))
            {
                _logger.Fatal("[TrendModel.OnControllerConfigurationChangedAsync] Failed to fetch source ID.");
                return;
            }

            ITrendDataSource dataSource;
            lock (_dataSourcesLock)
            {
                _dataSources.TryGetValue(constantId, out dataSource);
            }

            if (dataSource == null)
            {
                _logger.Fatal("[TrendModel.OnControllerConfigurationChangedAsync] Failed to fetch data source.");
                return;
            }

            // Only live sources can reload their trend lines, so a configuration change for any
            // other source type is logged and ignored.
            if (dataSource is not LiveTrendDataSource liveTrendDataSource)
            {
                _logger.Fatal("[TrendModel.OnControllerConfigurationChangedAsync] Data source of unexpected type.");
                return;
            }

            // The trend lines are reloaded first, so the configuration models and subscribers
            // below see the new set.
            await liveTrendDataSource.ReloadAvailableTrendlinesAsync(true).ConfigureAwait(false);
            // The boolean result is ignored; the method returns false only for a null source,
            // which was excluded above.
            UpdateConfigurationModels(dataSource, constantId);
            // The event is raised with this model as sender, unlike source-originated events,
            // which are forwarded with the source as sender.
            SourceOnAvailableValuesChanged(this, new AvailableValuesChangedEventArgs(dataSource.DataSourceInfo));
            e.SetHandledBy("TrendModel");
        }

        /// <inheritdoc />
        public async Task<TrendImportResult?> ImportTrendAsync(
            string path,
            bool isDirectory,
            EventHandler<ProgressChangedEventArgs>? progressEventHandler,
            CancellationToken cancellationToken)
        {
            TrendImportResult result;
            try
            {
                // Missing paths are reported as result codes rather than exceptions.
                if (isDirectory && !Directory.Exists(path))
                {
                    return TrendImportResult.FromError(ImportResultCode.DirectoryNotFound);
                }

                if (!isDirectory && !File.Exists(path))
                {
                    return TrendImportResult.FromError(ImportResultCode.FileNotFound);
                }

                // The extension is normalized, so "data.csv" and "DATA.Csv" both become ".CSV". A
                // directory never reaches the switch.
                var extension = Path.GetExtension(path)?.Trim().ToUpperInvariant();
                ITrendImporter importer;
                if (isDirectory)
                {
                    // Directories and ZIP files share the same importer type, which receives the
                    // path as given.
                    importer = new TrendLtc5000Importer(path);
                }
                else
                {
                    switch (extension)
                    {
                        case ".CSV":
                            importer = new TrendCsvImporter(path);
                            break;
                        case ".ZIP":
                            importer = new TrendLtc5000Importer(path);
                            break;
                        default:
                            // Unsupported extensions return an error result with a
                            // FileFormatException attached instead of throwing, and no importer is
                            // created.
                            return TrendImportResult.FromError(
                                ImportResultCode.NotSupported,
                                new FileFormatException($"File extension '{extension}' is not supported.")
                            );
                    }
                }

                if (progressEventHandler != null)
                {
                    // The progress handler stays attached only for the duration of the import and
                    // is detached in the finally block, even when ImportAsync throws.
                    importer.OnProgressChanged += progressEventHandler;
                }


                // Imports write into a temporary, non-shared, writable LiteDB database.
                var sourceConnectionString = new LiteDbConnectionString
                {
                    IsReadOnly = false,
                    IsShared = false,
                    IsTemporary = true,
                };

                try
                {
                    result = await importer
                    .ImportAsync(sourceConnectionString, cancellationToken)
                    .ConfigureAwait(false);

                    if (!result.WasSuccessful)
                    {
                        // A failed import's DAO is disposed here, so on failure the caller
                        // receives only the result code and error.
                        result.TrendDao?.SafeDispose();
                    }
                }
                finally
                {
                    if (progressEventHandler != null)
                    {
                        importer.OnProgressChanged -= progressEventHandler;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including a cancellation through the token, is converted into an
                // error result, so this method reports failures through the result and not by
                // throwing.
                return TrendImportResult.FromException(e);
            }

            return result;
        }

        /// <inheritdoc />
        public async Task<ITrendDataSource?> InitializeImportedDataSourceAsync(
            TrendImportResult importResult
        )
        {
            // Only successful imports may be turned into data sources; failed ones are rejected
            // with an exception.
            if (importResult == null)
            {
                throw new ArgumentNullException(nameof(importResult));
            }
            if (!importResult.WasSuccessful)
            {
                throw new InvalidOperationException($"Cannot add failed import: {importResult.ResultCode}");
            }

            ImportedTrendDataSource? dataSource = null;
            var importedDataSourceInfo = importResult.DataSourceInfo;
            try
            {
                dataSource = new ImportedTrendDataSource(importResult);

                lock (_dataSourcesLock)
                {
                    // The source must be stored before the base model is told about it, because
                    // InitializeTrendDataSourceAsync finds imported sources only in this
                    // dictionary and throws KeyNotFoundException otherwise. Add also throws if an
                    // entry with the same source ID already exists.
                    _dataSources.Add(importedDataSourceInfo.SourceId, dataSource);
                }

                // A false result is turned into an exception, so the catch block below performs
                // the same cleanup for it as for a thrown error.
                if (!await ImportedSourceAddedAsync(importedDataSourceInfo).ConfigureAwait(false))
                {
                    throw new Exception("Failed to import trend!");
                }

                // Events are forwarded only after the source was fully registered.
                dataSource.OnAvailableValuesChanged += SourceOnAvailableValuesChanged;

                return dataSource;
            }
            catch
            {
                // Cleanup disposes and unsubscribes the partially registered source, then removes
                // its dictionary entry before rethrowing the original exception.
                if (dataSource != null)
                {
                    dataSource.SafeDispose();
                    dataSource.OnAvailableValuesChanged -= SourceOnAvailableValuesChanged;
                }

                if (importedDataSourceInfo?.SourceId != null)
                {
                    lock (_dataSourcesLock)
                    {
                        _dataSources.Remove(importedDataSourceInfo.SourceId);
                    }
                }

                throw;
            }
        }

        /// <inheritdoc />
        public async Task<ExportResult> ExportTrendAsync(
            ExportSettings settings,
            TrendTabsConfigurationModel configurationModel,
            EventHandler<ProgressChangedEventArgs>? progressEventHandler
        )
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            if (configurationModel == null)
            {
                throw new ArgumentNullException(nameof(configurationModel));
            }

            // The exporter is disposed when the method exits, after the finally block has detached
            // the progress handler.
            using var exporter = new TrendCsvExporter();
            try
            {
                if (progressEventHandler != null)
                {
                    exporter.OnProgressChanged += progressEventHandler;
                }
                
                // Export data and configuration are gathered inside the try block, so errors while
                // collecting them also become an error result.
                var dataProviders = GetTrendExportData(settings, configurationModel, out var configuration);

                // overrideIfExists is set to true, so existing files at the target paths are
                // overwritten.
                var result = await exporter
                    .ExportAsync(settings,
                        dataProviders,
                        configuration,
                        overrideIfExists: true
                    )
                    .ConfigureAwait(false);

                return result;
            }
            catch (Exception e)
            {
                // Exporter failures are returned as results, while the null-argument checks above
                // still throw.
                return ExportResult.FromException(e);
            }
            finally
            {
                if (progressEventHandler != null)
                {
                    exporter.OnProgressChanged -= progressEventHandler;
                }
            }
        }

        /// <inheritdoc />
        public bool CloseDataSource(string sourceId)
        {
            // Empty or whitespace-only IDs are rejected with ArgumentNullException, the same as
            // null.
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                throw new ArgumentNullException(nameof(sourceId));
            }

            lock (_dataSourcesLock)
            {
                // Unknown IDs return false. Only the data source dictionary changes; the lookup
                // table and the handles' loader services are left untouched.
                if (!_dataSources.TryGetValue(sourceId, out var source))
                {
                    return false;
                }

                if (source != null)
                {
                    source.SafeDispose();
                    source.OnAvailableValuesChanged -= SourceOnAvailableValuesChanged;
                }
                _dataSources.Remove(sourceId);
            }
            return true;
        }

        /// <summary>
        /// Initializes the trend data source for the given data source information.
        /// </summary>
        /// <param name="sourceInfo">The data source information.</param>
        /// <returns>The created and initialized trend data source.</returns>
        /// <exception cref="KeyNotFoundException">Throws if the source could not be found.</exception>
        /// <exception cref="ArgumentNullException">Throws if the connection is null.</exception>
        private async Task<ITrendDataSource?> InitializeTrendDataSourceAsync(AbstractDataSourceInfo sourceInfo)
        {
            // The mapping was stored by OnSourceAddedInternalAsync before this call, so the
            // constant ID is found here for any source added through that path.
            var mappedSourceId = GetConstantSourceId(sourceInfo.SourceId);
            ITrendDataSource source;
            if (sourceInfo.SourceType == DataSourceType.Live)
            {
                // A null connection makes CreateLiveDataSourceAsync throw ArgumentNullException,
                // which propagates to the source-added caller.
                var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(sourceInfo.SourceId);
                source = await CreateLiveDataSourceAsync(connection, mappedSourceId).ConfigureAwait(false);
            }
            else
            {
                // Imported sources are not created here. The instance stored by
                // InitializeImportedDataSourceAsync is returned, and the code below does not add
                // it a second time.
                lock (_dataSourcesLock)
                {
                    if (!_dataSources.ContainsKey(mappedSourceId))
                    {
                        throw new KeyNotFoundException("Imported trend data source not found!");
                    }
                    return _dataSources[mappedSourceId];
                }
            }

            // Store it so we can access it later on
            lock (_dataSourcesLock)
            {
                // Dictionary.Add throws if a source with the same constant ID is already stored,
                // for example when two live connections yield the same cache key string.
                _dataSources.Add(mappedSourceId, source);
            }

            sourceInfo.GetLogger().Debug($"Added trend data source {sourceInfo}");

            return source;
        }

        /// <summary>
        /// Creates the available values collection and source accessor for given boiler connection.
        /// </summary>
        /// <param name="connection">The boiler connection instance.</param>
        /// <param name="constantSourceId">The constant source identifier.</param>
        /// <returns>The TrendDataSource instance.</returns>
        private async Task<ITrendDataSource?> CreateLiveDataSourceAsync(IBoilerConnection connection, string constantSourceId)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            // The DAO is null when the factory threw, and it is passed on to the source as it is.
            var trendDao = await CreateTrendDaoForConnection(connection).ConfigureAwait(false);
            var source = new LiveTrendDataSource(
                trendDao,
                connection,
                constantSourceId
            );
            // Initialization runs before the event subscription, so changes raised during
            // initialization are not forwarded.
            bool gotInitialized = await source.InitializeAsync().ConfigureAwait(false);
            source.OnAvailableValuesChanged += SourceOnAvailableValuesChanged;
            // A failed initialization is only logged; the source is still returned and stored by
            // the caller.
            if (!gotInitialized)
            {
                _logger.Error("Failed to initialize live trend data source!");
            }
            return source;
        }

        /// <summary>
        /// Internal event handler proxy for the OnAvailableValuesChanged event.
        /// </summary>
        /// <param name="sender">The sender instance.</param>
        /// <param name="args">The event data.</param>
        private void SourceOnAvailableValuesChanged(object? sender, AvailableValuesChangedEventArgs args)
        {
            // The original sender is kept, so subscribers can tell which data source raised the
            // change.
            OnAvailableValuesChanged?.Invoke(sender, args);
        }

        /// <summary>
        /// Creates a trend data access object specifically for the live trend feature.
        /// </summary>
        /// <param name="connection">The boiler connection to get a lot of needed information.</param>
        /// <returns>The initialized DAO.</returns>
        private Task<ITrendDao?> CreateTrendDaoForConnection(IBoilerConnection connection)
        {
            // The cache size limit comes from the trend system settings and is handed to the DAO
            // factory unchanged.
            var appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            var trendCacheMaxSizeMb = appSettings.TrendSystemSettings.TrendCacheMaxSizeMb;

            var autoTrendExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
            // The wrapper ties the size-limit notification to the auto-export manager and this
            // connection's ID.
            var sizeLimitReachedCallback = new TrendSizeLimitReachedCallbackWrapper(
                autoTrendExportManager,
                connection.ConnectionInfo.ConnectionId
            );
            
            // Live recordings use a temporary, non-shared, writable LiteDB database, the same
            // options as imports.
            var sourceConnectionString = new LiteDbConnectionString
            {
                IsTemporary = true,
                IsReadOnly = false,
                IsShared = false
            };

            ITrendDao? dao = null;
            try
            {
                // The factory runs synchronously; the result is wrapped in a completed task to
                // match the async call site.
                dao = TrendDaoFactory.CreateForLiveData(
                    sourceConnectionString, 
                    trendCacheMaxSizeMb, 
                    sizeLimitReachedCallback
                );
            }
            catch (Exception e)
            {
                _logger.Error("Failed to create recording database", e);
                dao?.Dispose();
                // A failed creation yields a null DAO instead of an exception, and
                // CreateLiveDataSourceAsync continues with it.
                return Task.FromResult<ITrendDao?>(null);
            }
            return Task.FromResult<ITrendDao?>(dao);
        }

        /// <summary>
        /// Creates the data loader service for a new trend UI session.
        /// </summary>
        /// <param name="primaryDataSource">The primary data source for the newly created session.</param>
        /// <returns>The new instance of the data loader service.</returns>
        private ITrendDataLoaderService CreateNewTrendDataService(ITrendDataSource primaryDataSource)
        {
            TimeStampRange range;
            if (primaryDataSource.DataSourceInfo.SourceType == DataSourceType.Live)
            {
                // The live window ends at the current time and starts DEFAULT_VISIBLE_RANGE_LIVE
                // earlier. The end takes a second DateTime.Now, so it can lie a few ticks after
                // the captured value.
                var now = DateTime.Now;
                range = new TimeStampRange(
                    now.Subtract(ITrendModel.DEFAULT_VISIBLE_RANGE_LIVE),
                    DateTime.Now
                );
            }
            else if (primaryDataSource.DataSourceInfo.SourceType == DataSourceType.Imported)
			{
				// An imported session starts by showing the whole available data range.
				range = new TimeStampRange(
					primaryDataSource.AvailableDataRange.Start,
					primaryDataSource.AvailableDataRange.End
				);
			}
			else
            {
                // Only live and imported sources are supported; any other type throws.
                throw new NotSupportedException("DataService for this source type is not integrated yet.");
            }

            // Overhang adjustments
            if (primaryDataSource.DataSourceInfo.SourceType == DataSourceType.Imported 
                && range.EndMs > primaryDataSource.AvailableDataRange.EndMs)
            {
                // The window's end is capped at the end of the available data, so the loader does
                // not ask for time stamps past the imported data.
                range.EndMs = primaryDataSource.AvailableDataRange.EndMs;
            }

            List<ITrendDataSource> availableSources;
            lock (_dataSourcesLock)
            {
                // Only sources of the primary source's type are offered, which matches the type
                // filter on the source-added path.
                availableSources = _dataSources.Values
                    .Where(x => x.DataSourceInfo.SourceType == primaryDataSource.DataSourceInfo.SourceType)
                    .ToList();
            }
            

            var loaderService = new TrendDataLoaderService(
                primaryDataSource,
                availableSources,
                range
            );

            // Live sessions start loading right away, while imported sessions start paused.
            if (primaryDataSource.DataSourceInfo.SourceType == DataSourceType.Live)
            {
                loaderService.Resume();
            }
            else
            {
                loaderService.Pause();
            }

            return loaderService;
        }

        /// <summary>
        /// Creates the trend configuration model for given data source.
        /// </summary>
        /// <param name="primaryDataSource">The primary data source.</param>
        /// <param name="configIndex">The configuration index.</param>
        /// <param name="configurationModel">The created configuration model if successful.</param>
        /// <returns>True if initialization was successful, otherwise false.</returns>
        private bool InitializeTrendConfigurationModel(
            ITrendDataSource primaryDataSource,
            int configIndex,
            out TrendTabsConfigurationModel? configurationModel
        )
        {
            // Live configurations need the connection for its cache key and time settings; a
            // missing connection makes CreateHandle throw.
            if (primaryDataSource.DataSourceInfo.SourceType == DataSourceType.Live)
            {
                var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(
                    primaryDataSource.DataSourceInfo.SourceId
                );

                if (connection == null)
                {
                    _logger.Error("Connection was null while trying to create trend configuration model.");
                    configurationModel = null;
                    return false;
                }

                var connectionInfo = connection.ConnectionInfo;
                var cacheKey = connection.CacheKey;

                // For controller types that handle a time difference, the window is shifted by the
                // controller's offset. With an offset of +2 minutes, the window ends 2 minutes
                // after local now.
                var dateTimeNow = LiveTrendDataSource.DoesHandleTimeDifference(connectionInfo.ControllerType) ?
                    DateTime.Now.Add(connection.ConnectionInfo.TimeDifference) :
                    DateTime.Now;
                
                // Overrides are disallowed, and continuous update mode keeps the live window
                // moving with time.
                var horizontalRange = new HorizontalRangeConfig(
                    new TimeStampRange(
                        dateTimeNow.Subtract(ITrendModel.DEFAULT_VISIBLE_RANGE_LIVE),
                        dateTimeNow
                    ),
                    doAllowOverride: false
                );
                horizontalRange.EnableContinuousUpdateMode(true);

                configurationModel = new TrendTabsConfigurationModel(
                    primaryDataSource.ConstantSourceId,
                    cacheKey,
                    configIndex,
                    this,
                    horizontalRange
                );
            }
            else
            {
                // Any non-live source is assumed to be an ImportedTrendDataSource; another type
                // makes this cast throw InvalidCastException.
                var importedSource = (ImportedTrendDataSource) primaryDataSource;

                var displayName = importedSource.DataSourceInfo.FileName;
                var embeddedConfiguration = importedSource.EmbeddedConfiguration;
                var horizontalRange = new HorizontalRangeConfig(importedSource.AvailableDataRange, doAllowOverride: false);

                configurationModel = TrendTabsConfigurationModel.CreateConfigurationModelForImportedSource(
                    primaryDataSource.ConstantSourceId,
                    displayName,
                    embeddedConfiguration,
                    this,
                    horizontalRange
                );
            }

            // Only the imported-source factory can yield null here; the live branch uses a
            // constructor.
            if (configurationModel == null)
            {
                _logger.Error("Failed to initialize trend configuration model.");
                return false;
            }

            Dictionary<string, ITrendDataSource> availableSources;
            lock (_dataSourcesLock)
            {
                // A snapshot copy is taken so GetTrendLines on each source runs without holding
                // the lock.
                availableSources = _dataSources.ToDictionary(x => x.Key, x => x.Value);
            }

            foreach (var (sourceId, source) in availableSources)
            {
                // Unlike CreateNewTrendDataService and UpdateConfigurationModels, this step
                // applies no type filter, so every stored source's lines are offered to the new
                // model.
                configurationModel.UpdateConfigurationWithAvailableValues(sourceId, source.GetTrendLines(TrendLineFilter.None));
            }

            return true;
        }

        /// <summary>
        /// Updates the trend configuration models.
        /// </summary>
        /// <param name="dataSource">The trend data source.</param>
        /// <param name="constantSourceId">The source ID.</param>
        /// <returns>True if the update was successful, otherwise false.</returns>
        private bool UpdateConfigurationModels(ITrendDataSource dataSource, string constantSourceId)
        {
            if (dataSource == null)
            {
                return false;
            }

            // All lines are fetched with no filter and passed on unchanged to each matching
            // configuration model.
            var newLines = dataSource.GetTrendLines(TrendLineFilter.None);

            List<string> sourceIds;
            lock (_dataSourcesLock)
            {
                // This collects the DataSourceInfo source IDs of all sources that share the new
                // source's type, not the dictionary keys.
                sourceIds = _dataSources.Values.Where(x => x.DataSourceInfo.SourceType == dataSource.DataSourceInfo.SourceType).Select(x => x.DataSourceInfo.SourceId).ToList();    
            }

            lock (_handlesLock)
            {
                foreach (var handle in _handles)
                {
                    // Handles whose primary source ID is among those IDs receive the new lines
                    // under the constant ID. For live sources the two IDs can differ, so a handle
                    // opened with the connection's source ID matches only if that ID appears in
                    // the list.
                    if (sourceIds.Contains(handle.PrimarySourceId))
                    {
                        handle.ConfigurationModel.UpdateConfigurationWithAvailableValues(constantSourceId, newLines);
                    }
                }
            }
            // A true result means only that the source was not null; per-handle updates report no
            // failure.
            return true;
        }

        /// <summary>
        /// Fetches the exportable result data for given export configuration.
        /// </summary>
        /// <param name="settings">The export settings.</param>
        /// <param name="configurationModel">The current configuration model to determine the current tab and so on.</param>
        /// <param name="configuration">The trend tab configuration.</param>
        /// <returns>The collection of all trend export data providers.</returns>
        private IReadOnlyList<ITrendExportDataProvider> GetTrendExportData(
            ExportSettings settings,
            TrendTabsConfigurationModel configurationModel,
            out TrendTabConfiguration configuration
        )
        {
            // The keys of FilePaths are treated as source IDs; each one that resolves to a stored
            // source yields one export data provider.
            var sourceIds = settings.FilePaths.Select(x => x.Key).ToList();
            var dataSources = new Dictionary<string, ITrendDataSource>();
            lock (_dataSourcesLock)
            {
                foreach (var sourceId in sourceIds)
                {
                    // A missing source is logged and skipped, so the export continues with
                    // whichever sources were found.
                    var source = _dataSources.FirstOrDefault(x => x.Key.Equals(sourceId, StringComparison.Ordinal)).Value;
                    if (source == null)
                    {
                        _logger.Error("Could not fetch trend data access object for export. ID=" + sourceId);
                        continue;
                    }
                    dataSources.Add(sourceId, source);
                }
            }


            // The configuration is computed once and shared by the selection filter below and the
            // exporter.
            var trendConfiguration = GetTrendExportConfiguration(settings, configurationModel);
            configuration = trendConfiguration;

            return sourceIds
                .Select(sourceId =>
                {
                    if (!dataSources.TryGetValue(sourceId, out var dataSource))
                    {
                        _logger.Error("[TrendModel.GetTrendExportData] Could not find trend DAO!");
                        return null;
                    }

                    // GetComponents takes its own lock after this method released it; the source
                    // was found above, so a null result would need a concurrent removal in
                    // between.
                    var components = GetComponents(sourceId, TrendLineFilter.Recording)
                        .ToList();

                    // In selected-lines mode each component is cloned to keep only Info-category
                    // values and the selected value IDs for this source. A selected value "v1" of
                    // another source does not keep "v1" here.
                    if (settings.Mode == ExportSettings.ExportMode.SelectedTrendLines)
                    {
                        var selectedValueIds = trendConfiguration.LineConfigurations
                            .Where(x => x.IsSelected && x.SourceId == sourceId)
                            .Select(x => x.ValueId)
                            .ToHashSet();
                        components = components.Select(x => x.CloneWithPredicate(
                            descriptor => descriptor.ValueCategory == ValueCategory.Info || selectedValueIds.Contains(descriptor.Id)
                        )).ToList();
                    }

                    // Each provider bundles the source's data access object, the filtered
                    // components and its value data service.
                    var trendAccessObject = dataSource.GetDataAccessObject();
                    var valueDataService = dataSource.GetValueDataService();
                    return new TrendExportDataProvider(
                        sourceId,
                        trendAccessObject,
                        components,
                        valueDataService
                    );
                })
                .SkipNull()
                .ToList();
        }

        /// <summary>
        /// Retrieves the export configuration for given parameters.
        /// </summary>
        /// <param name="settings">The export settings.</param>
        /// <param name="configurationModel">The current configuration model of the trend UI.</param>
        /// <returns>An instance of TrendTabConfiguration.</returns>
        private TrendTabConfiguration GetTrendExportConfiguration(
            ExportSettings settings,
            TrendTabsConfigurationModel configurationModel
        )
        {
            // Without a selected tab the first tab is used; First throws InvalidOperationException
            // if the model has no tabs.
            var tabId = configurationModel.SelectedTabId;
            if (!tabId.HasValue)
            {
                _logger.Warn("[TrendCsvExporter.GetTrendExportConfiguration] No tab selected!");
                tabId = configurationModel.GetTabInfos().First().TabId;
            }
            var tabInfo = configurationModel.GetTabInfo(tabId.Value);
            var sourceIds = settings.FilePaths.Select(x => x.Key);
            // The flag passed to GetLineConfigurations is true exactly when the export mode is
            // SelectedTrendLines.
            var includeAllTrendLines = settings.Mode == ExportSettings.ExportMode.SelectedTrendLines;
            var lineConfigurations = configurationModel
                .GetLineConfigurations(tabId.Value, sourceIds, includeAllTrendLines)
                .ToList()
            ;
            // The line configurations are materialized into a list, so later reads do not re-query
            // the configuration model.
            var trendConfiguration = new TrendTabConfiguration(tabInfo)
            {
                LineConfigurations = lineConfigurations,
            };
            return trendConfiguration;
        }

        public override void Dispose()
        {
            // The base model is disposed before the handles and the data sources.
            base.Dispose();
            
            // Each disposing handle removes itself from this list through its callback. Removing
            // items from a list during foreach throws, so a copy of the list is iterated.
            foreach (var handle in _handles.ToList())
            {
                handle.Dispose();
            }

            // Clearing afterwards empties the list even for handles whose callback did not remove
            // them.
            _handles.Clear();

            _logger.Debug("Cleaning up trend sources");
            lock (_dataSourcesLock)
            {
                // Each source is unsubscribed before it is disposed, so events raised during
                // disposal are not forwarded.
                foreach (var source in _dataSources.Values)
                {
                    source.OnAvailableValuesChanged -= SourceOnAvailableValuesChanged;
                    source.Dispose();
                }

                _dataSources.Clear();
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<string> GetAvailableSourceIds(DataSourceType forType)
        {
            lock (_dataSourcesLock)
            {
                // Returns the constant-ID keys as a new list, so the caller can enumerate it after
                // the lock is released.
                return _dataSources.Where(x => x.Value.DataSourceInfo.SourceType == forType)
                    .Select(x => x.Key)
                    .ToList();
            }
        }

        /// <inheritdoc />
        IReadOnlyList<ITrendLine>? IGetAvailableValuesProxy.GetTrendlinesForSource(string constantSourceId, TrendLineFilter mode)
        {
            // The explicit interface member delegates to GetTrendLines, including its null results
            // for empty and unknown IDs.
            return GetTrendLines(constantSourceId, mode);
        }

        /// <inheritdoc />
        public ITrendLine? GetTrendline(string sourceId, string valueId)
        {
            // Null or empty source IDs and unknown sources both return null; the value lookup runs
            // outside the lock.
            if (string.IsNullOrEmpty(sourceId))
            {
                return null;
            }

            ITrendDataSource dataSource;
            lock (_dataSourcesLock)
            {
                if (!_dataSources.TryGetValue(sourceId, out dataSource))
                {
                    return null;
                }
            }

            return dataSource.GetTrendline(valueId);
        }
    }
}
