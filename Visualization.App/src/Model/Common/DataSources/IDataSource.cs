/*
 * A data source object exposing the info that describes its source.
 */
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.DataSources;

internal interface IDataSource
{
    AbstractDataSourceInfo DataSourceInfo { get; }
}
