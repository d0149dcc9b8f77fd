/*
 * Stored page of value entries with the smallest and largest timestamps it covers, under the short
 * field names min, max and val.
 */
using System.Collections.Generic;
using LiteDB;

namespace Trend.Db.Poco;

internal class TrendValuesPage
{
    [BsonId]
    public long Id { get; set; }

    [BsonField("min")]
    public long MinTimestamp { get; set; }

    [BsonField("max")]
    public long MaxTimestamp { get; set; }

    [BsonField("val")]
    public List<TrendValuesEntry> Entries { get; set; }
}
