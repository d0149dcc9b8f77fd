/*
 * Drives the dashboard page for one connection, building one item view model per component that is
 * visible and has at least one visible non-action value, and keeping that list current.
 * OnResumeAsync marks the page active, rebuilds the items and then subscribes to user,
 * configuration and component-reload events; each of these starts another rebuild without waiting
 * for it. _reloadSemaphore lets only one rebuild or suspend run at a time, and _isActive makes a
 * rebuild queued behind a suspend return without doing work. ComponentViewModels is shared with
 * WPF binding through collection synchronization on _componentViewModelsLock.
 */
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Components;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.Home.Dashboard
{
    internal class DashboardPageViewModel : AbstractPageViewModel
    {
        private readonly string _connectionId;
        /// <summary>
        /// Copied from the connection at construction; it is default when the connection cannot be
        /// found, and every item receives it.
        /// </summary>
        private readonly CacheKey _cacheKey;

        public override string PageId { get; } = nameof(DashboardPageViewModel);
        
        private readonly object _componentViewModelsLock = new object();
        /// <summary>
        /// Serialises ReloadComponentsAsync and the item suspension in OnSuspendAsync, so items are
        /// not resumed and suspended at the same time.
        /// </summary>
        private readonly SemaphoreSlim _reloadSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Volatile because resume and suspend write it while rebuilds started from event handlers
        /// read it, possibly on other threads.
        /// </summary>
        private volatile bool _isActive;
        public RangedObservableCollection<DashboardPageComponentItemViewModel> ComponentViewModels { get; } = new RangedObservableCollection<DashboardPageComponentItemViewModel>();

        public DashboardPageViewModel(INavigationController navigationController, IBusyController busyController, Bundle savedInstance, string connectionId)
            : base(navigationController, busyController, savedInstance)
        {
            _connectionId = connectionId ?? throw new ArgumentNullException(nameof(connectionId));
            // Lets WPF read ComponentViewModels while it is changed off the UI thread, using the
            // same lock as the writes below.
            ExecuteOnUiThread(() => { BindingOperations.EnableCollectionSynchronization(ComponentViewModels, _componentViewModelsLock); }, DispatcherPriority.Normal);

            IBoilerConnection conn = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(_connectionId);
            if (conn == null)
            {
                Logger.Fatal("Could not fetch connection for dashboard.");
                _cacheKey = default;
            }
            else
            {
                _cacheKey = conn.CacheKey;
            }

            PageName = ViewLocalizationManager.Instance.TXT_DASHBOARD;
        }

        #region Overrides of AbstractPageViewModel
        public override async Task OnResumeAsync()
        {
            LogOnResume();
            _isActive = true;
            // Awaited before subscribing, so the first rebuild finishes before events can start
            // more.
            await ReloadComponentsAsync().ConfigureAwait(true);
            SubscribeForVisibilityChanges(_connectionId, true);
        }

        public override async Task OnSuspendAsync()
        {
            LogOnSuspend();
            // Cleared before waiting on the semaphore, so a rebuild that acquires it afterwards
            // returns at once instead of resuming items again.
            _isActive = false;
            // Unsubscribed first so no new rebuilds are triggered while the items are being
            // suspended.
            SubscribeForVisibilityChanges(_connectionId, false);
            await _reloadSemaphore.WaitAsync().ConfigureAwait(true);
            try
            {
                List<DashboardPageComponentItemViewModel> componentViewModels;
                lock (_componentViewModelsLock)
                {
                    // Snapshot taken under the lock, so the suspension runs without holding it.
                    componentViewModels = ComponentViewModels.ToList();
                }

                // The items stay in the collection; only their value observation stops.
                await Task.WhenAll(componentViewModels.Select(x => x.OnSuspendAsync())).ConfigureAwait(true);
            }
            finally
            {
                _reloadSemaphore.Release();
            }
        }

        public override PageType PageType => PageType.Dashboard;
        public override event Action OnEditStateChanged;
        public override bool IsInEditMode { get; protected set; }
        #endregion

        private async Task ReloadComponentsAsync()
        {
            await _reloadSemaphore.WaitAsync().ConfigureAwait(true);
            try
            {
                // Rechecked after acquiring the semaphore, because a suspend may have run while
                // this call waited.
                if (!_isActive)
                {
                    return;
                }

                // ConfigureAwait(false) lets the rest continue on a pool thread, which is why the
                // collection is changed only inside the lock.
                IReadOnlyList<Component> visibleComponents = await GetVisibleComponentsAsync().ConfigureAwait(false);
                List<DashboardPageComponentItemViewModel> componentViewModels =
                    visibleComponents?.Select(c => new DashboardPageComponentItemViewModel(_connectionId, c, _cacheKey)).ToList() ??
                    new List<DashboardPageComponentItemViewModel>(0);

                List<DashboardPageComponentItemViewModel> currentlyVisible;
                lock (_componentViewModelsLock)
                {
                    currentlyVisible = ComponentViewModels.ToList();
                    // Swaps the whole content at once; the items are always new instances, even
                    // for components that were shown before.
                    ComponentViewModels.ReplaceRange(componentViewModels);
                }

                // Stop events for vanished components.
                foreach (DashboardPageComponentItemViewModel c in currentlyVisible)
                {
                    // Every previous item is suspended, including those whose components are still
                    // shown, because their replacements were created above.
                    await c.OnSuspendAsync().ConfigureAwait(true);
                }

                // Start events for new components.
                foreach (DashboardPageComponentItemViewModel c in componentViewModels)
                {
                    // Each new item reloads its values and subscribes its ids, one item at a time.
                    await c.OnResumeAsync().ConfigureAwait(true);
                }
            }
            finally
            {
                _reloadSemaphore.Release();
            }
        }

        private async Task<IReadOnlyList<Component>> GetVisibleComponentsAsync()
        {
            IReadOnlyCollection<Component> allComponents =
                await SimpleIoc.Default.GetInstance<IComponentsModel>().GetComponentsAsync(_connectionId)
                    .ConfigureAwait(false);

            // A null list from the model gives an empty page rather than an error.
            if (allComponents == null)
            {
                return new List<Component>(0);
            }

            IBoilerConnection conn = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(_connectionId);
            if (conn == null)
            {
                return new List<Component>(0);
            }

            var visibleComponents = new List<Component>(allComponents.Count);
            // A component is kept only if it is itself visible and its flattened tree holds a
            // visible non-action value. This way the item's fallback search in ReloadValues finds
            // at least one value, provided visibility does not change between the two checks.
            visibleComponents.AddRange(allComponents
                .Where(component => conn.IsValueVisible(component))
                .Select(component => new
                {
                    component,
                    hasVisibleValues = component.Values.Flatten()
                            .Any(x => x.ValueCategory != ValueCategory.Action &&
                                      conn.IsValueVisible(x))

                })
                .Where(a => a.hasVisibleValues)
                .Select(a => a.component));
            return visibleComponents;
        }

        private void SubscribeForVisibilityChanges(string connectionId, bool doSubscribe)
        {
            if (string.IsNullOrWhiteSpace(connectionId))
            {
                Logger.Error("[DashboardPageViewModel.SubscribeForVisibilityChanges] ID was null or empty.");
                return;
            }

            IBoilerConnection conn = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(connectionId);
            if (conn == null)
            {
                Logger.Warn("[DashboardPageViewModel.SubscribeForVisibilityChanges] Connection could not be resolved.");
                return;
            }

            // Make sure no duplicate subscription possible.
            conn.OnUserChanged -= OnUserOrComponentVisibilitiesChanged;
            // Removing the handlers before adding them keeps repeated resumes from attaching them
            // twice.
            conn.OnConfigurationChanged -= OnComponentsConfigurationChanged;

            IComponentsModel compModel = SimpleIoc.Default.GetInstance<IComponentsModel>();
            compModel.OnComponentsReloaded -= OnComponentsReloaded;
            // With doSubscribe false the method only removes handlers, which is how OnSuspendAsync
            // detaches.
            if (doSubscribe)
            {
                // Subscribe for visibility change updates...
                conn.OnUserChanged += OnUserOrComponentVisibilitiesChanged;

                // User rights are also updated via configuration.
                conn.OnConfigurationChanged += OnComponentsConfigurationChanged;

                // Subscribe for components being reloaded.
                compModel.OnComponentsReloaded += OnComponentsReloaded;
            }
        }

        private void OnUserOrComponentVisibilitiesChanged(string connectionId)
        {
            // Not awaited; the semaphore queues it behind any rebuild or suspend already running.
            TaskUtilities.FireAndForgetSafeAsync(ReloadComponentsAsync(), this);
        }

        private void OnComponentsReloaded()
        {
            // Same rebuild as for user changes, run when the components model reloads its
            // component list.
            TaskUtilities.FireAndForgetSafeAsync(ReloadComponentsAsync(), this);
        }

        /// <summary>
        /// Only a components change triggers a rebuild; the other reasons are ignored here.
        /// </summary>
        private void OnComponentsConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            switch (e.Reason)
            {
                case EventReason.ComponentsChanged:
                    // The connection id from the event is not used by the handler, which always
                    // rebuilds for _connectionId.
                    OnUserOrComponentVisibilitiesChanged(e.ConnectionId);
                    break;
                case EventReason.ConfigurationCodesChanged:
                case EventReason.SoftwareVersionChanged:
                case EventReason.ComponentsChanging:
                case EventReason.ComponentsChangingAborted:
                    break;
                default:
                    // Any reason not listed is logged and then thrown from the event handler, so a
                    // new reason needs its own case here.
                    Logging.Logger.Default().Fatal(
                        $"[{nameof(DashboardPageViewModel)}.{nameof(OnComponentsConfigurationChanged)}] Config change type '{e.Reason}' not implemented!");
                    throw new NotSupportedException($"Config change type '{e.Reason}' not implemented!");
            }
        }
    }
}
