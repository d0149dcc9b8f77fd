using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Util;
using Communication.Common.Data.Collections;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.ViewModel.SubContent.Components.Values;

namespace Visualization.App.ViewModel.SubContent.Components.Factory
{
    /// <summary>
    /// Base class / helper providing simplified access to generic functionality.
    /// </summary>
    /// <remarks>
    /// NOTE: This component should be stateless and thread-safe when only calling one of the
    /// 'Create' methods at a time. It is not thread-safe when this is not the case.
    /// Instances are expected to be reused, e.g. when creating the view model for an online-boiler that is disconnected
    /// and then reconnected to request components again.
    /// </remarks>
    internal abstract class AbstractComponentsViewModelFactory : IComponentsViewModelFactory
    {
        /// <summary>
        /// Used to print messages scoped to the [DataSourceName, ID] tuple for better debugging.<br/>
        /// NOTE: This field should be set from a derived class and passed to the base constructor!
        /// </summary>
        protected readonly ILog Log;

        /// <summary>
        /// ID of the source (e.g. time program name,
        /// internal boiler identifier i.e. contains SegmentName + StationId + BlrName or similar).
        /// </summary>
        protected readonly string SourceId;

        /// <summary>
        /// The cache key for the source - for online boilers this is its UUID
        /// (which is also its communication identifier), but not every source has a <see cref="CacheKey"/>.
        /// </summary>
        protected readonly CacheKey CacheKey;

        /// <summary>
        /// Fetches the components by requesting them from the underlying source.
        /// </summary>
        /// <remarks>
        /// Is expected to be threadsafe, as multiple "Create" methods could be called at a time
        /// (e.g. target and actual parameters created in parallel).
        /// </remarks>
        /// <param name="sourceId">ID of the source</param>
        /// <param name="useCase"></param>
        /// <returns>If successful, collection of fetched components; else null.</returns>
        protected abstract Task<IReadOnlyCollection<Component>> FetchComponentsAsync(string sourceId,
            ComponentsUseCase useCase);

        /// <summary>
        /// Method that allows the subclass to customize how the value-view-models are created (to e.g. use a different View-Model).
        /// By default a <see cref="ComponentValueViewModel"/> is created.
        /// </summary>
        /// <param name="descriptor">The parameter descriptor that needs a view-model.</param>
        /// <param name="cacheKey">The cache key of the device/group the parameter belongs to.</param>
        /// <param name="useCase">The use-case to create the view-models for.</param>
        /// <returns>The created view-model (should never be null).</returns>
        protected abstract IComponentValueViewModel CreateValueViewModelForUseCase(IValueDescriptor descriptor,
            CacheKey cacheKey, ComponentsUseCase useCase);

        /// <summary>
        /// True to create an artificial menu for top-level values
        /// (i.e. all parameters directly won by the <see cref="Component"/>
        /// will instead be assigned to a first-level menu tree item).<br/>
        ///
        /// Should in almost all cases be true! Required to make sure the "Search"-feature is active.
        /// </summary>
        public bool CreateArtificialMenuForTopLevelValues { get; init; }

        /// <summary>
        /// Ctor for derived classes.
        /// </summary>
        /// <param name="sourceId">The ID of the view-model.</param>
        /// <param name="cacheKey">The cache key (of the boiler).</param>
        /// <param name="log">Optional logger instance - if ommited, the default logger is used</param>
        protected AbstractComponentsViewModelFactory(string sourceId, CacheKey cacheKey, ILog log = null)
        {
            // The source id must not be null here, but each create call also checks the id it is
            // given, because the two ids are passed separately.
            SourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
            CacheKey = cacheKey;
            Log = log ?? Logging.Logger.Default();
        }

