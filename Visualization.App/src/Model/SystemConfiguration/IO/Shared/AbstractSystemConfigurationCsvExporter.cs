using Communication.Common.Data.Configuration;
using Logging;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Csv;
using System.Threading;

namespace Visualization.App.Model.SystemConfiguration.IO.Shared
{
    /// <summary>
    /// Exporter of a system configuration.
    /// </summary>
    internal abstract class AbstractSystemConfigurationCsvExporter<T>
        where T : ISystemConfiguration
    {
        /// <summary>
        /// Encoding of the exported file.
        /// </summary>
        private const string ENCODING = "ISO-8859-1";

        /// <summary>
        /// Minimum progress change percent value required before any <see cref="OnProgressChanged"/> events are fired.
        /// </summary>
        private const double MIN_PROGRESS_CHANGE = 1.0;

        /// <summary>
        /// The last progress percentage fired through <see cref="OnProgressChanged"/> to avoid spamming event subscribers.
        /// </summary>
        private double _lastProgress;

        /// <summary>
        /// Logger for subtypes.
        /// </summary>
        protected readonly log4net.ILog Logger = Logging.Logger.Default();

        /// <summary>
        /// Event fired when the exporter progress in percent changes.
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs>? OnProgressChanged;

        /// <summary>
        /// Exports a file asynchronously see <see cref="Export"/>.
        /// </summary>
        /// <param name="filePath">Destination file path.</param>
        /// <param name="configurationFile">Configuration to export.</param>
        /// <param name="headerInfo">Optional file header information.</param>
        /// <param name="overrideIfExists">If true, overrides an existing file.</param>
        /// <param name="cancellationToken">Supports cooperative cancellation.</param>
        /// <returns>Task that returns an export result.</returns>
        public Task<ExportResult> ExportAsync(string filePath, T configurationFile, FileHeader headerInfo, bool overrideIfExists, CancellationToken cancellationToken)
        {
            // Wraps the synchronous export so it runs off the caller's thread.
            Func<ExportResult> execute = () =>
            {
                return Export(filePath, configurationFile, headerInfo, overrideIfExists, cancellationToken);
            };
            // LongRunning asks for a dedicated thread, since the export blocks on file I/O. A
            // token already cancelled means the task never starts and ends up cancelled instead of
            // returning an ExportResult.
            return Task.Factory.StartNew(execute, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Exports the given configuration and optional header information to a file.
        /// </summary>
        /// <param name="filePath">The file path to export to.</param>
        /// <param name="configurationFile">Configuration to export.</param>
        /// <param name="headerInfo">Optional file header information.</param>
        /// <param name="overrideIfExists">If true, overrides an existing file.</param>
        /// <param name="cancellationToken">Supports cooperative cancellation.</param>
        /// <returns>The export result.</returns>
        public ExportResult Export(string filePath, T configurationFile, FileHeader headerInfo, bool overrideIfExists, CancellationToken cancellationToken)
        {
            try
            {
                // Every failure below, cancellation included, is caught and turned into an
                // ExportResult rather than thrown to the caller.
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    // Thrown only to reach the catch below, which maps it to a result code.
                    throw new DirectoryNotFoundException("Passed an empty file path as target!");
                }
                if (configurationFile == null)
                {
                    return ExportResult.FromError(ExportResultCode.NothingToExport, new ArgumentNullException(nameof(configurationFile)));
                }
                // Must run before the exporter opens the file, so the target folder exists.
                CreateDirectoryIfNotExists(filePath);

                cancellationToken.ThrowIfCancellationRequested();
                // Files are written as Latin-1, so characters outside that set cannot be stored as
                // is.
                var encoding = Encoding.GetEncoding(ENCODING);
                // Disposing the exporter closes the file; the checksum is handled by this exporter
                // type.
                using (var exporter = new ChecksummingCsvExporter(filePath, encoding, Separator.Semicolon, overrideIfExists))
                {
                    return ExportInternal(exporter, configurationFile, headerInfo, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                return ExportResult.FromException(ex);
            }
        }

        /// <summary>
        /// Helper method for unit testing.
        /// </summary>
        internal ExportResult Export(ICsvFileExporter exporter, T configurationFile, FileHeader headerInfo, CancellationToken cancellationToken)
        {
            // Same checks as the file-based overload but with an injected exporter, so no
            // directory is created and no encoding is chosen here.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (configurationFile == null)
                {
                    return ExportResult.FromError(ExportResultCode.NothingToExport, new ArgumentNullException(nameof(configurationFile)));
                }
                return ExportInternal(exporter, configurationFile, headerInfo, cancellationToken);
            }
            catch (Exception ex)
            {
                return ExportResult.FromException(ex);
            }
        }

        private ExportResult ExportInternal(ICsvFileExporter exporter, T configurationFile, FileHeader headerInfo, CancellationToken cancellationToken)
        {
            // A null header still produces a header block, so readers can always expect one.
            if (headerInfo == null)
            {
                Logger.Warn("Passed null file header. Writing empty header info.");
                headerInfo = FileHeader.CreateBuilder().Build();
            }
            // The header must come before the configuration rows, since the importer parses it
            // first.
            WriteFileHeader(exporter, headerInfo);
            cancellationToken.ThrowIfCancellationRequested();
            return WriteConfiguration(exporter, configurationFile);
        }

        private void WriteFileHeader(ICsvFileExporter exporter, FileHeader headerInfo)
        {
            // The caller's header is copied and the format version is always replaced with the
            // subtype's, so the caller cannot set it.
            var modifiedHeader = FileHeader
                .CreateBuilder(headerInfo)
                .SetFileTypeVersion(GetFileFormatVersion())
                .Build();

            CsvHeaderUtil.SerializeCsvHeader(exporter, modifiedHeader);
        }

        /// <summary>
        /// Creates missing directories for the given path.
        /// </summary>
        private void CreateDirectoryIfNotExists(string filePath)
        {
            string fullPath = Path.GetFullPath(filePath);
            // GetFullPath first, so a bare file name still resolves to the working directory.
            string whatToCreate = Path.GetDirectoryName(fullPath);
            if (Directory.Exists(whatToCreate))
            {
                return;
            }
            var directoryToCreate = whatToCreate;
            bool alreadyExisted = false;
            // If the permission-aware creation fails, plain creation is tried next; any exception
            // it throws reaches the caller's catch.
            if (!DirectoryUtil.TryCreateDirectoryWithPermissions(directoryToCreate, ref alreadyExisted))
            {
                Logger.Error("Failed to create missing directories '" + whatToCreate + "'");
                Directory.CreateDirectory(whatToCreate);
            }
        }

        protected abstract int GetFileFormatVersion();
        protected abstract ExportResult WriteConfiguration(ICsvFileExporter exporter, T configuration);

        /// <summary>
        /// Notifies listeners about the export progress in percent.
        /// </summary>
        /// <param name="percent">Percent between 0 and 100.</param>
        protected void UpdateProgress(double percent)
        {
            // Values are clamped to 0..100 before the change check.
            if (percent < 0.0)
            {
                percent = 0.0;
            }
            else if (percent > 100.0)
            {
                percent = 100.0;
            }
            // Events fire only after a change of at least 1 point. Example: last 10.0, new 10.6 is
            // dropped; 11.0 is sent. A repeat of 0 is never sent, since the field starts at 0.
            if (Math.Abs(percent - _lastProgress) < MIN_PROGRESS_CHANGE)
            {
                return;
            }

            var args = new ProgressChangedEventArgs(percent);
            OnProgressChanged?.Invoke(this, args);
            // Stored after the event so the next check compares against the last value actually
            // reported.
            _lastProgress = percent;
        }
    }
}
