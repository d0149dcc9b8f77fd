/*
 * Turns exported controller files into import results. ImportAsync takes the whole package file as
 * the configuration. Unless the import is only for a transfer, it then unpacks the package, picks
 * a template parser from the language file's version, and reads texts, UI structure, error history
 * and, if one is present, a trend recording. ImportFileAsync and ImportDirectoryAsync read only
 * the recording. A recording is chosen from the root folder and its LiveDataLog folders; its data
 * lines are parsed and bulk-written into a temporary trend database, and the UI structure is
 * pruned to the values that got data. ImportAsync turns any failure into a failed result, and a
 * recording that throws while being read deletes its database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Util;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Caching;
using Communication.Common.Data.Configuration;
using Communication.Common.Data.Text;
using Communication.Common.Service;
using Communication.Common.Values;
using Communication.REST.Data;
using Communication.REST.ModelApi.Data;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Data.Shared.Dto;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using Newtonsoft.Json.Linq;
using Trend.Db.Dao;
using Trend.Db.Dao.Core;
using Trend.Db.Poco;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Diagnosis.Errors;
using Visualization.App.Model.Diagnosis.Errors.IO;
using Visualization.App.Model.SystemConfiguration.IO.Shared;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.IO.Import;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.App.Model.TrendSystem.Statistics;

namespace Visualization.App.Model.SystemConfiguration.IO.IBNZ;

/// <summary>
/// Reads what an LTC5000 controller exports: an .ibnz configuration package, or a .zip (or
/// unpacked folder) of trend recordings. File names are matched without case:
/// <code>
///   Twin_Visu.json        UI structure of the controller (signals, LTC6000 generation)
///   UiStructure.json      the same written by older firmware (legacy signals)
///   Language*.json        texts of the signals: {"version": "1.2.3", "values": {...}}
///   ErrorHistory.json     error history (optional)
///   LiveDataLog*/         one folder per trend recording, holding
///     MetaData.json       LiveDataLogMetaData: start, stop, backup reason, format version, key mapping
///     Data*.log           one value per line: "timestamp;key;value"
///     (signal files)      its own signals, if the configuration changed since
/// </code>
/// The model API version of the language file selects the parser of the JSON files. In data format
/// 1.0 the key is the value id, in 2.0 a number that the key mapping resolves; the timestamp is ISO
/// 8601 or Unix milliseconds as the meta data says. A package is unpacked into the source's temporary
/// cache folder, which is removed when the source is closed.
/// </summary>
internal class IbnZipArchiveImporter : AbstractTrendImporter, ISystemConfigurationImporter
{
    /// <summary>
    /// Every file and folder pattern below matches case-insensitively and independently of the
    /// current culture.
    /// </summary>
    private const RegexOptions PATTERN_OPTIONS = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    private static readonly Regex LTC6000_SIGNALS_PATTERN = new("^Twin_Visu\\.json$", PATTERN_OPTIONS);
    private static readonly Regex LEGACY_SIGNALS_PATTERN = new("^UiStructure\\.json$", PATTERN_OPTIONS);
    private static readonly Regex LANGUAGE_FILE_PATTERN = new("^Language.*\\.json$", PATTERN_OPTIONS);
    private static readonly Regex ERROR_HISTORY_PATTERN = new("^ErrorHistory\\.json$", PATTERN_OPTIONS);
    private static readonly Regex TREND_META_DATA_PATTERN = new("^MetaData\\.json$", PATTERN_OPTIONS);
    private static readonly Regex TREND_DATA_PATTERN = new("^Data.*\\.log$", PATTERN_OPTIONS);
    private static readonly Regex TREND_DIRECTORY_PATTERN = new("^LiveDataLog.*$", PATTERN_OPTIONS);

    /// <summary>
    /// Nodes of these categories are kept in the pruned UI structure without a trend line, even
    /// when they have no data.
    /// </summary>
    private static readonly HashSet<ValueCategory> GROUPING_CATEGORIES = new()
    {
        ValueCategory.System, ValueCategory.Component, ValueCategory.Menu, ValueCategory.MenuEntry, ValueCategory.TitleAndMenu,
        ValueCategory.GroupingEntry, ValueCategory.GroupItem, ValueCategory.Label,
    };

    private const char DATA_SEPARATOR = ';';
    /// <summary>
    /// Counts timestamp entries per bulk write, not single values.
    /// </summary>
    private const int IMPORT_BATCH_SIZE = 1000;

    private readonly ILog _logger = Logger.Default();

    public IbnZipArchiveImporter(string path) : base(path)
    {
    }

    #region Naming patterns

