/*
 * Logs exceptions that escape normal handling on the WPF dispatcher, the app domain and unobserved
 * tasks. Non-terminating app-domain exceptions are shown through the dialog controller resolved
 * from SimpleIoc. Terminating ones are written as a sectioned text file into a temp folder under
 * the cache root, and the application's executable is started again with an argument naming that
 * file. DeserializeException reads such a file back into a WrappedUnhandledException, so
 * SerializeException's layout and the parser must change together. RegisterGlobalExceptionHandling
 * needs Application.Current to exist when it is called.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Common.Util;
using Communication.Common.Caching;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Model.Common.Exceptions;

namespace Visualization.App;

/// <summary>
/// Provides functions for handling unhandled exceptions in this application.
/// An unhandled exception is defined as any uncaught <see cref="Exception"/> thrown anywhere in the code.
/// </summary>
internal static class GlobalExceptionHandling
{
    public const string TMP_DIRECTORY = "~Tmp";
    /// <summary>
    /// A section is one BEGIN line with a section name, its content lines, then one END line with
    /// the same name; the parser recognises END lines by the END marker plus name as a prefix.
    /// </summary>
    private const string SERIALIZED_EXCEPTION_SECTION_BEGIN = "### BEGIN_";
    private const string SERIALIZED_EXCEPTION_SECTION_END = "### END_";
    private const string SERIALIZED_EXCEPTION_SECTION_NAME = "NAME +++";
    private const string SERIALIZED_EXCEPTION_SECTION_MESSAGE = "MESSAGE +++";
    private const string SERIALIZED_EXCEPTION_SECTION_DETAILS = "DETAILS +++";
    private const string SERIALIZED_EXCEPTION_SECTION_PROC_ID = "PROCID +++";
    private const string SERIALIZED_EXCEPTION_SECTION_TIMESTAMP = "TIMESTAMP +++";
    /// <summary>
    /// Day-first, 24-hour, millisecond precision, always formatted with the invariant culture.
    /// </summary>
    public const string SERIALIZED_EXCEPTION_TIMESTAMP_FORMAT = "dd.MM.yyyy HH:mm:ss.fff";
    /// <summary>
    /// The full argument is this prefix followed by the file path in double quotes.
    /// </summary>
    public const string ARG_SERIALIZED_EXCEPTION = "-exception=";

    /// <summary>
    /// Registers event handlers on object instances to handle unhandled exceptions.
    /// </summary>
    public static void RegisterGlobalExceptionHandling()
    {
        // Try to catch exceptions raised in non-main application threads, potentially outside the WPF framework
        AppDomain.CurrentDomain.UnhandledException += (_, args) => CurrentDomainOnUnhandledException(args);
        // Try to catch exceptions raised on main application thread in WPF framework
        Application.Current.DispatcherUnhandledException += (_, args) => CurrentOnDispatcherUnhandledException(args);
        // Try to catch exceptions raised in a task scheduler thread, potentially outside the WPF framework
        TaskScheduler.UnobservedTaskException += (_, args) => TaskSchedulerOnUnobservedTaskException(args);

        // Creating the folder here lets a later crash write into it; a failure is ignored because
        // HandleTerminatingException tries again.
        var tmpDir = Path.Combine(CacheDirectoryUtil.CacheRootDir, TMP_DIRECTORY);
        if (!Directory.Exists(tmpDir))
        {
            if (!DirectoryUtil.TryCreateDirectoryWithPermissions(tmpDir))
            {
                // Nothing we can do, we just have to keep it like this.
            }
        }
    }

    private static void CurrentOnDispatcherUnhandledException(DispatcherUnhandledExceptionEventArgs args)
    {
        // Another handler already marked the exception handled, so it is not logged a second time.
        if (args.Handled)
        {
            return;
        }
        Logger.Default().Error($"[CurrentOnDispatcherUnhandledException] {args.Exception?.Message}", args.Exception);
    }

    private static void TaskSchedulerOnUnobservedTaskException(UnobservedTaskExceptionEventArgs args)
    {
        // Already observed by a task continuation, so nothing is logged.
        if (args.Observed)
        {
            return;
        }
        Logger.Default().Error($"[TaskSchedulerOnUnobservedTaskException] {args.Exception.Message}", args.Exception);
    }

    private static void CurrentDomainOnUnhandledException(UnhandledExceptionEventArgs args)
    {
        // ExceptionObject need not be an Exception, so other objects are wrapped using their
        // ToString text.
        var e = args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject.ToString());
        var logger = Logger.Default();
        if (args.IsTerminating)
        {
            logger.Fatal($"[CurrentDomainOnUnhandledException] IsTerminating={args.IsTerminating} Message={e.Message}", e);
        }
        else
        {
            logger.Error($"[CurrentDomainOnUnhandledException] IsTerminating={args.IsTerminating} Message={e.Message}", e);
        }

        // Show dialog with additional information
        ShowUnhandledException(e, args.IsTerminating);
    }

    private static void ShowUnhandledException(Exception e, bool isTerminating = false)
    {
        // Resolved before the terminating check, so IDialogController must be registered even when
        // only the crash path runs.
        var dialogController = SimpleIoc.Default.GetInstance<IDialogController>();

        if (isTerminating)
        {
            // Some errors lead to application crash
            // This can't be shown in an application dialog as it it crashing on the same thread where the dialog is shown
            HandleTerminatingException(e);
            return;
        }

        // Not awaited, so the handler returns while the dialog is still being shown.
        dialogController.ShowExceptionAsync(e).FireAndForgetSafeAsync();
    }

    private static void HandleTerminatingException(Exception e)
    {
        var tmpDir = Path.Combine(CacheDirectoryUtil.CacheRootDir, TMP_DIRECTORY);
        if (!Directory.Exists(tmpDir))
        {
            // Second attempt at the permission-aware creation; the plain fallback sits outside the
            // try block below, so if it throws, nothing is serialized.
            if (!DirectoryUtil.TryCreateDirectoryWithPermissions(tmpDir))
            {
                // Nothing we can do, we just have to keep it like this.
                Logger.Default().Error("Failed to create temporary directory with proper permissions. Fallback to default method.");
                Directory.CreateDirectory(tmpDir);
            }

        }

        try
        {
            var exceptionFileContent = SerializeException(e);
            // Named from the current Unix time in milliseconds, then passed through
            // NextAvailableFilename before writing.
            var outputFilePath = Path.Combine(tmpDir, $"unhandled_exception_{DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)}.txt");
            outputFilePath = FileUtils.NextAvailableFilename(outputFilePath);
            File.WriteAllText(outputFilePath, exceptionFileContent, Encoding.UTF8);

            var processPath = Assembly.GetExecutingAssembly().Location;
            // The executing assembly can be a .dll; its last four characters are replaced, e.g.
            // "App.dll" becomes "App.exe".
            if (processPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                processPath = processPath.Remove(processPath.Length - 4, 4);
                processPath += ".exe";
            }

            // Spaces become %20 and double quotes become single quotes so the path fits inside the
            // quoted argument, e.g. C:\My Dir\a.txt gives -exception="C:\My%20Dir\a.txt".
            var pathArg = outputFilePath.Replace(" ", "%20", StringComparison.InvariantCulture).Replace('"', '\'');
            var processArgs = ARG_SERIALIZED_EXCEPTION + "\"" + pathArg + "\"";

            // Restart the application to display the exception
            Process.Start(new ProcessStartInfo(processPath, processArgs));
        }
        catch (Exception ex)
        {
            // Failures while serializing, writing or starting the new process are logged but not
            // rethrown.
            Logger.Default().Fatal("Failed to serialize exception", ex);
        }

        // Runs whether or not the restart succeeded, so buffered log entries reach disk before the
        // process terminates.
        Logger.FlushAndCloseBufferedFileAppender();
    }

    private static string SerializeException(Exception e)
    {
        // Only the short type name is stored, without namespace.
        var exceptionClass = e.GetType().Name;
        var message = e.Message;
        var details = ExceptionsUtil.GetExceptionDetails(e);

        var sb = new StringBuilder();
        sb.AppendLine(SERIALIZED_EXCEPTION_SECTION_BEGIN + SERIALIZED_EXCEPTION_SECTION_TIMESTAMP);
        sb.AppendLine(DateTime.Now.ToString(SERIALIZED_EXCEPTION_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture));
        sb.AppendLine(SERIALIZED_EXCEPTION_SECTION_END + SERIALIZED_EXCEPTION_SECTION_TIMESTAMP);
        sb.AppendLine(SERIALIZED_EXCEPTION_SECTION_BEGIN + SERIALIZED_EXCEPTION_SECTION_PROC_ID);
        // Written in lowercase hex, e.g. process id 4660 is stored as "1234".
        sb.AppendLine(Environment.ProcessId.ToString("x", CultureInfo.InvariantCulture));
        sb.AppendLine(SERIALIZED_EXCEPTION_SECTION_END + SERIALIZED_EXCEPTION_SECTION_PROC_ID);
        sb.AppendLine(SERIALIZED_EXCEPTION_SECTION_BEGIN + SERIALIZED_EXCEPTION_SECTION_NAME);
        sb.AppendLine(exceptionClass);
        sb.AppendLine(SERIALIZED_EXCEPTION_SECTION_END + SERIALIZED_EXCEPTION_SECTION_NAME);
        sb.AppendLine(SERIALIZED_EXCEPTION_SECTION_BEGIN + SERIALIZED_EXCEPTION_SECTION_MESSAGE);
        // Multi-line messages stay as several content lines; the parser joins them again with
        // CRLF.
        sb.AppendLine(message);
        sb.AppendLine(SERIALIZED_EXCEPTION_SECTION_END + SERIALIZED_EXCEPTION_SECTION_MESSAGE);
        sb.AppendLine(SERIALIZED_EXCEPTION_SECTION_BEGIN + SERIALIZED_EXCEPTION_SECTION_DETAILS);
        sb.AppendLine(details);
        sb.AppendLine(SERIALIZED_EXCEPTION_SECTION_END + SERIALIZED_EXCEPTION_SECTION_DETAILS);
        return sb.ToString();
    }

    public static WrappedUnhandledException DeserializeException(string filePath)
    {
        if (!File.Exists(filePath))
        {
            Logger.Default().Fatal("Could not deserialize exception. File did not exist.");
            throw new ArgumentException("Could not deserialize exception. File did not exist.", nameof(filePath));
        }

        // Values keep these defaults when their section is missing from the file.
        using var streamReader = new StreamReader(filePath);
        var name = "Unknown Exception";
        var message = "An unknown exception occurred";
        var details = string.Empty;
        var timestamp = string.Empty;
        var processId = string.Empty;

        var inSection = false;

        var sb = new StringBuilder();

        for (string? currentLine = streamReader.ReadLine(); currentLine is not null; currentLine = streamReader.ReadLine())
        {
            // Any BEGIN line starts a new section and discards collected content, so a section
            // without its END line is lost.
            if (currentLine.StartsWith(SERIALIZED_EXCEPTION_SECTION_BEGIN, StringComparison.InvariantCulture))
            {
                inSection = true;
                sb.Clear();
            }
            else if (inSection && currentLine.StartsWith(SERIALIZED_EXCEPTION_SECTION_END, StringComparison.InvariantCulture))
            {
                // Check if we are at end of section
                if (currentLine.StartsWith(SERIALIZED_EXCEPTION_SECTION_END + SERIALIZED_EXCEPTION_SECTION_TIMESTAMP, StringComparison.InvariantCulture))
                {
                    timestamp = sb.ToString();
                }
                else if (currentLine.StartsWith(SERIALIZED_EXCEPTION_SECTION_END + SERIALIZED_EXCEPTION_SECTION_PROC_ID, StringComparison.InvariantCulture))
                {
                    processId = sb.ToString();
                }
                else if (currentLine.StartsWith(SERIALIZED_EXCEPTION_SECTION_END + SERIALIZED_EXCEPTION_SECTION_NAME, StringComparison.InvariantCulture))
                {
                    name = sb.ToString();
                }
                else if (currentLine.StartsWith(SERIALIZED_EXCEPTION_SECTION_END + SERIALIZED_EXCEPTION_SECTION_MESSAGE, StringComparison.InvariantCulture))
                {
                    message = sb.ToString();
                }
                else if (currentLine.StartsWith(SERIALIZED_EXCEPTION_SECTION_END + SERIALIZED_EXCEPTION_SECTION_DETAILS, StringComparison.InvariantCulture))
                {
                    details = sb.ToString();
                }

                // END lines seen outside a section fall through every branch and are ignored.
                inSection = false;
            }
            else if (inSection)
            {
                // Collect data for the current section
                if (sb.Length > 0)
                {
                    // Lines are rejoined with CRLF regardless of the file's own line endings.
                    // Because the separator depends on the buffer being non-empty, leading empty
                    // lines are dropped: content lines "", "abc" give "abc".
                    sb.Append("\r\n");
                }

                sb.Append(currentLine);
            }
        }

        // Timestamp and process id are passed on as the raw strings read from the file, not
        // parsed.
        return new WrappedUnhandledException(name, message, details, timestamp, processId);
    }
}
