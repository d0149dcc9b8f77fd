/*
 * Imports a CSV trend recording into a temporary trend database and returns the trend lines,
 * statistics, UI components and any embedded trend configuration as a TrendImportResult.
 * ImportFile drives the whole run: it reads the file header, buffers rows until
 * TryDetectTrendFileFormat recognises one of five layouts, then lets ProcessHeaders build the
 * column-to-ID map and trend lines before each data row goes through ProcessRow. ProcessRow keeps
 * only values that changed and holds them in a pending set for the current timestamp.
 * AddCachedEntry turns that set into TrendValuesEntry objects whenever the timestamp moves on, and
 * these are bulk-written to the DAO in batches. Rows marked "#" become error or connection events
 * instead. All of this lives in mutable fields that ImportFile never resets (it only assigns a new
 * source ID), so one instance serves a single import.
 */
using Common.Util;
using Communication.Common.Api.Requests.Components;
using log4net;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Logging;
using Trend.Db.Dao;
using Trend.Db.Dao.Core;
using Trend.Db.Poco;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Csv;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Config.Util;
using Visualization.App.Model.TrendSystem.IO.Import;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.App.Model.TrendSystem.Statistics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Visualization.App.Model.TrendSystem.IO.Import;

/// <summary>
/// Implementation of <see cref="ITrendImporter" /> that imports a CSV trend file.
/// </summary>
internal class TrendCsvImporter : AbstractTrendImporter
{
    /// <summary>
    /// Stays Unknown until format detection succeeds. After that it decides how timestamps are
    /// parsed and how many leading columns are skipped before the values start.
    /// </summary>
    private TrendFileFormat _format;
    /// <summary>
    /// Temporary database created for each ImportFile run. On success it is handed to the result;
    /// on any failure CleanupInErrorCase disposes it and marks its file for deletion.
    /// </summary>
    private ITrendDao _trendDao;

    /// <summary>
    /// Keyed by the CSV column index of a value column, not by the position among the data headers.
    /// String values take two columns, so the keys can have gaps.
    /// </summary>
    private Dictionary<int, ITrendLine> _trendLines;
    /// <summary>
    /// Component header texts collected by ProcessHeaders, each one the cells after the "Component"
    /// label joined together. CreateComponents later deserializes them.
    /// </summary>
    private IReadOnlyList<string> _componentHeaders;

    /// <summary>
    /// A new GUID on each ImportFile call. It serves as the source ID of every trend line and as
    /// the cache key for trend lines and components.
    /// </summary>
    private string _sourceId;

    /// <summary>
    /// For each column, the value last flushed to the import cache. AddCachedEntry compares against
    /// it to decide whether the old value must be repeated just before a change.
    /// </summary>
    private readonly Dictionary<int, TrendValue> _beforeChangesCache;
    /// <summary>
    /// Scratch list reused by every AddCachedEntry call. It is cleared at the start of each use and
    /// copied before it is stored.
    /// </summary>
    private readonly List<TrendValue> _beforeChangesWriteCache = new();
    /// <summary>
    /// The _lastRowTimestamp value seen at the end of the previous AddCachedEntry call, which is
    /// the timestamp of the row group before the one now being flushed.
    /// </summary>
    private long _beforeChangesTimestamp = long.MinValue;

    /// <summary>
    /// Latest accepted value for each column. It drives change detection in ProcessRow and supplies
    /// the all-values entry written at the end of the import.
    /// </summary>
    private readonly Dictionary<int, TrendValue> _lastTrendValues;
    /// <summary>
    /// Changes seen for the current row timestamp that have not been written yet, keyed by column.
    /// AddCachedEntry flushes this set and clears it.
    /// </summary>
    private readonly Dictionary<int, TrendValue> _tempValueChanges;
    /// <summary>
    /// Running statistics for each column. They are updated only when a value is accepted as a
    /// change or as an intermediate value.
    /// </summary>
    private readonly Dictionary<int, TrendValueStatisticItemUpdatable> _statistics;

    /// <summary>
    /// Entries waiting for a bulk write. Its newest entry is kept in memory between batches,
    /// because later steps may merge into it or remove it.
    /// </summary>
    private readonly List<TrendValuesEntry> _importCache;
    /// <summary>
    /// long.MinValue means no data row has been processed yet. Event rows never change this field.
    /// </summary>
    private long _lastRowTimestamp = long.MinValue;

    /// <summary>
    /// Rows buffered while the format is still unknown. Once the format is detected they are read
    /// as header lines.
    /// </summary>
    private readonly List<IReadOnlyList<string>> _unprocessedRows;

    /// <summary>
    /// Unix Epoch 0 value to initialize the dates with.
    /// </summary>
    private DateTime _firstRowTimestamp = DateTime.UnixEpoch;
    /// <summary>
    /// Maps a CSV column index to the value ID assigned to it from the ID header row, a generated
    /// "gen_" ID, or an "id_N" fallback.
    /// </summary>
    private readonly Dictionary<int, string> _columnToIdLookupTable;

    /// <summary>
    /// Absent means the column has never been seen. false means no cell has parsed yet. true means
    /// at least one cell parsed. Columns still false at the end lose their trend line.
    /// </summary>
    private readonly Dictionary<int, bool> _parsedColumnsInfo;

    /// <summary>
    /// Progress counter. It starts at the number of header lines read, and format detection gives
    /// up once it reaches 100.
    /// </summary>
    private long _processedLines;

    /// <summary>
    /// Replaced in ImportFile by a de-DE or en-US culture whose decimal separator is then set to
    /// the one the file uses. It is used for every value cell.
    /// </summary>
    private CultureInfo _valueProcessingCulture = CultureInfo.InvariantCulture;
    private readonly ILog _logger;

    /// <summary>
    /// Upper bound for "could not parse" warnings across the whole import. After that, bad cells
    /// are skipped without logging.
    /// </summary>
    private const long MAX_INVALID_LOGGED_CELL_VALUES = 500;

    private long _invalidLoggedCellValuesCount;

    /// <summary>
    /// Two-digit and four-digit year variants for the date and time cells joined by a space.
    /// </summary>
    private readonly string[] _possibleLtc3200TimestampFormats = new[] { "dd.MM.yy HH:mm:ss", "dd.MM.yyyy HH:mm:ss" };

    /// <summary>
    /// Only checks the path and creates the collections. The file is not touched until an import
    /// runs.
    /// </summary>
    public TrendCsvImporter(string filePath) : base(filePath)
    {
        if (filePath == null)
            throw new ArgumentNullException(nameof(filePath));
        _logger = Logger.Default();
        _importCache = new List<TrendValuesEntry>(1000);
        _unprocessedRows = new List<IReadOnlyList<string>>();
        _lastTrendValues = new Dictionary<int, TrendValue>();
        _tempValueChanges = new Dictionary<int, TrendValue>();
        _beforeChangesCache = new Dictionary<int, TrendValue>();
        _parsedColumnsInfo = new Dictionary<int, bool>();
        _statistics = new Dictionary<int, TrendValueStatisticItemUpdatable>();
        _columnToIdLookupTable = new Dictionary<int, string>();
    }

    /// <summary>
    /// Runs the whole import synchronously on the caller's thread. The task it returns is already
    /// complete.
    /// </summary>
    protected override Task<TrendImportResult> ImportFileAsync(string filePath,
        LiteDbConnectionString importDbConnectionString, CancellationToken cancellationToken)
    {
        return Task.FromResult(ImportFile(filePath, importDbConnectionString, cancellationToken));
    }

    /// <summary>
    /// Always returns a NotSupported error result and never throws.
    /// </summary>
    protected override Task<TrendImportResult> ImportDirectoryAsync(string directory,
        LiteDbConnectionString importDbConnectionString,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(TrendImportResult.FromError(ImportResultCode.NotSupported,
            new NotSupportedException("Importing a directory is not supported by this implementation.")));
    }

