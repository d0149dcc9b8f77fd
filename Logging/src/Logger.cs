/*
 * Wraps log4net so callers get loggers that write into per-process rolling files under LogPath.
 * Default lazily configures the log4net default repository with a single file appender. UseCase
 * either hands out a named logger in that repository or creates its own repository and file.
 * Setting LogPath swaps the inner appender of every existing ThreadedFileAppender to the new
 * directory, while appenders created later simply read LogPath. REPOSITORIES_LOCK guards
 * repository lookup and creation. FlushAndCloseBufferedFileAppender writes a final marker and
 * closes the buffered appenders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Filter;
using log4net.Layout;
using log4net.Repository;

namespace Logging
{
    public static class Logger
    {
        // the date pattern is defined by log4net

        public const string DATE_PATTERN = "yyyyMMdd";

        /// <summary>
        /// The logger name of the default logger; it also prefixes that logger's appender name,
        /// giving "-RollingFileAppender".
        /// </summary>
        private const string DEFAULT_LOGGER_NAME = "-";

        private const string DEFAULT_LOG_FILE_NAME = "belsavia";

        /// <summary>
        /// Formatted with the hex process id, and GetFileName appends "_" plus a use-case name to
        /// the result.
        /// </summary>
        private const string LOG_FILE_NAME_PATTERN = "belsavia_{0}";

        /// <summary>
        /// %-5.5level pads and cuts the level to five characters, so "ERROR" and "INFO " line up,
        /// and thread and logger names are padded to fixed widths.
        /// </summary>
        private const string LAYOUT = "%date [%-5thread] %-5.5level %-23logger - %message%newline";

        /// <summary>
        /// 10 × 1024 × 1024 bytes; a file that grows past this rolls over to the next numbered file
        /// for the same date.
        /// </summary>
        private const long MAX_SIZE_PER_FILE = 10_485_760; // 10MB

        /// <summary>
        /// A negative MaxSizeRollBackups lets log4net keep every numbered file, so nothing here
        /// removes old files by count.
        /// </summary>
        private const int MAX_FILES = -1; // unlimited

        /// <summary>
        /// Set once per process, this keeps the files of processes running at the same time apart.
        /// </summary>
        private static readonly string PROCESS_ID;

        /// <summary>
        /// Built on the first layout creation and then reused, so every file header shows the
        /// versions and read time from that first read.
        /// </summary>
        private static readonly Lazy<string> LAYOUT_HEADER;

        /// <summary>
        /// Lazy in its default thread-safe mode, so CreateDefaultLogger runs only once even when
        /// several threads call Default together.
        /// </summary>
        private static readonly Lazy<ILog> DEFAULT_LOGGER_INSTANCE;

        private static readonly object REPOSITORIES_LOCK;

        /// <summary>
        /// Read only when an appender is built, so it must be set before the first Default or
        /// UseCase call to take effect. ChangeLogTarget moves only ThreadedFileAppender instances,
        /// so plain file appenders stay in their old directory.
        /// </summary>
        public static bool DoUseThreadedFileAppender = true;

        /// <summary>
        /// Stays null until a non-null value is set; until then the getter returns the default
        /// directory.
        /// </summary>
        private static string _LogPath;

        static Logger()
        {
            LAYOUT_HEADER = new Lazy<string>(FetchAssemblyVersionsSummary);
            DEFAULT_LOGGER_INSTANCE = new Lazy<ILog>(CreateDefaultLogger);
            REPOSITORIES_LOCK = new();

            // Hexadecimal process id in the file name, e.g. pid 6699 gives "belsavia_1a2b".
            PROCESS_ID = Environment.ProcessId.ToString("x", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string LogPath
        {
            get => _LogPath ?? LoggingDefaults.DefaultLogDir;
            set
            {
                // A null value is ignored and keeps the current path.
                if (value == null)
                {
                    return;
                }

                // The comparison trims both sides and is case-sensitive, so " C:\Logs " after
                // "C:\Logs" changes nothing, while "c:\logs" retargets.
                if (string.Equals(LogPath.Trim(), value.Trim(), StringComparison.Ordinal))
                {
                    return;
                }

                _LogPath = value.Trim();
                // Called with the trimmed stored value, so the appenders and later reads of
                // LogPath agree.
                ChangeLogTarget(LogPath);
            }
        }

        /// <summary>
        /// The first call builds the default repository and its appender, creating the log
        /// directory if needed.
        /// </summary>
        public static ILog Default()
        {
            return DEFAULT_LOGGER_INSTANCE.Value;
        }

        /// <summary>
        /// With logIntoOwnFile, each use case gets its own repository and file
        /// "belsavia_&lt;pid&gt;_&lt;name&gt;". Otherwise the logger shares the default file.
        /// </summary>
        public static ILog UseCase(string name, bool logIntoOwnFile = false)
        {
            // create a dedicated logger for the full project to separate the recording files

            if (logIntoOwnFile)
            {
                // For example, the pid file name plus "_Trend" for the name "Trend".
                var fileName = GetFileName(name);

                // register the repository if it doesn't already exist

                var repositoryName = name + "Repository";

                ILoggerRepository repository;

                bool createNew;

                // Lookup and creation share one lock, so concurrent calls for the same name find
                // one repository rather than each creating it.
                lock (REPOSITORIES_LOCK)
                {
                    repository = LogManager.GetAllRepositories().FirstOrDefault(x => x.Name == repositoryName);

                    if (repository == null)
                    {
                        createNew = true;
                        repository = LogManager.CreateRepository(repositoryName);
                    }
                    else
                    {
                        createNew = false;
                    }
                }

                // Only the call that created the repository attaches the appender; later calls
                // reuse it as configured.
                if (createNew)
                {
                    // create the appender

                    var appenders = CreateAppenders(name, fileName);
                    BasicConfigurator.Configure(repository, appenders);
                }

                return GetLogger(name, repository);
            }

            // return the shared logger object

            var defaultRepository = ((ILoggerWrapper)Default()).Logger.Repository;

            // The cast reaches the repository behind the default logger and creates it first if
            // needed. The logger keeps its own name, so %logger in the layout shows the use case
            // while the output goes to the shared file.
            return GetLogger(name, defaultRepository);
        }

        public static void FlushAndCloseBufferedFileAppender()
        {
            try
            {
                ThreadedFileAppender[] appenders;

                lock (REPOSITORIES_LOCK)
                {
                    // The exact type check leaves out subclasses. Distinct removes an appender
                    // instance that is attached to several repositories.
                    appenders = LogManager.GetAllRepositories()
                        .SelectMany(x => x.GetAppenders())
                        .Where(x => x.GetType() == typeof(ThreadedFileAppender))
                        .Distinct()
                        .Cast<ThreadedFileAppender>()
                        .ToArray();
                }

                // One event object is sent to all appenders as the last line before they close.
                var flushMessage = CreateLoggingEvent("[FlushAndCloseBufferedFileAppender]");

                foreach (var appender in appenders)
                {
                    appender.DoAppend(flushMessage);
                    appender.Close();
                }
            }
            catch (Exception e)
            {
                // Errors are only logged when the default logger already exists, so a failure here
                // never builds a new logger and file.
                if (DEFAULT_LOGGER_INSTANCE.IsValueCreated)
                {
                    DEFAULT_LOGGER_INSTANCE.Value.Error($"Failed to flush and close the buffered file appenders.", e);
                }
            }
        }

        private static string GetFileName(string useCase)
        {
            // With a null use case, only the pid-based name is returned; the default logger uses
            // this form.
            var fileName = string.Format(LOG_FILE_NAME_PATTERN, PROCESS_ID);

            if (useCase != null)
            {
                fileName += "_" + useCase;
            }

            return fileName;
        }

        private static IAppender[] CreateAppenders(string loggerName, string fileName)
        {
            var logPath = LogPath;

            // RollingFileAppender.File holds only the directory here, and the dated name is
            // appended to it directly. Without a trailing separator, the name would be glued onto
            // the last folder name.
            if (!logPath.EndsWith(Path.DirectorySeparatorChar) && !logPath.EndsWith(Path.AltDirectorySeparatorChar))
            {
                logPath = logPath + Path.DirectorySeparatorChar;
            }

            // create the pattern layout

            var pattern = CreateLoggingPattern();
            var filter = CreateLoggingFilters();

            // create the file segment

            var appenders = new List<IAppender>();
            // The threaded form wraps the same rolling appender that the plain branch returns.
            var appender = DoUseThreadedFileAppender
                ? GetThreadedFileAppender(loggerName, logPath, pattern, filter, fileName)
                : GetFileAppender(loggerName, logPath, pattern, filter, fileName);

            appenders.Add(appender);

            return appenders.ToArray();
        }

        private static ILayout CreateLoggingPattern()
        {
            // The header is written at the top of each new file, so each file starts with the
            // module version summary.
            var pattern = new PatternLayout(LAYOUT)
            {
                Header = LAYOUT_HEADER.Value
            };

            pattern.ActivateOptions();

            return pattern;
        }

        private static IFilter CreateLoggingFilters()
        {
            var filter = new LevelMatchFilter {LevelToMatch = Level.All};

            filter.ActivateOptions();

            return filter;
        }

        /// <summary>
        /// Uses log4net's default repository, so other code that configures that repository shares
        /// its appenders. The lock covers only the lookup, and configuring happens once through the
        /// Lazy.
        /// </summary>
        private static ILog CreateDefaultLogger()
        {
            ILoggerRepository repository;

            lock (REPOSITORIES_LOCK)
            {
                repository = LogManager.GetRepository();
            }

            var fileName = GetFileName(null);
            var appenders = CreateAppenders(DEFAULT_LOGGER_NAME, fileName);

            BasicConfigurator.Configure(repository, appenders);

            return GetLogger(DEFAULT_LOGGER_NAME, repository);
        }

        /// <summary>
        /// The wrapper owns this inner appender, which ChangeLogTarget later swaps through
        /// GetActualAppender and ReplaceAppender.
        /// </summary>
        private static ThreadedFileAppender GetThreadedFileAppender(string name, string path, ILayout layout, IFilter filter, string fileName)
        {
            return new ThreadedFileAppender(GetFileAppender(name, path, layout, filter, fileName));
        }

        private static FileAppender GetFileAppender(string name, string path, ILayout layout, IFilter filter, string fileName)
        {
            // StaticLogFileName false makes the real name the directory plus the formatted
            // DatePattern; the quoted part is copied verbatim after the eight date digits.
            // Composite rolls on a new date and on size, and CountDirection 1 gives newer files
            // higher numbers. With PreserveLogFileNameExtension, the number goes before ".log",
            // e.g. "….1.log", which LogFileCleaner's pattern accepts. MinimalLock holds the file
            // lock only while writing, so other processes can also open the file.
            var fileAppender = new RollingFileAppender
            {
                PreserveLogFileNameExtension = true,
                File = path,
                ImmediateFlush = true,
                AppendToFile = true,
                MaxFileSize = MAX_SIZE_PER_FILE,
                MaxSizeRollBackups = MAX_FILES,
                CountDirection = 1,
                StaticLogFileName = false,
                RollingStyle = RollingFileAppender.RollingMode.Composite,
                DatePattern = DATE_PATTERN + "'_" + fileName + ".log'",
                LockingModel = new FileAppender.MinimalLock(),
                Threshold = Level.All,
                Name = name + "RollingFileAppender"
            };

            fileAppender.AddFilter(filter);
            fileAppender.Layout = layout;
            // Must come after all properties are set, because log4net applies them and opens the
            // file here.
            fileAppender.ActivateOptions();

            return fileAppender;
        }

        /// <summary>
        /// Gets back the fileName argument from a DatePattern built above. For
        /// "yyyyMMdd'_belsavia_1a2b.log'" it returns "belsavia_1a2b". Patterns that do not match
        /// give the default process file name.
        /// </summary>
        private static string GetOriginalFileNameArgument(string rollingDateAppenderDatePattern)
        {
            // used for repairing a corrupted file

            if (string.IsNullOrWhiteSpace(rollingDateAppenderDatePattern) || !rollingDateAppenderDatePattern.StartsWith(DATE_PATTERN + "'_") || !rollingDateAppenderDatePattern.EndsWith(".log'"))
            {
                // A null pattern, e.g. when the old appender is not a RollingFileAppender, falls
                // back to the pid name and drops any use-case suffix.
                return GetFileName(null);
            }

            // Eight pattern characters plus the quote and underscore, so 10.
            var startIndex = (DATE_PATTERN + "'_").Length;
            // This is the length of the name, not an end index. A 13-character name gives a
            // pattern of 10 + 13 + 5 = 28 characters and a length of 28 − 10 − 5 = 13.
            var endIndex = rollingDateAppenderDatePattern.Length - startIndex - (".log'").Length;

            return rollingDateAppenderDatePattern.Substring(startIndex, endIndex);
         }

        /// <summary>
        /// First tries DirectoryUtil, which also widens permissions, then falls back to a plain
        /// CreateDirectory when that reports failure. The fallback does nothing if the directory
        /// already got created but its permissions failed.
        /// </summary>
        private static void CreateDirectoryIfNotExists(string directory, bool doSuppressLogging = false)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    return;
                }

                // try to create the logging dir with full permissions to avoid problems with low privilege access in the same log dir (trying to create it again)

                if (!DirectoryUtil.TryCreateDirectoryWithPermissions(directory, in doSuppressLogging))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            catch (Exception e)
            {
                // Value creates the default logger if it does not exist yet. GetLogger passes
                // doSuppressLogging true, so a failure while building the default logger does not
                // re-enter its lazy initialization.
                if (!doSuppressLogging)
                    DEFAULT_LOGGER_INSTANCE.Value.Error($"Failed to create logger directory.", e);

                // Stops only under a debugger; otherwise the failure is swallowed and logging goes
                // on.
                if (Debugger.IsAttached)
                    Debugger.Break();
            }
        }

        /// <summary>
        /// Moves each existing ThreadedFileAppender to newDirectory, keeping its file name.
        /// </summary>
        private static void ChangeLogTarget(string newDirectory)
        {
            try
            {
                ThreadedFileAppender[] appenders;

                lock (REPOSITORIES_LOCK)
                {
                    var repositories = LogManager.GetAllRepositories();

                    // The new path is already stored by the setter, so even on this early return,
                    // appenders created later use it.
                    if (repositories == null || repositories.Length == 0 || string.IsNullOrWhiteSpace(newDirectory))
                    {
                        return;
                    }

                    appenders = repositories
                        .SelectMany(x => x.GetAppenders())
                        .Where(x => x.GetType() == typeof(ThreadedFileAppender))
                        .Distinct()
                        .Cast<ThreadedFileAppender>()
                        .ToArray();
                }

                // create the log directory if it doesn't exist so that we can change it's content at runtime

                CreateDirectoryIfNotExists(newDirectory);

                // Each appender is switched on its own; a failure is logged and the loop goes on
                // with the rest.
                foreach (var threadedAppender in appenders)
                {
                    var oldAppender = threadedAppender.GetActualAppender();
                    if (oldAppender != null)
                    {
                        try
                        {
                            // Recovers the file name, including any use-case suffix, from the old
                            // DatePattern so the file keeps its name in the new directory.
                            var originalRollingFileName = GetOriginalFileNameArgument((oldAppender as RollingFileAppender)?.DatePattern);
                            var pattern = CreateLoggingPattern();
                            var filter = CreateLoggingFilters();

                            // the message loop thread copies the messages into the buffer and flush the buffer as a batch in certain cases
                            // the actual file system operation is done in this loop and it doesn't affect the message loop thread very much
                            // this process is a bit of complicated because we'll switch the actual fileappender object in the threadedappender for
                            // minimum downtime.

                            // the append function has cross thread synchronization code

                            if (!newDirectory.EndsWith(Path.DirectorySeparatorChar) && !newDirectory.EndsWith(Path.AltDirectorySeparatorChar))
                            {
                                // This changes the shared variable on the first pass; later passes
                                // see the separator already present.
                                newDirectory += Path.DirectorySeparatorChar;
                            }

                            // The new appender is built and its file opened before the swap, so
                            // the wrapper is never left without a target.
                            var newAppender = GetFileAppender(oldAppender.Name, newDirectory, pattern, filter, originalRollingFileName);
                            // Written to the old file before the swap, so it is that file's last
                            // line.
                            oldAppender.DoAppend(CreateLoggingEvent("Switching file appenders. The log file will end here."));
                            threadedAppender.ReplaceAppender(newAppender);
                            // The first line of the new file names the old file for tracing across
                            // directories.
                            newAppender.DoAppend(CreateLoggingEvent($"Switched file appenders from {oldAppender.File}"));
                            // Waits up to 5000 ms for pending output before closing the old file.
                            oldAppender.Flush(5000);
                            oldAppender.Close();
                        }
                        catch (Exception e)
                        {
                            if (DEFAULT_LOGGER_INSTANCE.IsValueCreated)
                            {
                                DEFAULT_LOGGER_INSTANCE.Value.Error($"Failed to update logger target directory.", e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DEFAULT_LOGGER_INSTANCE.IsValueCreated)
                {
                    DEFAULT_LOGGER_INSTANCE.Value.Error($"Failed to update logger target directory.", e);
                }
            }
        }

        /// <summary>
        /// Builds the file header: the file version of each listed module next to this assembly,
        /// plus a read timestamp.
        /// </summary>
        private static string FetchAssemblyVersionsSummary()
        {
            var filesToRead = new[]
            {
                // v1 windows forms visu
                "Visualization.App.dll",
                // v1 common
                "Common.dll",
                // v2 common communication
                "Communication.dll", "Communication.Common.dll",
                // v2 communication processes
                "Communication.DirectEthernet.dll", "Communication.Legacy.dll", "Communication.Medium.dll", "Communication.REST.dll",
                // v2 logging & other plugins
                "Logging.dll", "Plugin.OPC.Server.dll", "Trend.Db.dll", "Facility.Db.Client.dll",
                // exe's
                "Visualization.App.exe", "Communication.DirectEthernetElevatedHelper.exe"
            };

            // try to get the executable dir path

            string fullAssemblyPath;

            try
            {
                // Location is empty when the assembly was not loaded from a file, and that case
                // goes to the catch below.
                fullAssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                if (string.IsNullOrEmpty(fullAssemblyPath))
                {
                    throw new DirectoryNotFoundException("Assembly dir was null or empty.");
                }

                fullAssemblyPath = Path.GetFullPath(fullAssemblyPath);
            }
            catch (Exception e)
            {
                // The error text then becomes the header, so logging still works without version
                // data.
                return "Could not locate assembly dir! (" + e.Message + ")";
            }

            var versionStringBuilder = new StringBuilder();
            versionStringBuilder.Append("Module Versions: ");

            for (var i = 0; i < filesToRead.Length; i++)
            {
                var fileName = filesToRead[i];
                // "N/A" means the file is missing, "null" means it has no file version, and an
                // exception message stands in for a failed read.
                var version = GetAssemblyVersionString(Path.Combine(fullAssemblyPath, fileName)) ?? "null";

                versionStringBuilder.Append(fileName);
                versionStringBuilder.Append("=");
                versionStringBuilder.Append(version);

                // Adds "; " between entries but not after the last one.
                if (i < filesToRead.Length - 1)
                {
                    versionStringBuilder.Append("; ");
                }
            }

            versionStringBuilder.Append(" (read timestamp: ");
            // "G" in de-DE gives day.month.year and a 24-hour time.
            versionStringBuilder.Append(DateTime.Now.ToString("G", new System.Globalization.CultureInfo("de-DE")));
            versionStringBuilder.Append(")");
            versionStringBuilder.AppendLine();
            // The two line breaks end the header line and leave a blank line before the first
            // entry.
            versionStringBuilder.AppendLine();

            return versionStringBuilder.ToString();
        }

        private static string GetAssemblyVersionString(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return "N/A";
                }

                var fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);

                return fileVersionInfo.FileVersion;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Returns null if log4net throws. Each call also makes sure the current LogPath directory
        /// exists, with logging suppressed.
        /// </summary>
        private static ILog GetLogger(string loggerName, ILoggerRepository repository)
        {
            ILog logger = null;

            try
            {
                // Looked up by repository name, so the same name gives the same logger within one
                // repository.
                logger = LogManager.GetLogger(repository.Name, loggerName);

                CreateDirectoryIfNotExists(LogPath, doSuppressLogging: true);
            }
            catch (Exception)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
            }

            return logger;
        }

        /// <summary>
        /// These events are passed straight to appenders through DoAppend, so they skip logger
        /// levels and filters in the hierarchy and always carry Info and the logger name "Logger".
        /// </summary>
        private static LoggingEvent CreateLoggingEvent(string message)
        {
            return new LoggingEvent(new LoggingEventData
            {
                Level = Level.Info,
                Message = message,
                ThreadName = Thread.CurrentThread.ManagedThreadId.ToString(),
                TimeStampUtc = DateTime.UtcNow, 
                LoggerName = "Logger"
            });
        }
    }
}
