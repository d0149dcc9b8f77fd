/*
 * Callback contract for a trend store reaching its size limit; the enter and exit hooks default to
 * doing nothing.
 */
using System;
using Common.Data;

namespace Trend.Db.Dao;

public interface ISizeLimitReachedHandler
{
    void OnTrendDaoSizeLimitReached(TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction);

    void OnTrendDaoSizeLimitReachedEnter() { }

    void OnTrendDaoSizeLimitReachedExit() { }
}
