using System;
using Communication.Common.Caching;

namespace Visualization.App.Model.Connections;

/// <summary>
/// Contains meta information about the <see cref="IConnectionEntriesModel.OnCacheKeyAbandoned"/> event.
/// </summary>
internal class OnCacheKeyAbandonedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the cache key that has been abandoned.
    /// </summary>
    public CacheKey CacheKey { get; }

    public OnCacheKeyAbandonedEventArgs(CacheKey cacheKey)
    {
        CacheKey = cacheKey;
    }
}
