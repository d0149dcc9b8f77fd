/*
 * Exports trend recordings as semicolon-separated CSV files, running the work on a long-running
 * background task and reporting progress through an event. Each file gets the same sequence of
 * sections: an optional metadata header, one JSON row per component, four column-header rows, then
 * data rows. Data rows are sampled at a fixed interval and interleaved with error and
 * connection-event lines, and the file ends with the tab's trend configuration as an XML block.
 * Export either merges all selected sources into one file or writes one file per configured path.
 * ExportAllValues sets up _currentFullEntry and _rowBuffer, which hold the last known value of
 * every column. UpdateCurrentFullEntry fills that state and WriteCurrentFullEntry reads it, so
 * ExportAllValues must run before either of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Values;
using Communication.Common.Values.Service;

using Common.Data;
using Common.Licensing;
using Common.Util;

using log4net;
using System.IO;

using Trend.Db.Dao;
using Trend.Db.Poco;

using Visualization.App.Model.Common;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Csv;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Config.Util;
using Visualization.App.Model.TrendSystem.Source;
using System.Collections.Concurrent;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using Common;

namespace Visualization.App.Model.TrendSystem.IO.Export;

	/// <summary>
	/// Stateful exporter: the encoding, progress-log timestamp, current row values and row buffer
	/// are instance fields that every export on this instance reuses.
	/// </summary>
	internal class TrendCsvExporter : IDisposable
{
    /// <summary>
    /// Numbers are formatted with a comma as the decimal separator, so a value of 3.14159 with the
    /// "0.##" format used for data cells is written as 3,14.
    /// </summary>
    private readonly CultureInfo _cultureInfo = new(EXPORT_CULTURE) { NumberFormat = { NumberDecimalSeparator = ',' + "" } };

    // 15 seconds progress log interval
    private const int LOG_PROGRESS_EVERY_MS = 15_000;
    /// <summary>
    /// Starts at construction time, so the first throttled progress log line appears at the
    /// earliest 15 seconds after the exporter is created.
    /// </summary>
    private DateTime _lastProgressLogTimestamp = DateTime.Now;

    private readonly ILog _logger = Logging.Logger.Default();

    private readonly ILanguageManager _languageManager = GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.GetInstance<ILanguageManager>();

    // Export configuration
    private const string EXPORT_CULTURE = "de-DE";
    /// <summary>
    /// Each database request in ExportAllValues covers at most 15 minutes, which is 900,000 ms.
    /// </summary>
    private static readonly TimeSpan EXPORT_FETCH_DATA_BLOCK_SIZE = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Written into the metadata header as the file type version of every trend recording export.
    /// </summary>
    private const int FILE_FORMAT_VERSION = 1;
    /// <summary>
    /// Used for every file unless ExportAsync switches the instance to UTF-8.
    /// </summary>
    private static readonly Encoding DEFAULT_ENCODING = Encoding.GetEncoding("ISO-8859-1");

    /// <summary>
    /// Encoding handed to every ChecksummingCsvExporter that this instance creates; ExportAsync
    /// sets it before Export runs.
    /// </summary>
    private Encoding _encoding = DEFAULT_ENCODING;

    /// <summary>
    /// Last known value per ValueId. It is carried from row to row, so a column keeps its previous
    /// value until a newer TrendValuesEntry replaces it.
    /// </summary>
    private Dictionary<string, Trend.Db.Poco.TrendValue> _currentFullEntry;
    /// <summary>
    /// Reused for every data row: slot 0 holds the timestamp, then one slot per trend line, plus an
    /// extra slot for each IntStringPair or StringList line.
    /// </summary>
    private string[] _rowBuffer;

    /// <summary>
    /// Bundles one source with its output path. SourceName is only supplied in merged (selected
    /// trend lines) mode.
    /// </summary>
    private class ExportInfo
    {
        public ExportInfo(string sourceId, ITrendExportDataProvider dataProvider, string filePath, string sourceName = null)
        {
            SourceId = sourceId;
            DataProvider = dataProvider;
            FilePath = filePath;
            SourceName = sourceName;
        }

        public string SourceId { get; }

        public string FilePath { get; }

        public string SourceName { get; }

        public ITrendExportDataProvider DataProvider { get; }
    }

    #region IDisposable Support

    private bool _disposedValue;

    #endregion

    #region Events

    /// <summary>
    /// Raised on the export thread for every progress report, from 0 up to 100.
    /// </summary>
    public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;

    #endregion
    #region Public interface

    /// <summary>
    /// Runs Export on a dedicated long-running task that cannot be cancelled. Any exception inside
    /// Export is turned into the returned ExportResult instead of faulting the task.
    /// </summary>
    public Task<ExportResult> ExportAsync(ExportSettings settings, IReadOnlyList<ITrendExportDataProvider> dataProviders, TrendTabConfiguration configuration, bool overrideIfExists)
    {
        return Task.Factory.StartNew(() =>
        {
            // File encoding for exporter
            if (settings.FileHeaderInfo?.ControllerType == global::Common.BoilerControllerType.Ipo2Controller)
                _encoding = Encoding.UTF8;

            // The encoding is already fixed at this point, because every writer created inside
            // Export reads _encoding when it is constructed.
            return Export(settings, dataProviders, configuration, overrideIfExists);
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    #endregion

    #region Internal export logic

    /// <summary>
    /// Validates the inputs, drops providers that have no trend lines, and then picks a mode:
    /// SelectedTrendLines merges everything into one file, while any other mode writes one file for
    /// each entry in settings.FilePaths.
    /// </summary>
    private ExportResult Export(ExportSettings settings, IReadOnlyList<ITrendExportDataProvider> dataProviders, TrendTabConfiguration configuration, bool overrideIfExists)
    {
        _logger.Info($"[{nameof(TrendCsvExporter)}.{nameof(Export)}] Range: {settings.ExportRange}, Mode: {settings.Mode}, Interval: {settings.ExportInterval:g}");
        // A null provider list is the only input that throws out of Export directly; it is thrown
        // before the try block, so it is not converted into an ExportResult.
        if (dataProviders == null)
        {
            throw new ArgumentNullException(nameof(dataProviders));
        }

        if (dataProviders.Count == 0)
        {
            _logger.Error("Selection was empty. Nothing to export.");
            return ExportResult.FromError(ExportResultCode.NothingToExport);
        }
        // The first progress report (0%) is sent before any filtering, so listeners see it even if
        // the export then finds nothing to write.
        ReportAndLogProgress(0);

        try
        {
            // Removing providers without trend lines here means that neither mode ever builds
            // headers or rows for a source that has no columns.
            dataProviders = dataProviders.Where(x => x.GetTrendLines().Any()).ToList();

            if (dataProviders.Count == 0)
            {
                _logger.Warn("Only empty data providers available. Aborting trend export.");
                return ExportResult.FromError(ExportResultCode.NothingToExport);
            }

            if (settings.Mode == ExportSettings.ExportMode.SelectedTrendLines)
            {
                // One ExportInfo is built per provider; a missing path or source name stays null
                // or empty and is handled later by MergeExportSelectedData.
                var exportInfos = dataProviders.Select(dataProvider =>
                {
                    var filePath = (string)null;
                    if (settings.FilePaths.TryGetValue(dataProvider.Id, out var value))
                    {
                        filePath = value;
                    }

                    var sourceName = string.Empty;
                    if (settings.ResolvedSourceNames.TryGetValue(dataProvider.Id, out var name))
                    {
                        sourceName = name;
                    }
                    else
                    {
                        _logger.Warn($"[{nameof(TrendCsvExporter)}.{nameof(Export)}] Did not find resolved source name.");
                    }

                    return new ExportInfo(dataProvider.Id, dataProvider, filePath, sourceName);
                }).ToList();
                // In merged mode only the first non-empty path is used, so the result of this
                // single file is the result of the whole export.
                return MergeExportSelectedData(exportInfos, settings, overrideIfExists, configuration);
            }

            // Only sources that have an entry in FilePaths are exported here. A provider without a
            // path is skipped silently, and a path without a matching provider is logged.
            foreach (var (sourceIdKey, value) in settings.FilePaths)
            {
                var filePath = value;
                var dataProvider = dataProviders.FirstOrDefault(x => x.Id == sourceIdKey);

                if (dataProvider == null)
                {
                    _logger.Error($"[{nameof(TrendCsvExporter)}.{nameof(Export)}] Data provider not found in export all data mode.");
                    continue;
                }

                var exportInfo = new ExportInfo(sourceIdKey, dataProvider, filePath);
                // The file result returned here is not inspected; after the loop the outcome is
                // success, and failures only show up as exceptions caught below.
                ExportAllAvailableData(exportInfo, settings, overrideIfExists, configuration);
            }
        }
        catch (Exception ex)
        {
            // Any exception from writing, querying or range validation ends the whole export.
            // Files that were already completed in all-data mode stay on disk.
            return ExportResult.FromException(ex);

        }

        return ExportResult.FromSuccess();
    }

    /// <summary>
    /// Writes the complete file for one source. It returns NothingToExport without creating the
    /// file when the recording does not overlap the requested range.
    /// </summary>
    private ExportResult ExportAllAvailableData(ExportInfo exportInfo, ExportSettings settings,
        bool overrideIfExists, TrendTabConfiguration tabConfiguration)
    {
        _logger.Info($"{nameof(ExportAllAvailableData)}: {Path.GetFileName(exportInfo.FilePath)}");

        var dao = exportInfo.DataProvider.GetRecordingDao();
        if (!settings.ExportRange.Overlaps(new TimeStampRange(dao.StartTimestamp, dao.EndTimestamp)))
        {
            _logger.Warn($"No data found within requested range ({settings.ExportRange}). Nothing to export here.");
            return ExportResult.FromError(ExportResultCode.NothingToExport);
        }

        // The writer is disposed at the end of the method, so all sections must be written before
        // it returns.
        using var writer = new ChecksummingCsvExporter(exportInfo.FilePath, _encoding, Separator.Semicolon, overrideIfExists)
        {
            ChecksummingMode = settings.ChecksumMode
        };

        // Export File Metadata
        ExportMetaHeader(writer, settings.FileHeaderInfo);

        var provider = exportInfo.DataProvider;
        var components = provider.GetComponents();
        var dataInfoList = provider.GetTrendLines();
        var valueDataService = provider.GetValueDataService();

        ExportComponentHeaders(writer, components, valueDataService);
        ExportDataMetaHeader(writer, dataInfoList);
        // GetRecordingDao is called a second time here. The overlap check above used the first
        // instance, and both are assumed to cover the same time span.
        ExportAllValues(writer, provider.GetRecordingDao(), settings, dataInfoList);

        // Takes a copy of the line configurations before purging, so that the caller's tab
        // configuration can be put back to its full list after the export.
        var lineConfigurations = tabConfiguration?.LineConfigurations.ToList();
        PurgeTrendConfig(tabConfiguration, dataInfoList);
        ExportTrendConfiguration(writer, tabConfiguration);
        if (lineConfigurations != null)
        {
            // Restores the original list in place; this step only runs when a configuration was
            // passed in.
            tabConfiguration.LineConfigurations.Clear();
            tabConfiguration.LineConfigurations.AddRange(lineConfigurations);
        }

        return ExportResult.FromSuccess();
    }

    /// <summary>
    /// Merges every selected source into one file. The output path is the first non-empty path
    /// among the sources, and sources that do not overlap the export range are dropped before the
    /// file is created.
    /// </summary>
    private ExportResult MergeExportSelectedData(IReadOnlyList<ExportInfo> exportInfos, ExportSettings settings,
        bool overrideIfExists, TrendTabConfiguration tabConfiguration)
    {
        // With a null or empty path on every source, no file is created and InvalidPath is
        // returned.
        var filePath = exportInfos.FirstOrDefault(x => !string.IsNullOrEmpty(x.FilePath))?.FilePath;

        if (filePath == null)
        {
            _logger.Error("No valid filename passed for merged trend export.");
            return ExportResult.FromError(ExportResultCode.InvalidPath);
        }

        _logger.Info($"{nameof(MergeExportSelectedData)}: {Path.GetFileName(filePath)}");

        exportInfos = exportInfos.Where(x =>
        {
            var dao = x.DataProvider.GetRecordingDao();
            return settings.ExportRange.Overlaps(new TimeStampRange(dao.StartTimestamp, dao.EndTimestamp));
        }).ToList();
        if (exportInfos.Count == 0)
        {
            _logger.Warn("No trend source with any data in the configured range! Nothing to export.");
            return ExportResult.FromError(ExportResultCode.NothingToExport);
        }

        using var writer = new ChecksummingCsvExporter(filePath, _encoding, Separator.Semicolon, overrideIfExists)
        {
            ChecksummingMode = settings.ChecksumMode
        };

        // Export File Metadata
        ExportMetaHeader(writer, settings.FileHeaderInfo);

        // The merged view acts as a single DAO and provider over all remaining sources, so the
        // same header and value writers as in the single-source case can be used.
        var mergedDaoView = CreateMergedDaoView(exportInfos);
        // Replaces the caller's configuration with the one the merged view returns, so that line
        // ids match the merged trend lines. This configuration is purged without being restored
        // afterwards.
        tabConfiguration = mergedDaoView.GeTabConfigurationWithUniqueIds(tabConfiguration);

        var components = mergedDaoView.GetComponents();
        var dataInfoList = mergedDaoView.GetTrendLines();
        var valueDataService = mergedDaoView.GetValueDataService();

        ExportComponentHeaders(writer, components, valueDataService);
        ExportDataMetaHeader(writer, dataInfoList);
        ExportAllValues(writer, mergedDaoView, settings, dataInfoList);

        PurgeTrendConfig(tabConfiguration, dataInfoList);
        ExportTrendConfiguration(writer, tabConfiguration);

        return ExportResult.FromSuccess();
    }

    /// <summary>
    /// Drops line configurations whose "SourceId:ValueId" key is not among the exported trend
    /// lines. For example, a line configured as "A:7" stays only if some trend line has SourceId
    /// "A" and ValueId "7".
    /// </summary>
    private static void PurgeTrendConfig(TrendTabConfiguration tabConfiguration, IReadOnlyList<ITrendLine> trendLines)
    {
        if (tabConfiguration == null)
        {
            return;
        }

        var combinedIds = trendLines
            .Select(x => x.SourceId + ":" + x.ValueId)
            .ToHashSet();

        tabConfiguration.LineConfigurations.RemoveAll(x => !combinedIds.Contains(x.CombinedId));
    }

    /// <summary>
    /// Sources are keyed by SourceId, so two ExportInfos with the same SourceId make ToDictionary
    /// throw.
    /// </summary>
    private static MergedTrendExportDataProvider CreateMergedDaoView(IEnumerable<ExportInfo> exportInfos)
    {
        return new MergedTrendExportDataProvider(exportInfos.ToDictionary(x => x.SourceId, x => new MergedTrendExportDataProvider.MergedExportInfo(x.DataProvider, x.SourceName)));
    }

    /// <summary>
    /// Copies the caller's header and forces the file type and version. A null header means the
    /// file starts directly with the component rows.
    /// </summary>
    private static void ExportMetaHeader(ICsvFileExporter exporter, FileHeader metaData)
    {
        // We can simply skip this method in case of no existing metadata
        if (metaData == null)
        {
            return;
        }

        // Set export specific metadata
        var appender = FileHeader.CreateBuilder(metaData)
            // Set default metadata
            .SetFileType(FileType.TrendRecording)
            .SetFileTypeVersion(FILE_FORMAT_VERSION)
            .Build();

        // Export metadata to stream
        CsvHeaderUtil.SerializeCsvHeader(exporter, appender);
    }

    /// <summary>
    /// Writes one "Component;&lt;json&gt;" row for each component that references at least one
    /// trend line, then one empty line. With no components at all, the empty line is not written
    /// either.
    /// </summary>
    private static void ExportComponentHeaders(ICsvFileExporter exporter, IReadOnlyList<Component> components, IValueDataService dataService)
    {
        if (components == null || components.Count == 0)
        {
            return;
        }

        foreach (var component in components)
        {
            // Components without any trend-line pair have no cache key for the serializer, so they
            // are left out of the file.
            if (!TryGetCacheKeyFromComponent(component, out var cacheKey))
            {
                continue;
            }

            var serializer = new SimpleComponentsJsonSerializer(cacheKey)
            {
                IgnoreEmptyMenus = true,
                WriteIndented = false
            };
            var serialized = serializer.Serialize(component, null, dataService);
            exporter.Write(new[]
            {
                "Component",
                serialized
            });
        }

        exporter.WriteEmptyLine();
    }

    /// <summary>
    /// Walks the component's value descriptors looking for a pair that has a trend line. The
    /// callback returns false once a key has been found. A null component gives false with a
    /// default key.
    /// </summary>
    private static bool TryGetCacheKeyFromComponent(Component component, out CacheKey cacheKey)
    {
        var cacheKeyFound = false;
        var tmp = default(CacheKey);
        component?.Values.Traverse((descriptor, _) =>
        {
            if (descriptor is ValueDescriptorTrendLinePair { Trendline: not null } pair)
            {
                tmp = pair.Trendline.CacheKey;
                cacheKeyFound = true;
            }

            return !cacheKeyFound;
        });
        cacheKey = tmp;
        return cacheKeyFound;
    }

    /// <summary>
    /// Writes the four header rows: IDs, value types, units, an empty line, then captions. The
    /// caption row starts with "Timestamp", so it labels the first column of the data rows.
    /// </summary>
    private void ExportDataMetaHeader(ICsvFileExporter exporter, IReadOnlyList<ITrendLine> valueMetaInfos)
    {
        // This is only a capacity hint for the lists; the rows themselves grow by one or two
        // entries per trend line.
        var elementCount = valueMetaInfos.Count + 1 + 14;
        var exportValueIdA = new List<string>(elementCount);
        var exportValueIdTypeB = new List<string>(elementCount);
        var exportValueUnitC = new List<string>(elementCount);
        var exportValueDescriptionD = new List<string>(elementCount);

        // Set header explanation columns
        exportValueIdA.Add("ID");
        // The first cell of each header row labels that row, which lines it up with the timestamp
        // column of the data rows.
        exportValueIdTypeB.Add("ValueType");
        exportValueUnitC.Add("Unit");
        exportValueDescriptionD.Add("Timestamp");

        // Use export value refs to extract the required data info fields
        for (var i = 0; i < valueMetaInfos.Count; i++)
        {
            // A null ValueId becomes an empty cell. The unit and caption go through FixString, so
            // a null stays null.
            var trendLine = valueMetaInfos[i];
            var id = trendLine.ValueId ?? string.Empty;
            // Escape unit string that also contains the separator symbols (;)
            var unit = FixString(trendLine.ResolveUnit(_languageManager));
            // Escape caption string that also contains the separator symbols (;)
            var caption = FixString(trendLine.ResolveCaption(_languageManager));
            var valueTypeString = GetDataHeaderValueTypeString(trendLine.ValueType);

            // Set value header columns
            exportValueIdA.Add(id);
            exportValueIdTypeB.Add(valueTypeString);
            exportValueUnitC.Add(unit);
            exportValueDescriptionD.Add(caption);

            // We have two consecutive cols for int-string pair + stringlist, which needs a second col definition/value header
            if (trendLine.ValueType is ITrendLine.Type.IntStringPair or ITrendLine.Type.StringList)
            {
                exportValueIdA.Add(id);  // add col here because we export the code string in two columns
                // The first of the two columns is typed "StrKey" and the second "StrVal", matching
                // the numeric code and its text in WriteCurrentFullEntry.
                exportValueIdTypeB.Add(GetDataHeaderValueTypeString(trendLine.ValueType, true));
                exportValueUnitC.Add(unit);
                exportValueDescriptionD.Add(caption);
            }
        }

        // Output exporter header lines
        exporter.Write(exportValueIdA);
        // The order matters for reading the file: ID, type and unit rows come first, then an empty
        // line, then the caption row directly above the data.
        exporter.Write(exportValueIdTypeB);
        exporter.Write(exportValueUnitC);
        exporter.WriteEmptyLine();
        exporter.Write(exportValueDescriptionD);
    }

    /// <summary>
    /// Every line type not listed below, including any new enum member, is labelled "Numeric".
    /// </summary>
    private static string GetDataHeaderValueTypeString(ITrendLine.Type type, bool isSecondColumn = false)
    {
        return type switch
        {
            ITrendLine.Type.Digital => "Digital",
            ITrendLine.Type.Boolean => "Boolean",
            ITrendLine.Type.StringList when isSecondColumn => "StrVal",
            ITrendLine.Type.StringList => "StrKey",
            ITrendLine.Type.IntStringPair when isSecondColumn => "StrVal",
            ITrendLine.Type.IntStringPair => "StrKey",
            _ => "Numeric",
        };
    }

    /// <summary>
    /// Walks the clamped export range in 15-minute fetch blocks and writes one row per interval
    /// step, holding the last known value of each column. Example: range 0 to 1,800,000 ms with a
    /// 60,000 ms interval gives blocks [0, 900,000] and [900,001, 1,800,000] and rows at 0, 60,000,
    /// up to 1,740,000, which is 30 rows. There is no row at the end timestamp itself.
    /// </summary>
    private void ExportAllValues(ICsvFileExporter exporter, IReadOnlyTrendDao dao, ExportSettings settings, IReadOnlyList<ITrendLine> columnOrder)
    {
        ReportAndLogProgress(0);

        // Every column starts as NaN at the recording start, so a column with no value yet is
        // still written with the NaN formatting. Duplicate ValueIds in columnOrder make
        // ToDictionary throw.
        _currentFullEntry =
            columnOrder.ToDictionary(x => x.ValueId,
                x => new Trend.Db.Poco.TrendValue(x.ValueId, float.NaN, dao.StartTimestamp));
        var requestedValueIds = _currentFullEntry.Keys.ToList();

        // Same size rule as the header: for example, two numeric lines plus one IntStringPair line
        // give 1 + 3 + 1 = 5 slots.
        var columns = columnOrder.Count(x => x.ValueType is ITrendLine.Type.StringList or ITrendLine.Type.IntStringPair) + columnOrder.Count + 1;
        _rowBuffer = new string[columns];

        // Assure valid export ranges
        var currentTimestamp = settings.ExportRange.StartMs;
        // The requested range is checked first and then clamped to the recording's own start and
        // end.
        var endTimestamp = settings.ExportRange.EndMs;

        if (currentTimestamp > endTimestamp)
            throw new ArgumentException("Invalid specified export range!", nameof(settings));

        // ... restrict after/before available tab data bounds
        if (currentTimestamp < dao.StartTimestamp)
            currentTimestamp = dao.StartTimestamp;

        if (endTimestamp > dao.EndTimestamp)
            endTimestamp = dao.EndTimestamp;

        // ... backup check (unexpected case)
        if (currentTimestamp > endTimestamp)
            throw new InvalidOperationException("Invalid export range after limiting it to the available data range!");

        // fetchStart tracks the end of the previous block; while it still equals currentTimestamp,
        // the loop is on its first block.
        var fetchStart = currentTimestamp;
        // An interval under half a millisecond rounds to 0 and is rejected, because exportStart
        // would then never advance.
        var exportIntervalMs = Convert.ToInt64(settings.ExportInterval.TotalMilliseconds);

        if (exportIntervalMs == 0)
            throw new ArgumentException("Cannot export with an interval of 0 milliseconds!", nameof(settings));

        // Row timestamps are counted from the clamped start, not from the start of the requested
        // range.
        var exportStart = currentTimestamp;
        // Value entries that lie beyond the last written row are held here for the next block, so
        // they are applied to the row they belong to.
        var pendingValueEntries = new List<ITrendRecordingEntry>();

        do
        {
            // Only the first block starts exactly at currentTimestamp; every later block starts
            // one millisecond after the previous end, so consecutive requests never share their
            // boundary millisecond.
            var isFirstRow = fetchStart == currentTimestamp;

            // Fetch block start => exact 'currentTimestamp', afterwards incremented by 1
            var currentFetchStart = isFirstRow ? currentTimestamp : fetchStart + 1;

            // Split load into blocks of X minutes, request data
            var currentFetchEnd = currentFetchStart + Convert.ToInt64(EXPORT_FETCH_DATA_BLOCK_SIZE.TotalMilliseconds);

            // Clamps the block end to the export end and then again to the recording bounds, so
            // the last block may be shorter than 15 minutes.
            if (currentFetchEnd > endTimestamp)
                currentFetchEnd = endTimestamp;

            // ... for backups only
            if (currentFetchStart < dao.StartTimestamp)
                currentFetchStart = dao.StartTimestamp;

            if (currentFetchEnd > dao.EndTimestamp)
                currentFetchEnd = dao.EndTimestamp;

            if (currentFetchEnd > endTimestamp)
                currentFetchEnd = endTimestamp;

            // An empty block still moves fetchStart forward. The continue jumps to the loop
            // condition, which ends the loop once the end timestamp is reached.
            if (currentFetchStart == currentFetchEnd)
            {
                fetchStart = currentFetchEnd;
                continue;
            }

            if (currentFetchStart > currentFetchEnd)
            {
                throw new InvalidOperationException("Start timestamp was bigger than end timestamp in export!");
            }

            // The first-block flag is passed through to the DAO; all value ids are requested in
            // every block.
            var data = dao.GetTrendData(currentFetchStart, currentFetchEnd, isFirstRow, false, requestedValueIds);

            // Deferred values, errors, connection events and new values are merged and sorted by
            // timestamp, so they are handled in time order inside this block.
            var recordingEntries = new List<ITrendRecordingEntry>();
            recordingEntries.AddRange(pendingValueEntries);
            pendingValueEntries.Clear();
            recordingEntries.AddRange(data.Errors);
            recordingEntries.AddRange(data.ConnectionEvents);
            recordingEntries.AddRange(data.Entries);
            var queue = new Queue<ITrendRecordingEntry>(recordingEntries.OrderBy(x => x.Timestamp));

            // A row is only written when the whole following interval lies inside the block. Rows
            // near the block end therefore wait for the next fetch.
            while (exportStart + exportIntervalMs <= currentFetchEnd)
            {
                // Write all errors/events befor next value row
                while (queue.TryPeek(out var entry) && entry.Timestamp <= exportStart)
                {
                    // Entries up to and including the row timestamp are applied first, so a value
                    // recorded exactly at exportStart already appears in that row.
                    switch (entry.Type)
                    {
                        case ITrendRecordingEntry.EntryType.Values:
                            {
                                var valuesEntry = (TrendValuesEntry)entry;
                                UpdateCurrentFullEntry(valuesEntry);
                                break;
                            }
                        default:
                            WriteErrorOrEvent(exporter, entry);
                            break;
                    }

                    // Dequeue happens only after the entry has been handled, because TryPeek left
                    // it at the head of the queue.
                    queue.Dequeue();
                }

                // Write value row
                WriteCurrentFullEntry(exporter, exportStart, columnOrder);
                // Progress is measured as elapsed row time over the clamped range: for example,
                // halfway through 0 to 1,800,000 ms the report is 50.
                exportStart += exportIntervalMs;

                // Report progress
                var progress = (double)(exportStart - currentTimestamp) / (endTimestamp - currentTimestamp) * 100.0;
                ReportAndLogProgress(progress);
            }

            // Write all rest errors/events happend while last value row and this fetch
            while (queue.TryPeek(out var entry))
            {
                // Entries left after the last row are drained here. Errors and events are written
                // immediately, while values later than the next row timestamp are kept back so
                // they do not alter rows that are already written.
                switch (entry.Type)
                {
                    case ITrendRecordingEntry.EntryType.Values:
                        {
                            var valuesEntry = (TrendValuesEntry)entry;
                            if (entry.Timestamp > exportStart)
                                pendingValueEntries.Add(valuesEntry);
                            else
                                UpdateCurrentFullEntry(valuesEntry);
                            break;
                        }
                    default:
                        WriteErrorOrEvent(exporter, entry);
                        break;
                }

                queue.Dequeue();
            }

            // The next block begins just after this block's end, and the loop stops once that end
            // reaches endTimestamp.
            fetchStart = currentFetchEnd;
        }
        while (fetchStart < endTimestamp);

        // Always ends with a final 100% report, even if the last row stopped short of the end
        // timestamp.
        ReportAndLogProgress(100);
    }

    /// <summary>
    /// Fills _rowBuffer from _currentFullEntry in column order and writes it as one row.
    /// _currentFullEntry must already hold every column's ValueId, or the lookup throws.
    /// </summary>
    private void WriteCurrentFullEntry(ICsvFileExporter exporter, long timestamp, IReadOnlyList<ITrendLine> columnOrder)
    {
        // If the buffer was cleared, for example by Dispose, it is rebuilt with the same size rule
        // as in ExportAllValues.
        if (_rowBuffer == null)
        {
            _logger.Warn("Row buffer was null!");
            var columns = columnOrder.Count(x => x.ValueType is ITrendLine.Type.StringList or ITrendLine.Type.IntStringPair) + columnOrder.Count + 1;
            _rowBuffer = new string[columns];
        }

        // Timestamps are written in day-first form with milliseconds, for example 31.01.2024
        // 13:05:00.250.
        var tsString = DateTimeEx
            .FromUnixMs(ref timestamp)
            .ToString("dd.MM.yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);

        _rowBuffer[0] = tsString;
        // offset shifts every later column by one each time a line takes two slots. Example: a
        // numeric line at slot 1, an IntStringPair at slots 2 and 3, and the next numeric line at
        // i + offset = 2 + 2 = 4.
        var offset = 1;

        for (var i = 0; i < columnOrder.Count; i++)
        {
            var dataInfo = columnOrder[i];
            var entry = _currentFullEntry[dataInfo.ValueId];
            // Numeric values keep at most two decimals and use a comma separator, so 12.5 becomes
            // 12,5 and 7.0 becomes 7.
            var normalValue = string.Format(_cultureInfo, "{0:0.##}", entry.Value);

            _rowBuffer[i + offset] = normalValue;

            if (dataInfo.ValueType == ITrendLine.Type.IntStringPair)
            {
                offset++;
                // The text column is filled from the value itself when it carries a string;
                // otherwise the cell is empty.
                var stringValue = (entry as TrendStringValue)?.StringValue ?? string.Empty;
                _rowBuffer[i + offset] = stringValue;
            }
            else if (dataInfo.ValueType == ITrendLine.Type.StringList)
            {
                offset++;
                var stringList = (IStringListTrendLine)dataInfo;
                // The stored float is rounded to the nearest integer key and looked up in the
                // line's string list; an unknown key gives an empty cell.
                var value = (int)Math.Round(entry.Value);
                var resolved = stringList.ResolveValue(value) ?? string.Empty;
                _rowBuffer[i + offset] = resolved;
            }
        }

        exporter.Write(_rowBuffer);
    }

    /// <summary>
    /// Writes a single "#" marker line. Errors become timestamp;#;level;event;id;description, and
    /// connection-lost events become timestamp;#;Event;ConnectionLost.
    /// </summary>
    private void WriteErrorOrEvent(ICsvFileExporter exporter, ITrendRecordingEntry errorOrEvent)
    {
        // Value entries and nulls are refused here, so callers can pass any non-value queue entry
        // without checking it first.
        if (errorOrEvent == null || errorOrEvent.Type is not ITrendRecordingEntry.EntryType.Error and not ITrendRecordingEntry.EntryType.Event)
        {
            _logger.Warn("Passed null or invalid type to write error event to trend export.");
            return;
        }

        var ts = errorOrEvent.Timestamp;
        var tsString = DateTimeEx
            .FromUnixMs(ref ts)
            .ToString("dd.MM.yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);

        var line = new List<string> { tsString, "#" };

        if (errorOrEvent.Type == ITrendRecordingEntry.EntryType.Error)
        {
            var errorEntry = (TrendErrorEntry)errorOrEvent;
            var type = errorEntry.Type switch
            {
                TrendErrorEntry.ErrorType.Info => "Info",
                TrendErrorEntry.ErrorType.Warning => "Warn",
                TrendErrorEntry.ErrorType.Error => "Error",
                TrendErrorEntry.ErrorType.Alarm => "Alarm",
                _ => "Unknown",
            };
            line.Add(type);

            var eventType = errorEntry.Event switch
            {
                TrendErrorEntry.ErrorEvent.Arrived => "Arrived",
                TrendErrorEntry.ErrorEvent.Resolved => "Resolved",
                TrendErrorEntry.ErrorEvent.Acknowledged => "Ack",
                _ => "Unknown",
            };
            line.Add(eventType);

            // The error id is written with the invariant culture, so no group separators from the
            // export culture end up in the cell.
            var id = errorEntry.ErrorId.ToString(CultureInfo.InvariantCulture);
            line.Add(id);

            // Descriptions pass through FixString, so an embedded semicolon or line break cannot
            // split the line into extra cells or rows.
            var description = errorEntry.Description ?? string.Empty;
            description = FixString(description);
            line.Add(description);
        }
        else
        {
            var connectionEvent = (TrendConnectionEvent)errorOrEvent;

            var additionalEventData = connectionEvent.Event switch
            {
                TrendConnectionEvent.ConnectionEvent.ConnectionLost => "ConnectionLost",
                _ => null
            };

            // Connection events other than ConnectionLost produce no line at all.
            if (additionalEventData == null)
            {
                return;
            }

            line.Add("Event");
            line.Add(additionalEventData);
        }

        exporter.Write(line);
    }

    /// <summary>
    /// Serializes the tab configuration to XML and appends it between BEGIN and END marker lines
    /// after two empty lines. A null configuration or empty XML adds nothing to the file.
    /// </summary>
    private void ExportTrendConfiguration(ICsvFileExporter exporter, in TrendTabConfiguration tabConfiguration)
    {
        if (tabConfiguration == null)
        {
            _logger.Warn("Trend trend configuration was null or empty for trend CSV export.");
            return;
        }

        // The XML is built fully in memory first, so a failure during serialization leaves the CSV
        // without a partial configuration block.
        using var writer = new Utf8StringWriter();
        {
            try
            {
                // convert to xml document
                var xmlDocument = TrendConfigurationUtil.GetXDocument(tabConfiguration, "", false); // use empty tab name for config export

                // change the xml document
                var xml = new XmlWriterSettings
                {
                    Indent = false,
                    Async = false,
                    CloseOutput = true,
                    Encoding = System.Text.Encoding.UTF8,
                    NewLineHandling = NewLineHandling.Entitize,
                    NewLineOnAttributes = false
                };

                // Indent is off and newlines are entitized, so line breaks inside values are not
                // written as raw line breaks within the configuration block.
                using (var writer2 = XmlWriter.Create(writer, xml))
                {
                    // create and save the file storage document
                    xmlDocument.WriteTo(writer2);
                    writer2.Flush();
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Fail to create trend configuration XML export for trend CSV export.", ex);
            }

            // This check also covers a serialization exception that happened before any output was
            // produced.
            var builder = writer.GetStringBuilder();
            if (builder.Length == 0)
            {
                _logger.Warn("Trend configuration XML for trend CSV export was empty.");
                return;
            }
            exporter.WriteEmptyLine();
            exporter.WriteEmptyLine();
            exporter.WritePlainString("------BEGIN TREND CONFIG------");
            exporter.WritePlainString(builder);
            exporter.WritePlainString("------END TREND CONFIG------");
        }
    }

    /// <summary>
    /// Makes a text cell safe for a single-line semicolon CSV: CRLF, CR and LF each become a space,
    /// and semicolons become commas, so "a;b\r\nc" becomes "a,b c".
    /// </summary>
    private static string FixString(string input)
    {
        if (input == null)
        {
            return null;
        }

        input = Regex.Replace(input, @"\r\n?|\n", " ");
        input = input.Replace(';', ',');
        return input;
    }
    #endregion
    #region Helpers

    /// <summary>
    /// Replaces the held value for each id in the entry. Ids that are not part of the export's
    /// columns are logged and ignored, so they never add a column.
    /// </summary>
    private void UpdateCurrentFullEntry(TrendValuesEntry newEntry)
    {
        for (var j = 0; j < newEntry.Values.Count; j++)
        {
            var value = newEntry.Values[j];

            if (!_currentFullEntry.ContainsKey(value.Id))
            {
                _logger.Error("Unknown data ID " + value.Id);
            }
            else
            {
                _currentFullEntry[value.Id] = value;
            }
        }
    }
    /// <summary>
    /// Raises OnProgressChanged on every call but writes at most one debug log line per 15 seconds.
    /// </summary>
    private void ReportAndLogProgress(double currentProgress)
    {
        if (DateTime.Now.Subtract(_lastProgressLogTimestamp).TotalMilliseconds >= LOG_PROGRESS_EVERY_MS)
        {
            _logger.Debug($"[{nameof(TrendCsvExporter)}.{nameof(ExportAllValues)}] Progress: {currentProgress:F1}%");
            _lastProgressLogTimestamp = DateTime.Now;
        }

        // Handlers run synchronously on the export thread, so a slow handler slows down the
        // export.
        OnProgressChanged?.Invoke(this, new ProgressChangedEventArgs(currentProgress));
    }

    #endregion

    #region IDisposable implementation

    /// <summary>
    /// Only releases the value buffers, since the writers are disposed inside each export. Repeated
    /// calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposedValue)
        {
            return;
        }

        _currentFullEntry = null;
        _rowBuffer = null;

        _disposedValue = true;
    }

    #endregion
}
