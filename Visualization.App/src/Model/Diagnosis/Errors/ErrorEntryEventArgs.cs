/*
 * Event data for one error entry: the entry, a flag marking it as an error-log entry, and the ID
 * of the source that produced it; a null entry or a blank source ID throws.
 */
using System;
using Common.Util.Tools;

namespace Visualization.App.Model.Diagnosis.Errors;

public class ErrorEntryEventArgs : EventArgs
{
    public ErrorEntryEventArgs(ErrorEntry entry, bool isLogEntry, string sourceId)
    {
        IsErrorLogEntry = isLogEntry;
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));

        if (string.IsNullOrWhiteSpace(sourceId))
        {
            throw new ArgumentException($"You need to specify a valid source ID!", nameof(sourceId));
        }

        SourceId = sourceId;
    }

    public bool IsErrorLogEntry { get; }

    public ErrorEntry Entry { get; }

    public string SourceId { get; }
}