        /// <summary>
        /// Creates a view-model for the given source.
        /// </summary>
        /// <remarks>This method is threadsafe as long as the base class is stateless.</remarks>
        /// <param name="useCase">The use case for which to create the view-models</param>
        /// <returns>If successful, the instance of the component collection view-model; else null.</returns>
        public async Task<ComponentsCollectionViewModel> CreateComponentCollectionViewModelAsync(
            ComponentsUseCase useCase, string sourceId, DataSourceName dataSourceName, bool isPrimarySource)
        {
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                throw new ArgumentNullException(nameof(sourceId), "Source ID was null or just whitespace!");
            }

            IReadOnlyList<ComponentRootItemViewModel> viewModels =
                await CreateComponentViewModelsAsync(useCase).ConfigureAwait(false);
            if (viewModels == null)
            {
                return null;
            }

            var result = new ComponentsCollectionViewModel(sourceId, viewModels, dataSourceName)
            {
                IsPrimarySource = isPrimarySource,
            };

            await result.OnCreateAsync().ConfigureAwait(false);
            return result;
        }

        public async Task<IReadOnlyList<ComponentRootItemViewModel>> CreateComponentViewModelsAsync(ComponentsUseCase useCase)
        {
            // A null result means the fetch failed and is passed on to the caller as null. An
            // empty collection is a valid result and leads to an empty list.
            IReadOnlyCollection<Component> components = await FetchComponentsAsync(SourceId, useCase).ConfigureAwait(false);
            if (components == null)
            {
                Log.Error($"[{GetType().Name}] Components were null for use-case {useCase}.");
                return null;
            }

            return CreateRootViewModelsAsync(components, useCase);
        }

        private IReadOnlyList<ComponentRootItemViewModel> CreateRootViewModelsAsync(IReadOnlyCollection<Component> components,
            ComponentsUseCase useCase)
        {
            var componentViewModels = new List<ComponentRootItemViewModel>(components.Count);

            // The list is returned empty rather than null, so callers can tell "no components"
            // apart from a failed fetch.
            if (components.Count == 0)
            {
                Log.Warn($"[{nameof(ComponentsViewModelFactory)}] No components for use-case {useCase}.");
                return componentViewModels;
            }

            foreach (Component component in components)
            {
                ComponentRootItemViewModel result = CreateComponentRootViewModel(component, useCase);
                if (result != null)
                {
                    componentViewModels.Add(result);
                }
            }

            return componentViewModels;
        }

        private ComponentRootItemViewModel CreateComponentRootViewModel(Component component,
            ComponentsUseCase useCase)
        {
            if (component == null)
            {
                throw new ArgumentNullException(nameof(component));
            }

            IReadOnlyList<TreeNode<IValueDescriptor>> menuTreeItemsOrValues = component.SubMenus;
            IComponentValueViewModel artificialMenu = null;
            if (CreateArtificialMenuForTopLevelValues)
            {
                // Top-level values are every direct child that is neither a group nor a
                // time-schedule entry; they are moved into one artificial menu so that the search
                // feature covers them.
                var topLevelValues = component.SubMenus
                    .Where(x => x.Value.ValueCategory is not ValueCategory.GroupItem and not ValueCategory.TimeScheduleStructEntry)
                    .ToList();

                if (topLevelValues.Count != 0)
                {
                    // Except compares the nodes themselves, so the remaining list keeps only the
                    // groups and schedule entries in their original order.
                    menuTreeItemsOrValues = component.SubMenus.Except(topLevelValues).ToList();
                    var itemViewModels = topLevelValues.Select(x => CreateTreeItemViewModelRecursive(x, component, CacheKey, useCase)).SkipNull().ToList();
                    // If every top-level value produced a null view-model, no empty menu is
                    // created.
                    if (itemViewModels.Count != 0)
                    {
                        artificialMenu = CreateMenuTreeItemViewModel(component, CacheKey, itemViewModels, component);
                    }
                }
            }

            // This sequence is lazy; the child view-models are only built when the root item
            // enumerates it.
            IEnumerable<IComponentValueViewModel> itemViewModels2 = menuTreeItemsOrValues.Select(x => CreateTreeItemViewModelRecursive(x, component, CacheKey, useCase)).SkipNull();
            if (artificialMenu != null)
            {
                // The artificial menu is always placed first, ahead of the real groups.
                itemViewModels2 = artificialMenu.Yield().Concat(itemViewModels2);
            }

            return CreateComponentRootItemViewModel(component, itemViewModels2);
        }

