/*
 * Trend value that also carries a text, which is never null. Its UTF-8 bytes are encoded on the
 * first read of StringValueBytes and then cached, which stays correct because StringValue cannot
 * change. The internal constructor leaves the timestamp 0.
 */
using System.Text;

namespace Trend.Db.Poco;

public sealed class TrendStringValue : TrendValue
{
    internal byte[] StringValueBytes => _stringValueBytes ?? (_stringValueBytes = Encoding.UTF8.GetBytes(StringValue ?? string.Empty));
    public string StringValue { get; }
    private byte[] _stringValueBytes;

    public TrendStringValue(string id, float value, long timeStampMs, string stringValue)
        : base(id, value, timeStampMs)
    {
        StringValue = stringValue ?? string.Empty;
    }

    internal TrendStringValue(string id, float value, string stringValue) 
        : base(id, value)
    {
        StringValue = stringValue ?? string.Empty;
    }

    public override string ToString()
    {
        return $"{base.ToString()} '{StringValue}' byte[{StringValueBytes.Length}]";
    }
}
