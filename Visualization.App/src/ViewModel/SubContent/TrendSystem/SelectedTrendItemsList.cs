using Logging;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.TrendSystem.Components;

namespace Visualization.App.ViewModel.SubContent.TrendSystem
{
    /// <summary>
    /// This class represents all currently selected <see cref="ComponentTrendLineViewModel"/>s and it
    /// also does keep it in a predefined sorting order that depends on the order index of component trend menus
    /// and the order index of the trend menus itself. Therefore, it is a must to call <see cref="Rebuild(IEnumerable{TrendComponentRootItemViewModel})"/>
    /// or <see cref="Rebuild(TrendComponentRootItemViewModel)"/> in advance each time a trend line was selected or 
    /// deselected in the <see cref="TrendComponentParentItemViewModel"/> or <see cref="TrendComponentRootItemViewModel"/> trees.
    /// </summary>
    internal class SelectedTrendItemsList : RangedObservableCollection<ComponentTrendLineViewModel>
    {
        /// <summary>
        /// Rebuilds this from scratch. Primarily using <see cref="SyncSelectedTrendLines(IReadOnlyList{ComponentTrendLineViewModel}, in bool)"/>
        /// when possible for smoother behavior during updating (e.g. chart animated sliding).
        /// </summary>
        public void Rebuild(IEnumerable<TrendComponentRootItemViewModel> trendComponents)
        {
            // Collects the selected lines in tree order, then applies only the differences so that
            // unchanged lines keep their place in the chart.
            IReadOnlyList<ComponentTrendLineViewModel> selectedTrendLines = GetSelectedTrendLines(trendComponents);
            SyncSelectedTrendLines(selectedTrendLines, singleComponentMode: false);
            // If the diff left a different number of items than expected, the differences were not
            // applied correctly, so the whole list is replaced to restore the expected content.
            if (Count != selectedTrendLines.Count)
            {
                Logger.Default().Error($"[{nameof(SelectedTrendItemsList)}.{nameof(Rebuild)}] Count not matching! Replacing whole collection now (multi components mode).");
                ReplaceRange(selectedTrendLines);
            }
        }

        /// <summary>
        /// Rebuilds this from scratch. Primarily using <see cref="SyncSelectedTrendLines(IReadOnlyList{ComponentTrendLineViewModel}, in bool)"/>
        /// when possible for smoother behavior during updating (e.g. chart animated sliding).
        /// </summary>
        public void Rebuild(TrendComponentRootItemViewModel trendComponent)
        {
            IReadOnlyList<ComponentTrendLineViewModel> selectedTrendLines = GetSelectedTrendLines(trendComponent);
            // Single component mode identifies lines by value ID alone and compares them only by
            // their own order index.
            SyncSelectedTrendLines(selectedTrendLines, singleComponentMode: true);
            if (Count != selectedTrendLines.Count)
            {
                Logger.Default().Error($"[{nameof(SelectedTrendItemsList)}.{nameof(Rebuild)}] Count not matching! Replacing whole collection now.");
                ReplaceRange(selectedTrendLines);
            }
        }

        /// <summary>
        /// Removes all <see cref="ComponentTrendLineViewModel"/>s from this collection that not originate from
        /// the source given by <paramref name="primarySourceId"/>.
        /// </summary>
        public void RemoveAllExceptForPrimarySource(string primarySourceId)
        {
            // Iterates backwards so that removing an item does not shift the indices still to be
            // visited.
            for (int i = Count - 1; i >= 0; i--)
            {
                if (this[i].Configuration.SourceId != primarySourceId)
                {
                    RemoveAt(i);
                }
            }
        }

        private static IReadOnlyList<ComponentTrendLineViewModel> GetSelectedTrendLines(IEnumerable<TrendComponentRootItemViewModel> trendComponents)
        {
            List<ComponentTrendLineViewModel> selectedTrendLines = new List<ComponentTrendLineViewModel>();
            // The same line can be reached through more than one menu, so only its first
            // occurrence is kept; for example, a line found under two menus is added once, at the
            // first position.
            HashSet<string> insertedIdsCache = new HashSet<string>();
            foreach (TrendComponentRootItemViewModel trendComponent in trendComponents)
            {
                GetSelectedTrendLinesRecursive(trendComponent, insertedIdsCache, selectedTrendLines, false);
            }

            return selectedTrendLines;
        }

