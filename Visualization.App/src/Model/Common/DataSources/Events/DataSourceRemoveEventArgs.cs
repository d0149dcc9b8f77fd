using Common;
using Communication.Common.Caching;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.DataSources.Events;

/// <summary>
/// A data source is being removed; live sources carry the cache key of their connection.
/// </summary>
internal class DataSourceRemoveEventArgs : EventArgs
{
    public DataSourceRemoveEventArgs(AbstractDataSourceInfo sourceInfo)
    {
        SourceInfo = sourceInfo ?? throw new ArgumentNullException(nameof(sourceInfo));
    }

    public AbstractDataSourceInfo SourceInfo { get; }

    public bool IsConnection => SourceInfo.SourceType == DataSourceType.Live;

    public CacheKey? CacheKey => (SourceInfo as LiveDataSourceInfo)?.CacheKey;
}
