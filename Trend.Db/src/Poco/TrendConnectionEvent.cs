/*
 * Stored record of a connection change at a timestamp, with short field names; Type always reports
 * ConnectionEvent.
 */
using LiteDB;

namespace Trend.Db.Poco;

public class TrendConnectionEvent : ITrendRecordingEntry
{
    [BsonId]
    public long Id { get; set; }

    [BsonField("timestamp")]
    public long Timestamp { get; set; }

    public ITrendRecordingEntry.EntryType Type => ITrendRecordingEntry.EntryType.ConnectionEvent;

    [BsonField("event")]
    public ConnectionEvent Event { get; set; }

    public enum ConnectionEvent
    {
        /// <summary>
        /// None, 0, is the value of an event that was never set.
        /// </summary>
        None = 0,
        ConnectionLost = 1,
        ConnectionAlive = 2,
        // Name the CSV importer uses.
        FrameLost = ConnectionLost
    }
}
