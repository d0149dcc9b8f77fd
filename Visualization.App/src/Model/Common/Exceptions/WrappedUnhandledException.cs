/*
 * Exception that carries another exception's name, message, details, timestamp and process id as
 * strings, and also passes the message to the base Exception. Timestamp and process id default to
 * empty, which ExceptionsUtil treats as absent and leaves out of the report.
 */
using System;

namespace Visualization.App.Model.Common.Exceptions;

internal sealed class WrappedUnhandledException : Exception
{
    public WrappedUnhandledException(string exceptionName, string exceptionMessage, string exceptionDetails, string timestamp = "", string processId = "")
        : base(exceptionMessage)
    {
        ExceptionName = exceptionName;
        ExceptionMessage = exceptionMessage;
        ExceptionDetails = exceptionDetails;
        Timestamp = timestamp;
        ProcessId = processId;
    }

    public string ExceptionName { get; init; }

    public string ExceptionMessage { get; init; }

    public string ExceptionDetails { get; init; }

    public string Timestamp { get; init; }

    public string ProcessId { get; init; }
}
