/*
 * Shows a tab's component tree and, for the selected tree node, a filtered list of that node's
 * values, receiving live value updates as an observer of the components model. OnCreateAsync must
 * run first: it builds the UI-thread collection views, resolves the components model, and hooks
 * model and connection events. It also picks a visibility evaluator from either the live
 * connection or the imported file's controller type. OnResumeAsync loads components when the tree
 * is empty, restores search term, expansion and selection from the bundle, and selects a node;
 * selecting rebuilds ComponentValuesList on a worker thread and resubscribes its value ids.
 * Components and ComponentValuesList are touched from worker and UI threads, each guarded by its
 * own lock object that is also registered for WPF collection synchronization. User, configuration
 * and forcing events from the connection and reloads from the model re-run visibility or a
 * suspend/resume cycle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using ZENROVEX.MVVM.Utility;
using Common;
using static Communication.Common.Api.IBoilerApi;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.Components;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.SubContent.Components.Factory;
using Visualization.App.ViewModel.SubContent.Components.ViewState;
using Visualization.App.ViewModel.SubContent.Components.Values;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.Components
{
    internal class ComponentsSubContentViewModel
        : TabSubContentViewModel, IValueObserver, IExtendedLifecycleViewModel
    {
        #region Fields and Constants

        /// <summary>
        /// Bundle key for the sidebar state; IsSidebarVisible reads and writes _savedInstance under
        /// this key directly, so the state lives in the bundle rather than in a field.
        /// </summary>
        private const string BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED = "KEY_SHARED_IS_SIDE_MENU_OPEN";

        private readonly string _logClassName;

        private readonly string _sourceId;

        /// <summary>
        /// Obtained from the components model for _sourceId in OnCreateAsync and passed to the
        /// factory in GetComponentsAsync, so it is null until OnCreateAsync has run.
        /// </summary>
        private CacheKey _cacheKey;

        private IComponentsModel _componentsModel;

        /// <summary>
        /// Set once in OnCreateAsync and passed to every UpdateVisibility call on component roots
        /// and value view models.
        /// </summary>
        private IValueVisibilityEvaluator _valuesVisibilityEvaluator;

        /// <summary>
        /// Created on the UI thread in SetupUiCollections; both view sources stay null before that,
        /// and VisibleComponents and VisibleSelectedComponentValues return null meanwhile.
        /// </summary>
        private CollectionViewSource _visibleComponentsCvs;

        private CollectionViewSource _visibleSelectedMenuValuesCvs;

        /// <summary>
        /// Starts true so the first resume runs UpdateComponentsVisibilityAsync; user and
        /// configuration events set it again, and OnResumeAsync clears it after the update.
        /// </summary>
        private bool _isDirty = true;

        /// <summary>
        /// True between resume and suspend; visibility events trigger an immediate update only
        /// while it is set, otherwise they just mark _isDirty for the next resume.
        /// </summary>
        private bool _isResuming;

        /// <summary>
        /// Last known forcing state, pushed into each value view model whenever the values list is
        /// rebuilt or the connection reports a change.
        /// </summary>
        private bool _isForcingEnabled;

        /// <summary>
        /// Raised while UpdateComponentsVisibilityAsync restores nodes, so selection changes the
        /// view pushes through SelectedSubComponentEntry during that window are ignored.
        /// </summary>
        private bool _doSuppressUserSelection;

        private bool _isLoadingComponents;

        private ComponentRootItemViewModel _backingFieldSelectedComponent;

        private IComponentMenuTreeItemViewModel _selectedSubComponentEntry;

        private string _backingFieldSearchTerm;

        private IAsyncCommand<bool> _setSidebarVisibilityCommand;

        private IAsyncCommand _backingFieldSearchCommand;

        #endregion Fields and Constants

        #region Properties and Indexers

        /// <summary>
        /// Shared between threads; every read or write here goes through _componentsLock, which
        /// SetupUiCollections also hands to WPF for binding access.
        /// </summary>
        public RangedObservableCollection<ComponentRootItemViewModel> Components { get; } =
            new RangedObservableCollection<ComponentRootItemViewModel>();

        private readonly object _componentsLock = new object();

        /// <summary>
        /// Values of the selected tree node, guarded by _componentValuesListLock in the same way as
        /// Components with its lock.
        /// </summary>
        public RangedObservableCollection<IComponentValueViewModel> ComponentValuesList { get; } =
            new RangedObservableCollection<IComponentValueViewModel>();

        private readonly object _componentValuesListLock = new object();

        #endregion Properties and Indexers

        #region Construction and Finalization

        public ComponentsSubContentViewModel(
            Model.Common.DataSources.Info.AbstractDataSourceInfo tabSourceInfo,
            Bundle savedInstance,
            INavigationController navigationController,
            IBusyController busyController)
            : base(tabSourceInfo, savedInstance, navigationController, busyController)
        {
            _logClassName = GetType().Name;
            // Key for observer registration and value subscriptions on the components model; for
            // local sources it is also the connection id.
            _sourceId = tabSourceInfo.SourceId;
        }
        #endregion Construction and Finalization

        #region Overrides of TabSubContentViewModel

        /// <summary>
        /// Marks the view as resumed, restores the search term, and loads components only when the
        /// tree is empty. Then it restores expansion and selection, swaps in and resumes the new
        /// roots, runs the visibility update if dirty, selects the restored node and subscribes to
        /// forcing changes. The selected node is computed before the swap, from the snapshot that
        /// will become Components.
        /// </summary>
        protected override async Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            _isResuming = true;
            LogOnResume();

            // The key is built from the runtime type name, matching the key OnSuspendAsync writes;
            // a missing entry yields an empty term.
            SearchTerm = savedInstance.GetString(GetType().Name + "_SearchTerm", string.Empty);

            IReadOnlyList<ComponentRootItemViewModel> components;

            // A copy is taken under the lock so the remaining steps work on a stable list while
            // other threads may clear or replace Components.
            lock (_componentsLock)
            {
                components = Components.ToList();
            }

            bool wasComponentsCollectionReloaded = false;
            // The tree is empty on the first resume and after OnComponentsReloaded cleared it, so
            // only those cases load from the factory.
            if (components.Count == 0)
            {
                components = await GetComponentsAsync().ConfigureAwait(true);
                wasComponentsCollectionReloaded = true;
                // GetComponentsAsync already updated visibility for a non-null result, so this
                // leaves _isDirty true only when the loaded list is empty, clearing any earlier
                // dirty mark otherwise.
                _isDirty = components?.Count == 0;
            }

            // Determine the selected node from the view state of each component.
            RestoreExpandedAndSelectedNodes(savedInstance, components, out IComponentMenuTreeItemViewModel selectedNode);

            // Applied to the snapshot before it is published, so new items already carry their
            // search match when the view sees them.
            ApplySearchTerm(SearchTerm, components);
            if (wasComponentsCollectionReloaded)
            {
                // New roots are resumed before they replace the collection; the old ones are
                // suspended only after the swap, outside the lock because each suspend is awaited.
                foreach (ComponentRootItemViewModel component in components ?? Array.Empty<ComponentRootItemViewModel>())
                {
                    await component.OnResumeAsync().ConfigureAwait(false);
                }

                ComponentRootItemViewModel[] oldComponents;
                lock (_componentsLock)
                {
                    oldComponents = Components.ToArray();
                    Components.ReplaceRange(components);
                }

                foreach (ComponentRootItemViewModel component in oldComponents)
                {
                    await component.OnSuspendAsync().ConfigureAwait(false);
                }
            }

            // Runs only when an event or an empty load marked the state dirty; for example, a user
            // change while suspended sets _isDirty and is applied here on the next resume.
            if (_isDirty)
            {
                await UpdateComponentsVisibilityAsync(components).ConfigureAwait(false);
                _isDirty = false;
            }

            // The values list for the restored node is rebuilt before SetupForcing reads the
            // forcing state and pushes it into those values.
            await SetSelectedNodeAsync(selectedNode).ConfigureAwait(true);
            SetupForcing();
        }

        /// <summary>
        /// Clears the resumed flag so later visibility events only mark _isDirty, saves expansion,
        /// selection and search term, and detaches the forcing handler that SetupForcing attaches
        /// on each resume, keeping one subscription per resume.
        /// </summary>
        protected override Task OnSuspendAsync(Bundle saveInstance)
        {
            _isResuming = false;
            LogOnSuspend();

            // Save information about expanded and selected menu items.
            SaveExpandedAndSelectedNodes(saveInstance);

            saveInstance.PutString(GetType().Name + "_SearchTerm", SearchTerm);

            // Only local sources have a connection; imported sources never subscribe to forcing
            // changes.
            if (TabSourceInfo.SourceType == DataSourceType.Local)
            {
                IBoilerConnection connection =
                    SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
                if (connection != null)
                {
                    connection.OnForcingEnabledChanged -= ConnectionOnForcingEnabledChanged;
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// GetComponentsAsync picks the InputOutputDiagnosis use case only when this property
        /// returns that state, so with this value it loads with ComponentsUseCase.Default.
        /// </summary>
        public override SubContentNavigationStateEnum NavigationState
        {
            get { return SubContentNavigationStateEnum.Components; }
        }

        #endregion Overrides of TabSubContentViewModel

        #region Implementation of IExtendedLifecycleViewModel

        /// <summary>
        /// Builds the collection views on the UI thread first, then resolves the components model,
        /// takes the cache key and registers as value observer and reload listener. For local
        /// sources it hooks user and configuration events and builds the evaluator from the
        /// connection; a missing connection is logged and still passed to GetForConnection.
        /// Imported sources derive the evaluator from the file header's controller type, which is
        /// null when the info is not an ImportedDataSourceInfo or has no header.
        /// </summary>
        public async Task OnCreateAsync()
        {
            // Create UI collections
            await ExecuteOnUiThreadAsync(SetupUiCollections).ConfigureAwait(false);

            _componentsModel = SimpleIoc.Default.GetInstance<IComponentsModel>();
            _cacheKey = _componentsModel.GetCacheKey(_sourceId);
            _componentsModel.RegisterForValueChanges(_sourceId, this);

            _componentsModel.OnComponentsReloaded += OnComponentsReloaded;

            if (TabSourceInfo.SourceType == DataSourceType.Local)
            {
                IBoilerConnection connection =
                    SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
                if (connection != null)
                {
                    connection.OnUserChanged += OnUserOrComponentVisibilitiesChanged;
                    connection.OnConfigurationChanged += OnComponentsConfigurationChanged;
                }
                else
                {
                    Logger.Warn($"[{_logClassName}.{nameof(OnCreateAsync)}] Connection was null.");
                }

                _valuesVisibilityEvaluator = ValueVisibilityEvaluators.GetForConnection(connection);
            }
            else
            {
                BoilerControllerType? controllerType =
                    (TabSourceInfo as Model.Common.DataSources.Info.ImportedDataSourceInfo)?
                    .FileHeader?.ControllerType;
                _valuesVisibilityEvaluator = ValueVisibilityEvaluators.GetForImport(controllerType);
            }
        }

        /// <summary>
        /// Undoes OnCreateAsync: unregisters from the model and drops it, detaches connection
        /// handlers, suspends every root from a locked snapshot, and removes the view-source
        /// filters on the UI thread. The filters are removed only when SetupUiCollections has
        /// created the view sources.
        /// </summary>
        public async Task OnDestroyAsync()
        {
            _componentsModel?.UnregisterFromValueChanges(_sourceId, this);
            if (_componentsModel != null)
            {
                _componentsModel.OnComponentsReloaded -= OnComponentsReloaded;
                _componentsModel = null;
            }

            if (TabSourceInfo.SourceType == DataSourceType.Local)
            {
                IBoilerConnection connection =
                    SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
                if (connection != null)
                {
                    connection.OnUserChanged -= OnUserOrComponentVisibilitiesChanged;
                    connection.OnConfigurationChanged -= OnComponentsConfigurationChanged;
                }
                else
                {
                    Logger.Warn($"[{_logClassName}.{nameof(OnDestroyAsync)}] Connection was null.");
                }
            }

            ComponentRootItemViewModel[] components;
            lock (_componentsLock)
            {
                components = Components.ToArray();
            }

            foreach (ComponentRootItemViewModel component in components)
            {
                await component.OnSuspendAsync().ConfigureAwait(false);
            }

            if (_visibleSelectedMenuValuesCvs != null)
            {
                await ExecuteOnUiThreadAsync(() =>
                {
                    _visibleSelectedMenuValuesCvs.Filter -= FilterVisibleSelectedMenuValuesCvs;
                    _visibleComponentsCvs.Filter -= ComponentRootItemViewModel.FilterVisibleComponentsViewSource;
                });
            }
        }

        #endregion Implementation of IExtendedLifecycleViewModel

        #region Properties

        /// <summary>
        /// The bundle value defaults to true, so the sidebar starts open when nothing was saved;
        /// the equality check avoids a redundant write and property change.
        /// </summary>
        public bool IsSidebarVisible
        {
            get
            {
                return _savedInstance.GetBool(BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED, true);
            }

            set
            {
                if (IsSidebarVisible == value)
                {
                    return;
                }

                _savedInstance.PutBool(BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED, value);
                RaisePropertyChanged(nameof(IsSidebarVisible));
            }
        }

        public bool IsLoadingComponents
        {
            get { return _isLoadingComponents; }
            set { SetBackingField(ref _isLoadingComponents, value); }
        }

        public ICollectionView VisibleComponents => _visibleComponentsCvs?.View;

        public ComponentRootItemViewModel SelectedComponent
        {
            get { return _backingFieldSelectedComponent; }
            private set { SetBackingField(ref _backingFieldSelectedComponent, value); }
        }

        /// <summary>
        /// The setter never stores the value itself: it starts SetSelectedNodeAsync without
        /// awaiting, which stores it and raises the change. Null is ignored, so a view clearing its
        /// selection does not deselect the node, and writes during the visibility update are
        /// dropped.
        /// </summary>
        public IComponentMenuTreeItemViewModel SelectedSubComponentEntry
        {
            get { return _selectedSubComponentEntry; }
            set
            {
                if (_doSuppressUserSelection || value == null)
                {
                    return;
                }

                SetSelectedNodeAsync(value).FireAndForgetSafeAsync(this);
            }
        }

        public ICollectionView VisibleSelectedComponentValues =>
            _visibleSelectedMenuValuesCvs?.View;

        public string SearchTerm
        {
            get { return _backingFieldSearchTerm; }
            set { SetBackingField(ref _backingFieldSearchTerm, value); }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Must run on the UI thread. EnableCollectionSynchronization makes WPF take the same locks
        /// the worker threads use, and live filtering re-runs the filters when the listed
        /// properties change, so visibility and search updates show without refreshing the views.
        /// </summary>
        private void SetupUiCollections()
        {
            BindingOperations.EnableCollectionSynchronization(
                Components, _componentsLock);
            BindingOperations.EnableCollectionSynchronization(
                ComponentValuesList, _componentValuesListLock);

            // Filter view sources in the UI Thread.
            _visibleComponentsCvs = new CollectionViewSource
            {
                Source = Components,
                IsLiveFilteringRequested = true,
                LiveFilteringProperties = { nameof(IComponentMenuTreeItemViewModel.IsVisible) }
            };

            _visibleComponentsCvs.Filter += ComponentRootItemViewModel.FilterVisibleComponentsViewSource;

            _visibleSelectedMenuValuesCvs = new CollectionViewSource
            {
                Source = ComponentValuesList,
                IsLiveFilteringRequested = true,
                LiveFilteringProperties =
                    {
                        nameof(IComponentValueViewModel.IsVisible),
                        nameof(IComponentValueViewModel.DoesMatchSearchTerm)
                    }
            };

            _visibleSelectedMenuValuesCvs.Filter += FilterVisibleSelectedMenuValuesCvs;
        }

        /// <summary>
        /// Accepts an item only when it is visible and matches the search term; items of any other
        /// type are rejected.
        /// </summary>
        private static void FilterVisibleSelectedMenuValuesCvs(object sender, FilterEventArgs e)
        {
            if (e.Item is IComponentValueViewModel item)
            {
                e.Accepted = item.IsVisible && item.DoesMatchSearchTerm;
                return;
            }

            e.Accepted = false;
        }

        /// <summary>
        /// Marks the state dirty; when the view is resumed it recomputes visibility for a locked
        /// snapshot on a worker thread and then reapplies the search term to both collections, so
        /// newly visible items get their search match.
        /// </summary>
        private void OnUserOrComponentVisibilitiesChanged(string connectionId)
        {
            Logger.Debug($"[{_logClassName}.{nameof(OnUserOrComponentVisibilitiesChanged)}]");

            _isDirty = true;
            if (_isResuming)
            {
                Task.Run(async () =>
                {
                    IReadOnlyList<ComponentRootItemViewModel> components;
                    lock (_componentsLock)
                    {
                        components = Components.ToList();
                    }

                    await UpdateComponentsVisibilityAsync(components).ConfigureAwait(false);
                    ApplySearchTerm(SearchTerm);
                }).FireAndForgetSafeAsync(this);
            }
        }

        /// <summary>
        /// Only ComponentsChanged leads to a visibility update. Any reason outside the listed cases
        /// is logged and raises NotSupportedException on the thread that fires the configuration
        /// event.
        /// </summary>
        private void OnComponentsConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            Logger.Debug($"[{_logClassName}.{nameof(OnComponentsConfigurationChanged)}]");

            EventReason reason = e.Reason;
            switch (reason)
            {
                case EventReason.ComponentsChanged:
                    OnUserOrComponentVisibilitiesChanged(e.ConnectionId);
                    break;

                // These reasons are deliberately ignored here. Only a component change affects
                // which components are visible.
                case EventReason.ConfigurationCodesChanged:
                case EventReason.SoftwareVersionChanged:
                case EventReason.ComponentsChanging:
                case EventReason.ComponentsChangingAborted:
                    break;

                default:
                    Logger.Fatal($"[{_logClassName}.{nameof(OnComponentsConfigurationChanged)}] " +
                                 $"Config change type '{reason}' not implemented!");
                    throw new NotSupportedException($"Config change type '{reason}' not implemented!");
            }
        }

        /// <summary>
        /// On a worker thread it suspends, clears Components under the lock and resumes. Clearing
        /// leaves the resume with an empty collection, the case in which OnResumeAsync loads
        /// components anew from the factory.
        /// </summary>
        private void OnComponentsReloaded()
        {
            Logger.Debug($"[{_logClassName}.{nameof(OnComponentsReloaded)}]");

            Task.Run(async () =>
            {
                await OnSuspendAsync().ConfigureAwait(false);
                lock (_componentsLock)
                {
                    Components?.Clear();
                }

                await OnResumeAsync().ConfigureAwait(true);
            }).FireAndForgetSafeAsync(this);
        }

        /// <summary>
        /// When the node changes it deselects the old one, stores and announces the new one, and
        /// sets SelectedComponent to the root whose ValueDescriptor is the same object as the
        /// node's ComponentRoot. Nodes that are not ComponentMenuTreeItemViewModel, or have no
        /// root, give a null SelectedComponent. The values list is rebuilt even for an unchanged
        /// node, so re-selecting refreshes it.
        /// </summary>
        private async Task SetSelectedNodeAsync(IComponentMenuTreeItemViewModel newSelectedNode)
        {
            if (!ReferenceEquals(_selectedSubComponentEntry, newSelectedNode))
            {
                if (_selectedSubComponentEntry != null)
                {
                    _selectedSubComponentEntry.IsSelected = false;
                }

                _selectedSubComponentEntry = newSelectedNode;
                RaisePropertyChanged(nameof(SelectedSubComponentEntry));

                Component componentRoot = (newSelectedNode as ComponentMenuTreeItemViewModel)?.ComponentRoot;
                if (componentRoot == null)
                {
                    SelectedComponent = null;
                }
                else
                {
                    lock (_componentsLock)
                    {
                        SelectedComponent =
                            Components.FirstOrDefault(x => ReferenceEquals(x.ValueDescriptor, componentRoot));
                    }
                }

                if (newSelectedNode != null)
                {
                    newSelectedNode.IsSelected = true;
                }
            }

            await UpdateComponentValuesListAsync(newSelectedNode).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies only to local sources whose connection supports the forcing feature; it reads
        /// the current state, subscribes for changes, and pushes the state into the values already
        /// listed.
        /// </summary>
        private void SetupForcing()
        {
            if (TabSourceInfo.SourceType != DataSourceType.Local)
            {
                return;
            }

            string connectionId = TabSourceInfo.SourceId;
            IBoilerConnection connection =
                SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(connectionId);
            if (connection == null)
            {
                Logger.Warn($"[{_logClassName}.{nameof(SetupForcing)}] " +
                            $"Failed to get connection. Cannot update forcing state.");
                return;
            }

            if (!connection.IsFeatureSupported(ApiFeature.ForcingEnabled))
            {
                return;
            }

            _isForcingEnabled = connection.StatusInfo.IsForcingEnabled;
            connection.OnForcingEnabledChanged += ConnectionOnForcingEnabledChanged;
            UpdateForcingStatus(_isForcingEnabled);
        }

        private void ConnectionOnForcingEnabledChanged(object sender, ForcingEnabledChangedEventArgs e)
        {
            _isForcingEnabled = e.IsEnabled;
            UpdateForcingStatus(_isForcingEnabled);
        }

        /// <summary>
        /// Holds the list lock so a concurrent rebuild cannot replace ComponentValuesList during
        /// the loop.
        /// </summary>
        private void UpdateForcingStatus(bool isEnabled)
        {
            lock (_componentValuesListLock)
            {
                foreach (IComponentValueViewModel vm in ComponentValuesList)
                {
                    vm.SetIsForcingEnabled(isEnabled);
                }
            }
        }

        /// <summary>
        /// Raises the loading flag, builds root view models through the factory, and updates their
        /// visibility. A null result or any exception shows an error dialog without awaiting it,
        /// and the method then returns an empty list instead of null.
        /// </summary>
        private async Task<IReadOnlyList<ComponentRootItemViewModel>> GetComponentsAsync()
        {
            IsLoadingComponents = true;

            IReadOnlyList<ComponentRootItemViewModel> componentVms = null;
            try
            {
                ComponentsUseCase useCase = NavigationState == SubContentNavigationStateEnum.InputOutputDiagnosis
                                                ? ComponentsUseCase.InputOutputDiagnosisView
                                                : ComponentsUseCase.Default;
                ComponentsViewModelFactory factory =
                    new ComponentsViewModelFactory(TabSourceInfo.SourceId, _cacheKey, Logger);
                componentVms = await factory.CreateComponentViewModelsAsync(useCase).ConfigureAwait(false);

                if (componentVms == null)
                {
                    GenericDialogViewModel dialog = GenericDialogViewModel.FromError(
                        ViewLocalizationManager.Instance.TXT_DIAG_COMPONENTS_LOADING_FAILED_TITLE,
                        ViewLocalizationManager.Instance.TXT_DIAG_COMPONENTS_LOADING_FAILED_MSG).Build();
                    DialogController.ShowDialogAsync(dialog).FireAndForgetSafeAsync(this);
                }
                else
                {
                    // Visibility is computed before the list reaches Components, which is why
                    // OnResumeAsync can skip the dirty update for a non-empty load.
                    await UpdateComponentsVisibilityAsync(componentVms).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                GenericDialogViewModel dialog = GenericDialogViewModel.FromError(
                    ViewLocalizationManager.Instance.TXT_DIAG_COMPONENTS_LOADING_FAILED_TITLE,
                    ViewLocalizationManager.Instance.TXT_DIAG_COMPONENTS_LOADING_FAILED_MSG).SetException(e).Build();
                DialogController.ShowDialogAsync(dialog).FireAndForgetSafeAsync(this);
            }

            IsLoadingComponents = false;
            return componentVms ?? new List<ComponentRootItemViewModel>(0);
        }

        /// <summary>
        /// Runs on the UI thread in three steps: update root visibility, diff value subscriptions,
        /// restore expansion and selection. The view state is saved into a temporary bundle first
        /// so it can be restored after visibility changes. The suppression flag is reset in
        /// finally, so a failing step cannot leave user selection blocked.
        /// </summary>
        private Task UpdateComponentsVisibilityAsync(IReadOnlyList<ComponentRootItemViewModel> components)
        {
            return ExecuteOnUiThreadAsync(() =>
            {
                try
                {
                    _doSuppressUserSelection = true;

                    Bundle expandedNodesViewState = new Bundle();
                    SaveExpandedAndSelectedNodes(expandedNodesViewState);

                    // First: Update visibility of ComponentsRoots
                    if (components != null)
                    {
                        foreach (ComponentRootItemViewModel component in components)
                        {
                            component.UpdateVisibility(_valuesVisibilityEvaluator);
                        }
                    }

                    // Second: Update subscriptions for value changes.
                    lock (_componentValuesListLock)
                    {
                        List<string> unsubscribeValueIds = new List<string>();
                        List<string> subscribeToValueIds = new List<string>();
                        foreach (IComponentValueViewModel vm in ComponentValuesList)
                        {
                            // A true result adds the value's ids to subscribe, false adds them to
                            // unsubscribe, and null leaves them unchanged.
                            bool? didUpdateVisibilityNow = vm.UpdateVisibility(_valuesVisibilityEvaluator);
                            if (didUpdateVisibilityNow == true)
                            {
                                subscribeToValueIds.AddRange(vm.ValueDescriptor.GetAllValueIds());
                            }
                            else if (didUpdateVisibilityNow == false)
                            {
                                unsubscribeValueIds.AddRange(vm.ValueDescriptor.GetAllValueIds());
                            }
                        }

                        // Remove subscriptions which are not subscribed by any component.
                        List<string> removedSubscriptions = unsubscribeValueIds.Except(subscribeToValueIds)
                            .Except(ComponentValuesList.Where(x => x.IsVisible).SelectMany(x => x.ValueDescriptor.GetAllValueIds()))
                            .Distinct().ToList();
                        if (removedSubscriptions.Count > 0)
                        {
                            _componentsModel.UpdateValueSubscriptionRemove(_sourceId, this, removedSubscriptions);
                        }

                        // add subscriptions (after unsubscribes to prevent excluding active subscriptions).
                        if (subscribeToValueIds.Count > 0)
                        {
                            _componentsModel.UpdateValueSubscriptionAdd(_sourceId, this, subscribeToValueIds);
                        }
                    }

                    // Third: Restore selection.
                    RestoreExpandedAndSelectedNodes(expandedNodesViewState, components, out IComponentMenuTreeItemViewModel selectedNode);
                    // Started without awaiting because this code runs inside the UI-thread
                    // delegate; suppression blocks only the property setter, not this call.
                    SetSelectedNodeAsync(selectedNode).FireAndForgetSafeAsync(this);
                }
                finally
                {
                    _doSuppressUserSelection = false;
                }
            });
        }

        /// <summary>
        /// On a worker thread it refreshes visibility, clears old values, applies forcing state and
        /// search match to the node's values outside the lock. Under the lock it then swaps them
        /// into ComponentValuesList and resubscribes to the ids of the visible, non-writeable
        /// values. A null node gives an empty list.
        /// </summary>
        private Task UpdateComponentValuesListAsync(IComponentMenuTreeItemViewModel selectedMenuNode)
        {
            return Task.Run(() =>
            {
                IReadOnlyList<IComponentValueViewModel> items =
                    selectedMenuNode?.AllValues ?? new List<IComponentValueViewModel>(0);

                foreach (IComponentValueViewModel vm in items)
                {
                    vm.UpdateVisibility(_valuesVisibilityEvaluator);
                    vm.ResetValue();
                    vm.SetIsForcingEnabled(_isForcingEnabled);
                }

                ApplySearchTerm(SearchTerm, items);

                lock (_componentValuesListLock)
                {
                    // A rebuild for a node that is no longer selected is dropped.
                    if (!ReferenceEquals(_selectedSubComponentEntry, selectedMenuNode))
                    {
                        return;
                    }

                    // The observer is unregistered before the swap and registered again only when
                    // some id qualifies; with no qualifying ids it stays unregistered until a
                    // later rebuild.
                    _componentsModel.UnregisterFromValueChanges(_sourceId, this);
                    ComponentValuesList.ReplaceRange(items);

                    List<string> valueIds = items
                        .Where(x => x.ValueDescriptor.ValueCategory != ValueCategory.Writeable)
                        .Where(x => x.IsVisible)
                        .SelectMany(x => x.ValueDescriptor.GetAllValueIds()).Distinct().ToList();

                    if (valueIds.Count > 0)
                    {
                        _componentsModel.RegisterForValueChanges(_sourceId, this);
                        _componentsModel.UpdateValueSubscriptionAdd(_sourceId, this, valueIds);
                    }
                }
            });
        }

        /// <summary>
        /// Reads the tree under its lock; used both for the suspend bundle and for the temporary
        /// bundle in UpdateComponentsVisibilityAsync.
        /// </summary>
        private void SaveExpandedAndSelectedNodes(Bundle saveInstance)
        {
            lock (_componentsLock)
            {
                ComponentViewStateUtil.SaveViewStates(Components, saveInstance, _logClassName);
            }
        }

        /// <summary>
        /// For a null or empty list nothing is restored and no node is selected.
        /// </summary>
        private void RestoreExpandedAndSelectedNodes(IReadOnlyBundle savedInstance,
                                                     IReadOnlyList<ComponentRootItemViewModel> components,
                                                     out IComponentMenuTreeItemViewModel selectedNode)
        {
            if (components == null || components.Count == 0)
            {
                selectedNode = null;
                return;
            }

            ComponentViewStateUtil.RestoreViewStates(components, savedInstance, _logClassName, out selectedNode);
        }

        /// <summary>
        /// Cleans the term once and applies it to both collections, each under its own lock.
        /// </summary>
        private void ApplySearchTerm(string filterTerm)
        {
            filterTerm = AbstractComponentValueViewModel.GetCleanedFilterTerm(filterTerm);
            lock (_componentsLock)
            {
                ApplySearchTerm(filterTerm, Components);
            }

            lock (_componentValuesListLock)
            {
                ApplySearchTerm(filterTerm, ComponentValuesList);
            }
        }

        /// <summary>
        /// Each root receives the cleaned term by readonly reference; a null list is a no-op.
        /// </summary>
        private static void ApplySearchTerm(string filterTerm, IReadOnlyList<ComponentRootItemViewModel> components)
        {
            if (components == null)
            {
                return;
            }

            filterTerm = AbstractComponentValueViewModel.GetCleanedFilterTerm(filterTerm);
            for (int i = 0; i < components.Count; i++)
            {
                components[i].UpdateDoesMatchSearchTerm(in filterTerm);
            }
        }

        private static void ApplySearchTerm(string filterTerm, IReadOnlyList<IComponentValueViewModel> values)
        {
            if (values == null)
            {
                return;
            }

            filterTerm = AbstractComponentValueViewModel.GetCleanedFilterTerm(filterTerm);
            for (int i = 0; i < values.Count; i++)
            {
                values[i].UpdateDoesMatchSearchTerm(in filterTerm);
            }
        }

        #endregion Methods

        #region Commands

        /// <summary>
        /// Created lazily on first access; setting the property writes the bundle, so the state
        /// survives suspend and resume.
        /// </summary>
        public IAsyncCommand<bool> SetSidebarVisibilityCommand
        {
            get { return _setSidebarVisibilityCommand ?? (_setSidebarVisibilityCommand = new AsyncCommand<bool>(isVisible =>
            {
                IsSidebarVisible = isVisible;
            }, this));
            }
        }

        /// <summary>
        /// Matching runs on a worker thread; the live filters pick up the changed
        /// DoesMatchSearchTerm values without refreshing the views.
        /// </summary>
        public IAsyncCommand SearchCommand
        {
            get
            {
                return _backingFieldSearchCommand ?? (_backingFieldSearchCommand = new AsyncCommand(async () =>
                {
                    await Task.Run(() => ApplySearchTerm(SearchTerm)).ConfigureAwait(true);
                }, this));
            }
        }

        #endregion Commands

        #region Implementation of IValueObserver

        /// <summary>
        /// This method gets called if an update for a Values is available.
        /// </summary>
        /// <param name="sender">The sender of the event (probably the communication interface).</param>
        /// <param name="args">The event arguments containing the updated Values.</param>
        public void OnValuesReceived(object sender, ValueChangedEventArgs args)
        {
            // Every value view model receives the whole update set; the lock keeps a concurrent
            // rebuild from swapping the list mid-loop, and exceptions are logged so none
            // propagates to the caller.
            try
            {
                lock (_componentValuesListLock)
                {
                    for (int i = 0; i < ComponentValuesList.Count; i++)
                    {
                        ComponentValuesList[i].UpdateValue(args.ValueUpdates);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error($"[{_logClassName}.{nameof(OnValuesReceived)}] An error occurred while updating the values.", e);
            }
        }

        /// <inheritdoc />
        public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
            // Only a disconnect of this tab's source matters; ordinal comparison makes the id
            // match case-sensitive, and all listed values are then reset.
            if (args.Status != ConnectionStatus.Disconnected ||
                args.ConnectionId == null ||
                !args.ConnectionId.Equals(TabSourceInfo.SourceId, StringComparison.Ordinal))
            {
                return;
            }

            lock (_componentValuesListLock)
            {
                foreach (IComponentValueViewModel valueVm in ComponentValuesList)
                {
                    valueVm.ResetValue();
                }
            }
        }

        #endregion Implementation of IValueObserver
    }
}
