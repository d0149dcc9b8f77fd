/*
 * Builds a plain-text crash report for an exception. It writes a header with app version, build
 * configuration, timestamp, process id and runtime, then the stack trace, every public property
 * read by reflection, and finally the exception's ToString output. A null exception yields a fixed
 * message instead of a report.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Visualization.App.Model.Common.Exceptions;

static class ExceptionsUtil
{
    public static string GetExceptionDetails(Exception exception)
    {
        if (exception == null)
        {
            return "Empty exception!";
        }

        var detailsSb = new StringBuilder();

        // Header failures are swallowed so that the stack trace and details are still written; in
        // that case the header may end partway.
        try
        {
            var appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(4);
            detailsSb.Append("App Version:   ");
            detailsSb.Append(appVersion);
            detailsSb.Append(' ');
            detailsSb.Append(BuildConfigHelper.Instance.GetBuildConfiguration());
            detailsSb.AppendLine();

            // A wrapped exception keeps the time and process id recorded where it was first
            // caught, and each of those lines is left out when its value is blank; any other
            // exception gets the current local time and this process's id.
            if (exception is WrappedUnhandledException wrappedException)
            {
                if (!string.IsNullOrWhiteSpace(wrappedException.Timestamp))
                {
                    detailsSb.Append("Timestamp:     ");
                    detailsSb.AppendLine(wrappedException.Timestamp);
                }

                if (!string.IsNullOrWhiteSpace(wrappedException.ProcessId))
                {
                    detailsSb.Append("Process ID:    ");
                    detailsSb.AppendLine(wrappedException.ProcessId);
                }
            }
            else
            {
                detailsSb.Append("Timestamp:     ");
                detailsSb.AppendLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture));

                detailsSb.Append("Process ID:    ");
                // Written in lowercase hex, so a process id of 4660 appears as 1234.
                detailsSb.AppendLine(Environment.ProcessId.ToString("x", CultureInfo.InvariantCulture));
            }

            var frameworkDescription = RuntimeInformation.FrameworkDescription;
            detailsSb.Append("Runtime:       ");
            detailsSb.AppendLine(frameworkDescription);
        }
        catch (Exception)
        {
            // Do nothing
        }

        detailsSb.AppendLine("------------------- Exception Stacktrace: ------------------");
        detailsSb.AppendLine(exception.StackTrace ?? string.Empty);

        detailsSb.AppendLine("-------------------- Exception Details: --------------------");
        // Each property becomes a line "Name = value", and a null value prints as empty text.
        foreach (var propertyInfo in exception.GetType().GetProperties())
        {
            try
            {
                // If a getter throws, only an empty line is written, because the name is appended
                // after the value has been read.
                var value = propertyInfo.GetValue(exception, null);
                detailsSb.Append(propertyInfo.Name);
                detailsSb.Append(" = ");
                detailsSb.AppendLine(value?.ToString() ?? string.Empty);
            }
            catch (Exception)
            {
                // Invalid property
                detailsSb.AppendLine();
            }
        }

        detailsSb.AppendLine("-------------------------------------------------------------");
        detailsSb.AppendLine(exception.ToString());
        return detailsSb.ToString();
    }
}