    /// <summary>
    /// Every failure inside the try block turns into an error result instead of an exception, and
    /// the temporary database is deleted. A file that produced no trend lines is also reported as
    /// Empty.
    /// </summary>
    private TrendImportResult ImportFile(string filePath, LiteDbConnectionString importDbConnectionString,
        CancellationToken cancellationToken)
    {
        TrendTabConfiguration trendConfiguration = null;
        FileHeader header = null;
        // Assigned before anything else, so the trend lines, cache keys and data source info built
        // later all share this ID.
        _sourceId = Guid.NewGuid().ToString();
        try
        {
            if (importDbConnectionString == null)
            {
                throw new ArgumentNullException(nameof(importDbConnectionString), "No connection string provided.");
            }

            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("CSV file path was empty! Cannot import trend file.");

            _logger.Info("[TrendCsvImporter.Import]");

            if (!File.Exists(filePath))
                throw new FileNotFoundException("File to import not found", filePath);

            cancellationToken.ThrowIfCancellationRequested();
            // Created before the file is opened. This is why every catch block calls
            // CleanupInErrorCase.
            _trendDao = TrendDaoFactory.CreateForImport(importDbConnectionString, DbFileMode.Temporary);
            cancellationToken.ThrowIfCancellationRequested();

            var csvFileConfig = new CsvFileImporter.Configuration
            {
                CultureDetectionFilterPredicate = OnCultureDetectionPredicate
            };
            using var file = new ChecksummingCsvImporter(filePath, csvFileConfig);
            // Starts from a culture that matches the detected separator. The next lines then force
            // its NumberDecimalSeparator to the file's exact character. A CultureInfo created with
            // new is writable, so the change sticks.
            _valueProcessingCulture = file.DecimalSeparator == DecimalSeparator.Comma
                ? new CultureInfo("de-DE")
                : new CultureInfo("en-US");
            _logger.Info($"[TrendCsvImporter.Import] Value processing culture set to {_valueProcessingCulture.Name}");
            var decimalSeparatorCultureInfo = _valueProcessingCulture.NumberFormat;
            decimalSeparatorCultureInfo.NumberDecimalSeparator = ((char)file.DecimalSeparator).ToString();

            // The progress range covers every line of the file, including header lines, events and
            // the config block.
            SetProgressRange(file.TotalLines);

            // Reads the file header lines. Their count seeds the progress counter and the 100-line
            // limit used during format detection.
            header = CsvHeaderUtil.ParseCsvHeader(file, out int numHeaderLinesRead);
            _processedLines = numHeaderLinesRead;
            UpdateProgress(_processedLines);
            IReadOnlyList<string> row;
            
            // trying to detect the trend format based on the data sample.
            // this will fail if the trend has very sparse events, 
            // since the 100 lines taken as sample have very few data lines.
            while (_format == TrendFileFormat.Unknown && (row = file.NextEntry()) != null)
            {
                // Each call either buffers the row or, when this row reveals the format, processes
                // the buffered header rows and then this row as the first data row.
                ProcessRowUnknownFormat(row, file.DecimalSeparator);
            }

            // Set once the cache reaches 1000 entries. The write itself waits for the next row, so
            // the batch never includes the newest entry.
            bool wasCommitBatchWithOneRowTooFew = false;
            bool isBeginTrendConfigLineReached = false;
            while (!isBeginTrendConfigLineReached && ((row = file.NextEntry()) != null))
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                if (row.Count == 0)
                {
                    continue;
                }

                // The match is exact and case-sensitive and needs a row with a single cell.
                // Everything after this marker is left for TryReadTrendConfiguration.
                if (row.Count == 1 && row[0].Equals("------BEGIN TREND CONFIG------", StringComparison.Ordinal))
                {
                    isBeginTrendConfigLineReached = true;
                    continue;
                }

                // Writes all entries except the newest one. AddCachedEntry may merge into
                // _importCache[^1], and AddLastEntryWithAllValues may remove it, so that entry has
                // to stay in memory. Example: 1000 cached entries means 999 are written and 1 is
                // kept.
                if (wasCommitBatchWithOneRowTooFew && _importCache.Count > 2)
                {
                    int commitSize = _importCache.Count - 1;
                    _trendDao.BulkImportEntries(_importCache.Take(commitSize), false);
                    _importCache.RemoveRange(0, commitSize);
                    wasCommitBatchWithOneRowTooFew = false;
                }

                ProcessRow(row);

                // commit in batches to keep the database writes efficient
                if (_importCache.Count >= 1000)
                {
                    wasCommitBatchWithOneRowTooFew = true;
                }
            }

            // The pending changes of the last timestamp are only flushed when a new timestamp
            // arrives, so they must be flushed here explicitly before the final entry is built.
            cancellationToken.ThrowIfCancellationRequested();
            // Handle the last cached entry finally. Since we are caching un-signaled "entries", we need this.
            AddCachedEntry();
            // Make sure at least one entry has all the possible values
            AddLastEntryWithAllValues();

            cancellationToken.ThrowIfCancellationRequested();
            // The last write calls BulkImportEntries with one argument, while the batch writes
            // pass false as the second argument.
            if (_importCache.IsNotEmpty())
            {
                _trendDao.BulkImportEntries(_importCache);
                _importCache.Clear();
            }

            // Columns that appeared in data rows but never held a parsable number. Their trend
            // lines are dropped and a warning names the 1-based column, for example index 2 as
            // column "C" (3).
            List<int> unusedTlIndices = _parsedColumnsInfo
                .Where(x => !x.Value)
                .Select(x => x.Key)
                .ToList();
            if (unusedTlIndices.IsNotEmpty())
            {
                foreach (int tlIndex in unusedTlIndices)
                {
                    if (!_trendLines.Remove(tlIndex, out ITrendLine trendLine))
                    {
                        continue;
                    }

                    string trendLineCaption = trendLine?.CaptionTextId?.ToString() ?? string.Empty;
                    string columnLabel = IntToExcelColumn(tlIndex + 1);
                    _logger.Warn($"Could not parse a single value for CSV-column {columnLabel} ({tlIndex + 1}). Trendline caption: {trendLineCaption}");
                }
            }

            // Carries every statistic forward to the last row timestamp, because values that
            // stayed the same never updated their statistics.
            UpdateStatisticsLastTimestamp(_lastRowTimestamp);
                
            cancellationToken.ThrowIfCancellationRequested();
            // The index and cache flush run after all entries and events are written, and before
            // the remaining lines are read.
            _trendDao.EnsureIndex();
            _trendDao.FlushCache();

            if (isBeginTrendConfigLineReached)
            {
                // Must run before the file is drained below, because it reads the config lines
                // from the same reader.
                trendConfiguration = TryReadTrendConfiguration(file);
            }

            if (header != null)
            {
                // Trim the rest of the file
                while (file.NextLine() != null) { }
                // Copied only after every remaining line has been consumed, so the validation
                // result reflects a reader that has reached the end of the file.
                header.FileValidationResult = file.FileValidationResult;
            }
        }
        catch (FileFormatException e)
        {
            // Detection failures end up here, for example no known format within 100 lines or
            // missing headers, and are reported as UnknownFileType.
            CleanupInErrorCase();
            return TrendImportResult.FromError(ImportResultCode.UnknownFileType, e);
        }
        catch (FormatException e)
        {
            // Parse errors from DateTime.ParseExact and int.Parse in data or event rows end up
            // here, reported as InvalidFileFormat.
            CleanupInErrorCase();
            return TrendImportResult.FromError(ImportResultCode.InvalidFileFormat, e);
        }
        catch (Exception e)
        {
            CleanupInErrorCase();
            return TrendImportResult.FromException(e);
        }

