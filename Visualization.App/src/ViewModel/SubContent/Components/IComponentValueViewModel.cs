using System.Collections.Generic;
using Communication.Common.Values;
using Visualization.App.Model.Components;

namespace Visualization.App.ViewModel.SubContent.Components;

/// <summary>
/// A node of the component tree: a value, or a menu holding values and menus.
/// </summary>
internal interface IComponentValueViewModel
{
    IValueDescriptor ValueDescriptor { get; }

    bool IsVisible { get; }

    bool DoesMatchSearchTerm { get; }

    IComponentMenuTreeItemViewModel? Parent { get; set; }

    /// <summary>
    /// Evaluates the visibility anew; returns the new visibility when it changed, else null.
    /// </summary>
    bool? UpdateVisibility(IValueVisibilityEvaluator evaluator);

    /// <summary>
    /// Sets <see cref="DoesMatchSearchTerm"/> for a cleaned filter term (null matches all).
    /// </summary>
    void UpdateDoesMatchSearchTerm(in string filterTerm);

    void ResetValue();

    void UpdateValue(IReadOnlyList<IValue> valueUpdates);

    void SetIsForcingEnabled(bool isForcingEnabled);
}
