/*
 * Deletes old log files from Logger.LogPath once at start and then daily at 02:00. Only files
 * whose names match the rolling file pattern are checked, and their age comes from the eight-digit
 * date prefix. A named mutex keeps two processes from cleaning at the same time.
 * StartPeriodicCleanupAsync must be called first, because it sets the retention limit and arms the
 * timer.
 */
using log4net;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Logging
{
    public partial class LogFileCleaner
    {
        /// <summary>
        /// The mutex is shared by name between processes, so any process using this class sees the
        /// same lock.
        /// </summary>
        private const string CLEANUP_MUTEX_NAME = "VisuLogFileCleanerMutex";

        public const int DEFAULT_MAX_DAYS_LOG_FILES = 14;

        /// <summary>
        /// The timer is created on the first start and reused by later starts, which only
        /// reschedule it.
        /// </summary>
        private Timer _cleanupTimer;

        /// <summary>
        /// Set by StartPeriodicCleanupAsync and read by each cleanup run, so a later start changes
        /// the limit for following runs too.
        /// </summary>
        private int _maxDays;

        private readonly ILog _logger = Logger.Default();

        public static LogFileCleaner Instance { get; } = new LogFileCleaner();

        /// <summary>
        /// Matches names written by Logger, e.g. "20240131_belsavia_1a2b.log" or
        /// "20240131_belsavia_1a2b.1.log". The eight leading digits must be the DATE_PATTERN stamp.
        /// </summary>
        [GeneratedRegex("^\\d{8,8}_belsavia.*\\.log(\\.\\d*)?$")]
        private static partial Regex _logFileRegex();

        public Task StartPeriodicCleanupAsync(int maxDays = DEFAULT_MAX_DAYS_LOG_FILES)
        {
            if (_cleanupTimer == null)
                _cleanupTimer = new Timer(PeriodicCleanupTimerCallback);

            _maxDays = maxDays;

            var now = DateTime.Now;
            // The first timed run is always at 02:00 tomorrow. At 15:30 the due time is 10.5 h,
            // and at 01:00 it is 25 h, not 1 h.
            var dueTime = now.Date.AddDays(1).AddHours(2) - now;

            _cleanupTimer.Change(dueTime, TimeSpan.FromDays(1));

            // Runs one cleanup at once on the thread pool, next to the timed schedule; the
            // returned task finishes when that run ends.
            return Task.Run(() => PeriodicCleanupTimerCallback(null));
        }

        public static bool IsVisuLogFile(string filePath)
        {
            // Only the file name is matched, so the directory part of the path never affects the
            // result.
            var fileName = Path.GetFileName(filePath);

            return _logFileRegex().IsMatch(fileName);
        }

        private void PeriodicCleanupTimerCallback(object state)
        {
            try
            {
                using (var w = new Mutex(true, CLEANUP_MUTEX_NAME, out var newMutexWasCreated))
                {
                    // When a mutex of this name already exists, this run is skipped and the
                    // cleanup is left to that holder.
                    if (!newMutexWasCreated)
                    {
                        _logger.Debug($"[{nameof(LogFileCleaner)}.{nameof(PeriodicCleanupTimerCallback)}] Another instance is already cleaning the log files.");

                        return;
                    }

                    _logger.Debug($"[{nameof(LogFileCleaner)}.{nameof(PeriodicCleanupTimerCallback)}]");

                    // GetFiles does not recurse into subfolders, and ToList takes a snapshot
                    // before any deletion. The path is read on every run, so a changed LogPath
                    // applies from the next run on.
                    foreach (var file in Directory.GetFiles(Logger.LogPath).Where(IsVisuLogFile).ToList())
                    {
                        DeleteFileIfOutdated(file);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error($"[{nameof(LogFileCleaner)}.{nameof(PeriodicCleanupTimerCallback)}] Logfile cleanup failed: {e.Message}");
            }
        }

        private void DeleteFileIfOutdated(string file)
        {
            try
            {
                var fileName = Path.GetFileName(file);

                if (fileName.Length < Logger.DATE_PATTERN.Length)
                {
                    return;
                }

                // A prefix that is not a real date, such as month 13, is skipped rather than
                // deleted.
                if (!DateTime.TryParseExact(fileName.Substring(0, Logger.DATE_PATTERN.Length), Logger.DATE_PATTERN, CultureInfo.InvariantCulture, DateTimeStyles.None, out var logFileDate))
                {
                    return;
                }

                var today = DateTime.Now.Date;
                // Both values are midnight dates, so the age is a whole number of days. With
                // _maxDays 14, a file 15 days old is deleted and one 14 days old is kept.
                var fileAge = today.Subtract(logFileDate);

                // If the log file is from today, the age would be 0 and it wouldn't be deleted
                // If the log file is from yesterday, the age would be 1 and it would be deleted if maxDays less than or equal 0
                if (Math.Round(fileAge.TotalDays) > _maxDays && File.Exists(file))
                {
                    _logger.Info($"[{nameof(LogFileCleaner)}.{nameof(DeleteFileIfOutdated)}] Deleting file: {fileName}");

                    File.Delete(file);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"[{nameof(LogFileCleaner)}.{nameof(DeleteFileIfOutdated)}] Logfile cleanup failed: {e.Message}");
            }
        }
    }
}
