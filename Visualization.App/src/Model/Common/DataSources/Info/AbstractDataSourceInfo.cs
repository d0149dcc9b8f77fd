using Common;
using log4net;

namespace Visualization.App.Model.Common.DataSources.Info;

/// <summary>
/// Identifies one data source (a live connection or an imported file) by its source id.
/// </summary>
internal abstract class AbstractDataSourceInfo
{
    protected AbstractDataSourceInfo(string sourceId, DataSourceType sourceType)
    {
        SourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
        SourceType = sourceType;
    }

    public string SourceId { get; }

    public DataSourceType SourceType { get; }

    /// <summary>
    /// The logger that messages about this source go to.
    /// </summary>
    public abstract ILog GetLogger();

    public override string ToString()
    {
        return $"{SourceType}:{SourceId}";
    }
}
