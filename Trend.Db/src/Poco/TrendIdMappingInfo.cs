/*
 * Stored pair linking a public value ID to the ushort internal ID that serves as its document key.
 */
using LiteDB;

namespace Trend.Db.Poco;

internal class TrendIdMappingInfo
{
    [BsonId]
    public ushort InternalId { get; set; }

    [BsonField("ValueId")]
    public string ValueId { get; set; }
}
