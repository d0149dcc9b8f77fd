/*
 * Builds the trend-system variant of the component tree view models from a component list supplied
 * up front instead of fetching it. The constructor takes everything from a TrendComponentsArgs
 * record. When the base factory asks for a root item, this class gives the root the next number
 * from a running counter. It then walks the root's menu tree depth-first, linking each trend line
 * to that root and numbering the lines within it. Value view models can only be made for the
 * trend-system use case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Values;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.ViewModel.SubContent.TrendSystem.Components;

namespace Visualization.App.ViewModel.SubContent.Components.Factory;

internal partial class TrendComponentsViewModelFactory : AbstractComponentsViewModelFactory
{
    private readonly ComponentTrendLineViewModel.OnTrendLineConfigurationChanged _trendConfigChangedCallback;
    
    private readonly IReadOnlyDictionary<string, TrendLineConfiguration> _trendLineConfigurations;

    private readonly IReadOnlyCollection<Component> _components;

    private readonly DataSourceName _sourceName;

    /// <summary>
    /// Running order index for root items: it starts at ComponentOrderOffset and grows by one per
    /// root created, so an offset of 3 numbers the roots 3, 4, 5 in creation order.
    /// </summary>
    private int _componentsOrderIndex;

    public TrendComponentsViewModelFactory(string sourceId, CacheKey cacheKey, TrendComponentsArgs factoryArgs, log4net.ILog? log = null)
        : base(sourceId, cacheKey, log)
    {
        // Every reference argument is checked before any field is set, so a missing value fails
        // construction instead of surfacing later during tree building.
        if (factoryArgs is null)
        {
            throw new ArgumentNullException(nameof(factoryArgs));
        }
        
        _trendConfigChangedCallback = factoryArgs.OnUserChangedLineConfig 
                                      ?? throw new ArgumentNullException("factoryArgs.OnUserChangedLineConfig");

        _trendLineConfigurations = factoryArgs.TrendLineConfigurations 
                                   ?? throw new ArgumentNullException("factoryArgs.TrendLineConfigurations");

        _components = factoryArgs.Components ?? throw new ArgumentNullException("factoryArgs.Components");
        
        _sourceName = factoryArgs.SourceName;

        _componentsOrderIndex = factoryArgs.ComponentOrderOffset;
    }

    /// <summary>
    /// Ignores both arguments and hands back the same collection given in the args on every call,
    /// wrapped in an already completed task.
    /// </summary>
    protected override Task<IReadOnlyCollection<Component>> FetchComponentsAsync(string sourceId, ComponentsUseCase useCase)
    {
        return Task.FromResult(_components);
    }

    protected override ComponentRootItemViewModel CreateComponentRootItemViewModel(
        Component component,
        IEnumerable<IComponentValueViewModel> subNodeViewModels)
    {
        var nestedList = subNodeViewModels.ToList();

        // The current counter value goes to this root and is only then incremented, so the offset
        // itself is the first index used.
        var rootItemViewModel = new TrendComponentRootItemViewModel(component, CacheKey, nestedList, SourceId) { OrderIndex = _componentsOrderIndex };
        _componentsOrderIndex++;

        // Trend line numbering restarts at 0 for each root and is passed by ref so that nested
        // submenus continue the same sequence.
        int trendLineOrder = 0;

        SetRootItemViewModelRecursive(rootItemViewModel, rootItemViewModel, ref trendLineOrder);
        
        return rootItemViewModel;
    }

    /// <summary>
    /// Depth-first in list order: for a root holding line A, a submenu with B and C, then line D,
    /// the order indices are A=0, B=1, C=2, D=3, and all four point back to the same root item.
    /// </summary>
    private void SetRootItemViewModelRecursive(ITrendComponentMenuViewModel menuViewModel, TrendComponentRootItemViewModel rootItem, ref int trendLineOrder)
    {
        var lst = menuViewModel.ValuesAndMenus;

        for (int i = 0; i < lst.Count; ++i)
        {
            var vm = lst[i];

            if (vm is ComponentTrendLineViewModel trendLineViewModel)
            {
                trendLineViewModel.ComponentRootViewModel = rootItem;
                // The counter is advanced even when setting the index fails, so that number is
                // skipped and the rest of the traversal keeps going after the error is logged.
                if (!trendLineViewModel.TrySetOrderIndex(trendLineOrder++))
                {
                    Log.Error("[TrendComponentsViewModelFactory.SetRootItemViewModelRecursive] Failed to apply trendline order");
                }
            }
            else if (vm is ITrendComponentMenuViewModel subMenuViewModel)
            {
                SetRootItemViewModelRecursive(subMenuViewModel, rootItem, ref trendLineOrder);
            }
        }
    }

    protected override IComponentMenuTreeItemViewModel CreateMenuTreeItemViewModel(
        IValueDescriptor descriptor,
        CacheKey cacheKey,
        IReadOnlyList<IComponentValueViewModel> subNodeViewModels,
        Component ownerComponent)
    {
        return new TrendComponentMenuTreeItemViewModel(descriptor, cacheKey, subNodeViewModels, ownerComponent);
    }

    protected override IComponentValueViewModel CreateValueViewModelForUseCase(IValueDescriptor descriptor,
                                                                        CacheKey cacheKey,
                                                                        ComponentsUseCase useCase)
    {
        // Any use case other than the trend-system view is rejected with an exception rather than
        // falling back to another kind of value view model.
        if (useCase != ComponentsUseCase.TrendSystemView)
        {
            throw new InvalidOperationException("This factory can only be used for the trend system!");
        }

        return CreateTrendLineViewModel(descriptor);
    }

    internal record TrendComponentsArgs
    {
        public required ComponentTrendLineViewModel.OnTrendLineConfigurationChanged OnUserChangedLineConfig { get; init; }

        public required IReadOnlyDictionary<string, TrendLineConfiguration> TrendLineConfigurations { get; init; }

        public required IReadOnlyList<Component> Components { get; init; }

        public required int ComponentOrderOffset { get; init; }

        public required DataSourceName SourceName { get; init; }
    }
}
