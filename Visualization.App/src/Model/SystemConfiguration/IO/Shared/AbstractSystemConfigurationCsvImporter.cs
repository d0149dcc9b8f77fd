using Communication.Common.Data.Configuration;
using Logging;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Csv;
namespace Visualization.App.Model.SystemConfiguration.IO.Shared
{
    /// <summary>
    /// Implementation of a system configuration importer.
    /// </summary>
    internal abstract class AbstractSystemConfigurationCsvImporter : ISystemConfigurationImporter
    {
        /// <summary>
        /// Logger for subtypes.
        /// </summary>
        protected readonly log4net.ILog Logger = Logging.Logger.Default();
        /// <summary>
        /// Counts lines read, header included; reset on each import.
        /// </summary>
        private long _processedLines;
        /// <summary>
        /// The importer's total line count, used as the progress divisor.
        /// </summary>
        private long _totalRows;

        /// <inheritdoc cref="ISystemConfigurationImporter.OnProgressChanged" />
        public event EventHandler<ProgressChangedEventArgs>? OnProgressChanged;

        /// <summary>
        /// Imports a file asynchronously see <see cref="Import"/>.
        /// </summary>
        /// <param name="filePath">File to import.</param>
        /// <param name="cancellationToken">Supports cooperative cancellation.</param>
        /// <param name="isJustForTransfer">Whether the import is only done for a transfer.</param>
        /// <returns>Import result or null if none available.</returns>
        public Task<MultiImportResults?> ImportAsync(string filePath, CancellationToken cancellationToken, bool isJustForTransfer)
        {
            // A null single result maps to a null multi result instead of a wrapped one.
            Func<MultiImportResults?> execute = () =>
            {
                var result = Import(filePath, cancellationToken);
                if (result == null)
                {
                    return null;
                }
                var multiImportResult = new MultiImportResults.Builder()
                    .SetDataSourceInfo(result.DataSourceInfo)
                    .SetException(result.Exception)
                    .SetConfigurationImportResult(result)
                    .Build();
                return multiImportResult;
            };
            // A token already cancelled means the task is cancelled and never runs.
            return Task.Factory.StartNew(execute, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Imports a file.
        /// </summary>
        /// <param name="filePath">File to import.</param>
        /// <param name="cancellationToken">Supports cooperative cancellation.</param>
        /// <returns><see cref="SystemConfigurationImportResult"/> or null if importer doesn't support import of the given file type.</returns>
        /// <exception cref="ArgumentException">Given a null or invalid file path.</exception>
        /// <exception cref="FileNotFoundException">File not found at sepcified path.</exception>
        public SystemConfigurationImportResult Import(string filePath, CancellationToken cancellationToken)
        {
            // These are assigned only inside the try; every path that leaves it without them
            // returns from the catch.
            ImportResultCode parsingResult;
            ISystemConfiguration parsedConfiguration;
            FileHeader parsedFileHeader;
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ArgumentException("Invalid file path specified!", nameof(filePath));
                }
                string method = $"[{this.GetType().Name}.{nameof(Import)}]";
                Logger.Info(method);
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException("File to import not found", filePath);
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Nothing is validated until the checksum result is read after parsing.
                using (var importer = new ChecksummingCsvImporter(filePath, null))
                {
                    // The file's decimal separator picks the culture. The separator is then forced
                    // onto that culture's number format, so parsing follows the file and not the
                    // culture default.
                    var processingCulture = importer.DecimalSeparator == DecimalSeparator.Comma ? new CultureInfo("de-DE") : new CultureInfo("en-US");
                    Logger.Debug(method + " Processing culture set to " + processingCulture.Name);
                    processingCulture.NumberFormat.NumberDecimalSeparator = ((char)importer.DecimalSeparator).ToString();
                    // Reset so a reused importer instance starts its progress from 0.
                    _processedLines = 0;
                    // A total of 0 makes the progress a division by zero; the clamps in
                    // OnLineParsed handle +Infinity, but NaN slips past them.
                    _totalRows = importer.TotalLines;

                    cancellationToken.ThrowIfCancellationRequested();
                    int parsedLines;
                    parsedFileHeader = CsvHeaderUtil.ParseCsvHeader(importer, out parsedLines);
                    // Header lines count toward progress so the percentage covers the whole file.
                    OnLineParsed(parsedLines);
                    (parsingResult, parsedConfiguration) = ParseFileContent(importer, processingCulture, parsedFileHeader, cancellationToken);
                    // Read after all content is parsed, presumably once the whole file has been
                    // checksummed.
                    parsedFileHeader.FileValidationResult = importer.FileValidationResult;

                }
            }
            catch (Exception ex)
            {
                return SystemConfigurationImportResult.FromException(ex);
            }
            // A non-success parse code drops the configuration and header info.
            if (parsingResult != ImportResultCode.Success)
            {
                return SystemConfigurationImportResult.FromError(parsingResult, null);
            }
            // Reached only with a success code; FromSuccess still throws if the configuration is
            // null, and that happens outside the try.
            return SystemConfigurationImportResult.FromSuccess(CreateDataSourceInfo(filePath, parsedFileHeader), parsedConfiguration);
        }

