using Visualization.App.ViewModel.SubContent.Components;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.Components;

/// <summary>
/// Provides helpers for trend-selection state synchronization in component trees.
/// </summary>
internal static class TrendComponentSelectionUtil
{
	/// <summary>
	/// Handles selection toggle events from child trend items.
	/// </summary>
	public static void HandleBubbleEvent(ITrendComponentMenuViewModel menuViewModel, BubbleEventArgs eventArgs)
	{
		//Handle only once
		if (eventArgs.IsHandled || menuViewModel == null)
		{
			return;
		}

		//Check whether this is our type of event
		if (eventArgs.EventCode is not 100 and not 101)
		{
			return;
		}

		bool isContained;

		lock (menuViewModel.SelectedTrendValuesAndMenusSyncRoot)
		{
			// Records whether this menu counted as selected before the change.
			isContained = menuViewModel.SelectedTrendValuesAndMenus.Count != 0;

			if (eventArgs.EventCode == 101)
			{
				//This values has been unselected
				RemoveSelectedTrendLines(
					menuViewModel,
					eventArgs.Parameter as IComponentValueViewModel, requiresLock: false);
			}
			else
			{
				//This value has been selected
				InsertSelectedTrendLines(
					menuViewModel,
					eventArgs.Parameter as IComponentValueViewModel, requiresLock: false);
			}

			//Event only needs to travel further if the state of contained items changes
			isContained &= menuViewModel.SelectedTrendValuesAndMenus.Count != 0;
		}

		//Suppress the event
		if (isContained)
		{
			eventArgs.IsHandled = true;
		}
	}

	/// <summary>
	/// Rebuilds selected trendline collection from a value/menu snapshot.
	/// </summary>
	public static void RebuildSelectedTrendLines(
		ITrendComponentMenuViewModel menuViewModel,
		IReadOnlyList<IComponentValueViewModel>? valuesAndMenus,
		bool requiresLock = true)
	{
		if (menuViewModel == null)
		{
			return;
		}

		// Stays null when nothing is selected, so no list is allocated and the target is cleared
		// rather than replaced.
		List<IComponentValueViewModel>? selectedItems = null;

		if (valuesAndMenus != null)
		{
			for (int i = 0; i < valuesAndMenus.Count; i++)
			{
				IComponentValueViewModel viewModel = valuesAndMenus[i];
				// A submenu takes its child's lock while the caller may hold the parent's lock;
				// locks are always taken from parent to child.
				if (viewModel is TrendComponentMenuTreeItemViewModel menuItem)
				{
					lock (menuItem.SelectedTrendValuesAndMenusSyncRoot)
					{
						if (menuItem.SelectedTrendValuesAndMenus != null
							&& menuItem.SelectedTrendValuesAndMenus.Count != 0)
						{
							selectedItems ??= new();
							selectedItems.Add(viewModel);
						}
					}
				}
				else if (viewModel is ComponentTrendLineViewModel trendLine)
				{
					if (trendLine.IsSelected)
					{
						selectedItems ??= new();
						selectedItems.Add(viewModel);
					}
				}
				else
				{
					// Items of an unknown type are kept as selected, which matches
					// IsSelectedTrendMenuItem returning true for them.
					Logging.Logger.Default().Warn($"[{nameof(TrendComponentSelectionUtil)}.{nameof(RebuildSelectedTrendLines)}] Unexpected type '{viewModel?.GetType().Name}'");

					//Should never be reached:
					selectedItems ??= new();
					selectedItems.Add(viewModel!);
				}
			}
		}

		if (requiresLock)
		{
			lock (menuViewModel.SelectedTrendValuesAndMenusSyncRoot)
			{
				RebuildSelectedTrendLinesUpdateTarget(menuViewModel, selectedItems);
			}
		}
		else
		{
			RebuildSelectedTrendLinesUpdateTarget(menuViewModel, selectedItems);
		}
	}

	/// <summary>
	/// Updates the menu item collection from the provisional array.
	/// </summary>
	private static void RebuildSelectedTrendLinesUpdateTarget(
		ITrendComponentMenuViewModel menuViewModel,
		List<IComponentValueViewModel>? selectedItems)
	{
		if (selectedItems != null)
		{
			menuViewModel.SelectedTrendValuesAndMenus.ReplaceRange(items: selectedItems);
		}
		else
		{
			// Clear is skipped on an empty collection so that no needless Reset notification is
			// raised.
			if (menuViewModel.SelectedTrendValuesAndMenus.Count != 0)
			{
				menuViewModel.SelectedTrendValuesAndMenus.Clear();
			}
		}
	}

