/*
 * Group of trend values sharing one timestamp. GetFilteredEntry returns a new entry holding only
 * the listed IDs, or null when none match. Merge adds further values in place by swapping in a new
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Common.Util;
using LiteDB;
using Logging;

namespace Trend.Db.Poco;

public sealed class TrendValuesEntry : ITrendRecordingEntry
{
    public long Timestamp { get; }
    public ITrendRecordingEntry.EntryType Type => ITrendRecordingEntry.EntryType.Values;
    public IReadOnlyList<TrendValue> Values { get; internal set; }

    private static readonly IReadOnlyList<TrendValue> DEFAULT_EMPTY_LIST = new List<TrendValue>(0);

    public TrendValuesEntry GetFilteredEntry(IReadOnlyList<string> valueIds)
    {
        var remainingValues = Values.Where(x => valueIds.Contains(x.Id)).ToList();
        if (remainingValues.Count == 0)
        {
            return null;
        }

        return new TrendValuesEntry(Timestamp, remainingValues);
    }

    /// <summary>
    /// The BSON constructor starts with one empty list shared by every instance built this way;
    /// Merge replaces that list rather than editing it.
    /// </summary>
    [BsonCtor]
    public TrendValuesEntry()
    {
        Values = DEFAULT_EMPTY_LIST;
    }

    public TrendValuesEntry(long timestamp, IReadOnlyList<TrendValue> values)
    {
        Timestamp = timestamp;
        Values = values ?? new List<TrendValue>(0);
    }

    public void Merge(IEnumerable<TrendValue> extraValues)
    {
        // A null argument is logged and leaves the entry unchanged.
        if (extraValues == null)
        {
            Logger.Default().Error("Called Merge with a null argument!");
            return;
        }

        // Indexing by ID throws ArgumentException if Values already holds two values with the same
        // ID.
        var values = Values.ToDictionary(x => x.Id, x => x);
        foreach (var value in extraValues)
        {
            // Each value must carry the entry's timestamp; e.g. a value stamped 1001 offered to an
            // entry at 1000 is logged and dropped.
            if (value.TimeStampMs != Timestamp)
            {
                Logger.Default().Error("Tried to add a value into an entry with another timestamp!");
                continue;
            }

            // On a duplicate ID the value already present is kept.
            if (values.ContainsKey(value.Id))
            {
                Logger.Default().Warn("Tried to merge a duplicate value into an entry!");
                continue;
            }

            values.Add(value.Id, value);
        }

        // A new list is assigned rather than the old one being changed, so lists handed out
        // earlier stay as they were.
        Values = values.Values.ToList();
    }

    public override string ToString()
    {
        return $"{nameof(TrendValuesEntry)} {{ {DateTimeEx.FromUnixMs(Timestamp):dd.MM.yy HH.mm.ss.fff} ValueCount={Values.Count}}}";
    }
}
