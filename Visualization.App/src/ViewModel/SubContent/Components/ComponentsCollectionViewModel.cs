/*
 * Holds the root component view models of one data source and drives them as a group. Resume and
 * suspend fan out to each component, and _isResumed makes repeated calls do nothing.
 * VisibleComponents stays null until OnCreateAsync has built, on the UI thread, a
 * CollectionViewSource over Components that live-filters on IsVisible, so components hidden by
 * UpdateVisibility leave the view. OnDestroyAsync detaches that filter. Visibility, search and
 * value traversal calls are forwarded to each component in list order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Components;
using Visualization.App.ViewModel.Helper;

namespace Visualization.App.ViewModel.SubContent.Components
{
    internal class ComponentsCollectionViewModel : BaseViewModel, IExtendedLifecycleViewModel
    {
        /// <summary>
        /// Guards resume and suspend so that each transition runs only once, and only from the
        /// opposite state.
        /// </summary>
        private bool _isResumed;
        private CollectionViewSource? _visibleComponentsCvs;

        public string SourceId { get; }
        public IReadOnlyList<ComponentRootItemViewModel> Components { get; }
        /// <summary>
        /// Null until OnCreateAsync has created the view source.
        /// </summary>
        public ICollectionView? VisibleComponents => _visibleComponentsCvs?.View;
        public DataSourceName SourceName { get; }
        public required bool IsPrimarySource { get; init; }
        public ExpansionState ExpansionState { get; } = new();

        public ComponentsCollectionViewModel(string sourceId, IReadOnlyList<ComponentRootItemViewModel> components, DataSourceName sourceName)
        {
            SourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
            Components = components ?? throw new ArgumentNullException(nameof(components));
            SourceName = sourceName;
        }

        public override async Task OnResumeAsync()
        {
            if (_isResumed)
                return;

            var components = Components;
            // Components are awaited one at a time; if one throws, later ones are not resumed and
            // _isResumed stays false, so the next call starts again from the first.
            for (var i = 0; i < components.Count; i++)
                await components[i].OnResumeAsync();

            _isResumed = true;
        }

        public override async Task OnSuspendAsync()
        {
            if (!_isResumed)
                return;

            var components = Components;
            for (var i = 0; i < components.Count; i++)
                await components[i].OnSuspendAsync();

            _isResumed = false;
        }

        public Task OnCreateAsync()
        {
            return ExecuteOnUiThreadAsync(() =>
            {
                // Live filtering on IsVisible re-evaluates the filter when a component's IsVisible
                // changes, so the view follows UpdateVisibility without a manual refresh.
                _visibleComponentsCvs = new CollectionViewSource
                {
                    Source = Components,
                    IsLiveFilteringRequested = true,
                    LiveFilteringProperties = { nameof(ComponentRootItemViewModel.IsVisible) },
                };
                _visibleComponentsCvs.Filter += ComponentRootItemViewModel.FilterVisibleComponentsViewSource;
            }, DispatcherPriority.Send);
        }

        public Task OnDestroyAsync()
        {
            // Nothing was attached if OnCreateAsync never ran, so no dispatch is needed.
            if (_visibleComponentsCvs is null)
                return Task.CompletedTask;

            return ExecuteOnUiThreadAsync(() =>
            {
                if (_visibleComponentsCvs is not null)
                    _visibleComponentsCvs.Filter -= ComponentRootItemViewModel.FilterVisibleComponentsViewSource;
            }, DispatcherPriority.Send);
        }

        /// <summary>
        /// Each component recurses through its own tree; the changed or unchanged results it
        /// returns are not used here.
        /// </summary>
        public void UpdateVisibility(IValueVisibilityEvaluator evaluator)
        {
            var components = Components;
            for (var i = 0; i < components.Count; i++)
                components[i].UpdateVisibility(evaluator);
        }

        public void GetValuesRecursive(Action<IComponentValueViewModel> action, System.Threading.CancellationToken cancellationToken)
        {
            var components = Components;
            for (var i = 0; i < components.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;
                ComponentRootItemViewModel component = components[i];
                component.GetValuesRecursive(action, cancellationToken);
            }
        }

        /// <summary>
        /// Each component's typed overload logs and skips items that are not a T; cancellation is
        /// also checked between components.
        /// </summary>
        public void GetValuesRecursive<T>(Action<T> action, System.Threading.CancellationToken cancellationToken)
            where T : IComponentValueViewModel
        {
            var components = Components;
            for (var i = 0; i < components.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;
                ComponentRootItemViewModel component = components[i];
                component.GetValuesRecursive(action, cancellationToken);
            }
        }

        public void UpdateDoesMatchSearchTerm(in string filterTerm)
        {
            var components = Components;
            for (var i = 0; i < components.Count; i++)
                components[i].UpdateDoesMatchSearchTerm(in filterTerm);
            // Runs after all components have updated: the collection's expansion state is switched
            // to true for a non-empty term and to false for a null or empty one.
            ExpansionState.SwitchState(!string.IsNullOrEmpty(filterTerm));
        }
    }
}
