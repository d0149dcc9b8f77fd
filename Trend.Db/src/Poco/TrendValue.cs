/*
 * One numeric sample identified by a public ID, with a Unix millisecond timestamp. The timestamp
 * is kept out of BSON. The BSON constructor leaves it 0, and only the internal setter can change
 * it later. ToString shows -- for both value and time while the timestamp is 0.
 */
using System;
using System.Globalization;
using Common.Util;
using LiteDB;

namespace Trend.Db.Poco;

public class TrendValue
{
    public string Id { get; }
    public float Value { get; }
    [BsonIgnore]
    public long TimeStampMs { get; internal set; }
    [BsonIgnore]
    public DateTime TimeStamp => DateTimeEx.FromUnixMs(TimeStampMs);

    [BsonCtor]
    internal TrendValue(string id, float value)
    {
        Id = id;
        Value = value;
    }

    public TrendValue(string id, float value, long timeStampMs)
    {
        Id = id;
        Value = value;
        TimeStampMs = timeStampMs;
    }

    public override string ToString()
    {
        var valueString = TimeStampMs == 0 ? "--" : Value.ToString("N2", CultureInfo.InvariantCulture);
        var timeStampString = TimeStampMs == 0 ? "--" : DateTimeEx.FromUnixMs(TimeStampMs).ToString("dd.MM.yy HH:mm:ss.fff", CultureInfo.InvariantCulture);
        return $"{{{GetType().Name}: Timestamp={timeStampString}; Value={valueString}; ID={Id}}}";
    }
}
