using System.Collections.Generic;
using System.Threading.Tasks;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.SystemSchema.PageData;
using Visualization.App.ViewModel.SubContent.Components;

namespace Visualization.App.ViewModel.SubContent.Home.Schema;

/// <summary>
/// The home sub-content as seen by its schema pages: the pages there are, navigation to one, and
/// the list of values a page being edited can place.
/// </summary>
internal interface IHomeTabPageHost
{
    IReadOnlyList<ISchemaPage> GetSchemaPages();

    /// <summary>
    /// Shows the schema page with the given id; false when there is none.
    /// </summary>
    Task<bool> NavigateToSchemaPageAsync(string pageId);

    void UpdateIsLoadingAvailableValuesFlag(bool isLoading);

    /// <summary>
    /// Replaces the values that can be placed (none for null).
    /// </summary>
    void ReplaceAvailableValues(IReadOnlyList<ComponentsCollectionViewModel>? componentViewModels, bool doSaveViewState);

    /// <summary>
    /// Marks whether the value is already placed on the page being edited.
    /// </summary>
    void UpdateAvailableValuesSelectionState(ConnectionAndValueKey key, bool isSelected);
}
