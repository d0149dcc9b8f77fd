/*
 * A data source from an import; it redeclares DataSourceInfo with the imported type and adds a
 * category.
 */
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.DataSources;

internal interface IImportedDataSource : IDataSource
{
    ImportedDataSourceInfo DataSourceInfo { get; }
    ImportedDataSourceInfo.Category DataSourceCategory { get; }
}
