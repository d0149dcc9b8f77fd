using System;
using Common.Data;
using Trend.Db.Dao;

namespace Visualization.App.Model.TrendSystem.Manager;

/// <summary>
/// Told when the live recording of a source has reached its size limit.
/// </summary>
internal interface ITrendSizeLimitReachedCallback
{
    /// <param name="freeSpaceAction">Deletes the recorded data up to the given time.</param>
    void OnTrendDaoSizeLimitReached(string sourceId, TimeStampRange availableRange, IReadOnlyTrendDao instance,
        Action<DateTime> freeSpaceAction);
}
