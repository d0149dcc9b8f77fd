/*
 * Tests the static Logger, its file cleanup and two logging decorators. The class fixture creates
 * a temporary folder and sets Logger.LogPath to it before any test logs. After all tests it
 * flushes and closes the file appender, so no file is still open when the folder is deleted.
 * Appenders write on another thread, so the file tests poll with WaitForLogFileContaining. The
 * decorator tests use their own log4net repository with a memory appender and do not touch the log
 * files.
 */
using System.Globalization;
using log4net;
using log4net.Appender;
using log4net.Config;
using Logging.Decorators;
using Xunit;

namespace Logging.Tests
{
    /// <summary>
    /// Points Logger at a temporary folder before the first logger is built, and removes it after.
    /// </summary>
    public sealed class LogDirFixture : IDisposable
    {
        /// <summary>
        /// A Guid in the folder name keeps parallel or leftover runs apart.
        /// </summary>
        public readonly string LogDir = Path.Combine(Path.GetTempPath(), "LoggingTests_" + Guid.NewGuid().ToString("N"));

        public LogDirFixture()
        {
            Directory.CreateDirectory(LogDir);
            Logger.LogPath = LogDir;
        }

        public void Dispose()
        {
            // The folder is deleted only after the appender has released its files.
            Logger.FlushAndCloseBufferedFileAppender();
            Directory.Delete(LogDir, true);
        }
    }

    /// <summary>
    /// Logger is static, so every test touching it lives in this one class and runs in sequence.
    /// </summary>
    public class LoggerTests : IClassFixture<LogDirFixture>
    {
        private readonly string _logDir;

        public LoggerTests(LogDirFixture fixture)
        {
            _logDir = fixture.LogDir;
        }

        /// <summary>
        /// Waits for the threaded appender to write the text into a file of the log folder matching
        /// the pattern, and returns that file.
        /// </summary>
        private static string WaitForLogFileContaining(string text, string pattern)
        {
            string found = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                // Every file matching the pattern is read again on each spin, so files created
                // after the first check are also found. The first file containing the text is
                // returned.
                found = Directory.GetFiles(Logger.LogPath, pattern).FirstOrDefault(f => ReadShared(f).Contains(text));
                return found != null;
            }, TimeSpan.FromSeconds(10)), $"'{text}' not found in {pattern}");
            return found;
        }

        private static string ReadShared(string path)
        {
            // ReadWrite and Delete sharing allows opening a file the appender is still writing to.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// The process's default file, e.g. "20240131_belsavia_1a2b.0.log" (the roll index comes
        /// before the extension).
        /// </summary>
        private static string DefaultFilePattern => "*_belsavia_" + Environment.ProcessId.ToString("x") + ".*log";

        [Fact]
        public void DefaultLoggerWritesLineToLogFile()
        {
            var text = "default-" + Guid.NewGuid();

            Logger.Default().Info(text);

            var file = WaitForLogFileContaining(text, DefaultFilePattern);
            // The file name starts with today's date in Logger.DATE_PATTERN.
            Assert.StartsWith(DateTime.Now.ToString(Logger.DATE_PATTERN), Path.GetFileName(file));
        }

        [Fact]
        public void UseCaseLoggerWritesToItsOwnFile()
        {
            var text = "usecase-" + Guid.NewGuid();

            // The true flag sends this use case into its own file, named after it.
            Logger.UseCase("TestUseCase", logIntoOwnFile: true).Warn(text);

            WaitForLogFileContaining(text, "*_TestUseCase.*log");
            Logger.Default().Info("marker-after-usecase");
            WaitForLogFileContaining("marker-after-usecase", DefaultFilePattern);
            // The use-case line must not appear in the default file. Single assumes only one
            // default file exists in the folder.
            Assert.DoesNotContain(text, ReadShared(Directory.GetFiles(Logger.LogPath, DefaultFilePattern).Single()));
        }

        [Fact]
        public void ChangingLogPathMovesTheLogFile()
        {
            Logger.Default().Info("before-move");
            var newDir = Path.Combine(_logDir, "moved");
            var text = "moved-" + Guid.NewGuid();

            // A subfolder of the fixture folder, so the fixture's recursive delete also removes
            // the moved files.
            Logger.LogPath = newDir;
            Logger.Default().Info(text);

            var file = WaitForLogFileContaining(text, DefaultFilePattern);
            // The line written after the change lands in the new folder.
            Assert.Equal(newDir, Path.GetDirectoryName(file));
        }

        [Fact]
        public async Task LogFileCleanerDeletesOnlyLogsPastTheirAge()
        {
            string Create(string name)
            {
                var path = Path.Combine(Logger.LogPath, name);
                File.WriteAllText(path, "x");
                return path;
            }

            // day(n) formats the date n days ago with the invariant culture. With a maximum age of
            // 14, files dated 15 and 20 days back (the one with a roll index included) are
            // deleted. The file dated 14 days back is kept, and so is the 30-day-old file whose
            // name does not match the log pattern.
            var day = new Func<int, string>(age => DateTime.Now.AddDays(-age).ToString(Logger.DATE_PATTERN, CultureInfo.InvariantCulture));
            var old = Create(day(15) + "_belsavia_1a2b.log");
            var oldBackup = Create(day(20) + "_belsavia_1a2b.1.log");
            var kept = Create(day(14) + "_belsavia_1a2b.log");
            var foreign = Create(day(30) + "_other.log");

            // The assertions right after the await rely on the first cleanup pass having finished.
            await LogFileCleaner.Instance.StartPeriodicCleanupAsync(14);

            Assert.False(File.Exists(old));
            Assert.False(File.Exists(oldBackup));
            Assert.True(File.Exists(kept));
            Assert.True(File.Exists(foreign));
        }

        [Fact]
        public void ConditionalLoggerPassesLinesOnlyWhileEnabled()
        {
            var (log, memory) = CreateMemoryLogger();
            var conditional = new ConditionalLogger(log, true);

            conditional.Info("on");
            // Switching IsEnabled while logging drops all lines that follow, whatever their level.
            conditional.IsEnabled = false;
            conditional.Error("off");

            Assert.Equal(new[] { "on" }, memory.GetEvents().Select(e => e.RenderedMessage));
            // IsErrorEnabled follows IsEnabled, even though the inner logger has every level
            // enabled.
            Assert.False(conditional.IsErrorEnabled);
        }

        [Fact]
        public void PeriodicEventCounterLoggerCountsRepeatsUntilDisposed()
        {
            var (log, memory) = CreateMemoryLogger();
            // With a one-hour period no periodic report fires during the test, so the repeats are
            // reported only on Dispose.
            var counter = new PeriodicEventCounterLogger(log, TimeSpan.FromHours(1));

            counter.Warn("w");
            counter.Warn("w");
            counter.Warn("w");
            counter.Dispose();

            // The first warning passes through at once. The two repeats after it are reported as
            // one summary line when the logger is disposed.
            Assert.Equal(new[] { "w", "w (2 times since the last report)" }, memory.GetEvents().Select(e => e.RenderedMessage));
        }

        private static (ILog, MemoryAppender) CreateMemoryLogger()
        {
            // A repository named by a new Guid keeps this memory appender apart from the Logger's
            // own configuration and from the other tests.
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            var memory = new MemoryAppender();
            BasicConfigurator.Configure(repository, memory);
            return (LogManager.GetLogger(repository.Name, "test"), memory);
        }
    }
}
