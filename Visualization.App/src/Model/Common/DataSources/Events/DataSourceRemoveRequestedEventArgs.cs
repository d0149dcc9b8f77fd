using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.DataSources.Events;

/// <summary>
/// Asks the listeners whether a data source may be removed; a listener vetoes by setting IsCanceled.
/// </summary>
internal class DataSourceRemoveRequestedEventArgs : EventArgs
{
    public DataSourceRemoveRequestedEventArgs(AbstractDataSourceInfo sourceInfo)
    {
        SourceInfo = sourceInfo ?? throw new ArgumentNullException(nameof(sourceInfo));
    }

    public AbstractDataSourceInfo SourceInfo { get; }

    public bool IsCanceled { get; set; }
}
