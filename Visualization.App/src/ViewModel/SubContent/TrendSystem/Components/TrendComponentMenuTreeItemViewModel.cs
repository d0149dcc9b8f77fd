/*
 * Adds trend selection tracking to a component menu tree node. SelectedTrendValuesAndMenus holds
 * the direct children that count as selected: trend lines with IsSelected set, and sub-menus whose
 * own selection is non-empty. The list is filled at construction. It is rebuilt whenever a
 * visibility update swaps the ValuesAndMenus list, and it is kept current by selection events
 * bubbling up from children. All of this goes through TrendComponentSelectionUtil under this
 * node's sync root.
 */
using Visualization.App.Model.Components;
using Visualization.App.ViewModel.SubContent.Components;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.Components;

/// <summary>
/// Menu tree item variant that also tracks currently selected trend traces.
/// </summary>
internal class TrendComponentMenuTreeItemViewModel : ComponentMenuTreeItemViewModel, ITrendComponentMenuViewModel
{
	public RangedObservableCollection<IComponentValueViewModel> SelectedTrendValuesAndMenus { get; } = new();
	public object SelectedTrendValuesAndMenusSyncRoot { get; } = new();

	public TrendComponentMenuTreeItemViewModel(
		Communication.Common.Values.IValueDescriptor value,
		Communication.Common.Caching.CacheKey cacheKey,
		IReadOnlyList<IComponentValueViewModel> subNodes,
		Communication.Common.Api.Requests.Components.Component componentRoot)
		: base(value, cacheKey, subNodes, componentRoot)
	{
		// Registering the sync root lets WPF bindings read the collection while other threads
		// change it under that same lock.
		ExecuteOnUiThread(() =>
		{
			//The SelectedTrendValuesAndMenus will be updated from other threads
			//Thus we need to enable this:
			System.Windows.Data.BindingOperations.EnableCollectionSynchronization(
				SelectedTrendValuesAndMenus, SelectedTrendValuesAndMenusSyncRoot);
		}, System.Windows.Threading.DispatcherPriority.Normal);

		// Fills the selection from the initial children without taking this node's lock. Each
		// child menu's own lock is still taken while its selection is read.
		TrendComponentSelectionUtil.RebuildSelectedTrendLines(this, ValuesAndMenus, requiresLock: false);
	}

	public override bool? UpdateVisibility(IValueVisibilityEvaluator evaluator)
	{
		// Comparing list references before and after the base update shows whether the base
		// replaced the children list. Only then is the selection rebuilt from the new list, this
		// time under the node's lock.
		IReadOnlyList<IComponentValueViewModel> valuesAndMenus = ValuesAndMenus;
		bool? isVisibilityUpdated = base.UpdateVisibility(evaluator);
		IReadOnlyList<IComponentValueViewModel> updatedValuesAndMenus = ValuesAndMenus;
		//Check whether the collection has been updated...
		if (!ReferenceEquals(valuesAndMenus, updatedValuesAndMenus))
		{
			TrendComponentSelectionUtil.RebuildSelectedTrendLines(this, updatedValuesAndMenus);
		}
		return isVisibilityUpdated;
	}

	protected override void OnBubbleEvent(BubbleEventArgs eventArgs)
	{
		// The base handler is not called. Codes 100 and 101 insert or remove the child in this
		// node's selection. The event is marked handled when the selection was non-empty both
		// before and after.
		TrendComponentSelectionUtil.HandleBubbleEvent(this, eventArgs);
	}
}
