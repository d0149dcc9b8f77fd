/*
 * Immutable holder of one block of trend values, error entries and connection events read
 * together. Null lists given to the constructor become empty lists, so the properties never return
 * null.
 */
using System.Collections.Generic;
using Trend.Db.Poco;

namespace Trend.Db.Dao
{
    public class TrendDataBlock
    {
        public IReadOnlyList<TrendValuesEntry> Entries { get; }
        public IReadOnlyList<TrendErrorEntry> Errors { get; }
        public IReadOnlyList<TrendConnectionEvent> ConnectionEvents { get; }

        public TrendDataBlock(IReadOnlyList<TrendValuesEntry> entries, IReadOnlyList<TrendErrorEntry> errors, IReadOnlyList<TrendConnectionEvent> connectionEvents)
        {
            Entries = entries ?? new List<TrendValuesEntry>(0);
            Errors = errors ?? new List<TrendErrorEntry>(0);
            ConnectionEvents = connectionEvents ?? new List<TrendConnectionEvent>(0);
        }
    }
}
