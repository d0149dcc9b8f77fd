using System.Collections.Generic;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources;

namespace Visualization.App.ViewModel.SubContent.Components.Factory;

/// <summary>
/// Builds the component tree view models of one source for a <see cref="ComponentsUseCase"/>.
/// </summary>
internal interface IComponentsViewModelFactory
{
    Task<ComponentsCollectionViewModel> CreateComponentCollectionViewModelAsync(
        ComponentsUseCase useCase, string sourceId, DataSourceName dataSourceName, bool isPrimarySource);

    Task<IReadOnlyList<ComponentRootItemViewModel>> CreateComponentViewModelsAsync(ComponentsUseCase useCase);
}
