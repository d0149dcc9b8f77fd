/*
 * A live data source; it redeclares DataSourceInfo with the LiveDataSourceInfo type.
 */
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.DataSources;

internal interface ILiveDataSource : IDataSource
{
    LiveDataSourceInfo DataSourceInfo { get; }
}
