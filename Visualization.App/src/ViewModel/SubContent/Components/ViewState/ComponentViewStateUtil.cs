namespace Visualization.App.ViewModel.SubContent.Components.ViewState
{
    #region usings

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;

    using Visualization.App.ViewModel.ViewState.Data;

    #endregion

    /// <summary>
    /// Provides utility methods for storing and restoring the state of
    /// <see cref="ComponentsCollectionViewModel"/>s.
    /// </summary>
    internal static class ComponentViewStateUtil
    {
        #region constants

        private static readonly log4net.ILog LOG = Logging.Logger.Default();

        /// <summary>
        /// Contains options for serializing data classes that define single values.
        /// </summary>
        private static readonly JsonSerializerOptions JSON_SERIALIZER_OPTIONS = new(JsonSerializerOptions.Default)
        {
            WriteIndented = BuildConfigHelper.Instance.IsDebug,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        private const string BUNDLE_KEY_SUFFIX_COMPONENTS = "_ComponentViewStates";
        private const string BUNDLE_KEY_SUFFIX_COMPONENT_COLLECTIONS = "_ComponentCollectionViewStates";

        #endregion

        #region methods

        /// <summary>
        /// Writes the visible state of the given <see cref="ComponentsCollectionViewModel"/>s to the given <see cref="Bundle"/>.
        /// </summary>
        /// <param name="componentCollections">A list of <see cref="ComponentsCollectionViewModel"/>s.</param>
        /// <param name="viewStateBundle">The <see cref="Bundle"/> in which the view state will be persisted.</param>
        /// <param name="bundleKeyPrefix">A prefix string for utilizing multiple bundles entries.</param>
        public static void SaveViewStates(IReadOnlyList<ComponentsCollectionViewModel> componentCollections,
                                          Bundle viewStateBundle,
                                          string bundleKeyPrefix)
        {
            // A null argument quietly skips saving and leaves any earlier entry in the bundle in
            // place.
            if (componentCollections is null || viewStateBundle is null || bundleKeyPrefix is null)
            {
                // Nothing to store.
                return;
            }

            // Serialization or bundle failures are logged and never reach the caller.
            try
            {
                string viewStateString = SerializeViewStates(componentCollections);
                // Collection states and root-item states use different key suffixes, so both can
                // share one bundle under the same prefix.
                string componentCollectionsKey = bundleKeyPrefix + BUNDLE_KEY_SUFFIX_COMPONENT_COLLECTIONS;
                viewStateBundle.PutString(componentCollectionsKey, viewStateString);
            }
            catch (Exception ex)
            {
                LOG.Error("[" + nameof(ComponentViewStateUtil) + "." + nameof(SaveViewStates) + "] Failed to save view state.", ex);
            }
        }

        /// <summary>
        /// Writes the visible state of the given <see cref="ComponentRootItemViewModel"/>s to the given <see cref="Bundle"/>.
        /// </summary>
        /// <param name="components">A list of <see cref="ComponentRootItemViewModel"/>s.</param>
        /// <param name="viewStateBundle">The <see cref="Bundle"/> in which the view state will be persisted.</param>
        /// <param name="bundleKeyPrefix">A prefix string for utilizing multiple bundles entries.</param>
        public static void SaveViewStates(IReadOnlyList<ComponentRootItemViewModel> components,
                                          Bundle viewStateBundle,
                                          string bundleKeyPrefix)
        {
            if (components is null || viewStateBundle is null || bundleKeyPrefix is null)
            {
                // Nothing to store.
                return;
            }

            try
            {
                string viewStateString = SerializeViewStates(components);
                string rootItemsKey = bundleKeyPrefix + BUNDLE_KEY_SUFFIX_COMPONENTS;
                viewStateBundle.PutString(rootItemsKey, viewStateString);
            }
            catch (Exception ex)
            {
                LOG.Error("[" + nameof(ComponentViewStateUtil) + "." + nameof(SaveViewStates) + "] Failed to save view state.", ex);
            }
        }

        /// <summary>
        /// Restores the view state of the given <see cref="ComponentsCollectionViewModel"/>s and all their subelements from the given <see cref="IReadOnlyBundle"/>, if possible.
        /// </summary>
        /// <param name="componentCollections">A list of <see cref="ComponentsCollectionViewModel"/>s.</param>
        /// <param name="viewStateBundle">The <see cref="IReadOnlyBundle"/> in which the view state is persisted.</param>
        /// <param name="bundleKeyPrefix">A prefix string for utilizing multiple bundles entries.</param>
        /// <param name="selectedNode">A reference to a view model that will contain the node that should be displayed after restoring the view states.</param>
        public static void RestoreViewStates(IReadOnlyList<ComponentsCollectionViewModel> componentCollections,
                                             IReadOnlyBundle viewStateBundle,
                                             string bundleKeyPrefix,
                                             out IComponentMenuTreeItemViewModel? selectedNode)
        {
            selectedNode = null;

            // An empty collection list returns early without running the first-visible-node
            // fallback.
            if (componentCollections is null || componentCollections.Count == 0 || viewStateBundle is null || bundleKeyPrefix is null)
            {
                return;
            }

            try
            {
                string collectionsKey = bundleKeyPrefix + BUNDLE_KEY_SUFFIX_COMPONENT_COLLECTIONS;
                // The first-visible fallback runs only when nothing is stored under the key;
                // stored JSON that parses to an empty list selects nothing.
                if (viewStateBundle.TryGetString(collectionsKey, out string? jsonString) is false
                    || string.IsNullOrWhiteSpace(jsonString))
                {
                    ExpandFirstVisibleComponentMenu(componentCollections, out selectedNode); 
                    return;
                }

                var collectionsViewState = JsonSerializer.Deserialize<List<ComponentCollectionViewState>>(jsonString, JSON_SERIALIZER_OPTIONS);
                if (collectionsViewState is null || collectionsViewState.Count == 0)
                {
                    return;
                }

                // If the stored JSON is malformed, the exception is logged as a warning and
                // selectedNode stays null, with no fallback.
                ApplyRestoredViewStates(componentCollections, collectionsViewState, out selectedNode);
            }
            catch (Exception ex)
            {
                LOG.Warn("[" + nameof(ComponentViewStateUtil) + "." + nameof(RestoreViewStates) + "] Failed to restore view state.",
                                     ex);
            }
        }

        /// <summary>
        /// Restores the view state of the given <see cref="ComponentRootItemViewModel"/>s and all their sub-items using the current values
        /// stored in the given <see cref="IReadOnlyBundle"/>.
        /// </summary>
        /// <param name="components">A list of <see cref="ComponentRootItemViewModel"/>s.</param>
        /// <param name="viewStateBundle">The <see cref="IReadOnlyBundle"/> in which the view state is persisted.</param>
        /// <param name="bundleKeyPrefix">A prefix string for utilizing multiple bundles entries.</param>
        /// <param name="selectedNode">A reference to a view model that will contain the node that should be displayed after restoring the view states.</param>
        public static void RestoreViewStates(IReadOnlyList<ComponentRootItemViewModel> components,
                                             IReadOnlyBundle viewStateBundle,
                                             string bundleKeyPrefix,
                                             out IComponentMenuTreeItemViewModel? selectedNode)
        {
            selectedNode = null;

            if (components is null || components.Count == 0 || viewStateBundle is null || bundleKeyPrefix is null)
            {
                return;
            }

            try
            {
                string? rootItemsKey = bundleKeyPrefix + BUNDLE_KEY_SUFFIX_COMPONENTS;
                if (viewStateBundle.TryGetString(rootItemsKey, out string? jsonString) is false
                    || string.IsNullOrWhiteSpace(jsonString))
                {
                    ExpandFirstVisibleComponentMenu(components, out selectedNode);
                    return;
                }

                var rootItems = JsonSerializer.Deserialize<List<ComponentViewState>>(jsonString, JSON_SERIALIZER_OPTIONS);
                if (rootItems is null || rootItems.Count == 0)
                {
                    return;
                }

                ApplyRestoredViewStates(components, rootItems, out selectedNode);
            }
            catch (Exception ex)
            {
                LOG.Warn("[" + nameof(ComponentViewStateUtil) + "." + nameof(RestoreViewStates) + "] Failed to restore view state.", ex);
            }
        }

        public static void RemoveViewState(Bundle? bundle, string prefix)
        {
            if (bundle is null || string.IsNullOrWhiteSpace(prefix))
            {
                return;
            }

            try
            {
                // The keys are copied with ToList before removal so that the bundle is not changed
                // while it is being enumerated. The match is a plain prefix match, so prefix "A"
                // also removes keys that start with "AB".
                foreach (string keyToRemove in bundle.GetKeys().Where(x => x.StartsWith(prefix)).ToList())
                {
                    bundle.RemoveKey(keyToRemove);
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"[{nameof(ComponentViewStateUtil)}.{nameof(RemoveViewState)}] " +
                          $"Failed to remove view states: {ex.Message}");
            }
        }

        /// <summary>
        /// Serializes the given <see cref="ComponentsCollectionViewModel"/>s.
        /// </summary>
        /// <param name="componentCollections">A list of <see cref="ComponentsCollectionViewModel"/>s.</param>
        /// <returns>A string containing the serialized view states or <c>null</c>.</returns>
        private static string? SerializeViewStates(IReadOnlyList<ComponentsCollectionViewModel> componentCollections)
        {
            if (componentCollections is null)
            {
                return null;
            }

            return JsonSerializer.Serialize(GetViewStateDto(componentCollections), JSON_SERIALIZER_OPTIONS);
        }

        /// <summary>
        /// Serializes the given <see cref="ComponentRootItemViewModel"/>s.
        /// </summary>
        /// <param name="components">A list of <see cref="ComponentRootItemViewModel"/>s.</param>
        /// <returns>A string containing the serialized view states or <c>null</c>.</returns>
        private static string? SerializeViewStates(IReadOnlyList<ComponentRootItemViewModel> components)
        {
            if (components is null)
            {
                return null;
            }

            return JsonSerializer.Serialize(GetViewStateDto(components), JSON_SERIALIZER_OPTIONS);
        }

        /// <summary>
        /// Returns a list of <see cref="ComponentCollectionViewState"/> instances containing the view state of all <see cref="ComponentsCollectionViewModel"/>s in the given list.
        /// </summary>
        /// <param name="componentCollections">A list of <see cref="ComponentsCollectionViewModel"/>s.</param>
        /// <returns>A list of <see cref="ComponentCollectionViewState"/> instances containing the state of the given component collections.</returns>
        private static IReadOnlyList<ComponentCollectionViewState> GetViewStateDto(IReadOnlyList<ComponentsCollectionViewModel> componentCollections)
        {
            var viewState = new List<ComponentCollectionViewState>(componentCollections.Count);
            for (int c = 0; c < componentCollections.Count; c++)
            {
                ComponentsCollectionViewModel componentCollection = componentCollections[c];
                var collectionViewState = new ComponentCollectionViewState
                {
                    SourceId = componentCollection.SourceId,
                    IsExpanded = componentCollection.ExpansionState.IsExpandedDefaultState,
                    ComponentViewStates = GetViewStateDto(componentCollection.Components)
                };
                viewState.Add(collectionViewState);
            }

            return viewState;
        }

        /// <summary>
        /// Returns a list of <see cref="ComponentViewState"/> instances for the view states of all <see cref="ComponentRootItemViewModel"/>s in the given list.
        /// </summary>
        /// <param name="components">A list of <see cref="ComponentRootItemViewModel"/>s.</param>
        /// <returns>A list of <see cref="ComponentViewState"/> instances.</returns>
        private static List<ComponentViewState> GetViewStateDto(IReadOnlyList<ComponentRootItemViewModel> components)
        {
            var viewState = new List<ComponentViewState>(components.Count);
            // One buffer is shared by all roots; SetExpandedAndSelectedNodes clears it before each
            // root, so paths never leak from one root to the next.
            var idStack = new List<string>();
            for (int r = 0; r < components.Count; r++)
            {
                ComponentRootItemViewModel component = components[r];
                var componentViewState = new ComponentViewState
                {
                    Id = component.ValueDescriptor.Id
                };

                SetExpandedAndSelectedNodes(component, componentViewState, idStack);
                viewState.Add(componentViewState);
            }

            return viewState;
        }

        /// <summary>
        /// Each path is stored as a JSON array of ids from the root down. For example, a root R
        /// with an expanded submenu M1 that holds a selected M2 gives ExpandedNodes
        /// ["[\"R\",\"M1\"]"] and SelectedNode "[\"R\",\"M1\",\"M2\"]".
        /// </summary>
        private static void SetExpandedAndSelectedNodes(ComponentRootItemViewModel component, ComponentViewState viewState, List<string> nodeIdPathBuffer)
        {
            string? selectedNodePath = null;
            List<string>? expandedNodePaths = null;

            void TraverseMenuRecursive(IComponentMenuTreeItemViewModel node)
            {
                for (int i = 0; i < node.Menus.Count; i++)
                {
                    var menu = node.Menus[i];
                    // The id is pushed before the checks, so any path written for this menu ends
                    // with its own id.
                    nodeIdPathBuffer.Add(menu.ValueDescriptor!.Id);

                    if (menu.ExpansionState.IsExpandedDefaultState)
                    {
                        AddCurrentNodeIdStackToExpandedList();
                    }

                    if (menu.IsSelected)
                    {
                        if (selectedNodePath is not null)
                        {
                            // When more than one node is selected, the last one visited in
                            // depth-first order is kept.
                            LOG.Warn($"[{nameof(ComponentViewStateUtil)}.{nameof(SetExpandedAndSelectedNodes)}] There was more than one selected node found.");
                        }

                        selectedNodePath = JsonSerializer.Serialize(nodeIdPathBuffer, JSON_SERIALIZER_OPTIONS);
                    }

                    TraverseMenuRecursive(menu);
                    // This pops the id pushed above, so the buffer again holds the parent's path
                    // for the next sibling.
                    nodeIdPathBuffer.RemoveAt(nodeIdPathBuffer.Count - 1);
                }
            }

            void AddCurrentNodeIdStackToExpandedList()
            {
                string entry = JsonSerializer.Serialize(nodeIdPathBuffer, JSON_SERIALIZER_OPTIONS);
                // The list stays null when nothing is expanded, so the property is left out of the
                // JSON.
                expandedNodePaths ??= new List<string>();
                expandedNodePaths.Add(entry);
            }

            nodeIdPathBuffer.Clear();
            nodeIdPathBuffer.Add(component.ValueDescriptor.Id);
            if (component.ExpansionState.IsExpandedDefaultState)
            {
                AddCurrentNodeIdStackToExpandedList();
            }

            if (component.IsSelected)
            {
                selectedNodePath = JsonSerializer.Serialize(nodeIdPathBuffer, JSON_SERIALIZER_OPTIONS);
            }

            TraverseMenuRecursive(component);
            nodeIdPathBuffer.RemoveAt(nodeIdPathBuffer.Count - 1);
            viewState.ExpandedNodes = expandedNodePaths;
            viewState.SelectedNode = selectedNodePath;
        }

        /// <summary>
        /// Writes the view states in the given list into the given <see cref="ComponentsCollectionViewModel"/>s.
        /// </summary>
        /// <param name="componentCollections">A list of <see cref="ComponentsCollectionViewModel"/>s.</param>
        /// <param name="viewStates">A list of <see cref="ComponentCollectionViewState"/> instances.</param>
        /// <param name="selectedNode">A reference to a view model that will contain the node that should be displayed after restoring the view states.</param>
        private static void ApplyRestoredViewStates(IReadOnlyList<ComponentsCollectionViewModel> componentCollections,
                                                    List<ComponentCollectionViewState> viewStates,
                                                    out IComponentMenuTreeItemViewModel? selectedNode)
        {
            selectedNode = null;

            for (int i = 0; i < componentCollections.Count; i++)
            {
                ComponentsCollectionViewModel componentCollection = componentCollections[i];
                // Collections without a saved state keep their current expansion state.
                ComponentCollectionViewState? viewState = viewStates.FirstOrDefault(x => x.SourceId == componentCollection.SourceId);
                if (viewState is not null)
                {
                    componentCollection.ExpansionState.IsExpandedDefaultState = viewState.IsExpanded;
                    // A saved collection entry without ComponentViewStates reaches the loop with a
                    // null list, and that exception ends the whole restore.
                    ApplyRestoredViewStates(componentCollection.Components, viewState.ComponentViewStates!, out IComponentMenuTreeItemViewModel? node);
                    if (node is not null)
                    {
                        if (selectedNode is null)
                        {
                            // The first restored selection in list order wins; later ones are only
                            // logged.
                            selectedNode = node;
                        }
                        else
                        {
                            LOG.Warn($"[{nameof(ComponentViewStateUtil)}.{nameof(ApplyRestoredViewStates)}] Multiple selected nodes restored.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the view states in the given list into the given <see cref="ComponentRootItemViewModel"/>s.
        /// </summary>
        /// <param name="components">A list of <see cref="ComponentRootItemViewModel"/>s.</param>
        /// <param name="viewStates">A list of <see cref="ComponentViewState"/> instances.</param>
        /// <param name="selectedNode">A reference to a view model that will contain the node that should be displayed after restoring the view states.</param>
        private static void ApplyRestoredViewStates(IReadOnlyList<ComponentRootItemViewModel> components,
                                                    List<ComponentViewState> viewStates,
                                                    out IComponentMenuTreeItemViewModel? selectedNode)
        {
            selectedNode = null;

            for (int i = 0; i < components.Count; i++)
            {
                ComponentRootItemViewModel component = components[i];
                ComponentViewState? viewState = null;
                for (int s = 0; s < viewStates.Count; s++)
                {
                    ComponentViewState state = viewStates[s];
                    if (state.Id == component.ValueDescriptor.Id)
                    {
                        viewState = state;
                        break;
                    }
                }

                if (viewState is not null)
                {
                    ApplyRestoredViewStates(component, viewState, out IComponentMenuTreeItemViewModel? node);
                    if (node is not null)
                    {
                        if (selectedNode is null)
                        {
                            selectedNode = node;
                        }
                        else
                        {
                            LOG.Warn($"[{nameof(ComponentViewStateUtil)}.{nameof(ApplyRestoredViewStates)}] Multiple selected nodes restored.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the view state stored in the given <see cref="ComponentViewState"/> into the given <see cref="ComponentRootItemViewModel"/>.
        /// </summary>
        /// <param name="component">A <see cref="ComponentRootItemViewModel"/>.</param>
        /// <param name="viewState">A <see cref="ComponentViewState"/> instance.</param>
        /// <param name="selectedNode">A reference to a view model that will contain the node that should be displayed after restoring the view states.</param>
        private static void ApplyRestoredViewStates(ComponentRootItemViewModel component,
                                                    ComponentViewState viewState,
                                                    out IComponentMenuTreeItemViewModel? selectedNode)
        {
            // A saved path whose nodes no longer exist resolves to null, so nothing is selected
            // for this root.
            selectedNode = FindMenuTreeNodeFromPath(component, viewState.SelectedNode);
            if (viewState.ExpandedNodes is not null)
            {
                for (int i = 0; i < viewState.ExpandedNodes.Count; i++)
                {
                    string nodePath = viewState.ExpandedNodes[i];
                    IComponentMenuTreeItemViewModel? expandedTreeNode = FindMenuTreeNodeFromPath(component, nodePath);
                    if (expandedTreeNode is not null)
                    {
                        // Expansion is only ever set to true here. Nodes that are already expanded
                        // but missing from the saved list stay expanded.
                        expandedTreeNode.ExpansionState.IsExpandedDefaultState = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="IComponentMenuTreeItemViewModel"/> that corresponds to the path found in the given string.
        /// </summary>
        /// <param name="componentViewModel">A <see cref="ComponentRootItemViewModel"/>.</param>
        /// <param name="nodePath">A string containing an array of <see cref="IComponentValueViewModel.Id"/>s that represent a path through the menu tree hierarchy.</param>
        /// <returns>The <see cref="IComponentMenuTreeItemViewModel"/> in the given <see cref="ComponentRootItemViewModel"/> that matches the given path.</returns>
        private static IComponentMenuTreeItemViewModel? FindMenuTreeNodeFromPath(ComponentRootItemViewModel componentViewModel, string? nodePath)
        {
            if (string.IsNullOrEmpty(nodePath))
            {
                return null;
            }

            // Malformed path JSON throws here, and that exception ends the caller's entire
            // restore.
            string[]? components = JsonSerializer.Deserialize<string[]>(nodePath);
            return FindMenuTreeNodeFromPath(componentViewModel, components);
        }

        /// <summary>
        /// Gets the <see cref="IComponentMenuTreeItemViewModel"/> that corresponds to the path found in the given array.
        /// </summary>
        /// <param name="componentViewModel">A <see cref="ComponentRootItemViewModel"/>.</param>
        /// <param name="nodePath">An array of <see cref="IComponentValueViewModel.Id"/>s that represent a path through the menu tree hierarchy.</param>
        /// <returns>The <see cref="IComponentMenuTreeItemViewModel"/> in the given <see cref="ComponentRootItemViewModel"/> that matches the given path.</returns>
        private static IComponentMenuTreeItemViewModel? FindMenuTreeNodeFromPath(ComponentRootItemViewModel componentViewModel, string[]? nodePath)
        {
            if (nodePath is null || nodePath.Length == 0)
            {
                return null;
            }

            int index = 0;
            string nextId = nodePath[index];
            // The first id has to be the root's own id. A path saved for another root never
            // matches.
            if (nextId != componentViewModel.ValueDescriptor.Id)
            {
                return null;
            }

            if (nodePath.Length == 1)
            {
                return componentViewModel;
            }

            IComponentMenuTreeItemViewModel currentMenuNode = componentViewModel;
            while (++index < nodePath.Length)
            {
                nextId = nodePath[index];

                IComponentMenuTreeItemViewModel? foundMenuNode = null;
                for (int m = 0; m < currentMenuNode.Menus.Count; m++)
                {
                    IComponentMenuTreeItemViewModel menu = currentMenuNode.Menus[m];
                    // Menus without a descriptor are skipped. When ids repeat among siblings, the
                    // first match is taken.
                    if (menu.ValueDescriptor?.Id == nextId)
                    {
                        foundMenuNode = menu;
                        break;
                    }
                }

                if (foundMenuNode is null)
                {
                    return null;
                }

                currentMenuNode = foundMenuNode;
            }

            return currentMenuNode;
        }

        /// <summary>
        /// This is used when no state is saved. The first collection that has a node with visible
        /// values is expanded; all later collections stay untouched.
        /// </summary>
        private static void ExpandFirstVisibleComponentMenu(IReadOnlyList<ComponentsCollectionViewModel> componentCollections,
                                                            out IComponentMenuTreeItemViewModel? selectedNode)
        {
            selectedNode = null;
            foreach (ComponentsCollectionViewModel collection in componentCollections)
            {
                // The out value is overwritten for each collection, so it ends up null when no
                // collection has a match.
                ExpandFirstVisibleComponentMenu(collection.Components, out selectedNode);
                if (selectedNode is not null)
                {
                    collection.ExpansionState.IsExpanded = true;
                    break;
                }
            }
        }

        private static void ExpandFirstVisibleComponentMenu(IReadOnlyList<ComponentRootItemViewModel> components,
                                                            out IComponentMenuTreeItemViewModel? selectedNode)
        {
            selectedNode = null;
            foreach (ComponentRootItemViewModel component in components)
            {
                selectedNode = ExpandFirstVisibleMenuRecursive(component);
                if (selectedNode is not null)
                {
                    component.ExpansionState.IsExpanded = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Searches depth-first for the first visible node that has at least one visible value, and
        /// expands every menu on the way to it. An invisible node is not returned, but its children
        /// are still searched.
        /// </summary>
        private static IComponentMenuTreeItemViewModel? ExpandFirstVisibleMenuRecursive(IComponentMenuTreeItemViewModel node)
        {
            if (node.IsVisible)
            {
                if (node.Values is { Count: > 0 })
                {
                    bool hasVisibleValue = node.Values!.Any(x => x.IsVisible);
                    if (hasVisibleValue)
                    {
                        return node;
                    }
                }
            }

            foreach (IComponentMenuTreeItemViewModel menu in node.Menus)
            {
                IComponentMenuTreeItemViewModel? menuNode = ExpandFirstVisibleMenuRecursive(menu);
                if (menuNode is not null)
                {
                    menu.ExpansionState.IsExpanded = true;
                    return menuNode;
                }
            }

            return null;
        }

        #endregion
    }
}
