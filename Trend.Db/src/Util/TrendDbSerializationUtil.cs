/*
 * Packs a trend values entry into a compact BSON document and unpacks it again. Each value becomes
 * a record of a two-byte internal ID, a one-byte type and a four-byte float, all little-endian;
 * string values add a two-byte length and their UTF-8 bytes. Public string IDs and internal ushort
 * IDs are translated through a bidirectional map that UpdateIdMapping replaces as a whole. The
 * static GetNumberOfEntriesToWrite decides how many cached entries to batch by their packed size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Common.Data;
using Common.Util;
using LiteDB;
using Logging;
using Trend.Db.Poco;

namespace Trend.Db.Util;

internal class TrendDbSerializationUtil
{
    /// <summary>
    /// Consulted by SerializeAndCompressTrendValueEntry when a value's public ID is missing from
    /// the map; whatever ushort it returns is written as the internal ID.
    /// </summary>
    public Func<string, ushort> OnUnknownInternalIdCallback { get; set; }

    /// <summary>
    /// Type tags stored in the third byte of a record. Readers treat only VALUE_TYPE_SIMPLE as a
    /// plain value; any other byte is decoded as a string record.
    /// </summary>
    private const byte VALUE_TYPE_SIMPLE = 0b0001_0000;
    private const byte VALUE_TYPE_INT_KEY_STRING_VALUE = 0b0010_0000;

    private const int VALUE_TYPE_BYTES_COUNT = 1;
    private const int VALUE_ID_BYTES_COUNT = sizeof(ushort);
    private const int FLOAT_VALUE_BYTES_COUNT = sizeof(float);

    internal const int STRING_LENGTH_BYTES_COUNT = sizeof(ushort);

    /// <summary>
    /// A plain value takes 2 + 1 + 4 = 7 bytes; a string value adds STRING_LENGTH_BYTES_COUNT plus
    /// its UTF-8 byte count.
    /// </summary>
    internal const int VALUE_OVERALL_BYTES_COUNT_DEFAULT = VALUE_ID_BYTES_COUNT + VALUE_TYPE_BYTES_COUNT + FLOAT_VALUE_BYTES_COUNT;

    /// <summary>
    /// Multi-byte fields are reversed on big-endian hosts, so the stored layout is little-endian on
    /// every platform.
    /// </summary>
    private static readonly bool IS_LITTLE_ENDIAN = BitConverter.IsLittleEndian;

    /// <summary>
    /// Byte threshold at which GetNumberOfEntriesToWrite stops collecting cached entries.
    /// </summary>
    private const int DATA_PAGE_HALF_BYTES_COUNT = 4066;

    private BidirectionalMap<string, ushort> _idMapping;

    public TrendDbSerializationUtil(BidirectionalMap<string, ushort> idMapping)
    {
        _idMapping = idMapping;
    }

    /// <summary>
    /// Sums the packed sizes of leading cache entries in order until the total reaches
    /// DATA_PAGE_HALF_BYTES_COUNT. It then leaves out the entry that crossed the threshold, unless
    /// that entry is the first. E.g. entries of 700 bytes each reach 4200 at the sixth, so 5
    /// entries (3500 bytes) are returned. A first entry of 5000 bytes alone gives 1. A cache
    /// totalling 3000 bytes gives 0, meaning there is not yet enough to write.
    /// </summary>
    public static int GetNumberOfEntriesToWrite(IReadOnlyList<TrendValuesEntry> cache)
    {
        if (cache.Count == 0)
        {
            return 0;
        }

        bool found = false;
        int index = 0;
        int byteCount = 0;
        while (!found && index < cache.Count)
        {
            int byteCountOfEntry = cache[index].Values.Sum(x => x.GetSerializedBytesCount());
            index++;
            byteCount += byteCountOfEntry;
            // Reaching the threshold exactly also counts, so an entry that brings the total to
            // exactly 4066 is still left out.
            if (byteCount >= DATA_PAGE_HALF_BYTES_COUNT)
            {
                if (index > 1)
                {
                    index--;
                }
                found = true;
            }
        }

        if (!found)
        {
            return 0;
        }

        return index;
    }

    public void UpdateIdMapping(BidirectionalMap<string, ushort> newMapping)
    {
        // The whole map is replaced by an atomic reference swap rather than being edited, and
        // every method reads the field anew on each lookup.
        Interlocked.Exchange(ref _idMapping, newMapping);
    }

    /// <summary>
    /// Yields internal IDs in the ushort[] form that idsOfInterest takes.
    /// </summary>
    public ushort[] GetInternalIds(IReadOnlyList<string> publicIds)
    {
        return _idMapping.Forward.GetAll(publicIds);
    }

    /// <summary>
    /// Decodes one stored entry document, where _id holds the timestamp and v the packed records.
    /// Returns null for a null or BSON null document, and for null or empty bytes.
    /// </summary>
    public TrendValuesEntry DeserializeCompressedTrendValueEntry(BsonValue valueEntryBson)
    {
        if (valueEntryBson == null || BsonValue.Null == valueEntryBson)
        {
            return null;
        }

        long timestamp = valueEntryBson["_id"].AsInt64;
        byte[] bytes = valueEntryBson["v"].AsBinary;

        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }

        // Capacity assumes plain 7-byte records, e.g. 70 bytes leaves room for 10 values; string
        // records only make the guess too large.
        List<TrendValue> values = new List<TrendValue>(bytes.Length / VALUE_OVERALL_BYTES_COUNT_DEFAULT);

        int byteIndex = 0;
        while (byteIndex < bytes.Length)
        {
            ushort internalId = DeserializeId(bytes, ref byteIndex);
            // An unknown internal ID is logged, yet its type, float and any string bytes are still
            // consumed so the following records stay aligned; only that value is left out of the
            // result.
            bool foundPublicId = _idMapping.Reverse.TryGet(internalId, out string publicId);
            if (!foundPublicId)
            {
                Logger.Default().Fatal("Cannot deserialize trend value. ID mapping does not contain the required information!");
            }

            byte type = DeserializeType(bytes, ref byteIndex);
            float value = DeserializeFloatValue(bytes, ref byteIndex);

            if (type == VALUE_TYPE_SIMPLE)
            {
                if (foundPublicId)
                {
                    values.Add(new TrendValue(publicId, value, timestamp));
                }
            }
            else
            {
                ushort stringLength = DeserializeStringLength(bytes, ref byteIndex);
                string stringValue = DeserializeStringValue(bytes, ref byteIndex, stringLength);
                if (foundPublicId)
                {
                    values.Add(new TrendStringValue(publicId, value, timestamp, stringValue));
                }
            }
        }

        return new TrendValuesEntry(timestamp, values);
    }

    /// <summary>
    /// Decodes a page's array of entry documents. It keeps only entries whose timestamp lies within
    /// minTimestamp to maxTimestamp inclusive, and only values whose internal ID is in
    /// idsOfInterest. Returns null when the array is null or BSON null, or when idsOfInterest is
    /// null or empty; null elements and entries left without values are skipped.
    /// </summary>
    public IReadOnlyList<TrendValuesEntry> DeserializeCompressedTrendValueEntries(BsonArray valueEntriesArray, ushort[] idsOfInterest, long minTimestamp, long maxTimestamp)
    {
        if (valueEntriesArray == null || valueEntriesArray == BsonValue.Null || idsOfInterest == null || idsOfInterest.Length == 0)
        {
            return null;
        }

        List<TrendValuesEntry> result = new List<TrendValuesEntry>(valueEntriesArray.Count);

        for (int i = 0; i < valueEntriesArray.Count; i++)
        {
            BsonDocument valueEntryBson = valueEntriesArray[i]?.AsDocument;
            if (valueEntryBson == null)
            {
                continue;
            }

            long timestamp = valueEntryBson["_id"].AsInt64;
            if (timestamp < minTimestamp || timestamp > maxTimestamp)
            {
                continue;
            }

            byte[] bytes = valueEntryBson["v"].AsBinary;
            if (bytes == null || bytes.Length == 0)
            {
                continue;
            }

            List<TrendValue> values = new List<TrendValue>(bytes.Length / VALUE_OVERALL_BYTES_COUNT_DEFAULT);

            int byteIndex = 0;
            while (byteIndex < bytes.Length)
            {
                ushort internalId = DeserializeId(bytes, ref byteIndex);
                // Linear search in idsOfInterest for each record, so the cost grows with the
                // number of requested IDs.
                bool isOfInterest = idsOfInterest.Contains(internalId);
                bool foundPublicId = _idMapping.Reverse.TryGet(internalId, out string publicId);
                if (!foundPublicId)
                {
                    Logger.Default().Fatal("Cannot deserialize trend value. ID mapping does not contain the required information!");
                }

                byte type = DeserializeType(bytes, ref byteIndex);
                // Unwanted values are skipped by moving byteIndex past their bytes without
                // decoding them.
                if (type == VALUE_TYPE_SIMPLE)
                {
                    if (!isOfInterest)
                    {
                        byteIndex += FLOAT_VALUE_BYTES_COUNT;
                        continue;
                    }

                    float value = DeserializeFloatValue(bytes, ref byteIndex);
                    if (foundPublicId)
                    {
                        values.Add(new TrendValue(publicId, value, timestamp));
                    }
                }
                else
                {
                    // For string records the float and the length are read even when the value is
                    // unwanted, because the length tells how many bytes to skip.
                    float value = DeserializeFloatValue(bytes, ref byteIndex);
                    ushort stringLength = DeserializeStringLength(bytes, ref byteIndex);

                    if (!isOfInterest)
                    {
                        byteIndex += stringLength;
                        continue;
                    }

                    string stringValue = DeserializeStringValue(bytes, ref byteIndex, stringLength);
                    if (foundPublicId)
                    {
                        values.Add(new TrendStringValue(publicId, value, timestamp, stringValue));
                    }
                }
            }

            if (values.Count != 0)
            {
                result.Add(new TrendValuesEntry(timestamp, values));
            }
        }

        return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ushort DeserializeId(byte[] buffer, ref int offset)
    {
        // Each reader takes its fixed-size field at offset and moves offset past it; a buffer too
        // short for the field makes the ArraySegment constructor throw ArgumentException.
        var segment = new ArraySegment<byte>(buffer, offset, VALUE_ID_BYTES_COUNT);
        offset += VALUE_ID_BYTES_COUNT;
        if (!IS_LITTLE_ENDIAN)
        {
            // Reversing copies the bytes into a new array, turning the stored little-endian order
            // into the host's order.
            segment = segment.Reverse().ToArray();
        }
        return BitConverter.ToUInt16(segment);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte DeserializeType(byte[] buffer, ref int offset)
    {
        var type = buffer[offset];
        offset += VALUE_TYPE_BYTES_COUNT;
        return type;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float DeserializeFloatValue(byte[] buffer, ref int offset)
    {
        var segment = new ArraySegment<byte>(buffer, offset, FLOAT_VALUE_BYTES_COUNT);
        offset += FLOAT_VALUE_BYTES_COUNT;
        if (!IS_LITTLE_ENDIAN)
        {
            segment = segment.Reverse().ToArray();
        }
        return BitConverter.ToSingle(segment);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ushort DeserializeStringLength(byte[] buffer, ref int offset)
    {
        var segment = new ArraySegment<byte>(buffer, offset, STRING_LENGTH_BYTES_COUNT);
        offset += STRING_LENGTH_BYTES_COUNT;
        if (!IS_LITTLE_ENDIAN)
        {
            segment = segment.Reverse().ToArray();
        }
        return BitConverter.ToUInt16(segment);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static string DeserializeStringValue(byte[] buffer, ref int offset, int stringLength)
    {
        // A zero length leaves offset where it is, since no string bytes follow.
        if(stringLength == 0)
        {
            return string.Empty;
        }

        var segment = new ArraySegment<byte>(buffer, offset, stringLength);
        offset += stringLength;
        
        // UTF-8 is byte-oriented and needs no byte-order handling.
        return Encoding.UTF8.GetString(segment);
    }

    /// <summary>
    /// Packs an entry into a document with the timestamp under _id and the records under v, the
    /// keys both readers expect. A null entry is logged and yields BsonValue.Null.
    /// </summary>
    public BsonValue SerializeAndCompressTrendValueEntry(TrendValuesEntry entry)
    {
        if (entry == null)
        {
            Logger.Default().Error("Tried to serialize null trend values entry!");
            return BsonValue.Null;
        }

        BsonDocument compressedRecord = new BsonDocument
        {
            ["_id"] = entry.Timestamp
        };

        // The buffer is sized up front by the list extension, so the loop must write exactly the
        // bytes that extension counts for each value.
        var valuesBytes = new byte[entry.Values.GetSerializedBytesCount()];
        int valuesBytesIndex = 0;

        for (int i = 0; i < entry.Values.Count; i++)
        {
            TrendValue value = entry.Values[i];
            if (!_idMapping.Forward.TryGet(value.Id, out ushort internalId))
            {
                var callback = OnUnknownInternalIdCallback;
                if (callback == null)
                {
                    Logger.Default().Fatal("Cannot serialize trend value. ID mapping does not contain the required information!");
                    // Without a callback the value is still written after the fatal log entry,
                    // with internal ID 65535.
                    internalId = ushort.MaxValue;
                }
                else
                {
                    internalId = callback(value.Id);
                }
            }
            var isStringValue = value is TrendStringValue;
            var internalIdBytes = BitConverter.GetBytes(internalId);
            var type = isStringValue ? VALUE_TYPE_INT_KEY_STRING_VALUE : VALUE_TYPE_SIMPLE;
            var floatValueBytes = BitConverter.GetBytes(value.Value);

            if (!IS_LITTLE_ENDIAN)
            {
                Array.Reverse(internalIdBytes);
                Array.Reverse(floatValueBytes);
            }

            // Record layout, e.g. internal ID 5 with value 1.0f gives 05 00, then type 10, then 00
            // 00 80 3F.
            valuesBytes[valuesBytesIndex++] = internalIdBytes[0];
            valuesBytes[valuesBytesIndex++] = internalIdBytes[1];
            valuesBytes[valuesBytesIndex++] = type;
            valuesBytes[valuesBytesIndex++] = floatValueBytes[0];
            valuesBytes[valuesBytesIndex++] = floatValueBytes[1];
            valuesBytes[valuesBytesIndex++] = floatValueBytes[2];
            valuesBytes[valuesBytesIndex++] = floatValueBytes[3];

            if (isStringValue)
            {
                var stringValueBytes = ((TrendStringValue)value).StringValueBytes;
                var stringValueBytesLength = (ushort)stringValueBytes.Length;
                var stringValueBytesLengthBytes = BitConverter.GetBytes(stringValueBytesLength);
                if (!IS_LITTLE_ENDIAN)
                {
                    Array.Reverse(stringValueBytesLengthBytes);
                }
                // String records append the UTF-8 byte length and then the bytes, e.g. "ab" adds
                // 02 00 61 62 after the type byte 20, making an 11-byte record.
                valuesBytes[valuesBytesIndex++] = stringValueBytesLengthBytes[0];
                valuesBytes[valuesBytesIndex++] = stringValueBytesLengthBytes[1];
                for (ushort pos = 0; pos < stringValueBytesLength; pos++)
                {
                    valuesBytes[valuesBytesIndex++] = stringValueBytes[pos];
                }
            }
        }

        compressedRecord["v"] = valuesBytes;

        return compressedRecord;
    }
}