    /// <summary>
    /// The patterns of the files a folder must hold for the chosen parts: the UI structure and
    /// texts of either signal generation, and the meta data and data of a trend recording.
    /// </summary>
    public static IReadOnlyList<Regex> GetRequiredFileNamingPatterns(bool ltc6000Signals, bool legacySignals, bool trendData)
    {
        // The language pattern is added once when either signal generation is asked for. Example:
        // (true, false, false) gives Twin_Visu and Language, and (false, false, true) gives
        // MetaData and Data.
        var patterns = new List<Regex>();
        if (ltc6000Signals)
        {
            patterns.Add(LTC6000_SIGNALS_PATTERN);
        }

        if (legacySignals)
        {
            patterns.Add(LEGACY_SIGNALS_PATTERN);
        }

        if (ltc6000Signals || legacySignals)
        {
            patterns.Add(LANGUAGE_FILE_PATTERN);
        }

        if (trendData)
        {
            patterns.Add(TREND_META_DATA_PATTERN);
            patterns.Add(TREND_DATA_PATTERN);
        }

        return patterns;
    }

    /// <summary>The names of the folders holding one trend recording each.</summary>
    public static Regex GetTrendDirectoryNamingPattern() => TREND_DIRECTORY_PATTERN;

    /// <summary>Whether the folder itself (not its sub folders) holds a file matching the pattern.</summary>
    public static bool ContainsFile(Regex pattern, DirectoryInfo directory)
    {
        // Only files directly in the folder count; a missing folder gives false instead of
        // throwing.
        return directory.Exists && directory.EnumerateFiles().Any(x => pattern.IsMatch(x.Name));
    }

    /// <summary>
    /// Whether the folder, or one of its recording folders, holds a complete trend recording with
    /// the signals describing it.
    /// </summary>
    public static bool ContainsTrendData(DirectoryInfo directory)
    {
        // This is the same test ReadSelectedRecordingAsync uses to build its candidates, so a true
        // result guarantees that method at least one candidate.
        return GetRecordingDirectories(directory).Any(x => FindSignalsDirectory(x, directory) != null);
    }

    #endregion

    #region ISystemConfigurationImporter

    /// <summary>
    /// Imports a package: the package itself is the configuration (as sent to a controller), the
    /// error history and one trend recording come along unless the import is just for a transfer.
    /// </summary>
    public async Task<MultiImportResults> ImportAsync(string filePath, CancellationToken cancellationToken, bool isJustForTransfer = false)
    {
        // One new id per import names both the data source and its unpacked folder, so two imports
        // of the same file never share a folder.
        var sourceId = Guid.NewGuid().ToString();
        string extractDirectory = null;
        try
        {
            var fileBytes = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);
            var configuration = new IbnZipConfiguration(fileBytes) { OriginalFileName = Path.GetFileName(filePath) };

            // A transfer only needs the raw package bytes. Nothing is unpacked, and the info
            // reports no trend, error logs or components.
            if (isJustForTransfer)
            {
                var transferInfo = CreateDataSourceInfo(sourceId, ImportedDataSourceInfo.Category.MultiDataSourceArchive,
                    File.GetLastWriteTime(filePath), filePath, null, hasTrend: false, hasErrorLogs: false, hasComponents: false);
                return new MultiImportResults.Builder()
                    .SetDataSourceInfo(transferInfo)
                    .SetConfigurationImportResult(SystemConfigurationImportResult.FromSuccess(transferInfo, configuration))
                    .Build();
            }

            // From here on, a failure must remove the unpacked folder, which the outer catch does
            // through extractDirectory.
            extractDirectory = ExtractToTemporaryDirectory(fileBytes, sourceId);
            var directory = new DirectoryInfo(extractDirectory);

            // The parser comes from the language file in the package root and is used for the
            // root's texts, structure and error history; each recording picks its own parser
            // later.
            var parser = await GetParserAsync(directory).ConfigureAwait(false);
            var languageFile = ReadLanguageFile(parser, directory);
            var uiStructure = ReadUiStructure(parser, directory, languageFile, File.GetLastWriteTime(filePath));
            var errorEntries = ReadErrorHistory(parser, directory, sourceId);

            // Checked before the trend part, which is the long step, so a cancel during the JSON
            // reading stops before any database is created.
            cancellationToken.ThrowIfCancellationRequested();
            RecordingData recording = null;
            if (ContainsTrendData(directory))
            {
                // A writable, unshared, temporary database for the recording.
                var connectionString = new LiteDbConnectionString { IsReadOnly = false, IsShared = false, IsTemporary = true };
                try
                {
                    recording = await ReadSelectedRecordingAsync(directory, sourceId, connectionString, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // A broken recording does not stop the configuration from being imported.
                    _logger.Error($"[{nameof(IbnZipArchiveImporter)}.{nameof(ImportAsync)}] Trend recording not imported.", e);
                    // The exception filter lets cancellation pass through to the outer catch,
                    // which fails the whole import instead of keeping the configuration.
                    recording = RecordingData.FromError(TrendImportResult.FromException(e));
                }
            }

            // True only for a recording read without an error. A recording made by FromError has
            // no meta data, so its start timestamp is read only when this is true.
            var hasTrend = recording is { Error: null };
            // The source is dated by the recording's start when there is a trend, and otherwise by
            // the package's last write time.
            var info = CreateDataSourceInfo(sourceId, ImportedDataSourceInfo.Category.MultiDataSourceArchive,
                hasTrend ? recording.StartTimestamp : File.GetLastWriteTime(filePath), filePath, recording?.MetaData,
                hasTrend, hasErrorLogs: errorEntries != null, hasComponents: uiStructure != null);

            var builder = new MultiImportResults.Builder()
                .SetDataSourceInfo(info)
                .SetConfigurationImportResult(SystemConfigurationImportResult.FromSuccess(info, configuration, uiStructure, languageFile));
            // A recording that failed or was cancelled still adds its error result, so the trend
            // part reports why it is missing.
            if (recording != null)
            {
                builder.SetTrendImportResult(recording.ToResult(info));
            }

            if (errorEntries != null)
            {
                builder.SetErrorLogsImportResult(ErrorLogsImportResult.FromSuccess(info, errorEntries));
            }

            return builder.Build();
        }
        catch (Exception e)
        {
            // Also catches cancellation, reporting it as a failed configuration import.
            _logger.Error($"[{nameof(IbnZipArchiveImporter)}.{nameof(ImportAsync)}] Import of '{filePath}' failed.", e);
            // extractDirectory is still null when the failure came before unpacking;
            // DeleteDirectory skips null.
            DeleteDirectory(extractDirectory);
            return new MultiImportResults.Builder()
                .SetConfigurationImportResult(SystemConfigurationImportResult.FromException(e))
                .SetException(e)
                .Build();
        }
    }

