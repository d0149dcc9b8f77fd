using System;
using System.Collections.Generic;
using System.Threading;
using Visualization.App.ViewModel.Helper;

namespace Visualization.App.ViewModel.SubContent.Components;

/// <summary>
/// A menu of the component tree, holding the visible values and sub-menus.
/// </summary>
internal interface IComponentMenuTreeItemViewModel : IComponentValueViewModel
{
    ExpansionState ExpansionState { get; }

    bool IsSelected { get; set; }

    IReadOnlyList<IComponentMenuTreeItemViewModel> Menus { get; }

    IReadOnlyList<IComponentValueViewModel> Values { get; }

    /// <summary>
    /// All values of this menu, the hidden ones too.
    /// </summary>
    IReadOnlyList<IComponentValueViewModel> AllValues { get; }

    /// <summary>
    /// Walks the visible values, this menu's first, then the sub-menus' depth-first.
    /// </summary>
    void GetValuesRecursive(Action<IComponentValueViewModel> action, CancellationToken cancellationToken);

    /// <summary>
    /// Passes the event to this menu and then up the parents until one handles it.
    /// </summary>
    void BubbleEvent(BubbleEventArgs eventArgs);
}
