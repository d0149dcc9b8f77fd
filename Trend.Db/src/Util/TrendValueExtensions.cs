/*
 * Counts the bytes values take in the packed record format: 7 for a plain value, plus 2 for the
 * length and the UTF-8 byte count for a string value, so "ab" counts 11. Null values and a null
 * list count 0.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Trend.Db.Poco;

namespace Trend.Db.Util;

internal static class TrendValueExtensions
{ 
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int GetSerializedBytesCount(this TrendValue tv)
    {
        if (tv == null)
        {
            return 0;
        }

        // Reading StringValueBytes encodes and caches the text on first use.
        if (tv is TrendStringValue stringValue)
        {
            var stringValueBytesCount = stringValue.StringValueBytes.Length;
            return TrendDbSerializationUtil.VALUE_OVERALL_BYTES_COUNT_DEFAULT + TrendDbSerializationUtil.STRING_LENGTH_BYTES_COUNT + stringValueBytesCount;
        }
        
        return TrendDbSerializationUtil.VALUE_OVERALL_BYTES_COUNT_DEFAULT;
    }

    /// <summary>
    /// Repeats the per-value arithmetic inline; the serializer sizes its output buffer with this
    /// overload, so both must match what it writes.
    /// </summary>
    public static int GetSerializedBytesCount(this IReadOnlyList<TrendValue> tvs)
    {
        if (tvs == null)
        {
            return 0;
        }

        int count = 0;
        for (int i = 0; i < tvs.Count; i++)
        {
            TrendValue value = tvs[i];
            if (value != null)
            {
                count += TrendDbSerializationUtil.VALUE_OVERALL_BYTES_COUNT_DEFAULT;
                if (value is TrendStringValue stringValue)
                {
                    count += TrendDbSerializationUtil.STRING_LENGTH_BYTES_COUNT;
                    count += stringValue.StringValueBytes.Length;
                }
            }
        }
        return count;
    }
}