	/// <summary>
	/// Removes a selected item and any emptied trend menus that depend on it.
	/// </summary>
	private static void RemoveSelectedTrendLines(
		ITrendComponentMenuViewModel menuViewModel,
		IComponentValueViewModel? unselected,
		bool requiresLock = true)
	{
		if (menuViewModel == null)
		{
			return;
		}

		if (unselected == null)
		{
			Logging.Logger.Default().Warn($"[{nameof(TrendComponentSelectionUtil)}.{nameof(RemoveSelectedTrendLines)}] Argument was null.");
			return;
		}

		if (requiresLock)
		{
			lock (menuViewModel.SelectedTrendValuesAndMenusSyncRoot)
			{
				RemoveSelectedTrendLinesInternal(menuViewModel, unselected);
			}
		}
		else
		{
			RemoveSelectedTrendLinesInternal(menuViewModel, unselected);
		}
	}

	/// <summary>
	/// Internal helper
	/// </summary>
	private static void RemoveSelectedTrendLinesInternal(ITrendComponentMenuViewModel menuViewModel, IComponentValueViewModel? unselected)
	{
		// Walks backwards so that RemoveAt does not shift indices that are still to be visited.
		for (int i = menuViewModel.SelectedTrendValuesAndMenus.Count - 1; i >= 0; i--)
		{
			IComponentValueViewModel item = menuViewModel.SelectedTrendValuesAndMenus[i];
			if (ReferenceEquals(item, unselected))
			{
				//Direct match
				menuViewModel.SelectedTrendValuesAndMenus.RemoveAt(i);
			}
			else
			{
				// A submenu left empty by the same unselect is removed here too, even though it is
				// not the direct match.
				if (item is TrendComponentMenuTreeItemViewModel subMenu)
				{
					//For trend menu items
					bool noElements;
					lock (subMenu.SelectedTrendValuesAndMenusSyncRoot)
					{
						noElements = subMenu.SelectedTrendValuesAndMenus.Count == 0;
					}

					if (noElements)
					{
						menuViewModel.SelectedTrendValuesAndMenus.RemoveAt(i);
					}
				}
			}
		}
	}

	/// <summary>
	/// Inserts a selected item at its display-order position.
	/// </summary>
	public static void InsertSelectedTrendLines(
		ITrendComponentMenuViewModel menuViewModel,
		IComponentValueViewModel? selected,
		bool requiresLock = true)
	{
		if (menuViewModel == null)
		{
			return;
		}

		if (selected == null)
		{
			Logging.Logger.Default().Warn($"[{nameof(TrendComponentSelectionUtil)}.{nameof(InsertSelectedTrendLines)}] Argument was null.");
			return;
		}

		if (requiresLock)
		{
			lock (menuViewModel.SelectedTrendValuesAndMenusSyncRoot)
			{
				// The selected item is not passed on; the order is rebuilt from ValuesAndMenus,
				// which must already reflect the new selection.
				InsertSelectedTrendLinesInternal(menuViewModel);
			}
		}
		else
		{
			InsertSelectedTrendLinesInternal(menuViewModel);
		}
	}

	/// <summary>
	/// Inserts a selected item at its display-order position.
	/// </summary>
	private static void InsertSelectedTrendLinesInternal(
		ITrendComponentMenuViewModel menuViewModel)
	{
		IReadOnlyList<IComponentValueViewModel> valuesAndMenus = menuViewModel.ValuesAndMenus;
		RangedObservableCollection<IComponentValueViewModel> selectedItems = menuViewModel.SelectedTrendValuesAndMenus;

		// Merges the selection by display order. Example: ValuesAndMenus [A, B, C] with A and C
		// already selected, then B is selected: A matches at 0, B is inserted at 1, C matches at
		// 2.
		int insertIndex = 0;
		for (int i = 0; i < valuesAndMenus.Count; i++)
		{
			IComponentValueViewModel item = valuesAndMenus[i];
			if (IsSelectedTrendMenuItem(item))
			{
				//is selected
				if (selectedItems.Count <= insertIndex)
				{
					selectedItems.Add(item);
				}
				else if (!ReferenceEquals(selectedItems[insertIndex], item))
				{
					// Only inserts and never removes, so stale entries that are no longer selected
					// stay until a remove or a rebuild.
					selectedItems.Insert(insertIndex, item);
				}
				insertIndex++;
			}
		}
	}

	/// <summary>
	/// Determines whether a menu item should currently be considered selected for trend view.
	/// </summary>
	private static bool IsSelectedTrendMenuItem(IComponentValueViewModel item)
	{
		if (item is ComponentTrendLineViewModel trendMenuItem)
		{
			return trendMenuItem.IsSelected;
		}
		else
		if (item is TrendComponentMenuTreeItemViewModel trendMenu)
		{
			lock (trendMenu.SelectedTrendValuesAndMenusSyncRoot)
			{
				return trendMenu.SelectedTrendValuesAndMenus.Count != 0;
			}
		}
		else
		{
			Logging.Logger.Default().Warn($"[{nameof(TrendComponentSelectionUtil)}.{nameof(IsSelectedTrendMenuItem)}] Unexpected type '{item?.GetType().Name}'");
			// Unknown types count as selected, which keeps them consistent with
			// RebuildSelectedTrendLines.
			return true;
		}
	}
}
