/*
 * Root of a trend component tree that tracks the same per-node selection as the menu items. It
 * also keeps AllSelectedTrendlines, an aggregate built by SelectedTrendItemsList.Rebuild from this
 * root. The aggregate is refreshed lazily: callers mark it dirty, and RebuildAllSelectedTrendline
 * rebuilds it only while dirty. Both collections share one sync root, which is registered for WPF
 * collection synchronization and locked around each rebuild.
 */
using Visualization.App.Model.Components;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.TrendSystem;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.Components;

/// <summary>
/// Root item variant that also tracks currently selected trend traces.
/// </summary>
internal class TrendComponentRootItemViewModel
	: ComponentRootItemViewModel, ITrendComponentMenuViewModel
{
	public RangedObservableCollection<IComponentValueViewModel> SelectedTrendValuesAndMenus { get; }
	= new();
	public object SelectedTrendValuesAndMenusSyncRoot { get; }
	= new();

	/// <summary>
	/// Starts true so that the constructor's call to RebuildAllSelectedTrendline actually builds
	/// the aggregate instead of returning early.
	/// </summary>
	public bool IsAllSelectedTrendlinesDirty { get; private set; } = true;
	public SelectedTrendItemsList AllSelectedTrendlines { get; }
	= new();

	public TrendComponentRootItemViewModel(
		Communication.Common.Api.Requests.Components.Component component,
		Communication.Common.Caching.CacheKey cacheKey,
		IEnumerable<IComponentValueViewModel> subNodes,
		string sourceId)
		: base(component, cacheKey, subNodes, sourceId)
	{
		// Both collections use the same lock object, so a binding reading either one and a thread
		// rebuilding either one exclude each other.
		ExecuteOnUiThread(() =>
		{
			//The SelectedTrendValuesAndMenus will be updated from other threads
			//Thus we need to enable this:
			System.Windows.Data.BindingOperations.EnableCollectionSynchronization(
				SelectedTrendValuesAndMenus, SelectedTrendValuesAndMenusSyncRoot);

			System.Windows.Data.BindingOperations.EnableCollectionSynchronization(
				AllSelectedTrendlines, SelectedTrendValuesAndMenusSyncRoot);
		}, System.Windows.Threading.DispatcherPriority.Normal);

		TrendComponentSelectionUtil.RebuildSelectedTrendLines(this, ValuesAndMenus, requiresLock: true);
		RebuildAllSelectedTrendline();
	}

	public required int OrderIndex { get; init; }

	/// <summary>
	/// Only sets the flag, and the aggregate stays stale until RebuildAllSelectedTrendline runs.
	/// UpdateVisibility and OnBubbleEvent in this class do not set it themselves.
	/// </summary>
	public void MarkAllSelectedTrendlinesDirty()
	{
		IsAllSelectedTrendlinesDirty = true;
	}

	public void RebuildAllSelectedTrendline()
	{
		//As this requires to aggregate child components,
		//We delay updating until the view requires it:
		if (!IsAllSelectedTrendlinesDirty)
		{
			return;
		}
		lock (SelectedTrendValuesAndMenusSyncRoot)
		{
			AllSelectedTrendlines.Rebuild(this);
		}
		// Cleared after the rebuild, outside the lock. If Rebuild throws, the flag stays true and
		// the next call tries again.
		IsAllSelectedTrendlinesDirty = false;
	}

	public override bool? UpdateVisibility(IValueVisibilityEvaluator evaluator)
	{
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

	/// <summary>
	/// Updates only this root's own selection list; AllSelectedTrendlines is not touched or marked
	/// dirty here.
	/// </summary>
	protected override void OnBubbleEvent(BubbleEventArgs eventArgs)
	{
		TrendComponentSelectionUtil.HandleBubbleEvent(this, eventArgs);
	}
}
