using LiteDB;

namespace Visualization.App.Model.TrendSystem.Config.Dao
{
    /// <summary>
    /// When the trend configurations of a source (by its access key, the source ID) were last used.
    /// </summary>
    internal class AccessInfo
    {
        public AccessInfo() { }

        public AccessInfo(string accessKey, long timestamp)
        {
            AccessKey = accessKey;
            Timestamp = timestamp;
        }

        [BsonId]
        public ObjectId Id { get; set; }

        [BsonField("key")]
        public string AccessKey { get; set; }

        /// <summary>Unix milliseconds.</summary>
        [BsonField("ts")]
        public long Timestamp { get; set; }
    }
}
