using System;
using System.Collections.Generic;
using Trend.Db.Poco;

namespace Trend.Db.Dao;

/// <summary>
/// Query side of a trend store: the recorded time range (Unix ms), the file behind it, and range
/// queries for values, boiler errors and connection events.
/// </summary>
public interface IReadOnlyTrendDao : IDisposable
{
    long StartTimestamp { get; }

    long EndTimestamp { get; }

    bool DeleteOnDispose { get; set; }

    string DatabaseFile { get; }

    IEnumerable<TrendErrorEntry> GetErrorEntries(long startTimestamp, long endTimestamp);

    IEnumerable<TrendConnectionEvent> GetConnectionEvents(long startTimestamp, long endTimestamp);

    TrendDataBlock GetTrendData(long startTimestamp, long endTimestamp, bool includeBefore, bool includeAfter, IReadOnlyList<string> valueIds);
}
