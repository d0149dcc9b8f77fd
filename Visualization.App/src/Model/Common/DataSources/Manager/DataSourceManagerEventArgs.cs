using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.DataSources.Manager;

/// <summary>
/// Names the data source an event of the data source manager is about.
/// </summary>
internal class DataSourceManagerEventArgs : EventArgs
{
    public DataSourceManagerEventArgs(AbstractDataSourceInfo dataSourceInfo)
    {
        DataSourceInfo = dataSourceInfo;
    }

    public AbstractDataSourceInfo DataSourceInfo { get; }
}