        protected virtual ComponentRootItemViewModel CreateComponentRootItemViewModel(Component component, IEnumerable<IComponentValueViewModel> subNodeViewModels)
        {
            return new ComponentRootItemViewModel(component, CacheKey, subNodeViewModels, SourceId);
        }

        private IComponentValueViewModel CreateTreeItemViewModelRecursive(
            TreeNode<IValueDescriptor> treeNode, Component owner, CacheKey cacheKey, ComponentsUseCase useCase)
        {
            if (treeNode == null)
            {
                throw new ArgumentNullException(nameof(treeNode));
            }

            // Children are built first, so every sub-tree exists before its parent node is
            // created.
            List<IComponentValueViewModel> subNodes = treeNode
                .Children
                .Select(x => CreateTreeItemViewModelRecursive(x, owner, cacheKey, useCase))
                .SkipNull()
                .ToList();

            return CreateTreeItemViewModel(treeNode, owner, cacheKey, useCase, subNodes);
        }

        private IComponentValueViewModel CreateTreeItemViewModel(
            TreeNode<IValueDescriptor> descriptorNode, Component owner, CacheKey cacheKey, ComponentsUseCase useCase, List<IComponentValueViewModel> subNodeViewModels)
        {
            if (descriptorNode == null)
            {
                return null;
            }

            IValueDescriptor currentDescriptor = descriptorNode.Value;

            // Check if it's a menu item (separate behavior on how the children are added).
            if (currentDescriptor.ValueCategory == ValueCategory.GroupItem ||
                descriptorNode.Children.Count != 0)
            {
                return CreateMenuTreeItemViewModel(currentDescriptor, cacheKey, subNodeViewModels, owner);
            }

            // For the parameter use-cases, a schedule entry with no children becomes a menu
            // holding its own value view-model as the single child.
            if (useCase is ComponentsUseCase.SimpleParameters or ComponentsUseCase.AdvancedParameters &&
                descriptorNode.Value.ValueCategory == ValueCategory.TimeScheduleStructEntry)
            {
                IComponentValueViewModel ccValue = CreateValueViewModelForUseCase(currentDescriptor, cacheKey, useCase);
                subNodeViewModels.Add(ccValue);
                return CreateMenuTreeItemViewModel(currentDescriptor, cacheKey, subNodeViewModels, owner);
            }

            return CreateValueViewModelForUseCase(currentDescriptor, cacheKey, useCase);
        }

        /// <summary>
        /// The the menu tree item view model. To be overriden by derived classes, the default implementation
        /// just creates <see cref="ComponentMenuTreeItemViewModel"/>-instances.
        /// </summary>
        /// <param name="descriptor">Descriptor</param>
        /// <param name="cacheKey">The cache key to the boiler.</param>
        /// <param name="subNodeViewModels">Sub-node view models become children of this element in the UI hierarchy.</param>
        /// <param name="ownerComponent">The parameter component owning this node</param>
        /// <returns>Menu tree item view model, can be overridden to provide custom implementations by derived classes</returns>
        protected virtual IComponentMenuTreeItemViewModel CreateMenuTreeItemViewModel(
            IValueDescriptor descriptor, Communication.Common.Caching.CacheKey cacheKey, IReadOnlyList<IComponentValueViewModel> subNodeViewModels, Component ownerComponent)
        {
            return new ComponentMenuTreeItemViewModel(descriptor, cacheKey, subNodeViewModels, ownerComponent);
        }
    }
}
