/*
 * Stored record of an error appearing, being resolved or being acknowledged at a timestamp.
 * ITrendRecordingEntry.Type is implemented explicitly because the public Type property already
 * holds the error severity.
 */
using LiteDB;

namespace Trend.Db.Poco
{
    public sealed class TrendErrorEntry : ITrendRecordingEntry
    {
        [BsonId]
        public long Id { get; set; }

        [BsonField("timestamp")]
        public long Timestamp { get; set; }

        ITrendRecordingEntry.EntryType ITrendRecordingEntry.Type => ITrendRecordingEntry.EntryType.Error;

        [BsonField("err_id")]
        public int ErrorId { get; set; }

        [BsonField("desc")]
        public string Description { get; set; }

        [BsonField("type")]
        public ErrorType Type { get; set; }

        [BsonField("event")]
        public ErrorEvent Event { get; set; }

        public enum ErrorEvent
        {
            Appeared = 0,
            Resolved = 1,
            Acknowledged = 2,
            // Names the importer and the live recorder use; NONE: no event flag was recognised.
            Arrived = Appeared,
            OCCURRED = Appeared,
            DELETED = Resolved,
            /// <summary>
            /// Unlike the other extra names, NONE is a value of its own, 3, and not an alias.
            /// </summary>
            NONE = 3
        }

        public enum ErrorType
        {
            Information = 0,
            Warning = 1,
            Error = 2,
            Alarm = 3,
            // Names the importer and the live recorder (controller severities) use.
            Info = Information,
            /// <summary>
            /// NONE equals Information, so an entry without a severity cannot be told apart from
            /// Information.
            /// </summary>
            NONE = Information,
            NON_CRITICAL = Warning,
            CRITICAL_WAIT = Error,
            CRITICAL_NO_WAIT = Alarm
        }
    }
}
