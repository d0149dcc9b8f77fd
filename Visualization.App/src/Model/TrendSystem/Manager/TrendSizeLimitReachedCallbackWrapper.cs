/*
 * Adapts a per-source size-limit callback to the DAO's size-limit handler interface, forwarding
 * each notification together with the source id captured at construction.
 */
using System;
using Trend.Db.Dao;

namespace Visualization.App.Model.TrendSystem.Manager;

internal class TrendSizeLimitReachedCallbackWrapper : ISizeLimitReachedHandler
{
    private readonly ITrendSizeLimitReachedCallback _callback;
    private readonly string _sourceId;

    public TrendSizeLimitReachedCallbackWrapper(ITrendSizeLimitReachedCallback callback, string sourceId)
    {
        _callback = callback;
        _sourceId = sourceId;
    }

    public void OnTrendDaoSizeLimitReached(global::Common.Data.TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction)
    {
        // Prepends the stored source id, so the callback learns which source reached its limit.
        _callback.OnTrendDaoSizeLimitReached(_sourceId, availableRange, instance, freeSpaceAction);
    }
}
