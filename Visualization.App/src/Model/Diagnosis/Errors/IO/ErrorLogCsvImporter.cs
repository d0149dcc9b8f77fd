/*
 * Reads an error log CSV into ErrorEntry objects and wraps them, with data source info and the
 * file header, in an ErrorLogsImportResult. Parse opens a ChecksummingCsvImporter and lets
 * CsvHeaderUtil read the header first. ParseErrorEntries then pulls the remaining rows one at a
 * time from the same importer. Each row goes to ParseErrorEntry, which picks a layout by column
 * count: six columns for the plain layout, or eight or more for the SPS layout. Rows without a
 * valid timestamp, header rows included, are dropped, and short follow-up rows are folded into the
 * previous entry's message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using log4net;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Csv;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Logging;

namespace Visualization.App.Model.Diagnosis.Errors.IO
{
    /// <summary>
    /// The only field is the logger, so one instance can run Parse repeatedly; each call creates
    /// its own importer and disposes it on return.
    /// </summary>
    internal class ErrorLogCsvImporter : IErrorLogImporter
    {
        #region Constants

        /// <summary>
        /// Column count of the plain layout, read in this order: timestamp, code, severity, state,
        /// group, message.
        /// </summary>
        private const int HEADER_COLUMN_COUNT = 6;
        /// <summary>
        /// The SPS layout is accepted from one less than this, eight columns, because index 7 is
        /// the last fixed field read and index 8 onward is an optional message.
        /// </summary>
        private const int HEADER_COLUMN_COUNT_SPS_FORMAT = 9;

        #endregion

        #region Fields

        private readonly ILog _logger = Logger.Default();

        #endregion

        public ErrorLogsImportResult Parse(string filePath)
        {
            _logger.Info($"[{nameof(ErrorLogCsvImporter)}.{nameof(Parse)}]");
            // A null or empty path returns an InvalidPath error result without opening anything;
            // exceptions raised while opening or reading are not caught here and reach the caller.
            if (string.IsNullOrEmpty(filePath))
            {
                _logger.Warn("No filePath given.");
                return ErrorLogsImportResult.FromError(ImportResultCode.InvalidPath, null);
            }
            var csvConfig = new CsvFileImporter.Configuration
            {
                DoCheckForQuotedValues = true
            };
            using (var importer = new ChecksummingCsvImporter(filePath, csvConfig))
            {
                // Header parsing runs on the same importer before ParseErrorEntries, so the two
                // share one read position. The header may be null, and the import still succeeds.
                var header = CsvHeaderUtil.ParseCsvHeader(importer, out var readEntryCount);
                var errorEntries = ParseErrorEntries(importer);
                if (header != null)
                {
                    // The validation result is copied only after every row has been read through
                    // the importer.
                    header.FileValidationResult = importer.FileValidationResult;
                }

                // Success is returned even when no row parsed; the entry list is then empty.
                return ErrorLogsImportResult.FromSuccess(CreateDataSourceInfo(filePath, header), errorEntries);
            }
        }

        #region Private members

        /// <summary>
        /// Returns null for rows that cannot become an entry: a header or unparsable timestamp, or
        /// any column count other than six or at least eight.
        /// </summary>
        private ErrorEntry ParseErrorEntry(IReadOnlyCollection<string> entry, Separator usedSeparator)
        {
            var entries = entry.ToList();
            DateTime timestamp;
            int code;
            Communication.Common.Api.Requests.Errors.Severity severity;
            ErrorEntryState state;
            Communication.Common.Api.Requests.Errors.ErrorGroup group;
            string message;
            if (entries.Count == HEADER_COLUMN_COUNT)
            {
                // ParseDateTime returns DateTime.MinValue both for a repeated 'Timestamp' header
                // cell and for an unparsable value, so either case drops the row here.
                timestamp = ParseDateTime(entries[0]);
                if (timestamp == DateTime.MinValue)
                {
                    return null;
                }
                // A bad code does not drop the row; ParseErrorCode logs it and yields 0.
                code = ParseErrorCode(entries[1]);
                severity = ImportExportDefinitions.SeverityFromString(entries[2]);
                state = ImportExportDefinitions.StateFromString(entries[3]);
                group = ImportExportDefinitions.GroupFromString(entries[4]);
                message = entries[5]?.Trim() ?? string.Empty;
            }
            else if (entries.Count >= HEADER_COLUMN_COUNT_SPS_FORMAT - 1)
            {
                // In the SPS layout columns 1, 2, 5 and 6 are not read. The timestamp is column 0,
                // the code is column 3, severity is column 4 as an integer, and the state
                // transition is column 7.
                timestamp = ParseDateTimeSpsFormat(entries[0]);
                if (timestamp == DateTime.MinValue)
                {
                    return null;
                }
                code = ParseErrorCode(entries[3]);
                severity = ImportExportDefinitions.SeverityFromIntSpsFormat(entries[4]);
                state = ImportExportDefinitions.StateFromSpsChangeString(entries[7]);
                // This layout carries no group, so every SPS entry gets Unknown.
                group = Communication.Common.Api.Requests.Errors.ErrorGroup.Unknown;
                message = string.Empty;
                // Cells from index 8 on are joined with the separator's character value plus a
                // space, and blank cells are skipped. For example, cells 'Pump', '' and 'stalled'
                // with a semicolon separator give 'Pump; stalled', which rejoins message text that
                // had been split at the separator.
                for (var i = HEADER_COLUMN_COUNT_SPS_FORMAT - 1; i < entries.Count; i++)
                {
                    var next = entries[i];
                    if (!string.IsNullOrWhiteSpace(message) && !string.IsNullOrWhiteSpace(next))
                    {
                        message += $"{(char)usedSeparator} ";
                    }
                    if (!string.IsNullOrWhiteSpace(next))
                    {
                        message += next;
                    }
                }
            }
            else
            {
                return null;
            }

            if (timestamp == DateTime.MinValue)
            {
                return null;
            }

            return new ErrorEntry(timestamp, severity, state, code, group, message);
        }

        /// <summary>
        /// Reads rows until NextEntry returns null. After each parsed entry, the rows that follow
        /// with fewer than two cells are treated as continuation lines of its message.
        /// </summary>
        private IReadOnlyList<ErrorEntry> ParseErrorEntries(ICsvFileImporter importer)
        {
            var entries = new List<ErrorEntry>();
            IReadOnlyCollection<string> entry;
            while ((entry = importer.NextEntry()) != null)
            {
                var errorEntry = ParseErrorEntry(entry, importer.Separator);
                // A dropped row collects no continuation lines. Any short rows after it reach
                // ParseErrorEntry on the next pass and are rejected there by column count.
                if (errorEntry == null)
                {
                    continue;
                }
                // If PeekNextEntry returns null, the lifted comparison null < 2 is false and the
                // loop ends, so the end of the file stops it.
                while (importer.PeekNextEntry()?.Count < 2)
                {
                    var messageEntries = importer.NextEntry();
                    var message = string.Join(", ", messageEntries);
                    // Blank continuation rows are consumed but add nothing to the message.
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        errorEntry.Message = errorEntry.Message + Environment.NewLine + message;
                    }
                }
                entries.Add(errorEntry);
            }
            return entries;
        }

        /// <summary>
        /// A missing or non-numeric code is logged and yields 0, because int.TryParse sets its out
        /// value to zero on failure.
        /// </summary>
        private int ParseErrorCode(string errorCode)
        {
            if (!int.TryParse(errorCode?.Trim(), out var code))
            {
                _logger.Warn("Error while parsing error code " + errorCode);
            }
            return code;
        }

        private DateTime ParseDateTime(string timestamp)
        {
            var timestampString = timestamp?.Trim() ?? string.Empty;
            // The header caption is matched case-insensitively and returns MinValue without a
            // warning, so header rows are skipped quietly.
            if (ImportExportDefinitions.HEADER_COLUMN_TIMESTAMP.Equals(timestampString, StringComparison.OrdinalIgnoreCase))
            {
                return DateTime.MinValue;
            }
            if (TryParseTimestamp(timestampString, out var parsedTimestamp))
            {
                return parsedTimestamp;
            }
            _logger.Warn("Error while parsing timestamp " + timestamp);
            return DateTime.MinValue;
        }

        private DateTime ParseDateTimeSpsFormat(string timestamp)
        {
            var timestampString = timestamp?.Trim() ?? string.Empty;
            // Surrounding single or double quotes are removed and runs of three spaces become one.
            // For example, "05.03.2021   14:22:10" becomes 05.03.2021 14:22:10 before parsing.
            timestampString = timestampString.Trim('\'', '"').Replace("   ", " ");
            if (ImportExportDefinitions.HEADER_COLUMN_TIMESTAMP_SPS.Equals(timestampString, StringComparison.OrdinalIgnoreCase))
            {
                return DateTime.MinValue;
            }
            if (TryParseTimestamp(timestampString, out var parsedTimestamp))
            {
                return parsedTimestamp;
            }
            _logger.Warn("Error while parsing timestamp " + timestamp);
            return DateTime.MinValue;
        }

        /// <summary>
        /// First applies the fixed 19-character pattern to the start of the string and reads any
        /// tail as milliseconds. It falls back to DateTime.TryParse with the current culture only
        /// when that fails.
        /// </summary>
        private static bool TryParseTimestamp(string str, out DateTime timestamp)
        {
            if(str.Length >= ImportExportDefinitions.TIMESTAMP_FORMAT.Length)
            {
                string dateTime = str[..ImportExportDefinitions.TIMESTAMP_FORMAT.Length];
                string ms = null;
                // For '05.03.2021 14:22:10.123' (23 characters) the tail '.123' loses its dot and
                // becomes 123 ms. A string of exactly 20 characters has its last character
                // ignored.
                if (str.Length > (ImportExportDefinitions.TIMESTAMP_FORMAT.Length + 1))
                {
                    ms = str[dateTime.Length..];
                    ms = !ms.StartsWith(':') && !ms.StartsWith('.') ? ms : ms[1..];
                }
                // AssumeLocal marks the result as local time, since the text carries no zone.
                if (DateTime.TryParseExact(dateTime, ImportExportDefinitions.TIMESTAMP_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime result))
                {
                    // A tail that is not an integer is ignored, and the timestamp keeps whole
                    // seconds.
                    if(!string.IsNullOrEmpty(ms) && int.TryParse(ms, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ms1))
                    {
                        result = result.AddMilliseconds(ms1);
                    }
                    timestamp = result;
                    return true;
                }
            }
            // Reached when the string is shorter than 19 characters or its first 19 characters do
            // not match the pattern.
            if (DateTime.TryParse(str, out DateTime result2))
            {
                timestamp = result2;
                return true;
            }
            timestamp = DateTime.MinValue;
            return false;
        }

        private static ImportedDataSourceInfo CreateDataSourceInfo(string filePath, FileHeader fileHeader)
        {
            // Each import gets a fresh GUID as its id, so importing the same file twice gives two
            // separate data sources.
            var dataSourceUid = Guid.NewGuid().ToString();
            var lastModified = DateTime.MinValue;
            if (lastModified == DateTime.MinValue)
            {
                // Any exception while reading the write time is swallowed; lastModified then stays
                // MinValue and falls back to DateTime.Now below.
                try
                {
                    lastModified = File.GetLastWriteTime(filePath);
                }
                catch (Exception)
                {
                    // Ignored
                }
            }
            if (lastModified == DateTime.MinValue)
            {
                lastModified = DateTime.Now;
            }

            // The import time is DateTime.Now at creation, kept separate from the file's
            // modification time.
            return new ImportedDataSourceInfo(dataSourceUid,
                ImportedDataSourceInfo.Category.ErrorLog,
                DateTime.Now,
                lastModified,
                filePath, fileHeader
            );
        }

        #endregion
    }
}