        private static IReadOnlyList<ComponentTrendLineViewModel> GetSelectedTrendLines(TrendComponentRootItemViewModel trendComponent)
        {
            List<ComponentTrendLineViewModel> selectedTrendLines = new List<ComponentTrendLineViewModel>();
            HashSet<string> insertedIdsCache = new HashSet<string>();
            GetSelectedTrendLinesRecursive(trendComponent, insertedIdsCache, selectedTrendLines, true);
            return selectedTrendLines;
        }

        private static void GetSelectedTrendLinesRecursive(
            ITrendComponentMenuViewModel menu,
            HashSet<string> insertedIdsCache,
            List<ComponentTrendLineViewModel> selectedTrendLines,
            bool singleComponentMode)
        {
            // The selection of this menu can change while it is being read, so it is held under
            // the menu's own sync root; nested menus take their own locks as the recursion
            // descends.
            lock (menu.SelectedTrendValuesAndMenusSyncRoot)
            {
                RangedObservableCollection<IComponentValueViewModel> selectedTrendValuesAndMenus = menu.SelectedTrendValuesAndMenus;
                for (int i = 0; i < selectedTrendValuesAndMenus.Count; i++)
                {
                    IComponentValueViewModel componentValueOrTrendMenu = selectedTrendValuesAndMenus[i];
                    if (componentValueOrTrendMenu is ComponentTrendLineViewModel trendLineViewModel)
                    {
                        string trendLineId = GetUniqueTrendLineId(trendLineViewModel, singleComponentMode);
                        if (insertedIdsCache.Add(trendLineId))
                        {
                            selectedTrendLines.Add(trendLineViewModel);
                        }
                    }
                    else if (componentValueOrTrendMenu is ITrendComponentMenuViewModel trendMenuViewModel)
                    {
                        // Recurses depth-first, so lines in a submenu appear at the position of
                        // that submenu inside its parent.
                        GetSelectedTrendLinesRecursive(trendMenuViewModel, insertedIdsCache, selectedTrendLines, singleComponentMode);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string GetUniqueTrendLineId(ComponentTrendLineViewModel trendLineViewModel, bool isSingleComponentMode)
        {
            if (isSingleComponentMode)
            {
                // In single component mode, all trend lines originate from the same component root and trend menu
                // hierarchy, so it does suffice to use the trend line ID itself for uniqueness.
                return trendLineViewModel.Configuration.ValueId;
            }

            // Across several component roots the same value can occur once per root, so the root
            // ID is appended; for example, "V1-R2" and "V1-R3" are two separate lines. A null root
            // gives an empty suffix.
            string valueId = trendLineViewModel.Configuration.CombinedId;
            const string connector = "-";
            string componentRootId = trendLineViewModel.ComponentRootViewModel?.ComponentRoot.Id;
            return valueId + connector + componentRootId;
        }

        private void SyncSelectedTrendLines(IReadOnlyList<ComponentTrendLineViewModel> selectedTrendLines, in bool singleComponentMode)
        {
            // An empty selection clears the list; calling Clear only when there are items avoids a
            // needless reset notification.
            if (selectedTrendLines.Count == 0)
            {
                if (Count != 0)
                {
                    Clear();
                }

                return;
            }

            // Starting from an empty list there is nothing to compare, so a single bulk replace is
            // used.
            if (Count == 0)
            {
                ReplaceRange(selectedTrendLines);
                return;
            }

            // Inserts and removes items one by one so that bound charts can animate them; if it
            // fails, the whole list is replaced.
            bool success = SyncChangesOnly(selectedTrendLines, in singleComponentMode);
            if (!success)
            {
                Logger.Default().Error($"[{nameof(SelectedTrendItemsList)}.{nameof(SyncSelectedTrendLines)}] Sync failed. Replacing whole collection now.");
                ReplaceRange(selectedTrendLines);
            }
        }

        private bool SyncChangesOnly(IReadOnlyList<ComponentTrendLineViewModel> newItems, in bool singleComponentMode)
        {
            (List<int> removedIndices, List<(int index, ComponentTrendLineViewModel item)> addedElements) = GetSyncChanges(newItems, in singleComponentMode);
            if (removedIndices != null)
            {
                // Note: assumes that removed indices are ordered in an ascending manner (important for fail-safe)!
                for (int i = removedIndices.Count - 1; i >= 0; i--)
                {
                    int removeIndex = removedIndices[i];
                    if (removeIndex >= Count)
                    {
                        // Index out of bounds (should never happen), but if it does, just do a whole replacement
                        return false;
                    }

                    RemoveAt(removeIndex);
                }
            }

            if (addedElements != null)
            {
                // Insert indices are positions in the new list and rise in order, so inserting in
                // order after the removals rebuilds the target sequence.
                for (int i = 0; i < addedElements.Count; i++)
                {
                    (int insertIndex, ComponentTrendLineViewModel trendLineToInsert) = addedElements[i];
                    // An index equal to Count appends; anything larger means the diff does not
                    // match this list.
                    if (insertIndex > Count)
                    {
                        // Index out of bounds (should never happen), but if it does, just do a whole replacement
                        return false;
                    }

                    Insert(insertIndex, trendLineToInsert);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the indices that denote which elements did get removed from this collection (ascending)
        /// and a tuple of elements and the insert indices of which elements did get added to this collection.
        /// </summary>
        private (List<int> removedIndices, List<(int index, ComponentTrendLineViewModel item)> addedElements) GetSyncChanges(IReadOnlyList<ComponentTrendLineViewModel> newItems, in bool singleComponentMode)
        {
            // This is a merge walk over two lists sorted by the same key: i walks this list and z
            // walks newItems. Both lists must already be in ascending key order for the diff to be
            // correct.
            int i = 0;
            int z = 0;

            List<(int index, ComponentTrendLineViewModel item)> addedElements = null;
            List<int> removedIndices = null;

            while (i < this.Count || z < newItems.Count)
            {
                // newItems is used up, so every item still left in this list gets removed.
                if (z >= newItems.Count)
                {
                    // Present in this, but not present in newItems -> mark for removal
                    removedIndices ??= new List<int>();
                    removedIndices.Add(i);
                    i++;
                    continue;
                }
                else if (i >= this.Count)
                {
                    // Present in newItems, but not present in this -> mark for addition
                    addedElements ??= new List<(int index, ComponentTrendLineViewModel item)>();
                    addedElements.Add((z, newItems[z]));
                    z++;
                    continue;
                }

                ComponentTrendLineViewModel trendLine = this[i];
                ComponentTrendLineViewModel newTrendLine = newItems[z];
                long trendLineId;
                long newTrendLineId;
                if (singleComponentMode)
                {
                    // Single component mode: Sorting only by order index of trend lines is sufficient
                    trendLineId = trendLine.OrderIndex;
                    newTrendLineId = newTrendLine.OrderIndex;
                }
                else
                {
                    // Sorting is done multi-step here:
                    // - first bits: component root menu (= high 32 bit)
                    // - latter bits: trend line within the selected component (= low 32 bit)
                    trendLineId = ((long)(trendLine.ComponentRootViewModel?.OrderIndex ?? 0) << 32 | (uint)trendLine.OrderIndex);
                    newTrendLineId = ((long)(newTrendLine.ComponentRootViewModel?.OrderIndex ?? 0) << 32 | (uint)newTrendLine.OrderIndex);
                }

                // A smaller key on this side means that item has no counterpart in the new
                // selection.
                if (trendLineId < newTrendLineId)
                {
                    // Present here, but not present in newItems -> mark for removal
                    removedIndices ??= new List<int>();
                    removedIndices.Add(i);
                    i++;
                }
                else if (trendLineId > newTrendLineId)
                {
                    // Present in newItems, but not present here -> mark for addition
                    addedElements ??= new List<(int index, ComponentTrendLineViewModel item)>();
                    addedElements.Add((z, newTrendLine));
                    z++;
                }
                else
                {
                    // Already present in both lists -> skip both
                    i++;
                    z++;
                }
            }

            return (removedIndices, addedElements);
        }
    }
}