        // The creation time falls back to DateTime.Now when no data row set _firstRowTimestamp.
        var dataSourceInfo = CreateDataSourceInfo(header);
        List<ITrendLine> trendlines = _trendLines?.Values.ToList() ?? new List<ITrendLine>(0);
        // No trend lines are left when no data row was ever seen (_trendLines stays null) or when
        // every column failed to parse. The database is then deleted.
        if (trendlines.Count == 0)
        {
            CleanupInErrorCase();
            return TrendImportResult.FromError(ImportResultCode.Empty);
        }

        // Statistics are re-keyed from column index to value ID. If two columns share an ID, the
        // later one wins.
        var stats = new Dictionary<string, TrendValueStatisticItem>();
        foreach ((int _, TrendValueStatisticItemUpdatable updateStats) in _statistics)
        {
            stats[updateStats.ValueId] = updateStats;
        }

        var trendStatistics = new TrendValueStatistics(stats);
        IReadOnlyList<Component> trendUiComponents = CreateComponents(_componentHeaders, trendlines);

        UiStructure uiStructure =
            new UiStructure(string.Empty, trendUiComponents, null, string.Empty, null, dataSourceInfo.CreationTimestamp);

        return TrendImportResult.FromSuccess(dataSourceInfo,
            _trendDao,
            uiStructure,
            trendlines,
            trendStatistics,
            trendConfiguration,
            null);
    }

    /// <summary>
    /// Lines starting with "Component", after leading whitespace is trimmed, are left out of
    /// culture detection. A null line counts as left out too.
    /// </summary>
    private static bool OnCultureDetectionPredicate(string line)
    {
        if (line == null)
            return false;

        return !line.TrimStart().StartsWith("Component");
    }

    /// <summary>
    /// Processes CSV entries of type <see cref="TrendFileFormat.Unknown"/>.
    /// </summary>
    private void ProcessRowUnknownFormat(IReadOnlyList<string> row, DecimalSeparator decimalSeparator)
    {
        // Empty rows are neither buffered nor counted towards the detection limit.
        if (row.Count == 0)
            return;

        // Looks at the first three buffered rows. Each must have exactly two cells, with the
        // labels Type (whose value must be TREC), Version and Timestamp.
        if (_unprocessedRows.Count == 3)
        {
            // line1: "Type",TREC
            // line2: "Version",1.1
            // line3: "Timestamp",19.11.2024 09:30:32
            bool typeMatched = _unprocessedRows[0].Count == 2
                && _unprocessedRows[0][0].Equals("Type", StringComparison.Ordinal)
                && _unprocessedRows[0][1].Equals("TREC", StringComparison.Ordinal);

            bool versionMatched = _unprocessedRows[1].Count == 2
                && _unprocessedRows[1][0].Equals("Version", StringComparison.Ordinal);

            bool timestampMatched = _unprocessedRows[2].Count == 2
                && _unprocessedRows[2][0].Equals("Timestamp", StringComparison.Ordinal);

            if (typeMatched && versionMatched && timestampMatched)
            {
                _format = TrendFileFormat.ExtendedFileFormat;
            }
        }
        
        // The row is tested on its own, but the Sps4000 check also reads _unprocessedRows to find
        // a "Timestamp" header line.
        _format = TryDetectTrendFileFormat(row, decimalSeparator);
        // Post-increment: progress gets the count before this row, and the counter moves on for
        // the limit check below.
        UpdateProgress(_processedLines++);
        
        if (_format == TrendFileFormat.Unknown)
        {
            // Unknown format, keep the row and inspect it in the next iteration
            _unprocessedRows.Add(row);

            // The counter includes the file header lines, so fewer than 100 CSV rows are actually
            // inspected before the import fails.
            if (_processedLines >= 100)
            {
                _unprocessedRows.Clear();
                throw new FileFormatException("The file format of this trend recording is not known. Cannot import file.");
            }

            return;
        }

        // We know this file's format by now, so process current content and continue
        ProcessHeaders();
        // The row that revealed the format is the first data row, so it is processed right after
        // the headers are in place.
        ProcessRow(row);
    }

    /// <summary>
    /// Tries to detect the format used in the trend csv file.
    /// </summary>
    private TrendFileFormat TryDetectTrendFileFormat(IReadOnlyList<string> row, DecimalSeparator decimalSeparator)
    {
        // The checks run in order and the first match wins. Ltc32000 needs a date cell followed by
        // a separate "HH:mm:ss" cell, for example "19.11.24" and "09:30:32".
        if (row.Count >= 2 && DateTime.TryParseExact(row[0], new[] { "dd.MM.yy", "dd.MM.yyyy" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime _)
            && DateTime.TryParseExact(row[1], "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None,
                out DateTime _))
        {
            return TrendFileFormat.Ltc32000;
        }

        // Numbers are parsed with a copy of the invariant format that uses the file's decimal
        // separator, so a value cell like "1,5" counts as numeric in a comma file.
        var decimalSeparatorCultureInfo = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        decimalSeparatorCultureInfo.NumberDecimalSeparator = ((char)decimalSeparator).ToString();
        // A full date-time in the first cell followed by an empty or non-numeric second cell means
        // LegacySoftwareExport, whose second column is not a value.
        if (row.Count >= 2 && DateTime.TryParseExact(row[0], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime _)
            && !double.TryParse(row[1], NumberStyles.Float, decimalSeparatorCultureInfo, out double _))
        {
            return TrendFileFormat.LegacySoftwareExport;
        }

        // A full date-time followed by a number, or standing alone, means Sps4000. The first
        // buffered header row labelled "Timestamp" decides whether a separate milliseconds column
        // exists (second cell "ms").
        if (row.Count >= 1 && DateTime.TryParseExact(row[0], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime _))
        {
            if (_unprocessedRows?.Count > 0)
            {
                foreach (IReadOnlyList<string> row1 in _unprocessedRows)
                {
                    if (row1.Count <= 0)
                        continue;
                    if (row1[0]?.Trim() == "Timestamp")
                    {
                        return (row1.Count > 1 && row1[1]?.Trim() == "ms")
                            ? TrendFileFormat.Sps4000WithMilliseconds
                            : TrendFileFormat.Sps4000;
                    }
                }
            }
            
            return TrendFileFormat.Sps4000;
        }

        // Extended format: the first cell holds the date-time and then milliseconds, optionally
        // after '.' or ':'. For example "19.11.2024 09:30:32.123" splits into the date-time part
        // and "123".
        if (row.Count >= 1 && row[0].Length > "dd.MM.yyyy HH:mm:ss".Length)
        {
            string timestampString = row[0].Substring(0, "dd.MM.yyyy HH:mm:ss".Length);
            string millitmString = row[0][timestampString.Length..];
            millitmString = millitmString.StartsWith('.') || millitmString.StartsWith(':')
                ? millitmString[1..]
                : millitmString;

            if (DateTime.TryParseExact(timestampString, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out _)
                && millitmString.Length > 0 && int.TryParse(millitmString, out _))
            {
                return TrendFileFormat.ExtendedFileFormat;
            }
        }

        return TrendFileFormat.Unknown;
    }

    /// <summary>
    /// Processes the files headers and associates each header with a value of <see cref="TrendFileFormat"/>.
    /// </summary>
    /// <exception cref="FileFormatException">when the headers are not found or otherwise messed up.</exception>
    private void ProcessHeaders()
    {
        // Called only once a data row was recognised. An empty buffer means no header line came
        // before that first data row.
        if (_unprocessedRows.IsEmpty())
        {
            _logger.Error("No header data to process!");
            throw new FileFormatException("No header data to process!");
        }

        var componentHeaders = new List<string>();
        var idHeader = new List<IReadOnlyList<string>>();
        var unknownHeaders = new List<IReadOnlyList<string>>();

        // Make sure the last unprocessed line is our ID header
        idHeader.Add(_unprocessedRows[^1]);
        // The row just before the first data row is the caption row. It becomes headers[0], which
        // ProcessDataHeaders reads as the column captions.
        _unprocessedRows.RemoveAt(_unprocessedRows.Count - 1);

        // Detect unknown headers first (all which are not components or the cpu id headers)
        foreach (IReadOnlyList<string> row in _unprocessedRows)
        {
            if (row.Count == 0)
                continue;

            // Rows are classified by their trimmed first cell. Labels are compared exactly, so a
            // different case ends up among the unknown headers.
            switch ((row[0]?.Trim()))
            {
                // Parse Component Data into a single string
                case "Component":
                {
                    if (row.Count >= 2)
                    {
                        string componentText = string.Join("", row.Skip(1));
                        componentHeaders.Add(componentText);
                    }

                    break;
                }
                // CPU ID
                case "ID":
                case "Unit":
                case "ValueType":
                case "Category":
                {
                    idHeader.Add(row);
                    break;
                }
                default:
                {
                    // Trend meta data, lets look at it later
                    unknownHeaders.Add(row);
                    break;
                }
            }
        }

        // The buffer is cleared so these rows are not read again as headers.
        _unprocessedRows.Clear();

        ProcessUnknownMetaDataHeaders(unknownHeaders);
        ProcessDataHeaders(idHeader);
        _componentHeaders = componentHeaders;
    }

    /// <summary>
    /// Logs a warning for each unknown file meta data header to signal unknown behavior.
    /// </summary>
    /// <param name="headers">the headers to log.</param>
    private void ProcessUnknownMetaDataHeaders(IEnumerable<IReadOnlyList<string>> headers)
    {
        // Cells are joined with ';' only for the log message. The rows are otherwise ignored.
        foreach (IReadOnlyList<string> header in headers)
        {
            var intToString = string.Join(';', header);
            _logger.Warn($"[{nameof(TrendCsvImporter)}.{nameof(ProcessUnknownMetaDataHeaders)}] Unknown header line: {intToString}");
        }
    }

    /// <summary>
    /// Builds one HeaderData for each value column from the caption row (headers[0]) and the ID,
    /// ValueType/Category and Unit rows, then creates a TrendLine for each one keyed by its CSV
    /// column index. It depends on _format and _trendDao being set already.
    /// </summary>
    private void ProcessDataHeaders(IReadOnlyList<IReadOnlyList<string>> headers)
    {
        if (headers.Count == 0)
        {
            throw new FileFormatException("No data headers found!");
        }

        int timestampColumns;
        switch (_format)
        {
            case TrendFileFormat.Sps4000:
                timestampColumns = 1;
                break;
            case TrendFileFormat.Sps4000WithMilliseconds:
                timestampColumns = 2;
                break;
            case TrendFileFormat.Ltc32000:
                timestampColumns = 3;
                break;
            case TrendFileFormat.LegacySoftwareExport:
                timestampColumns = 2;
                break;
            case TrendFileFormat.ExtendedFileFormat:
                timestampColumns = 1;
                break;
            default:
                throw new FileFormatException("The file format of this trend recording is not known. Cannot process header.");
        }

        // The maximum header entries found - timestamp columns = trend value headers
        int dataHeaderColumns = headers.Max(x => x.Count) - timestampColumns;
        // Sized from the longest header row, so any cell index from timestampColumns up to the end
        // of any header row maps to a valid position. Example: Ltc32000 with a 5-cell row gives 2
        // data headers for columns 3 and 4.
        var dataHeaders = Enumerable.Range(1, dataHeaderColumns).Select(x => new HeaderData()).ToList();

        for (int i = timestampColumns; i < headers[0].Count; i++)
        {
            string caption = headers[0][i];
            dataHeaders[i - timestampColumns].Caption = caption;

            if (string.IsNullOrWhiteSpace(caption))
            {
                // Converts the 0-based index to a 1-based spreadsheet letter for the message, for
                // example i = 0 gives "A".
                string columnLabel = IntToExcelColumn(i + 1);
                _logger.Warn($"[{nameof(TrendCsvImporter)}.{nameof(ProcessDataHeaders)}] Trendline caption was empty for CSV-column {columnLabel} ({i + 1})");
            }
        }
        ProcessIdHeader(headers, timestampColumns, dataHeaders);
        ParseValueTypeHeader(headers, timestampColumns, dataHeaders);

        // Units are optional. Columns without a unit cell keep a null Unit, which
        // BuildValueDescriptor turns into an empty text.
        IReadOnlyList<string> unitRow = headers.FirstOrDefault(x => x.Count > 0 && x[0] == "Unit");
        if (unitRow != null && unitRow.Count > 0)
            for (int i = timestampColumns; i < unitRow.Count; i++)
            {
                dataHeaders[i - timestampColumns].Unit = unitRow[i];
            }

        // Maps the current ValueType labels. StrKey and StrVal both map to IntStringPair. An
        // unknown label returns false, and the caller then leaves the header's type untouched.
        static bool TryParseTypeHeaderValue(in string str, out ITrendLine.Type type)
        {
            switch (str)
            {
                case "Numeric":
                    type = ITrendLine.Type.Numeric;
                    return true;
                case "Digital":
                    type = ITrendLine.Type.Digital;
                    return true;
                case "Boolean":
                    type = ITrendLine.Type.Boolean;
                    return true;
                case "StrKey":
                case "StrVal":
                    type = ITrendLine.Type.IntStringPair;
                    return true;
                default:
                    type = ITrendLine.Type.Numeric;
                    return false;
            }
        }

        // Maps the older Category labels to Numeric or Digital only. No string type can come from
        // this path.
        static bool TryParseTypeHeaderValueObsolete(in string str, out ITrendLine.Type type)
        {
            switch (str)
            {
                case "CurrentValues":
                case "AnalogOut":
                case "Parameter":
                case "State":
                    type = ITrendLine.Type.Numeric;
                    return true;
                case "DigitalIn":
                case "DigitalOut":
                case "DigitalManualOperation":
                    type = ITrendLine.Type.Digital;
                    return true;
                default:
                    type = ITrendLine.Type.Numeric;
                    return false;
            }
        }
        void ParseValueTypeHeader(IReadOnlyList<IReadOnlyList<string>> headers2, int dataHeaderStartColumnIndex, List<HeaderData> dataHeaders2)
        {
            IReadOnlyList<string> valueTypeRow = headers2.FirstOrDefault(x => x.Count > 0 && x[0] == "ValueType");
            // The else below belongs to this if, because the for loop is its only statement. The
            // Category row is consulted only when there is no ValueType row.
            if (valueTypeRow != null && valueTypeRow.Count > 0) // Newer format includes ValueType; Category is obsolete
            for (int i = dataHeaderStartColumnIndex; i < valueTypeRow.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(valueTypeRow[i]))
                {
                    _logger.Warn($"Empty value type in header");
                    continue;
                }

                string headerValue = valueTypeRow[i];
                // When parsing fails the ValueType is not assigned and keeps the HeaderData
                // default.
                if (TryParseTypeHeaderValue(headerValue, out ITrendLine.Type type))
                {
                    dataHeaders2[i - dataHeaderStartColumnIndex].ValueType = type;
                    continue;
                }

                _logger.Error($"Failed to parse header type '{valueTypeRow[i]}'");
            }
            else
            { // ---------- Legacy behavior ----------
                var categoryRow = headers2.FirstOrDefault(x => x.Count > 0 && x[0] == "Category"); // Obsolete
                if (categoryRow != null && categoryRow.Count > 0)
                    for (int i = dataHeaderStartColumnIndex; i < categoryRow.Count; i++)
                    {
                        if (string.IsNullOrWhiteSpace(categoryRow[i]))
                        {
                            _logger.Warn($"Empty value type in header");
                            continue;
                        }

                        string legacyHeader = categoryRow[i];
                        if (TryParseTypeHeaderValueObsolete(legacyHeader, out ITrendLine.Type typeObsolete))
                        {
                            dataHeaders2[i - dataHeaderStartColumnIndex].ValueType = typeObsolete;
                            continue;
                        }

                        _logger.Error($"Failed to parse header type '{categoryRow[i]}'");
                    }
                else
                    dataHeaders2.ForEach(x => x.ValueType = ITrendLine.Type.Numeric);
            }
        }

        // Fills in the IDs and _columnToIdLookupTable. Without an ID row the columns get "id_1",
        // "id_2" and so on, in data-header order, each keyed at its CSV column index.
        void ProcessIdHeader(IReadOnlyList<IReadOnlyList<string>> headers1, int dataHeaderStartColumnIndex1, List<HeaderData> dataHeaders1)
        {
            IReadOnlyList<string> idRow = headers1.FirstOrDefault(x => x.Count > 0 && x[0] == "ID");
            if (idRow != null && idRow.Count > 0)
                for (int i = dataHeaderStartColumnIndex1; i < idRow.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(idRow[i]))
                    {
                        _logger.Warn("Empty ID in header");
                        // Generated IDs use the current Unix milliseconds. The 5 ms sleep below
                        // makes the next generated ID come from a later clock reading.
                        string generatedId = "gen_" + DateTimeEx.CurrentUnixMs();
                        dataHeaders1[i - dataHeaderStartColumnIndex1].Id = generatedId;
                        _columnToIdLookupTable.Add(i, generatedId);
                        Thread.Sleep(5);
                    }
                    else
                    {
                        dataHeaders1[i - dataHeaderStartColumnIndex1].Id = idRow[i];
                        _columnToIdLookupTable.Add(i, idRow[i]);
                    }
                }
            else
                for (int i = 0; i < dataHeaders1.Count; i++)
                {
                    dataHeaders1[i].Id = $"id_{i + 1}";
                    _columnToIdLookupTable.Add(i + dataHeaderStartColumnIndex1, dataHeaders1[i].Id);
                }

            IEnumerable<string> ids = dataHeaders1.Select(x => x.Id);
            // Every ID must be registered with the DAO before any value or bulk entry refers to
            // it.
            _trendDao.EnsureIdMapping(ids);
        }

        _trendLines = new Dictionary<int, ITrendLine>();
        var cacheKey = new CacheKey(_sourceId);
        // Build th ITrendLines and IValueDescriptors
        for (int i = 0; i < dataHeaders.Count; i++)
        {
            // i counts data headers, and i + timestampColumns is the CSV column. After a string
            // header, i++ skips its companion column, so no trend line is created for it.
            HeaderData header = dataHeaders[i];
            IValueDescriptor valueDescriptor = BuildValueDescriptor(header);
            _trendLines[i + timestampColumns] = new TrendLine(_sourceId, valueDescriptor, cacheKey){ColorIndex = i}; // align to the importer
            if (header.ValueType == ITrendLine.Type.IntStringPair || header.ValueType == ITrendLine.Type.StringList)
                i++; // Strings have 2 CSV columns
        }
    }

    /// <summary>
    /// A header type without a matching case is logged and gives a null descriptor.
    /// CreateDefaultComponent skips such trend lines when building components.
    /// </summary>
    private static IValueDescriptor BuildValueDescriptor(HeaderData headerData)
    {
        
        var name = new ConstantTextId(headerData.Caption ?? string.Empty, false, false);
        var unit = new ConstantTextId(headerData.Unit ?? string.Empty, false, false);
        
        switch (headerData.ValueType)
        {
            case ITrendLine.Type.Digital:
                return new DigitalValueDescriptor(headerData.Id, name, unit);
            case ITrendLine.Type.Boolean:
                return new BooleanValueDescriptor(headerData.Id, name, unit);
            case ITrendLine.Type.StringList:
            case ITrendLine.Type.IntStringPair:
                return new IntStringPairValueDescriptor(headerData.Id, name, unit);
            case ITrendLine.Type.Numeric:
                return new FloatValueDescriptor(headerData.Id, name, unit);
        }

        Logger.Default()
            .Error($"[{nameof(TrendCsvImporter)}.{nameof(BuildValueDescriptor)}] {headerData.ValueType} not implemented ({headerData.Caption})");
        return null;
    }


    /// <summary>
    /// Processes a CSV data row and stores its values.
    /// </summary>
    private void ProcessRow(IReadOnlyList<string> row)
    {
        // Timestamp first
        DateTime timestamp;
        // The first cell is trimmed. Other cells, such as the Ltc32000 time cell and the
        // milliseconds cell, are used as they are.
        string timestampString = row[0].Trim();
        switch (_format)
        {
            case TrendFileFormat.Sps4000:
            {
                timestamp = DateTime.ParseExact(timestampString, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                break;
            }
            case TrendFileFormat.Sps4000WithMilliseconds:
            {
                timestamp = DateTime.ParseExact(timestampString, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                string millisecondsString = row[1];
                if (!string.IsNullOrEmpty(millisecondsString) && (millisecondsString != "0"))
                {
                    // Example: "09:30:32" with a milliseconds cell of "250" becomes 09:30:32.250.
                    // A non-integer cell throws FormatException, which aborts the import as
                    // InvalidFileFormat.
                    timestamp = timestamp.AddMilliseconds(int.Parse(millisecondsString, NumberStyles.Integer, CultureInfo.InvariantCulture));
                }

                break;
            }
            case TrendFileFormat.Ltc32000:
            {
                // The date and time cells are joined with a space, so "19.11.24" and "09:30:32"
                // parse against the two-digit-year format.
                timestamp = DateTime.ParseExact($"{timestampString} {row[1]}", _possibleLtc3200TimestampFormats,
                    CultureInfo.InvariantCulture, DateTimeStyles.None);
                break;
            }
            case TrendFileFormat.LegacySoftwareExport:
            {
                timestamp = DateTime.ParseExact(timestampString, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                break;
            }
            case TrendFileFormat.ExtendedFileFormat:
            {
                timestamp = DateTime.ParseExact(timestampString.Substring(0,"dd.MM.yyyy HH:mm:ss".Length) ?? "", "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                // At least two characters must follow the date-time before milliseconds are read.
                // A single trailing character is ignored. Example: ".123" becomes "123", which
                // adds 123 ms.
                if (timestampString.Length > "dd.MM.yyyy HH:mm:ss".Length + 1)
                {
                    string millsecsPart = timestampString["dd.MM.yyyy HH:mm:ss".Length..];
                    millsecsPart = millsecsPart.StartsWith('.') || millsecsPart.StartsWith(':')
                        ? millsecsPart[1..]
                        : millsecsPart;

                    if (millsecsPart.Length > 0 && millsecsPart != "0")
                    {
                        timestamp = timestamp.AddMilliseconds(int.Parse(
                            millsecsPart, NumberStyles.Integer, CultureInfo.InvariantCulture));
                    }
                }

                break;
            }
            default:
                throw new FileFormatException("Unknown file format. Cant process timestamp");
        }

        // Save the very first row timestamp
        if (_firstRowTimestamp == DateTime.UnixEpoch)
            _firstRowTimestamp = timestamp;

        // All comparisons and stored values from here on use Unix milliseconds.
        long timestampMs = DateTimeEx.ToUnixMs(timestamp);

        // Event detection timestampMs, Event, messageId, message
        if (row.Count > 1 && row[1] == "#")
        {
            // Event rows return before the pending flush and before _lastRowTimestamp is updated,
            // so they do not split value groups.
            ProcessEvent(timestampMs, row.Skip(2).ToList());
            UpdateProgress(_processedLines++);
            return;
        }

        // A new timestamp flushes the changes pending for the previous one. This must happen
        // before _lastRowTimestamp is overwritten at the end, because AddCachedEntry writes at
        // that previous timestamp.
        if (_lastRowTimestamp != timestampMs)
        {
            AddCachedEntry();
        }

        int dataColStart;
        switch (_format)
        {
            case TrendFileFormat.Sps4000:
            case TrendFileFormat.ExtendedFileFormat:
            {
                // Ignore the date and time columns, start with second data header value
                dataColStart = 1;
                break;
            }
            case TrendFileFormat.Sps4000WithMilliseconds:
            case TrendFileFormat.LegacySoftwareExport:
            {
                // Ignore the date, time and milliseconds columns, start with third data header value
                dataColStart = 2;
                break;
            }
            case TrendFileFormat.Ltc32000:
            {
                // Ignore the date, time and milliseconds columns, start with fourth data header value
                dataColStart = 3;
                break;
            }
            default:
                throw new FileFormatException(
                    "The file format of this trend recording is not known. Cannot process header.");
        }

        bool logWarnNoIntermediateChangeEntries = false;
        bool columnParseIsInvalid = false;
        // Import trend values to cache entry
        for (int i = dataColStart; i < row.Count; i++)
        {
            // StringValues (they are so far IntStringPairValueDescriptor) take -two- importable columns
            if (columnParseIsInvalid)
            {
                // Skips the companion column of a string value, which was already read as
                // stringValueString.
                columnParseIsInvalid = false;
                continue;
            }

            // Cells beyond the columns known from the headers have no ID and are logged and
            // skipped on every row.
            if (!_columnToIdLookupTable.TryGetValue(i, out string trendValueId))
            {
                _logger.Error($"Tried to process a trend value without a known ID. Cannot assign value. Column Index={i}");
                continue;
            }

            bool isStringValue =  _trendLines.TryGetValue(i, out ITrendLine trendline) && trendline.IsStringValue;
            string trendValueString = row[i]; // Numeric value

            // If it is a StringValue or an IntStringPairValue typed column, take the next column too
            string stringValueString = string.Empty;
            // When the companion cell is missing at the end of the row, the string part stays
            // empty and no column is skipped.
            if (isStringValue && i + 1 < row.Count)
            {
                stringValueString = row[i + 1];
                columnParseIsInvalid = true;
            }

            float trendValue;
            if (string.IsNullOrEmpty(trendValueString)
                || !float.TryParse(trendValueString, NumberStyles.Float, _valueProcessingCulture, out trendValue))
            {
                // Only columns that parsed at least once log warnings. A column that has never
                // parsed is marked false the first time and skipped silently after that, until one
                // of its cells parses.
                if (_parsedColumnsInfo.TryGetValue(i, out bool wasParsed))
                {
                    if (!wasParsed || _invalidLoggedCellValuesCount >= MAX_INVALID_LOGGED_CELL_VALUES)
                        continue;
                    
                    _logger.Warn($"[{nameof(TrendCsvImporter)}] Could not parse '{trendValueString}' while importing trend.");
                    _invalidLoggedCellValuesCount++;

                    // Example: the 500th warning raises the count to 500, this check fails, and
                    // the single "disabling" message is logged. From then on the early continue
                    // above applies.
                    if (_invalidLoggedCellValuesCount < MAX_INVALID_LOGGED_CELL_VALUES)
                        continue;
                    
                    _logger.Warn($"[{nameof(TrendCsvImporter)}] Disabling logging of invalid CSV cell values to avoid spamming the log files.");
                }
                else
                {
                    // either a string value or nop value -> mark column as processed
                    _parsedColumnsInfo[i] = false;
                }

                continue;
            }

            // mark that this column was successfully parsed once
            _parsedColumnsInfo[i] = true;

            // Check if the value has changed a little bit
            bool lastValueExists = _lastTrendValues.TryGetValue(i, out TrendValue lastValue);
            // Values count as changed only when they differ by more than FLOAT_COMPARE_TOLERANCE.
            // An unchanged value is still stored again once INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR
            // has passed since its stored timestamp.
            bool valueChanged = lastValueExists && (Math.Abs(lastValue.Value - trendValue) > FLOAT_COMPARE_TOLERANCE);
            bool insertIntermediateValue = lastValueExists && !valueChanged
                                                           && TimeSpan.FromMilliseconds((timestampMs - lastValue.TimeStampMs)) >= ImportExportDefinitions.INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR;
            // For string columns with the same number, a different text part still counts as a
            // change. When there is no previous value, lastValue is null and the pattern does not
            // match.
            if (!valueChanged && isStringValue && lastValue is TrendStringValue lastStringValue)
            {
                valueChanged = lastStringValue.StringValue != stringValueString;
            }

            if (!lastValueExists || valueChanged || insertIntermediateValue)
            {
                // The stored value carries this row's timestamp. Whether it is written, and at
                // which timestamp, is decided later by AddCachedEntry.
                var currTrendValue = isStringValue
                    ? new TrendStringValue(trendValueId, trendValue, timestampMs, stringValueString)
                    : new TrendValue(trendValueId, trendValue, timestampMs);
                var trendLineValue = new TrendLineValue(currTrendValue);

                // Statistics are updated as soon as a change is accepted, before the
                // same-timestamp check below.
                if (_statistics.TryGetValue(i, out TrendValueStatisticItemUpdatable statistics))
                {
                    statistics.Update(trendLineValue);
                }
                else
                {
                    statistics = new TrendValueStatisticItemUpdatable(trendValueId, trendLineValue);
                    _statistics.Add(i, statistics);
                }

                // A second change for the same column at the same timestamp removes the pending
                // one. With 0 at t, then 1 and 0 again at t+1, nothing is written for t+1, and
                // _lastTrendValues goes back to the last stored value.
                if (_lastRowTimestamp == timestampMs && _tempValueChanges.Remove(i))
                {
                    // If we already have a value change to this timestamp it means the value did not changed, but was set multiple times (0-1-0)
                    // Notify about this issue and drop this value change cache
                    logWarnNoIntermediateChangeEntries = true;
                    // Rolls the change detector back so the next row compares against what was
                    // last flushed, or treats the column as new when nothing was flushed yet.
                    if (_beforeChangesCache.TryGetValue(i, out TrendValue storedValue))
                        _lastTrendValues[i] = storedValue;
                    else
                        _lastTrendValues.Remove(i);
                }
                else
                {
                    // Now save the possible trend value to the temporary values cache. Will be added, if changed.
                    _tempValueChanges[i] = currTrendValue;
                    // Keeping _lastTrendValues in step with the pending value lets the next row at
                    // a new timestamp compare against it.
                    _lastTrendValues[i] = currTrendValue;
                }
            }
        }

        if (logWarnNoIntermediateChangeEntries)
        {
            _logger.Warn(
                $"Found row with same timestamp ({(DateTimeEx.FromUnixMs(ref timestampMs))}) again, but with different " +
                $"values. Some value changes get lost.");
        }

        UpdateProgress(_processedLines++);

        // No statistics update here, as I think this would be too much to read (and write), as we assume most values don't change.
        _lastRowTimestamp = timestampMs;
    }

    /// <summary>
    /// Reads raw lines instead of CSV entries until the end marker, skipping any begin marker
    /// (case-insensitive). The lines are concatenated without separators and parsed as XML. An
    /// empty block gives null, and any failure is logged and also gives null, so a bad config block
    /// never fails the import.
    /// </summary>
    private TrendTabConfiguration TryReadTrendConfiguration(ICsvFileImporter csvFileImporter)
    {
        try
        {
            var configXml = new StringBuilder();
            string line;
            while ((line = csvFileImporter.NextLine()) != null)
            {
                if ("------BEGIN TREND CONFIG------".Equals(line, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if ("------END TREND CONFIG------".Equals(line, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                configXml.Append(line);
            }

            if (configXml.Length == 0)
            {
                return null;
            }

            return TrendConfigurationUtil.FromXDocument(XDocument.Parse(configXml.ToString()), out _, true);
        }
        catch (Exception e)
        {
            _logger.Error("Failed to parse embedded trend configuration.", e);
            return null;
        }
    }

    /// <summary>
    /// Adds the currently cached entries into the cache.
    /// </summary>
    private void AddCachedEntry()
    {
        // If we have values in the store, spin it up to the cache.
        // Logic is, that if the value changes at a new timestamp (The next one) we use the OLD values with the new timestamp to get some sort of horizontal lines
        // Reasoning is, this is not absolutely correct, but otherwise the trend would lag behind by the time difference of the two timestamps. This could be about 2 seconds in the legacy controllers.
        if (_tempValueChanges.IsNotEmpty())
        {
            // The first flush of an import has no earlier timestamp, so no hold values are
            // written.
            if (_lastRowTimestamp != long.MinValue)
            {
                _beforeChangesWriteCache.Clear(); // Clear the cache at first
                foreach ((int key, TrendValue currTrendValue) in _tempValueChanges)
                {
                    // Writes the old value again at the previous row timestamp when it was stored
                    // earlier and differs from the new value. Example: 5 stored at 1000, 5
                    // unchanged at 2000, 7 at 3000 gives entries 1000:{5}, 2000:{5}, 3000:{7}, so
                    // the line stays flat until 2000 and then steps.
                    if (_beforeChangesCache.TryGetValue(key, out TrendValue previousValue)
                        && previousValue.TimeStampMs != _beforeChangesTimestamp
                        && Math.Abs(previousValue.Value - currTrendValue.Value) >= FLOAT_COMPARE_TOLERANCE)
                    {
                        TrendValue beforeTrendValue = previousValue is TrendStringValue stringValue
                            ? new TrendStringValue(currTrendValue.Id, previousValue.Value, _beforeChangesTimestamp, stringValue.StringValue)
                            : new TrendValue(currTrendValue.Id, previousValue.Value, _beforeChangesTimestamp);
                        _beforeChangesWriteCache.Add(beforeTrendValue);
                    }
                }

                if (_beforeChangesWriteCache.Count > 0)
                {
                    // Merges into the newest cached entry when it already has that timestamp.
                    // Otherwise a separate entry is added before the one holding the changes.
                    if (_importCache.Count > 0 && _importCache[^1].Timestamp == _beforeChangesTimestamp)
                    {
                        _importCache[^1].Merge(_beforeChangesWriteCache);
                    }
                    else
                    {
                        // Insert one entry before, if not already there or if at least one value had changed.
                        _importCache.Add(new TrendValuesEntry(_beforeChangesTimestamp,
                            _beforeChangesWriteCache.ToList()));
                    }
                }
            }

            // add the last entry into the targeted cache
            var before = new TrendValuesEntry(_lastRowTimestamp, _tempValueChanges.Values.ToList());
            // Pending changes are written at _lastRowTimestamp, the timestamp of the rows they
            // came from.
            if (before.Values.Count > 0)
            {
                _importCache.Add(before);
            }

            // copy current values into the last change cache
            foreach ((int key, TrendValue trendValue) in _tempValueChanges)
            {
                // These become the reference values for the next flush's hold check.
                _beforeChangesCache[key] = trendValue;
            }

            // "clear"/reset this cache
            _tempValueChanges.Clear();
        }
        else if (_lastRowTimestamp != long.MinValue)
        {
            // No new values, but update last value cache timestamp
            _trendDao.UpdateEndTimeStampIfNewer(DateTimeEx.FromUnixMs(ref _lastRowTimestamp));
        }

        // Runs on every call, so the next flush places its hold values at the timestamp of the
        // group just handled.
        _beforeChangesTimestamp = _lastRowTimestamp;
    }

    /// <summary>
    /// Moves each statistic's end to the given time without adding a value. The timestamp is
    /// converted from Unix milliseconds first.
    /// </summary>
    private void UpdateStatisticsLastTimestamp(long lastTimestamp)
    {
        var lastTimestampDateTime = DateTimeEx.FromUnixMs(ref lastTimestamp);
        foreach ((int _, TrendValueStatisticItemUpdatable value) in _statistics)
        {
            value.UpdateNoChange(lastTimestampDateTime);
        }
    }

    /// <summary>
    /// Adds a single value of each timestamp to make sure at least one data entry has a value for each ID.
    /// </summary>
    private void AddLastEntryWithAllValues()
    {
        // First remove the last entry, if it was created by a trend value itself
        if (_importCache.Count > 0 && _importCache[^1].Timestamp == _lastRowTimestamp)
        {
            // Removes an entry at the final timestamp, because the entry added below already holds
            // those values together with every other column's latest value.
            _importCache.RemoveAt(_importCache.Count - 1);
        }

        var values = new List<TrendValue>();
        foreach ((_, TrendValue trendValue) in _lastTrendValues)
        {
            TrendValue v = trendValue is TrendStringValue stringValue
                ? new TrendStringValue(trendValue.Id, trendValue.Value, _lastRowTimestamp, stringValue.StringValue)
                : new TrendValue(trendValue.Id, trendValue.Value, _lastRowTimestamp);
            values.Add(v);
        }

        var entry = new TrendValuesEntry(_lastRowTimestamp, values);
        _importCache.Add(entry);
    }

    /// <summary>
    /// Processes an event and adds it to the database.
    /// </summary>
    private void ProcessEvent(long timestamp, IReadOnlyList<string> row)
    {
        // row holds only the cells after the "#" marker: first the kind, then its details.
        if (row.Count < 2)
        {
            _logger.Error($"Invalid event row format: {string.Join<string>(';', row)}");
            return;
        }

        (bool isTypeMatched, string typeMatch) = row[0].EqualsAnyGetMatch("Info", "Warn", "Alarm", "Error");
        // Is this an error?
        if (isTypeMatched)
        {
            // Error-type events need four cells: type, event (Arrived, Ack or Resolved), numeric
            // ID and description. Any other event word is ignored without logging.
            if (row.Count < 4)
            {
                _logger.Error($"Invalid event row format: {string.Join<string>(';', row)}");
                return;
            }

            TrendErrorEntry.ErrorType type;
            if (typeMatch == "Info")
            {
                type = TrendErrorEntry.ErrorType.Info;
            }
            else if (typeMatch == "Warn")
            {
                type = TrendErrorEntry.ErrorType.Warning;
            }
            else if (typeMatch == "Error")
            {
                type = TrendErrorEntry.ErrorType.Error;
            }
            else if (typeMatch == "Alarm")
            {
                type = TrendErrorEntry.ErrorType.Alarm;
            }
            else
            {
                return;
            }

            TrendErrorEntry.ErrorEvent evt;
            if (row[1] == "Arrived")
            {
                evt = TrendErrorEntry.ErrorEvent.Arrived;
            }
            else if (row[1] == "Ack")
            {
                evt = TrendErrorEntry.ErrorEvent.Acknowledged;
            }
            else if (row[1] == "Resolved")
            {
                evt = TrendErrorEntry.ErrorEvent.Resolved;
            }
            else
            {
                return;
            }

            // int.Parse throws FormatException for a non-numeric ID, which aborts the whole import
            // as InvalidFileFormat.
            _trendDao.AddBoilerErrorEntry(new TrendErrorEntry
            {
                Type = type,
                Event = evt,
                ErrorId = int.Parse(row[2], CultureInfo.InvariantCulture),
                Description = row[3],
                Timestamp = timestamp
            });
        }

        // Of the "Event" rows, only ConnectionLost is stored, as a FrameLost connection event.
        // Other event names are ignored.
        if (row[0] == "Event")
        {
            if (row.Count < 2)
            {
                _logger.Error($"Invalid event row format: {string.Join<string>(';', row)}");
                return;
            }

            if (row[1] == "ConnectionLost")
            {
                _trendDao.AddConnectionEventEntry(new TrendConnectionEvent
                {
                    Timestamp = timestamp, Event = TrendConnectionEvent.ConnectionEvent.FrameLost
                });
            }
        }
    }

    /// <summary>
    /// Does nothing when the DAO was never created. Otherwise it sets the DAO to delete its
    /// database file on dispose, disposes it and clears the field. Cleanup errors are logged and
    /// not thrown.
    /// </summary>
    private void CleanupInErrorCase()
    {
        // Stop the database here and delete the file
        try
        {
            if (_trendDao == null)
            {
                return;
            }

            _trendDao.DeleteOnDispose = true;
            _trendDao.Dispose();
            _trendDao = null;
        }
        catch (Exception e)
        {
            _logger.Error("An exception occurred during cleanup of trend import.", e);
        }
    }
    
    
    
    

    /// <summary>
    /// Creates the importer DataSourceInfo object based on the file header.
    /// </summary>
    /// <param name="fileHeader">the file header.</param>
    /// <returns>new instance of <see cref="ImportedDataSourceInfo" />.</returns>
    private ImportedDataSourceInfo CreateDataSourceInfo(FileHeader fileHeader)
    {
        // The UnixEpoch check stands for "no data row seen", so the current time is used in that
        // case. The import time is always DateTime.Now.
        DateTime creationTimestamp =
            _firstRowTimestamp == DateTime.UnixEpoch ? DateTime.Now : _firstRowTimestamp;

        return new ImportedDataSourceInfo(_sourceId, ImportedDataSourceInfo.Category.TrendRecording,
            DateTime.Now, creationTimestamp, ImportPath, fileHeader);
    }

    /// <summary>
    /// Creates a list of <see cref="Component"/>s from the given component JSON header values.
    /// </summary>
    private IReadOnlyList<Component> CreateComponents(IReadOnlyList<string> componentHeaders,
        IReadOnlyList<ITrendLine> trendLines)
    {
        // Without component headers, every trend line goes into one default component.
        if (componentHeaders == null || componentHeaders.Count == 0)
        {
            return new List<Component>(1){CreateDefaultComponent(trendLines)};
        }
        
        // A lookup from value ID to a descriptor that also carries its trend line. Trend lines
        // sharing an ID keep only the last one.
        var trendlineValueDescriptorPairs = new Dictionary<string, IValueDescriptor>();
        foreach (ITrendLine trendLine in trendLines)
        {
            var pair = new ValueDescriptorTrendLinePair(
                    trendLine.ValueDescriptor,
                    trendLine);
            
            trendlineValueDescriptorPairs[trendLine.ValueId] = pair;
        }
        
        // Menu nodes are created by CreateMenuValueDescriptor with a null trend line, so the
        // cleanup below skips them.
        var serializer = new Export.SimpleComponentsJsonSerializer(new CacheKey(_sourceId))
        {
            IgnoreEmptyMenus = true,
            MenuDescriptorFactory = CreateMenuValueDescriptor
        };
        
        var components = new List<Component>();
        // Blank headers are skipped. A header that fails to deserialize is logged and skipped
        // while the others are still used.
        foreach (string componentHeader in componentHeaders.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            try
            {
                Component newComponent = serializer.Deserialize(
                    componentHeader,
                    trendlineValueDescriptorPairs);
                if (newComponent != null)
                {
                    components.Add(newComponent);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"[{nameof(TrendCsvImporter)}.{nameof(CreateComponents)}] Failed to parse component JSON: {e.Message}", e);
            }
        }

        // Removes every trend line that a parsed component already shows.
        foreach (ITrendLine trendline in components.SelectMany(x => x.Values.Flatten())
                     .Select(x => (x as ValueDescriptorTrendLinePair)?.Trendline)
                     .SkipNull())
        {
            trendlineValueDescriptorPairs.Remove(trendline.ValueId);
        }
        
        // Trend lines left over are collected under an extra "UNDEFINED_COMPONENT" component, so
        // they stay visible.
        if (trendlineValueDescriptorPairs.Count > 0)
        {
            var remainingTrendlines = trendlineValueDescriptorPairs.Values
                .Select(x => ((ValueDescriptorTrendLinePair)x).Trendline)
                .SkipNull()
                .ToList();
            Component defaultComponent = CreateDefaultComponent(remainingTrendlines,
                new AppResourceTextId("UNDEFINED_COMPONENT"));
            components.Add(defaultComponent);
        }

        return components;
    }

    /// <summary>
    /// Builds a component with the fixed ID "system" and, unless a caption is given, the
    /// "TXT_BOILER_PLANT" caption. Trend lines without a value descriptor are logged and left out.
    /// </summary>
    private Component CreateDefaultComponent(IReadOnlyList<ITrendLine> trendlines,
        ITextId captionTextId = null)
    {
        captionTextId ??= new AppResourceTextId("TXT_BOILER_PLANT");
        var defaultComponent = new Component("system", ComponentType.Run, -1, captionTextId);

        foreach (ITrendLine trendLine in trendlines)
        {
            if (trendLine.ValueDescriptor == null)
            {
                Logger.Default()
                    .Error(
                        $"[{nameof(TrendCsvImporter)}.{nameof(CreateDefaultComponent)}] Value descriptor was null for {trendLine.ValueId}.");
                continue;
            }

            var pair = new ValueDescriptorTrendLinePair(
                trendLine.ValueDescriptor,
                trendLine);
            defaultComponent.Values.AddChild(pair);
        }

        return defaultComponent;
    }

    /// <summary>
    /// Wraps a simple menu descriptor with no trend line, so menu nodes can sit in the component
    /// tree next to trend line pairs.
    /// </summary>
    private static IValueDescriptor CreateMenuValueDescriptor(ITextId caption)
    {
        return new ValueDescriptorTrendLinePair(ValueDescriptorUtils.CreateSimpleMenu(caption), null);
    }
    
    /// <summary>
    /// Bijective base-26 spreadsheet label for a 1-based index: 1 gives "A", 26 gives "Z", 27 gives
    /// "AA". For 28: 27 gives 'B' and leaves 1, which gives 'A', so "AB". Zero or negative input
    /// gives an empty string.
    /// </summary>
    private static string IntToExcelColumn(int n)
    {
        string chars = string.Empty;
        while (n > 0)
        {
            n--;
            char c = (char)((n % 26) + 65);
            chars = c + chars;
            n /= 26;
        }

        return chars;
    }
    
    /// <summary>
    /// Column metadata collected from the header rows for one value column. Any field with no
    /// matching header cell keeps its default.
    /// </summary>
    private class HeaderData
    {
        public string Id { get; set; }
        public ITrendLine.Type ValueType { get; set; }
        public string Unit { get;  set; }
        public string Caption { get; set; }
    }

    /// <summary>
    /// The values match the cases handled in ProcessDataHeaders and ProcessRow. Unknown (0) is the
    /// default value of _format, which is what keeps the detection loop running.
    /// </summary>
    private enum TrendFileFormat
    {
        Unknown = 0,
        Sps4000 = 1,
        Sps4000WithMilliseconds = 2,
        Ltc32000 = 3,
        LegacySoftwareExport = 4,
        ExtendedFileFormat = 5
    }
}