    #endregion

    #region AbstractTrendImporter

    /// <summary>Imports a trend recording from a .zip file (unpacked first).</summary>
    protected override async Task<TrendImportResult> ImportFileAsync(string filePath, LiteDbConnectionString importDbConnectionString,
        CancellationToken cancellationToken)
    {
        var sourceId = Guid.NewGuid().ToString();
        // Unpacks into the temporary cache folder of a new source id, as ImportAsync does.
        var extractDirectory = ExtractToTemporaryDirectory(await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false), sourceId);
        var result = await ImportRecordingAsync(new DirectoryInfo(extractDirectory), sourceId, importDbConnectionString, cancellationToken)
            .ConfigureAwait(false);
        // The unpacked folder is kept after a successful import and removed after an error result.
        // An exception thrown by the recording import leaves it in place.
        if (!result.WasSuccessful)
        {
            DeleteDirectory(extractDirectory);
        }

        return result;
    }

    /// <summary>Imports a trend recording from an unpacked folder.</summary>
    protected override Task<TrendImportResult> ImportDirectoryAsync(string directory, LiteDbConnectionString importDbConnectionString,
        CancellationToken cancellationToken)
    {
        // An unpacked folder is read in place, so nothing is copied or deleted.
        return ImportRecordingAsync(new DirectoryInfo(directory), Guid.NewGuid().ToString(), importDbConnectionString, cancellationToken);
    }

    #endregion

    #region Recordings

    private async Task<TrendImportResult> ImportRecordingAsync(DirectoryInfo directory, string sourceId,
        LiteDbConnectionString importDbConnectionString, CancellationToken cancellationToken)
    {
        // Reported as an empty import rather than thrown, so a folder without a complete recording
        // and signals gets a clear code.
        if (!ContainsTrendData(directory))
        {
            return TrendImportResult.FromError(ImportResultCode.Empty, new FileFormatException("No trend recording found."));
        }

        var recording = await ReadSelectedRecordingAsync(directory, sourceId, importDbConnectionString, cancellationToken).ConfigureAwait(false);
        // Passes on a cancelled selection or an unsupported format unchanged.
        if (recording.Error != null)
        {
            return recording.Error;
        }

        // Unlike an archive, this source has no configuration; ImportPath is the path given to the
        // base importer.
        var info = CreateDataSourceInfo(sourceId, ImportedDataSourceInfo.Category.TrendRecording, recording.StartTimestamp, ImportPath,
            recording.MetaData, hasTrend: true, hasErrorLogs: false, hasComponents: true);
        return recording.ToResult(info);
    }

    /// <summary>
    /// Reads the recording the user picks (the only or newest one without a user input service).
    /// </summary>
    private async Task<RecordingData> ReadSelectedRecordingAsync(DirectoryInfo root, string sourceId,
        LiteDbConnectionString importDbConnectionString, CancellationToken cancellationToken)
    {
        var candidates = new List<(DirectoryInfo Directory, TrendFileExportMetaData MetaData, TrendImportSelectionEntry Entry)>();
        // Only folders with both trend files and signals, their own or the root's, become
        // candidates.
        foreach (var directory in GetRecordingDirectories(root).Where(x => FindSignalsDirectory(x, root) != null))
        {
            // Each recording is parsed by the version of its own signals folder, which may differ
            // from the root's after a configuration change.
            var parser = await GetParserAsync(FindSignalsDirectory(directory, root)).ConfigureAwait(false);
            var metaData = ReadMetaData(parser, directory);
            candidates.Add((directory, metaData, CreateSelectionEntry(directory, metaData)));
        }

        // Defaults to the newest recording. The list is never empty here, because every caller
        // checks ContainsTrendData first.
        var chosen = candidates.OrderByDescending(x => x.Entry.StartTimestamp).First();
        // The user is asked only when there are two or more recordings and an input service is
        // registered; otherwise the choice is automatic.
        if (candidates.Count > 1 && SimpleIoc.Default.IsRegistered<IUserInputService>())
        {
            var selection = await SimpleIoc.Default.GetInstance<IUserInputService>()
                .SelectTrendImportEntryAsync(candidates.Select(x => x.Entry).ToList())
                .ConfigureAwait(false);
            // A null selection means the dialog was dismissed, which becomes a Cancelled result.
            if (selection == null)
            {
                return RecordingData.FromError(TrendImportResult.FromError(ImportResultCode.Cancelled, null));
            }

            // The selection must be one of the entry objects passed to the dialog; matching by
            // reference finds its folder and meta data.
            chosen = candidates.First(x => ReferenceEquals(x.Entry, selection));
        }
        else if (candidates.Any(x => x.Entry.IsSupported))
        {
            // Without a dialog, the newest supported recording wins over a newer unsupported one.
            // Example: recordings started at T1 < T2 where only T1 is supported gives T1.
            chosen = candidates.Where(x => x.Entry.IsSupported).OrderByDescending(x => x.Entry.StartTimestamp).First();
        }

        // Reached when the user picked an unsupported recording, or none is supported.
        if (!chosen.Entry.IsSupported)
        {
            // Outdated means a version below 1, which calls for a newer export. Any other
            // unsupported version means this application needs an update.
            var code = chosen.Entry.IsOutdatedFormat
                ? ImportResultCode.VersionIncompatibleOutdated
                : ImportResultCode.VersionIncompatibleVisuUpdateRequired;
            return RecordingData.FromError(TrendImportResult.FromError(code,
                new NotSupportedException($"Trend data format '{chosen.MetaData.FormatVersion}' is not supported.")));
        }

        return await ReadRecordingAsync(root, chosen.Directory, chosen.MetaData, sourceId, importDbConnectionString, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<RecordingData> ReadRecordingAsync(DirectoryInfo root, DirectoryInfo directory, TrendFileExportMetaData metaData,
        string sourceId, LiteDbConnectionString importDbConnectionString, CancellationToken cancellationToken)
    {
        var signalsDirectory = FindSignalsDirectory(directory, root);
        var parser = await GetParserAsync(signalsDirectory).ConfigureAwait(false);
        // An empty dictionary stands in for a missing language file, so the parser and line
        // builder always get texts.
        var languageFile = ReadLanguageFile(parser, signalsDirectory) ?? new Dictionary<TextId, string>();
        // Without a structure no value could be mapped to a line, so the recording is refused.
        var uiStructure = ReadUiStructure(parser, signalsDirectory, languageFile, metaData.StartTimestamp)
                          ?? throw new FileFormatException("The trend recording holds no UI structure.");

        // Every value of the UI structure that can be shown as a line; only those with data stay.
        var trendlineBuilder = new TrendlineBuilder(sourceId, languageFile);
        // Descriptors are indexed by id across all components. An id that appears more than once
        // keeps its first descriptor, and data lines are accepted only for these ids.
        var descriptors = uiStructure.GetAllComponents()
            .SelectMany(x => x.Values.Flatten())
            .Where(x => x != null && !string.IsNullOrEmpty(x.Id))
            .GroupBy(x => x.Id)
            .ToDictionary(x => x.Key, x => x.First());

        // From here on the database must be deleted on any failure, which the catch below does.
        var dao = TrendDaoFactory.CreateForImport(importDbConnectionString, DbFileMode.Temporary);
        try
        {
            // Registers every known id in the database before values are written.
            dao.EnsureIdMapping(descriptors.Keys);
            // The chosen entry is supported, so this parse succeeds; its result decides whether
            // data keys are ids or mapped numbers.
            metaData.TryParseFormatVersionString(out var formatVersion);
            var statistics = ImportData(dao, directory, metaData, formatVersion, descriptors, cancellationToken);
            // Index and flush run once, after every batch is written.
            dao.EnsureIndex();
            dao.FlushCache();
            // No statistics means no line parsed to a known id. The throw reaches the catch, which
            // deletes the database.
            if (statistics.Count == 0)
            {
                throw new FileFormatException("The trend recording holds no values.");
            }

            // Colors are numbered in the order in which values first get a line.
            var colorIndex = 0;
            var trendLines = new Dictionary<string, ITrendLine>();
            var components = uiStructure.GetAllComponents()
                .Select(component => component.CloneWithPredicateAndConvert(x =>
                {
                    // Menus and other grouping nodes stay (without a line), so their values keep their place.
                    if (GROUPING_CATEGORIES.Contains(x.ValueCategory))
                    {
                        // A grouping node gets a pair without a line.
                        return new ConvertPredicateResult(true, new ValueDescriptorTrendLinePair(x, null));
                    }

                    // Values with no recorded data are dropped from the structure.
                    if (!statistics.ContainsKey(x.Id))
                    {
                        return new ConvertPredicateResult(false, null);
                    }

                    // One line per id, shared by every component that shows the same value.
                    if (!trendLines.TryGetValue(x.Id, out var trendLine))
                    {
                        trendLine = trendlineBuilder.ConvertDescriptorToTrendline(x, colorIndex++, isForImport: true);
                        if (trendLine == null)
                        {
                            return new ConvertPredicateResult(false, null);
                        }

                        trendLines.Add(x.Id, trendLine);
                    }

                    return new ConvertPredicateResult(true, new ValueDescriptorTrendLinePair(x, trendLine));
                }))
                .Where(x => x != null)
                .ToList();

            // A missing configuration hash becomes an empty string; the facility, initial values
            // and timestamp carry over from the read structure.
            var trendUiStructure = new UiStructure(uiStructure.FacilityId, components, null, uiStructure.ConfigurationHash ?? string.Empty,
                uiStructure.InitialValues, uiStructure.Timestamp);
            // Statistics are kept only for ids that got a line; ids whose conversion failed are
            // dropped here too.
            var trendStatistics = new TrendValueStatistics(statistics
                .Where(x => trendLines.ContainsKey(x.Key))
                .ToDictionary(x => x.Key, x => (TrendValueStatisticItem)x.Value));
            return new RecordingData(metaData, dao, trendUiStructure, trendLines.Values.ToList(), trendStatistics, languageFile);
        }
        catch
        {
            // Setting DeleteOnDispose before Dispose removes the temporary database file. The bare
            // throw then passes the original exception on.
            dao.DeleteOnDispose = true;
            dao.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Writes the values of all data files into the database, grouped by timestamp, and returns the
    /// statistics per value id. Values of unknown ids are skipped.
    /// </summary>
    private Dictionary<string, TrendValueStatisticItemUpdatable> ImportData(ITrendDao dao, DirectoryInfo directory,
        TrendFileExportMetaData metaData, TrendDataEntryFormatVersion formatVersion,
        IReadOnlyDictionary<string, IValueDescriptor> descriptors, CancellationToken cancellationToken)
    {
        // File order only affects progress and the order of values sharing a timestamp, because
        // all values are sorted by timestamp below. Ordinal order puts Data10.log before
        // Data2.log.
        var files = directory.EnumerateFiles()
            .Where(x => TREND_DATA_PATTERN.IsMatch(x.Name))
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Progress counts files, not lines.
        SetProgressRange(files.Count);

        var values = new List<TrendValue>();
        for (var i = 0; i < files.Count; i++)
        {
            // Lines are streamed from disk, but every accepted value stays in memory until all
            // files are read.
            foreach (var line in File.ReadLines(files[i].FullName))
            {
                // Checked on every line, so a cancel takes effect inside a large file.
                cancellationToken.ThrowIfCancellationRequested();
                if (TryParseDataLine(line, metaData, formatVersion, out var value) && descriptors.ContainsKey(value.Id))
                {
                    values.Add(value);
                }
            }

            UpdateProgress(i + 1);
        }

        var statistics = new Dictionary<string, TrendValueStatisticItemUpdatable>();
        // Sorting first makes the groups come out in ascending time with one entry per distinct
        // timestamp. Example: values at 1000 (a), 2000 (b) and 1000 (c) give 1000: a, c and then
        // 2000: b.
        var entries = values
            .OrderBy(x => x.TimeStampMs)
            .GroupBy(x => x.TimeStampMs)
            .Select(x => new TrendValuesEntry(x.Key, x.ToList()));
        var batch = new List<TrendValuesEntry>(IMPORT_BATCH_SIZE);
        foreach (var entry in entries)
        {
            foreach (var value in entry.Values)
            {
                var lineValue = new TrendLineValue(value);
                if (statistics.TryGetValue(value.Id, out var item))
                {
                    item.Update(lineValue);
                }
                else
                {
                    statistics.Add(value.Id, new TrendValueStatisticItemUpdatable(value.Id, lineValue));
                }
            }

            batch.Add(entry);
            // A new list is started instead of clearing the old one, so a batch handed to the
            // database is not changed afterwards.
            if (batch.Count >= IMPORT_BATCH_SIZE)
            {
                dao.BulkImportEntries(batch);
                batch = new List<TrendValuesEntry>(IMPORT_BATCH_SIZE);
            }
        }

        // The last call writes the remainder, possibly empty, with the flag set.
        dao.BulkImportEntries(batch, true);
        if (values.Count > 0)
        {
            // The newest timestamp of the whole recording. Every value's statistic is brought up
            // to it, even when that value's own last sample is older.
            var last = DateTimeEx.FromUnixMs(values.Max(x => x.TimeStampMs));
            foreach (var item in statistics.Values)
            {
                item.UpdateNoChange(last);
            }
        }

        return statistics;
    }

    /// <summary>
    /// Parses "timestamp;key;value". The value is a number (invariant culture) or true/false.
    /// </summary>
    private static bool TryParseDataLine(string line, TrendFileExportMetaData metaData, TrendDataEntryFormatVersion formatVersion,
        out TrendValue value)
    {
        value = null;
        // Exactly three fields are required; a line with an extra separator, or a blank line, is
        // skipped.
        var parts = line.Split(DATA_SEPARATOR);
        if (parts.Length != 3)
        {
            return false;
        }

        long timestamp;
        // For UnixMs the timestamp is an integer number of milliseconds. Any other type is read as
        // date text with RoundtripKind, so a trailing Z or offset is honoured before conversion to
        // Unix milliseconds.
        if (metaData.TimestampType == TrendDataEntryTimestampType.UnixMs)
        {
            if (!long.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out timestamp))
            {
                return false;
            }
        }
        else if (DateTime.TryParse(parts[0].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dateTime))
        {
            timestamp = dateTime.ToUnixMs();
        }
        else
        {
            return false;
        }

        var id = parts[1].Trim();
        // In format 2.0 the key is a number looked up in the meta data's key mapping. Example: key
        // 17 with mapping 17 to some id gives that id. A non-numeric key, a missing mapping or an
        // unknown key skips the line. In 1.0 the text is the id itself.
        if (formatVersion == TrendDataEntryFormatVersion.V2_0)
        {
            if (!int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var key)
                || metaData.KeyMappings == null
                || !metaData.KeyMappings.TryGetValue(key, out id))
            {
                return false;
            }
        }

        var text = parts[2].Trim();
        float number;
        // bool.TryParse ignores case, so True and false become 1 and 0. Numbers use the invariant
        // culture, so 3.5 parses and 3,5 is rejected.
        if (bool.TryParse(text, out var flag))
        {
            number = flag ? 1f : 0f;
        }
        else if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
        {
            return false;
        }

        value = new TrendValue(id, number, timestamp);
        return true;
    }

    private static TrendImportSelectionEntry CreateSelectionEntry(DirectoryInfo directory, TrendFileExportMetaData metaData)
    {
        // Supported means the version string parses into a known data format version.
        var isSupported = metaData.TryParseFormatVersionString(out _);
        // Outdated only when the version is unsupported, numeric and below 1. Example: 0.9 is
        // outdated, while an unsupported 3.0 is not and asks for an application update.
        var isOutdated = !isSupported
                         && double.TryParse(metaData.FormatVersion, NumberStyles.Float, CultureInfo.InvariantCulture, out var version)
                         && version < 1d;
        return new TrendImportSelectionEntry
        {
            Directory = directory.FullName,
            IsSupported = isSupported,
            IsOutdatedFormat = isOutdated,
            StartTimestamp = metaData.StartTimestamp,
            StopTimestamp = metaData.StopTimestamp,
            HasConfigChanged = metaData.HasConfigurationChanged,
            DataFormatVersionChanged = metaData.FormatVersionChange,
            ErrorLogEntry = metaData.ErrorLogEntry,
        };
    }

    /// <summary>The folder itself if it holds a recording, and its recording sub folders.</summary>
    private static IEnumerable<DirectoryInfo> GetRecordingDirectories(DirectoryInfo directory)
    {
        if (!directory.Exists)
        {
            return Enumerable.Empty<DirectoryInfo>();
        }

        // Only direct subfolders named LiveDataLog… are searched. The folder itself is put first
        // as a candidate, and only folders holding both MetaData.json and a Data*.log file stay.
        return directory.EnumerateDirectories()
            .Where(x => TREND_DIRECTORY_PATTERN.IsMatch(x.Name))
            .Prepend(directory)
            .Where(ContainsTrendDataFiles)
            .ToList();
    }

    private static bool ContainsTrendDataFiles(DirectoryInfo directory)
    {
        // Uses just the two trend patterns: meta data and data.
        return GetRequiredFileNamingPatterns(false, false, true).All(pattern => ContainsFile(pattern, directory));
    }

    /// <summary>The recording's own signals, else those of the archive root; null if neither has any.</summary>
    private static DirectoryInfo FindSignalsDirectory(DirectoryInfo recordingDirectory, DirectoryInfo root)
    {
        // The recording's own signals take precedence, which covers a configuration changed since
        // the root's signals were written.
        return new[] { recordingDirectory, root }.FirstOrDefault(HasSignals);
    }

    private static bool HasSignals(DirectoryInfo directory)
    {
        // Either signal generation must be complete with its language file. A folder holding
        // UiStructure.json but no Language*.json counts as having no signals.
        return GetRequiredFileNamingPatterns(true, false, false).All(x => ContainsFile(x, directory))
               || GetRequiredFileNamingPatterns(false, true, false).All(x => ContainsFile(x, directory));
    }

    #endregion

    #region JSON parts

    /// <summary>
    /// The parser of the model API version named in the language file (the latest without one).
    /// </summary>
    private static async Task<ITemplateParser> GetParserAsync(DirectoryInfo directory)
    {
        // Used when there is no language file, no version field or an unparsable version.
        var version = ModelApiDtoConverterFactory.LatestDataVersion;
        var languageFile = FindFile(directory, LANGUAGE_FILE_PATTERN);
        if (languageFile != null
            && JObject.Parse(await File.ReadAllTextAsync(languageFile.FullName).ConfigureAwait(false)).Value<string>("version") is { } text
            && Version.TryParse(text, out var fileVersion))
        {
            version = new Version(fileVersion.Major, fileVersion.Minor, Math.Max(fileVersion.Build, 0));
        }

        // An unknown version stops the import with a format error instead of a parse with the
        // wrong rules.
        return await new ModelApiDtoConverterFactory().GetTemplateParserAsync(version).ConfigureAwait(false)
               ?? throw new FileFormatException($"No parser for model API version {version}.");
    }

    private static IReadOnlyDictionary<TextId, string> ReadLanguageFile(ITemplateParser parser, DirectoryInfo directory)
    {
        var file = FindFile(directory, LANGUAGE_FILE_PATTERN);
        // Null when there is no language file; the callers substitute an empty dictionary where
        // texts are needed.
        return file == null ? null : parser.ToLanguageFile(File.ReadAllText(file.FullName));
    }

    private static UiStructure ReadUiStructure(ITemplateParser parser, DirectoryInfo directory,
        IReadOnlyDictionary<TextId, string> languageFile, DateTime valuesTimestamp)
    {
        // When both are present, Twin_Visu.json is used and UiStructure.json is ignored.
        var file = FindFile(directory, LTC6000_SIGNALS_PATTERN) ?? FindFile(directory, LEGACY_SIGNALS_PATTERN);
        if (file == null)
        {
            return null;
        }

        // Validated before parsing, so a wrong file is reported by name instead of failing inside
        // the parser.
        var json = JObject.Parse(File.ReadAllText(file.FullName));
        if (!parser.ValidateUiTemplateJson(json))
        {
            throw new FileFormatException($"'{file.Name}' is not a valid UI structure.");
        }

        return parser.ParseUiStructureJson(json, valuesTimestamp, languageFile ?? new Dictionary<TextId, string>());
    }

    private static IReadOnlyList<ErrorEntry> ReadErrorHistory(ITemplateParser parser, DirectoryInfo directory, string sourceId)
    {
        var file = FindFile(directory, ERROR_HISTORY_PATTERN);
        if (file == null)
        {
            return null;
        }

        // Every entry is tagged with the cache key of this import's source id.
        var cacheKey = new CacheKey(sourceId);
        return parser.ParseErrorLogs(JObject.Parse(File.ReadAllText(file.FullName)))
            .Select(x => new ErrorEntry(x, cacheKey))
            .ToList();
    }

    private static TrendFileExportMetaData ReadMetaData(ITemplateParser parser, DirectoryInfo directory)
    {
        var file = FindFile(directory, TREND_META_DATA_PATTERN);
        // Only called for folders that passed the trend file check, so MetaData.json exists. Meta
        // data of another type fails the cast and is refused.
        return parser.ParseExportMetaData(JObject.Parse(File.ReadAllText(file!.FullName))) as TrendFileExportMetaData
               ?? throw new FileFormatException($"'{file.FullName}' holds no trend recording meta data.");
    }

    private static FileInfo FindFile(DirectoryInfo directory, Regex pattern)
    {
        // With several matches, the first one the file system lists is taken.
        return directory.EnumerateFiles().FirstOrDefault(x => pattern.IsMatch(x.Name));
    }

    #endregion

    #region Helpers

    private static ImportedDataSourceInfo CreateDataSourceInfo(string sourceId, ImportedDataSourceInfo.Category category,
        DateTime creationTimestamp, string filePath, TrendFileExportMetaData metaData, bool hasTrend, bool hasErrorLogs, bool hasComponents)
    {
        // The category decides the file type written to the header and whether the source reports
        // a configuration.
        var isArchive = category == ImportedDataSourceInfo.Category.MultiDataSourceArchive;
        var header = FileHeader.CreateBuilder()
            .SetFileType(isArchive ? FileType.SystemConfigurationIbnZipArchive : FileType.TrendRecording)
            .SetControllerType(BoilerControllerType.LTC5000)
            .SetTimestamp(metaData?.ExportTimestamp ?? creationTimestamp);
        // The customer id is set only when the meta data holds a real customer number.
        if (metaData?.Customer is { CustomerNumber: not CustomerInformation.NOT_SET_VALUE } customer)
        {
            header.SetCustomerId(customer.CustomerNumber);
        }

        // DateTime.Now records when the import happened; creationTimestamp dates the data itself.
        return new ImportedDataSourceInfo(sourceId, category, DateTime.Now, creationTimestamp, filePath, header.Build())
        {
            HasTrend = hasTrend,
            HasErrorLogs = hasErrorLogs,
            HasComponents = hasComponents,
            HasConfiguration = isArchive,
            ConfigurationType = isArchive ? ISystemConfiguration.ConfigurationType.Ibnz : null,
        };
    }

    /// <summary>Unpacks the archive into the temporary cache folder of the source.</summary>
    private static string ExtractToTemporaryDirectory(byte[] archiveBytes, string sourceId)
    {
        // Each source id gets its own folder under the cache's temporary folder; CreateDirectory
        // does nothing when it already exists.
        var directory = Path.Combine(CacheDirectoryUtil.CacheRootDir, CacheDirectoryUtil.TEMP_DIR, sourceId);
        Directory.CreateDirectory(directory);
        // Reads from the bytes already loaded, so the package file is not opened a second time.
        using var archive = new ZipArchive(new MemoryStream(archiveBytes), ZipArchiveMode.Read);
        // Existing files of the same name are overwritten.
        archive.ExtractToDirectory(directory, true);
        return directory;
    }

    private void DeleteDirectory(string directory)
    {
        // A folder that cannot be deleted is only logged, so cleanup never hides the import's own
        // error.
        try
        {
            if (directory != null && Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }
        catch (Exception e)
        {
            _logger.Warn($"[{nameof(IbnZipArchiveImporter)}] Failed to delete '{directory}'.", e);
        }
    }

    #endregion

    /// <summary>
    /// A trend recording read into a database, or the error that stopped it.
    /// </summary>
    private sealed class RecordingData
    {
        /// <summary>
        /// Holds the database, the pruned structure, lines, statistics and texts of a recording
        /// that was read.
        /// </summary>
        public RecordingData(TrendFileExportMetaData metaData, ITrendDao dao, UiStructure uiStructure, IReadOnlyList<ITrendLine> trendLines,
            TrendValueStatistics statistics, IReadOnlyDictionary<TextId, string> languageFile)
        {
            MetaData = metaData;
            Dao = dao;
            UiStructure = uiStructure;
            TrendLines = trendLines;
            Statistics = statistics;
            LanguageFile = languageFile;
        }

        /// <summary>
        /// An error-only instance leaves every other property null.
        /// </summary>
        private RecordingData(TrendImportResult error)
        {
            Error = error;
        }

        public static RecordingData FromError(TrendImportResult error) => new(error);

        public TrendImportResult Error { get; }
        public TrendFileExportMetaData MetaData { get; }
        public ITrendDao Dao { get; }
        public UiStructure UiStructure { get; }
        public IReadOnlyList<ITrendLine> TrendLines { get; }
        public TrendValueStatistics Statistics { get; }
        public IReadOnlyDictionary<TextId, string> LanguageFile { get; }

        public DateTime StartTimestamp => MetaData.StartTimestamp;

        public TrendImportResult ToResult(ImportedDataSourceInfo info)
        {
            // An error takes precedence; otherwise a success result is built from the read
            // recording.
            return Error ?? TrendImportResult.FromSuccess(info, Dao, UiStructure, TrendLines, Statistics, null, LanguageFile);
        }
    }
}
