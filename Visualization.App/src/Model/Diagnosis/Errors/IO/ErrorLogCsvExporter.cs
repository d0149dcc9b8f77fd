/*
 * Writes a list of error entries to a semicolon-separated CSV file on a long-running background
 * task and returns the outcome as an ExportResult. ExportAsync picks the text encoding from the
 * controller type in the metadata and stores it in an instance field that Export then reads, so
 * one instance should not run two exports at once. The file is written in a fixed order: the
 * shared file header tagged as an error log of version 1, then the column header row, then one row
 * per entry. All of it goes through a checksumming exporter whose mode comes from the settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Settings;
using Common.Util;
using log4net;
using Logging;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Csv;

namespace Visualization.App.Model.Diagnosis.Errors.IO;

internal class ErrorLogCsvExporter
{
    /// <summary>
    /// Raised with 0 when an export begins.
    /// </summary>
    public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;

    private const int FILE_VERSION = 1;

    private static readonly Encoding DEFAULT_ENCODING = Encoding.GetEncoding("ISO-8859-1");
    private readonly ILog _logger = Logger.Default();


    private Encoding _encoding = DEFAULT_ENCODING;
    /// <summary>
    /// One six-slot array is reused for every row, so each Write call must finish with the row
    /// before the next entry overwrites it.
    /// </summary>
    private string[] _rowBuffer;

    public class ExportSettings
    {
        public string Path { get; set; }
        public ChecksummingCsvExporter.ChecksumMode ChecksumMode { get; set; } = ChecksummingCsvExporter.ChecksumMode.Append;
    }

    /// <summary>
    /// Returns at once while the export runs on a dedicated thread. Exceptions thrown while writing
    /// come back as a failed ExportResult rather than a faulted task. A null metaData falls back to
    /// ISO-8859-1.
    /// </summary>
    public Task<ExportResult> ExportAsync(ExportSettings settings, IReadOnlyList<ErrorEntry> entries, FileHeader metaData, bool overrideIfExists = true)
    {
        return Task.Factory.StartNew(() =>
        {
            // B3 controllers get UTF-8; all others use ISO-8859-1. The field is set again on
            // every export.
            if (metaData?.ControllerType == BoilerControllerType.B3)
            {
                _encoding = Encoding.UTF8;
            }
            else
            {
                _encoding = DEFAULT_ENCODING;
            }
            return Export(settings, entries, metaData, overrideIfExists);

        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private ExportResult Export(ExportSettings settings, IReadOnlyList<ErrorEntry> entries, FileHeader metaData, bool overrideIfExists)
    {
        OnProgressChanged?.Invoke(this, new ProgressChangedEventArgs(0));

        try
        {
            // The using declaration disposes the exporter when the try block ends, so a failure
            // during writing still releases the file before the error result is built.
            using var exporter = new ChecksummingCsvExporter(settings.Path, _encoding, Separator.Semicolon, overrideIfExists)
            {
                ChecksummingMode = settings.ChecksumMode
            };

            _logger.Info("Export: " + settings.Path);
            FileHeader fileHeader = FileHeader.CreateBuilder(metaData)
                .SetFileType(FileType.ErrorLog)
                .SetFileTypeVersion(FILE_VERSION)
                .Build();
            CsvHeaderUtil.SerializeCsvHeader(exporter, fileHeader);

            ExportDataHeader(exporter);
            ExportAllValues(exporter, entries);
        }
        catch (Exception e)
        {
            return ExportResult.FromException(e);
        }
        return ExportResult.FromSuccess();
    }

    private static void ExportDataHeader(ICsvFileExporter exporter)
    {
        exporter.Write(new[]
        {
            "Timestamp",
            "Code",
            "Type",
            "State",
            "Scope",
            "Message"
        });
    }

    private void ExportAllValues(ICsvFileExporter exporter, IReadOnlyList<ErrorEntry> entries)
    {
        _rowBuffer = new string[6];

        // If any single entry has non-zero milliseconds, every row gets the .fff suffix, so all
        // timestamps in one file share a format. For example, one entry at 250 ms makes
        // whole-second entries print ending in .000.
        var format = entries.Any(x => x.Timestamp.Millisecond != 0) ? "dd.MM.yyyy HH:mm:ss.fff" : "dd.MM.yyyy HH:mm:ss";
        foreach (var entry in entries)
        {
            _rowBuffer[0] = entry.Timestamp.ToString(format, CultureInfo.InvariantCulture);
            // Codes are zero-padded to three digits, so 7 becomes "007"; larger codes keep all
            // their digits.
            _rowBuffer[1] = entry.Code.ToString("D3", CultureInfo.InvariantCulture);
            _rowBuffer[2] = ImportExportDefinitions.ToString(entry.Severity);
            _rowBuffer[3] = ImportExportDefinitions.ToString(entry.State);
            _rowBuffer[4] = ImportExportDefinitions.ToString(entry.Scope);
            // A null message is written as an empty field.
            _rowBuffer[5] = entry.Message ?? string.Empty;
            exporter.Write(_rowBuffer);
        }
    }
}
