using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.TrendSystem.Manager;
using Common.Util;
using Trend.Db.Dao;
using Visualization.App.Model.TrendSystem.IO;

namespace Visualization.App.Model.TrendSystem.IO.Import;

/// <summary>
/// Abstract Importer for .trec files to filedatabase.
/// </summary>
/// <remarks> It is not meant to be instantiated directly, instead derive from this class to provide a custom importer implementation for a specific trend source type</remarks>
internal abstract class AbstractTrendImporter : ITrendImporter
{
    /// <summary>
    /// Tolerance for comparing float values, so rounding from the text format does not count as a
    /// change.
    /// </summary>
    protected const float FLOAT_COMPARE_TOLERANCE = 0.000001F;

    /// <summary>
    /// Progress input range; the minimum is always reset to 0 by SetProgressRange.
    /// </summary>
    private long _minValue;
    private long _maxValue;

    /// <summary>
    /// Output range the input range is mapped onto, within 0 to 100.
    /// </summary>
    private double _progressStartValue;
    private double _progressEndValue;

    /// <summary>
    /// Last value passed to OnProgressChanged, used to throttle further reports.
    /// </summary>
    private double _lastReportedProgress;

    /// <summary>
    /// Create an importer instance for a specific file or directory containing .trec file(s) (based on the provided path type)
    /// </summary>
    /// <param name="path">Path to either a directory containing .trec files, or a path to a specific .trec file to import</param>
    protected AbstractTrendImporter(string path)
    {
        // Only null is rejected here; an empty or missing path fails later inside ImportAsync and
        // becomes an error result.
        ImportPath = path ?? throw new ArgumentNullException(nameof(path));
    }

    #region Properties

    /// <summary>
    /// Thepath which is imported
    /// </summary>
    public string ImportPath { get; }

    #endregion

    #region Events

    /// <summary>
    /// Progress changed
    /// </summary>
    public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;

    #endregion

    #region Public Api

    /// <summary>
    /// Import (asynchronously) into specified database file (creating if not existing)
    /// </summary>
    /// <param name="importDbConnectionString">Database to create/import to</param>
    /// <param name="cancellationToken">Can be used to cancel the import</param>
    /// <returns>Information about the import (count and result type)</returns>
    public Task<TrendImportResult> ImportAsync(LiteDbConnectionString importDbConnectionString, CancellationToken cancellationToken)
    {
        // Runs on the thread pool so callers on the UI thread are not blocked by file access.
        return Task.Run(async () =>
        {
            try
            {
                // An already cancelled token returns a Cancelled result before the file system is
                // touched.
                if (cancellationToken.IsCancellationRequested)
                {
                    return TrendImportResult.FromError(Common.ImportExport.ImportResultCode.Cancelled, null);
                }

                // Surrounding whitespace is dropped so pasted paths still resolve.
                var actualImportPath = ImportPath.Trim();

                // Throws for a missing path; the catch below turns that into an error result
                // instead of a faulted task.
                var isDirectory = File.GetAttributes(actualImportPath).HasFlag(FileAttributes.Directory);

                var r = isDirectory
                    ? await ImportDirectoryAsync(actualImportPath, importDbConnectionString, cancellationToken).ConfigureAwait(false)
                    : await ImportFileAsync(actualImportPath, importDbConnectionString, cancellationToken).ConfigureAwait(false);

                return r;
            }
            catch (Exception ex)
            {
                // Every failure, including one from the derived import, is returned as a result,
                // so the task never faults.
                return TrendImportResult.FromException(ex);
            }
        });
    }

    #endregion

    /// <summary>
    /// Import a specific file into an importer instance specific database
    /// </summary>
    /// <param name="filePath">Path to a file to import</param>
    /// <param name="importDbConnectionString">Database to import the file into</param>
    /// <param name="cancellationToken">Can be used to cancel the import</param>
    /// <returns>Information about the import</returns>
    protected abstract Task<TrendImportResult> ImportFileAsync(string filePath, LiteDbConnectionString importDbConnectionString, CancellationToken cancellationToken);

    /// <summary>
    /// Import an entire directory of .trec files into a importer instance specific database
    /// </summary>
    /// <param name="directory">.trec file(s) directory</param>
    /// <param name="importDbConnectionString">Database to import the file into</param>
    /// <param name="cancellationToken">Can be used to cancel the import</param>
    /// <returns>Information about the import</returns>
    protected abstract Task<TrendImportResult> ImportDirectoryAsync(string directory, LiteDbConnectionString importDbConnectionString, CancellationToken cancellationToken);

    /// <summary>
    /// Sets sub progress range, which is scaled to the whole progress range from 0-100
    /// <see cref="SetProgressRange(Int64, double, double)"/>
    /// </summary>
    /// <param name="maxValue">Max expected value</param>
    protected void SetProgressRange(long maxValue)
    {
        // Maps the whole job onto 0 to 100; call the three-argument overload instead when an
        // import has several phases.
        SetProgressRange(maxValue, 0, 100);
    }

    /// <summary>
    /// Sets the progress range for the next progress part.
    /// Reported progress values are scaled from 0 to <paramref name="maxValue"/> into the given progress range
    /// </summary>
    /// <param name="maxValue">Max expected value</param>
    /// <param name="progressStart">Start progress for the sub process</param>
    /// <param name="progressEnd">End progress for the sub process</param>
    protected void SetProgressRange(long maxValue, double progressStart, double progressEnd)
    {
        // Zero is allowed; UpdateProgress then reports nothing and returns the last reported
        // progress.
        if (maxValue < 0)
        {
            throw new ArgumentException($"{maxValue} needs to be a positive value!", nameof(maxValue));
        }

        // Equal start and end are allowed and keep progress at a fixed value.
        if (progressStart > progressEnd)
        {
            throw new ArgumentException($"{progressStart} cannot be greater than {progressEnd}!", nameof(progressStart));
        }

        _minValue = 0;
        _maxValue = maxValue;

        _progressStartValue = progressStart;
        _progressEndValue = progressEnd;
    }

    /// <summary>
    /// Update progress with actual progress
    /// </summary>
    /// <param name="value">Value between _minValue and _maxValue</param>
    /// <returns>The scaled progress value between 0 and 100</returns>
    protected double UpdateProgress(long value)
    {
        // Only zero when the last SetProgressRange call got 0, or when none was made.
        var range = _maxValue - _minValue;
        if (range == 0L)
        {
            return _lastReportedProgress; // avoid dividing by an empty range
        }

        // Example: value 250 of 1000 in range 20 to 60 gives 0.25, so the scaled value is 20 + 40
        // * 0.25 = 30.
        var actualProgress = (double)(value - _minValue) / range;
        var scaledProgress = _progressStartValue + (_progressEndValue - _progressStartValue) * actualProgress;

        // Aims at about one report for every 50 input steps. Example: range 1000 gives 100 / 1000
        // * 50 = 5 percentage points.
        var requiredDeltaForProgressUpdate = (100D / range) * 50D;

        // Caps the threshold so huge ranges still report at least every 0.1 percentage points.
        if (requiredDeltaForProgressUpdate < 0.1)
        {
            requiredDeltaForProgressUpdate = 0.1D;
        }

        // The final value is always reported, so listeners see the end of the phase even when the
        // last step was small.
        if (value == _maxValue || Math.Abs(scaledProgress - _lastReportedProgress) > requiredDeltaForProgressUpdate)
        {
            _lastReportedProgress = scaledProgress;
            OnProgressChanged?.Invoke(this, new ProgressChangedEventArgs(scaledProgress));
        }

        return scaledProgress;
    }
}
