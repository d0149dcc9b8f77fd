using System.Collections.Generic;
using Visualization.App.ViewModel.SubContent.Components;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.Components;

/// <summary>
/// A menu of the trend system's component tree that keeps which of its direct children are
/// selected as trend lines.
/// </summary>
internal interface ITrendComponentMenuViewModel : IComponentMenuTreeItemViewModel
{
    IReadOnlyList<IComponentValueViewModel> ValuesAndMenus { get; }

    /// <summary>
    /// The selected direct children; changed only under <see cref="SelectedTrendValuesAndMenusSyncRoot"/>.
    /// </summary>
    RangedObservableCollection<IComponentValueViewModel> SelectedTrendValuesAndMenus { get; }

    object SelectedTrendValuesAndMenusSyncRoot { get; }
}
