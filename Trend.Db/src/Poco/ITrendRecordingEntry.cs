namespace Trend.Db.Poco;

/// <summary>
/// Anything recorded at a Unix-ms timestamp: a values entry, a boiler error or a connection event.
/// </summary>
public interface ITrendRecordingEntry
{
    long Timestamp { get; }

    EntryType Type { get; }

    enum EntryType
    {
        Values,
        Error,
        ConnectionEvent,
        Event = ConnectionEvent
    }
}