        /// <summary>
        /// Tries to create a data source info using the provided file path and file header parameters.
        /// </summary>
        /// <param name="filePath">File path to get the creation date from.</param>
        /// <param name="fileHeader">Header of the file to import or null.</param>
        /// <returns>Data source information object.</returns>
        private static ImportedDataSourceInfo CreateDataSourceInfo(string filePath, FileHeader? fileHeader)
        {
            var id = Guid.NewGuid().ToString();
            // Always MinValue at this point, so the file time is always attempted.
            var createdAt = DateTime.MinValue;
            if (createdAt == DateTime.MinValue)
            {
                try
                {
                    // Errors reading the file time are ignored; the fallback below then uses the
                    // current time.
                    createdAt = File.GetLastWriteTime(filePath);
                }
                catch (Exception) { }
            }
            // Keeps MinValue from ever reaching the data source info as a creation date.
            if (createdAt == DateTime.MinValue)
            {
                createdAt = DateTime.Now;
            }
            // Defaults to the IBN category unless the header says CFG, including when there is no
            // header.
            ImportedDataSourceInfo.Category category = ImportedDataSourceInfo.Category.ConfigurationIbn;
            if (fileHeader != null)
            {
                if (fileHeader.FileType == FileType.SystemConfigurationCfg)
                {
                    category = ImportedDataSourceInfo.Category.ConfigurationCfg;
                }
            }
            // The import time is taken now, separate from the file time.
            return new ImportedDataSourceInfo(id, category, DateTime.Now, createdAt, filePath, fileHeader);
        }

        /// <summary>
        /// To be implemented by subtypes to parse file content (aside from header data).
        /// </summary>
        /// <remarks>Any exceptions of this method are handled by the owning <see cref="Import"/> method.</remarks>
        /// <param name="csvFileImporter">Importer instance.</param>
        /// <param name="processingCulture">Culture info that should be used while processing.</param>
        /// <param name="parsedFileHeader">Header information of the file.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Tuple with an import result code and the parsed system configuration (can be null).</returns>
        protected abstract (ImportResultCode code, ISystemConfiguration? configuration) ParseFileContent(ICsvFileImporter csvFileImporter, CultureInfo processingCulture, FileHeader? parsedFileHeader, CancellationToken cancellationToken);

        /// <summary>
        /// Notify about a number of parsed lines.
        /// </summary>
        /// <param name="parsedLines">Number of parsed lines.</param>
        protected void OnLineParsed(int parsedLines = 1)
        {
            _processedLines += parsedLines;
            // Progress is a percent of total lines, e.g. 50 of 200 lines gives 25.0. It is
            // clamped, but not throttled like the exporter.
            var progress = _processedLines / (double)_totalRows * 100.0;
            if (progress < 0.0)
            {
                progress = 0.0;
            }
            if (progress > 100.0)
            {
                progress = 100.0;
            }
            var args = new ProgressChangedEventArgs(progress);
            OnProgressChanged?.Invoke(this, args);
        }
    }
}
