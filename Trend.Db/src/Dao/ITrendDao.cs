using System;
using System.Collections.Generic;
using Trend.Db.Poco;

namespace Trend.Db.Dao;

/// <summary>
/// Writing side of a trend store: live recording (id mapping, values, errors, events, flush),
/// bulk import and size-limit updates.
/// </summary>
public interface ITrendDao : IReadOnlyTrendDao
{
    void EnsureIndex();

    bool UpdateSizeLimit(long sizeInMb);

    void EnsureIdMapping(IEnumerable<string> ids);

    void AddBoilerErrorEntry(TrendErrorEntry errorEntry);

    void AddConnectionEventEntry(TrendConnectionEvent eventEntry);

    void AddValueEntries(IEnumerable<TrendValuesEntry> entries);

    void FlushCache();

    void BulkImportEntries(IEnumerable<TrendValuesEntry> entries, bool last = false);

    void UpdateEndTimeStampIfNewer(DateTime timestamp);
}
