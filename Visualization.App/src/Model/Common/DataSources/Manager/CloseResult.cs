/*
 * Outcome of a close operation as a set of code flags plus an optional exception, created only
 * through the two factories.
 */
using System;

namespace Visualization.App.Model.Common.DataSources.Manager;

internal class CloseResult
{
    public CloseResultCodeFlags ResultCodeFlags { get; }

    public bool WasSuccessful => ResultCodeFlags == CloseResultCodeFlags.Success;

    public Exception? Exception { get; }

    private CloseResult(CloseResultCodeFlags resultCodeFlags, Exception? exception = null)
    {
        ResultCodeFlags = resultCodeFlags;
        Exception = exception;
    }

    /// <exception cref="ArgumentException">Thrown when the error code flags has the success flag.</exception>
    public static CloseResult FromError(CloseResultCodeFlags errorCodeFlags, Exception? exception = null)
    {
        // Any flag set that includes Success is rejected, so an error result never reports
        // WasSuccessful.
        if (errorCodeFlags.HasFlag(CloseResultCodeFlags.Success))
        {
            throw new ArgumentException(
                "Creating an error close result with the result code flag success is invalid!",
                nameof(errorCodeFlags));
        }

        return new CloseResult(errorCodeFlags, exception);
    }

    public static CloseResult FromSuccess()
    {
        return new CloseResult(CloseResultCodeFlags.Success);
    }
}
