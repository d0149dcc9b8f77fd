/*
 * Builds and maintains the list of counter rows on a diagnosis tab for one boiler connection. The
 * list is rebuilt whenever it is marked dirty: on resume, or immediately when components are
 * reloaded, the user changes, or the components change while the tab is resumed. A rebuild drops
 * the data-service subscription, replaces CounterValues, and then re-registers this object as a
 * value observer for the new value ids. Incoming values and disconnects are passed to every row
 * under a lock that is also shared with WPF collection synchronization. OnCreateAsync wires the
 * change events and OnDestroyAsync unwires them and unregisters the observer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using ZENROVEX.MVVM.Navigation;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Common.Values.Service;
using Communication.Connection;
using Communication.Manager;
using ZENROVEX.MVVM.Command;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Components;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Parameter;
using Visualization.App.ViewModel.Helper;
using Visualization.App.ViewModel.Operation.Parts;
using Visualization.App.ViewModel.ViewState.Data;
using BoilerControllerType = global::Common.BoilerControllerType;


namespace Visualization.App.ViewModel.SubContent.Diagnosis.Counters
{
    /// <summary>
    /// [ViewModel] for the counters sub content view.
    /// Creates for the required counter values a <see cref="CounterValueViewModel"/>
    /// which are stored in a list.
    /// </summary>
    internal class CountersSubContentViewModel :
        TabSubContentViewModel,
        IValueObserver,
        IExtendedLifecycleViewModel
    {
        private readonly IBoilerConnection _connection;
        /// <summary>
        /// True between resume and suspend. Change events start a refresh only while it is set;
        /// otherwise they just mark the list dirty.
        /// </summary>
        private bool _isResuming;
        private bool _backingFieldIsOverwritingSupported;

        private bool _isLoading;

        /// <summary>
        /// Starts true so the first resume builds the list. It is cleared when a refresh begins and
        /// set again by component changes or a failed refresh.
        /// </summary>
        private bool _isDirty = true;

        public RangedObservableCollection<CounterValueViewModel> CounterValues { get; } = new RangedObservableCollection<CounterValueViewModel>();

        /// <summary>
        /// Guards CounterValues. The same object is handed to WPF through
        /// EnableCollectionSynchronization, so bindings take this lock when the collection changes
        /// on a background thread.
        /// </summary>
        private readonly object _counterValuesEntriesLock = new object();

        public CountersSubContentViewModel(
            AbstractDataSourceInfo tabSourceInfo,
            Bundle savedInstanceBundle,
            INavigationController navigationController,
            IBusyController busyController)
            : base(
                tabSourceInfo,
                savedInstanceBundle,
                navigationController,
                busyController)
        {
            // The tab's SourceId selects the connection; if none is found, a fatal error is logged
            // and the constructor throws.
            var manager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            _connection = manager.GetConnection(tabSourceInfo.SourceId);
            if (_connection == null)
            {
                Logger.Fatal($"[{nameof(CountersSubContentViewModel)}.ctor] Connection was null!");
                throw new ArgumentException("Could not resolve connection for the given ID!", nameof(tabSourceInfo));
            }

            var controllerType = _connection.ConnectionInfo.ControllerType;
            // Overwriting is off only for Bc4000 controllers, which matches CounterValueViewModel
            // treating Bc4000 values as never editable.
            IsOverwritingSupported = controllerType != BoilerControllerType.Bc4000;
        }

        public bool IsOverwritingSupported
        {
            get => _backingFieldIsOverwritingSupported;
            private set
            {
                if (_backingFieldIsOverwritingSupported == value)
                {
                    return;
                }

                _backingFieldIsOverwritingSupported = value;
                RaisePropertyChanged(nameof(IsOverwritingSupported));
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value)
                {
                    return;
                }
                _isLoading = value;
                RaisePropertyChanged(nameof(IsLoading));
            }
        }

        /// <inheritdoc />
        protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            // Set before the refresh starts, so change events that arrive from now on run their
            // own refresh instead of only marking the list dirty.
            _isResuming = true;

            LogOnResume();

            if (_isDirty)
            {
                // The refresh is not awaited, so resume returns at once and the list fills later
                // while IsLoading reports progress. A clean list is kept as it is.
                TaskUtilities.FireAndForgetSafeAsync(RefreshCounterValuesListAsync(), this);
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        protected override Task OnSuspendAsync(Bundle saveInstance)
        {
            // After this, change events only mark the list dirty, and the next resume rebuilds it.
            _isResuming = false;

            LogOnSuspend();

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Diagnosis;

        /// <inheritdoc />
        public Task OnCreateAsync()
        {
            // Mutli-thread sync
            ExecuteOnUiThread(
                () =>
                {
                    // Registered through the UI thread.
                    BindingOperations.EnableCollectionSynchronization(CounterValues, _counterValuesEntriesLock);
                }, 
                priority: DispatcherPriority.Normal);

            // The connection is looked up again by SourceId. If it is missing, that is only
            // logged, and the user and configuration handlers are not attached.
            var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
            if (connection == null)
            {
                Logger.Warn($"[{nameof(CountersSubContentViewModel)}.{nameof(OnCreateAsync)}] Connection was null.");
            }
            else
            {
                connection.OnUserChanged += OnUserOrComponentVisibilitiesChanged;
                connection.OnConfigurationChanged += OnComponentsConfigurationChanged;
            }

            // The reload handler is attached whether or not a connection was found.
            SimpleIoc.Default.GetInstance<IComponentsModel>().OnComponentsReloaded += OnComponentsReloaded;

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task OnDestroyAsync()
        {
            var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
            if (connection == null)
            {
                Logger.Warn($"[{nameof(CountersSubContentViewModel)}.{nameof(OnDestroyAsync)}] Connection was null.");
            }
            else
            {
                connection.OnUserChanged -= OnUserOrComponentVisibilitiesChanged;
                connection.OnConfigurationChanged -= OnComponentsConfigurationChanged;
            }

            SimpleIoc.Default.GetInstance<IComponentsModel>().OnComponentsReloaded -= OnComponentsReloaded;
            // Stops value notifications reaching this view model.
            _connection.DataService.UnregisterObserver(this);

            return Task.CompletedTask;
        }

        private void OnUserOrComponentVisibilitiesChanged(string connectionId)
        {
            Logger.Debug($"[{nameof(CountersSubContentViewModel)}.{nameof(OnUserOrComponentVisibilitiesChanged)}]");
            // A user change and a component change are handled the same way: the list is marked
            // dirty and refreshed if the tab is resumed.
            OnComponentsReloaded();
        }

        private void OnComponentsReloaded()
        {
            Logger.Debug($"[{nameof(CountersSubContentViewModel)}.{nameof(OnComponentsReloaded)}]");
            _isDirty = true;
            if (_isResuming)
            {
                TaskUtilities.FireAndForgetSafeAsync(RefreshCounterValuesListAsync(), this);
            }
        }

        /// <summary>
        /// Only ComponentsChanged triggers a rebuild, and the four other listed reasons are
        /// ignored. Any other reason logs a fatal error and throws NotSupportedException out of the
        /// event handler.
        /// </summary>
        private void OnComponentsConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            switch (e.Reason)
            {
                case EventReason.ComponentsChanged:
                    OnUserOrComponentVisibilitiesChanged(e.ConnectionId);
                    break;

                case EventReason.ConfigurationCodesChanged:
                case EventReason.SoftwareVersionChanged:
                case EventReason.ComponentsChanging:
                case EventReason.ComponentsChangingAborted:
                    break;

                default:
                    Logger.Fatal($"[{nameof(CountersSubContentViewModel)}.{nameof(OnComponentsConfigurationChanged)}] Config change type '{e.Reason}' not implemented!");
                    throw new NotSupportedException($"Config change type '{e.Reason}' not implemented!");
            }
        }

        /// <summary>
        /// _isDirty is cleared first so that a change arriving during the rebuild marks the list
        /// dirty again. The observer is unregistered before the new rows exist, so no updates reach
        /// the old rows during the swap. The new rows start without values and receive them only
        /// after the subscription below. On failure the list is marked dirty and the exception is
        /// rethrown to the fire-and-forget wrapper. IsLoading is reset in every case.
        /// </summary>
        private async Task RefreshCounterValuesListAsync()
        {
            try
            {
                _isDirty = false;
                IsLoading = true;

                _connection.DataService.UnregisterObserver(this);
                var viewModels = await GetVisibleCounterValueViewModelsAsync().ConfigureAwait(false);
                lock (_counterValuesEntriesLock)
                {
                    // The replacement happens under the lock so that OnValuesReceived and
                    // OnConnectionStatusChanged never iterate a half-replaced list.
                    CounterValues.ReplaceRange(viewModels);
                }

                // These are the ids of the rows just installed; they are subscribed only after
                // this object is registered as an observer.
                var valueIds = viewModels.Select(x => x.ValueInfo.ValueDescriptor.Id).ToList();
                
                _connection.DataService.Register(this, IValueDataService.NotifyMode.OnUpdate);
                _connection.DataService.UpdateSubscriptionAdd(this, valueIds);
            }
            catch (Exception)
            {
                _isDirty = true;
                throw;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Collects descriptors from every visible component. The traversal callback returns false
        /// only for a parameter class that is not visible, and true for every other entry. A
        /// Counter or DynCounter entry is kept only if it is itself visible. Duplicates are then
        /// removed by Id, keeping the first occurrence, so a counter listed by two components
        /// yields one row. Each row is built with the connection's cache key and null as the third
        /// ValueAndDescriptor argument.
        /// </summary>
        private async Task<IReadOnlyList<CounterValueViewModel>> GetVisibleCounterValueViewModelsAsync()
        {
            // get components for visible counters,
            var components = await SimpleIoc.Default
                .GetInstance<IComponentsModel>()
                .GetComponentsAsync(_connection.ConnectionInfo.ConnectionId, true, false)
                .ConfigureAwait(false);

            var counterValueDescriptors = new List<IValueDescriptor>();
            foreach (var counter in components)
            {
                // filter for counters the user is allowed to see
                if (_connection.IsValueVisible(counter))
                {
                    // Select all counters recursive in children
                    counter.Values.Traverse((valueDesc, _) =>
                    {
                        if (valueDesc.ValueCategory == ValueCategory.ParameterClass)
                        {
                            return _connection.IsValueVisible(valueDesc);

                        }
                        if (valueDesc.ValueCategory == ValueCategory.Counter ||
                            valueDesc.ValueCategory == ValueCategory.DynCounter)
                        {
                            if (_connection.IsValueVisible(valueDesc))
                            {
                                counterValueDescriptors.Add(valueDesc);
                            }
                        }
                        
                        return true;
                    });

                }
            }

            var cacheKey = _connection.CacheKey;
            var result = counterValueDescriptors
                .DistinctBy(x => x.Id)
                .Select(x => new CounterValueViewModel(new ValueAndDescriptor(x, cacheKey, null)))
                .ToList();
            return (IReadOnlyList<CounterValueViewModel>)result;
        }

        /// <summary>
        /// Every row receives the whole update list and picks out its own values through
        /// ValueInfo.UpdateValue. Exceptions are logged and not rethrown, so a failing update batch
        /// stops only the rows not yet reached.
        /// </summary>
        public void OnValuesReceived(object sender, ValueChangedEventArgs args)
        {
            try
            {
                lock (_counterValuesEntriesLock)
                {
                    // use for loop instead of foreach so the property changed events
                    // can add/Rangeremove data entries to the collection without
                    // breaking it
                    for (var i = 0; i < CounterValues.Count; i++)
                    {
                        CounterValues[i].UpdateValue(args.ValueUpdates);
                    }

                }
            }
            catch (Exception e)
            {
                Logger.Error("An error occurred while updating the counter values.", e);
            }
        }

        /// <summary>
        /// Only a Disconnected status whose connection id matches this tab's SourceId (ordinal
        /// comparison) resets the rows; other statuses and other connections are ignored. The reset
        /// runs under the list lock, and each row with a value resets it and notifies its bindings.
        /// </summary>
        public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
            if (args.Status != ConnectionStatus.Disconnected
                || args.ConnectionId == null
                || !args.ConnectionId.Equals(TabSourceInfo.SourceId, StringComparison.Ordinal))
            {
                return;
            }

            lock (_counterValuesEntriesLock)
            {
                // Set all values to their default values and notify the UI.
                foreach (var counter in CounterValues)
                {
                    counter.ResetValue();
                }
            }
        }
    }
}
