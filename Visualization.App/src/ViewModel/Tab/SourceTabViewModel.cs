/*
 * Backs one source tab, which shows either a live TCP connection or an imported file. It decides
 * which sub-content menus exist and swaps sub-content view models through its
 * NavigationController, with OnNavigateAsync suspending the old one and resuming the new one.
 * Sub-content view models are created on demand and kept in a SubContentViewModelCacheManager: the
 * shown one is kept alive, and leaving it starts its expiry timer, after which
 * OnSubContentViewModelCacheExpired destroys and disposes it. For connection sources it follows
 * connection status, configuration, user and forcing events and mirrors them as entries in Badges,
 * which are changed on the UI thread under one lock. The expected order is construction,
 * OnResumeAsync, navigation, OnSuspendAsync, OnShutdownAsync and then Dispose; Dispose runs the
 * shutdown itself when a sub-content is still set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Common;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Client;
using Communication.Common.Data.Configuration;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.SystemSchema;
using Visualization.App.ViewModel.Dialog.Tab;
using Visualization.App.ViewModel.SubContent;
using Visualization.App.ViewModel.SubContent.Caching;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Configuration;
using Visualization.App.ViewModel.SubContent.Configuration.Transfer;
using Visualization.App.ViewModel.SubContent.Diagnosis;
using Visualization.App.ViewModel.SubContent.Home;
using Visualization.App.ViewModel.SubContent.InputOutput;
using Visualization.App.ViewModel.SubContent.TrendSystem;
using Visualization.App.Model.Components;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Config;
using Common.Licensing;

namespace Visualization.App.ViewModel.Tab
{
    /// <summary>
    /// The constructor passes this instance to SubContentViewModelCacheManager as its
    /// ICacheExpiredCallback, so expired cached sub-contents come back here to be torn down.
    /// </summary>
    internal sealed class SourceTabViewModel :
        BaseViewModel,
        INavigationHandler,
        IDisposable,
        ICacheExpiredCallback
    {
        /// <summary>
        /// Serializes every mutation of Badges across the connection, forcing and reloading badge
        /// updaters, so a check-then-add on one badge type cannot interleave with another update.
        /// </summary>
        private readonly object _badgesUpdateLock = new object();
        /// <summary>
        /// Set once by Dispose and never cleared; the commands and the resume and suspend methods
        /// check it and do nothing afterwards.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Pairs OnResumeAsync with OnSuspendAsync: a resume while already resumed, or a suspend
        /// while not resumed, returns without doing anything.
        /// </summary>
        private bool _isResumed;
        /// <summary>
        /// Created only for connection sources and for imported trend recordings, and null for
        /// every other source; Dispose and EnableTrendRangeManipulation reach it with
        /// null-conditional access.
        /// </summary>
        private readonly TrendSystemHandle _trendSystemHandle;
        /// <summary>
        /// Holds the sub-content view models this tab has created, keyed by their type through
        /// TryGetCachedInstanceAndDisableTimer, and calls back here when one expires.
        /// </summary>
        private readonly SubContentViewModelCacheManager _subContentViewModelCache;
        /// <summary>
        /// Static with a count of 1, so it is shared by every tab: at most one ComponentsChanged
        /// reload of the shared models runs at a time across the whole application.
        /// </summary>
        private static readonly SemaphoreSlim STATIC_CONFIG_CHANGE_SEMAPHORE = new SemaphoreSlim(1);
        
        /// <summary>
        /// Busy-mode handle entered when a components change starts. It is disposed and cleared
        /// when the change is aborted or finished, and on suspend and dispose.
        /// </summary>
        private IDisposable? _configChangeBusyModeHandle;
        
        private StatusBarViewModel? _backingFieldStatusBarViewModel;
        /// <summary>
        /// It is null between OnSuspendAsync and the next OnResumeAsync even though the type is
        /// non-nullable; the getter only silences the null check.
        /// </summary>
        public StatusBarViewModel StatusBarViewModel
        {
            get => _backingFieldStatusBarViewModel!;
            private set => SetBackingField(ref _backingFieldStatusBarViewModel, value);
        }

        /// <summary>
        /// The constructor adds the ImportedFile badge for file sources. The updaters below keep at
        /// most one ConnectionStatus, Forcing and ReloadingComponents badge each.
        /// </summary>
        public ObservableCollection<SourceTabBadgeViewModel> Badges { get; } = new();

        private string _backingFieldTabTooltipInfoSourceLocation = string.Empty;
        public string TabTooltipInfoSourceLocation
        {
            get => _backingFieldTabTooltipInfoSourceLocation;
            private set => SetBackingField(ref _backingFieldTabTooltipInfoSourceLocation, value);
        }
        
        private bool _backingFieldIsMenuBarVisible = true;
        public bool IsMenuBarVisible
        {
            get => _backingFieldIsMenuBarVisible;
            private set => SetBackingField(ref _backingFieldIsMenuBarVisible, value);
        }
        
        private bool _backingFieldDoShowDashboardMenu;
        public bool DoShowDashboardMenu
        {
            get => _backingFieldDoShowDashboardMenu;
            private set => SetBackingField(ref _backingFieldDoShowDashboardMenu, value);
        }
        
        private bool _backingFieldDoShowTrendMenu;
        public bool DoShowTrendMenu
        {
            get => _backingFieldDoShowTrendMenu;
            private set => SetBackingField(ref _backingFieldDoShowTrendMenu, value);
        }

        private bool _backingFieldDoShowComponentsMenu;
        public bool DoShowComponentsMenu
        {
            get => _backingFieldDoShowComponentsMenu;
            private set => SetBackingField(ref _backingFieldDoShowComponentsMenu, value);
        }
        
        private bool _backingFieldDoShowInputOutputDiagnosisMenu;
        public bool DoShowInputOutputDiagnosisMenu
        {
            get => _backingFieldDoShowInputOutputDiagnosisMenu;
            private set => SetBackingField(ref _backingFieldDoShowInputOutputDiagnosisMenu, value);
        }
        
        private bool _backingFieldDoShowDiagnosisMenu;
        public bool DoShowDiagnosisMenu
        {
            get => _backingFieldDoShowDiagnosisMenu;
            private set => SetBackingField(ref _backingFieldDoShowDiagnosisMenu, value);
        }
        
        private bool _backingFieldDoShowConfigurationMenu;
        public bool DoShowConfigurationMenu
        {
            get => _backingFieldDoShowConfigurationMenu;
            private set => SetBackingField(ref _backingFieldDoShowConfigurationMenu, value);
        }

        /// <summary>
        /// Counts the visible menus, one per true flag. For example, a file with trend data and
        /// error logs only gives 0+1+0+0+1+0 = 2.
        /// </summary>
        public int AvailableMenusCount => 0
                                          + (DoShowDashboardMenu ? 1 : 0)
                                          + (DoShowTrendMenu ? 1 : 0)
                                          + (DoShowComponentsMenu ? 1 : 0)
                                          + (DoShowInputOutputDiagnosisMenu ? 1 : 0)
                                          + (DoShowDiagnosisMenu ? 1 : 0)
                                          + (DoShowConfigurationMenu ? 1 : 0);

        public Model.Common.DataSources.DataSourceName TabDisplayName { get; }

        /// <summary>
        /// Prefers the source's default name and falls back to the custom name when the default is
        /// null, empty or whitespace.
        /// </summary>
        public string TabTooltipInfoOriginalName
        {
            get
            {
                string defaultName = TabDisplayName.DefaultName;
                return !string.IsNullOrWhiteSpace(defaultName) ? defaultName : TabDisplayName.CustomName;
            }
        }

        public AbstractDataSourceInfo SourceInfo { get; }

        /// <summary>
        /// Changes only through UpdateTabHost, when the tab is handed to another host.
        /// </summary>
        public int TabHostId { get; private set; }

        private TabSubContentViewModel? _backingFieldSubContentViewModel;
        /// <summary>
        /// When the value really changes to a non-null view model, the setter copies that view
        /// model's NavigationState into SubContentNavigationState. Setting null keeps the last
        /// state, which OnResumeAsync uses to bring back the same sub-content.
        /// </summary>
        public TabSubContentViewModel? SubContentViewModel
        {
            get => _backingFieldSubContentViewModel;
            private set
            {
                if (!SetBackingField(ref _backingFieldSubContentViewModel, value))
                {
                    return;
                }

                if (_backingFieldSubContentViewModel != null)
                {
                    SubContentNavigationState = _backingFieldSubContentViewModel.NavigationState;
                }
            }
        }

        private SubContentNavigationStateEnum _backingFieldTabSubContentNavigationState;
        public SubContentNavigationStateEnum SubContentNavigationState
        {
            get => _backingFieldTabSubContentNavigationState;
            private set => SetBackingField(ref _backingFieldTabSubContentNavigationState, value);
        }

        /// <summary>
        /// This property, ImportFileHeader and ConfigurationTransferViewModel are assigned only for
        /// non-connection sources and stay null for connection tabs. That is why the transfer view
        /// model is resumed and suspended with the IfNotNull helpers.
        /// </summary>
        public ImportedFileHeaderProperties ImportedFileHeaderProperties { get; }

        public bool IsImportedFile => SourceInfo.SourceType == DataSourceType.DataSourceTypeFile;

        public Model.Common.ImportExport.FileHeader ImportFileHeader { get; }
        
        public ConfigurationTransferViewModel ConfigurationTransferViewModel { get; }

        private bool _backingFieldIsFileHeaderExpanded = true;
        /// <summary>
        /// The only public setter among these flags, so the view can collapse and expand the file
        /// header itself.
        /// </summary>
        public bool IsFileHeaderExpanded
        {
            get => _backingFieldIsFileHeaderExpanded;
            set => SetBackingField(ref _backingFieldIsFileHeaderExpanded, value);
        }
        
        
        private bool _backingFieldDoShowForcingSwitch;
        /// <summary>
        /// Written only by CheckIfForcingIsAllowed, so it reflects the most recent eligibility
        /// check.
        /// </summary>
        public bool DoShowForcingSwitch
        {
            get => _backingFieldDoShowForcingSwitch;
            private set => SetBackingField(ref _backingFieldDoShowForcingSwitch, value);
        }

        private bool _backingFieldIsForcing;
        public bool IsForcing
        {
            get => _backingFieldIsForcing;
            private set => SetBackingField(ref _backingFieldIsForcing, value);
        }

        private bool _backingFieldIsReloadingComponents;
        /// <summary>
        /// Set by hand instead of through SetBackingField so that a real change also schedules the
        /// badge update. The badge update runs fire-and-forget on the UI thread, so the property
        /// change can be raised before the badge appears.
        /// </summary>
        public bool IsReloadingComponents
        {
            get => _backingFieldIsReloadingComponents;
            private set
            {
                if (value == _backingFieldIsReloadingComponents)
                {
                    return;
                }

                _backingFieldIsReloadingComponents = value;
                TaskUtilities.FireAndForgetSafeAsync(UpdateReloadingComponentsBadgeAsync(value), this);
                RaisePropertyChanged();
            }
        }

        private IAsyncCommand<SubContentNavigationStateEnum>? _backingFieldNavigateToSubContentCommand;
        /// <summary>
        /// Created lazily on first access. The command ignores a disposed tab and a target that is
        /// already shown, gets the cached or a new view model for the target, and hands it to the
        /// NavigationController, whose Handler this tab set in the constructor.
        /// </summary>
        public IAsyncCommand<SubContentNavigationStateEnum> NavigateToSubContentCommand
        {
            get
            {
                _backingFieldNavigateToSubContentCommand ??= new AsyncCommand<SubContentNavigationStateEnum>(
                    async target =>
                    {
                        if (_isDisposed)
                        {
                            return;
                        }

                        if (SubContentNavigationState == target)
                        {
                            Logger.Warn("Called NavigateToSubContentCommand with the same target again.");
                            return;
                        }

                        TabSubContentViewModel target_model =
                            await GetOrCreateSubContentViewModelAsync(target).ConfigureAwait(false);

                        await NavigationController.NavigateAsync(target_model).ConfigureAwait(true);
                    }, this);

                return _backingFieldNavigateToSubContentCommand;
            }
        }

        private IAsyncCommand? _backingFieldRenameTabCommand;
        /// <summary>
        /// Opens the rename dialog prefilled with the current name and the source type. Only an Ok
        /// result stores the new name through the data source manager; TabDisplayName itself is not
        /// reassigned here.
        /// </summary>
        public IAsyncCommand RenameTabCommand
        {
            get
            {
                _backingFieldRenameTabCommand ??= new AsyncCommand(async () =>
                    {
                        if (_isDisposed)
                        {
                            return;
                        }

                        SourceTabRenameDialogViewModel dialogVm = new(TabDisplayName.Name, SourceInfo.SourceType);
                        DialogResult dialogResult = await DialogController.ShowDialogAsync(dialogVm).ConfigureAwait(true);

                        if (dialogResult == DialogResult.Ok)
                        {
                            SimpleIoc.Default.GetInstance<IDataSourceManager>()
                                .SetSourceName(SourceInfo, dialogVm.TabName, true);
                        }
                    }, this);

                return _backingFieldRenameTabCommand;
            }
        }

        private IAsyncCommand? _backingFieldToggleOverrideSwitchCommand;
        /// <summary>
        /// Toggles forcing optimistically: IsForcing and the badge flip before the request is sent.
        /// They are flipped back when the response fails, when it reports a state other than the
        /// one requested, or when the call throws. Example: IsForcing false gives doEnableForcing
        /// true and the badge is shown; a response with Enabled false sets doReset, and the finally
        /// block removes the badge and sets IsForcing to false again.
        /// </summary>
        public IAsyncCommand ToggleOverrideSwitchCommand
        {
            get
            {
                _backingFieldToggleOverrideSwitchCommand ??= new AsyncCommand(async () =>
                    {
                        if (_isDisposed)
                        {
                            return;
                        }

                        // Forcing exists only on live connections; file tabs never get this far.
                        if (SourceInfo.SourceType != DataSourceType.TcpConnection)
                        {
                            Logger.Error("Tried to toggle forcing for a non-connection source.");
                            return;
                        }

                        bool doEnableForcing = !IsForcing;
                        bool doReset = false;

                        await UpdateForcingStatusAndBadgeAsync(doEnableForcing)
                            .ConfigureAwait(false);

                        try
                        {
                            EnableForcingResponse response = await SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                                                        .GetConnection(SourceInfo.SourceId)
                                                        .EnableForcingAsync(new EnableForcingRequest(doEnableForcing))
                                                        .ConfigureAwait(false);
                            if (!response.WasSuccessful || response.Enabled != doEnableForcing)
                            {
                                doReset = true;
                            }
                        }
                        catch (Exception)
                        {
                            // The exception is rethrown so the command still sees the failure,
                            // while the finally block reverts the optimistic state first.
                            doReset = true;
                            throw;
                        }
                        finally
                        {
                            if (doReset)
                            {
                                await UpdateForcingStatusAndBadgeAsync(!doEnableForcing)
                                    .ConfigureAwait(false);
                            }
                        }
                    }, this);

                return _backingFieldToggleOverrideSwitchCommand;
            }
        }

        /// <summary>
        /// Replaced by UpdateTabHost when the tab moves to another host; sub-contents created after
        /// that receive the new controller.
        /// </summary>
        protected IBusyController BusyController { get; private set; }

        /// <summary>
        /// One state bundle is shared by every sub-content view model this tab creates, so saved
        /// view state survives between them. Dispose clears it.
        /// </summary>
        private readonly ViewState.Data.Bundle _savedInstance = new();

        /// <summary>
        /// The base constructor has already built a NavigationController by the time this body
        /// runs.
        /// </summary>
        public SourceTabViewModel(AbstractDataSourceInfo tabSourceInfo, int tabHostId, IBusyController busyController)
            : base(SimpleIoc.Default.GetInstance<IDialogController>(), new NavigationController(), busyController)
        {
            // The controller made for the base call is disposed before throwing, because no
            // Dispose would ever reach it for an instance that fails to construct.
            if (tabSourceInfo == null)
            {
                NavigationController?.Dispose();
                throw new ArgumentNullException(nameof(tabSourceInfo), "A source tab cannot be instantiated without information about which source should be represented by this tab!");
            }

            Logger = tabSourceInfo.GetLogger();

            TabHostId = tabHostId;
            // Makes this tab the handler that the navigation controller reports navigations to.
            NavigationController.Handler = this;
            BusyController = busyController;

            SourceInfo = tabSourceInfo;

            IDataSourceManager dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            TabDisplayName = dataSourceManager.GetSourceName(tabSourceInfo);
            SetTooltipSourceLocationInfo();

            // Runs before the event registrations. For file sources it also chooses the initial
            // SubContentNavigationState that OnResumeAsync first opens.
            ConfigureMenuVisibilities();

            // Decides whether a trend system handle is created below: true for connections and for
            // imported trend recordings only.
            bool doRegisterCloseHandler;
            if (tabSourceInfo.SourceType == DataSourceType.TcpConnection)
            {
                doRegisterCloseHandler = true;

                RegisterConnectionStatusChanges();
                RegisterConfigurationChanges();
                RegisterUserPermissionChanges();
                // CheckIfForcingIsAllowed also sets DoShowForcingSwitch, so the switch is hidden
                // when this returns false.
                if (CheckIfForcingIsAllowed())
                {
                    RegisterForcingStatusChanges();
                }
            }
            else
            {
                Badges.Add(SourceTabBadgeViewModel.CreateBadge(SourceTabBadgeViewModel.BadgeType.ImportedFile));

                ImportedDataSourceInfo? fileInfo = tabSourceInfo as ImportedDataSourceInfo;
                // A source that is not an ImportedDataSourceInfo gives a null fileInfo and
                // therefore false.
                doRegisterCloseHandler = fileInfo?.DataSourceCategory == ImportedDataSourceInfo.Category.TrendRecording;

                // Falls back to an empty header of the file's category, so ImportFileHeader is set
                // for every file tab even when the source has no header.
                ImportFileHeader = fileInfo?.FileHeader ?? Model.Common.ImportExport.FileHeader.CreateEmpty(fileInfo?.DataSourceCategory);
                
                ConfigurationTransferViewModel = new ConfigurationTransferViewModel(fileInfo);
                
                ImportedFileHeaderProperties = new ImportedFileHeaderProperties(this);
            }

            // Created after the source-dependent setup, so cached view models are only produced
            // once SourceInfo and the handle state are final.
            _subContentViewModelCache = new SubContentViewModelCacheManager(this);

            if (doRegisterCloseHandler)
            {
                _trendSystemHandle = SimpleIoc.Default.GetInstance<ITrendModel>().CreateHandle(tabSourceInfo.SourceId);
            }
        }

        /// <summary>
        /// OnSuspendAsync drops the status bar and the shown sub-content, so both are rebuilt or
        /// taken from the cache here. ConfigureAwait(true) keeps the following steps on the calling
        /// context.
        /// </summary>
        public override async Task OnResumeAsync()
        {
            if (_isResumed || _isDisposed)
            {
                return;
            }

            LogOnResume(SourceInfo?.ToString());

            StatusBarViewModel ??= new StatusBarViewModel(NavigationController, BusyController, SourceInfo);
            await StatusBarViewModel.OnResumeAsync().ConfigureAwait(true);

            // Takes the sub-content for the last navigation state from the cache or creates it.
            // SubContentViewModel is null here, so the cache-timer step inside the lookup has
            // nothing to do.
            SubContentViewModel ??= await GetOrCreateSubContentViewModelAsync(SubContentNavigationState).ConfigureAwait(true);
            if (SubContentViewModel == null)
            {
                throw new NullReferenceException("Failed to create sub content view model!");
            }

            await SubContentViewModel.OnResumeAsync().ConfigureAwait(true);

            // Null for connection tabs, where this call does nothing.
            await ConfigurationTransferViewModel.OnResumeIfNotNullAsync().ConfigureAwait(true);

            // Set only after every step succeeds, so a resume that throws part-way is attempted
            // again next time.
            _isResumed = true;
        }

        /// <summary>
        /// Starts the expiry timer of the view model being left, then takes the target from the
        /// cache, which stops its timer, or creates it. Unknown targets throw ArgumentException. A
        /// new instance is cached with keep-alive and, if it has an extended lifecycle, receives
        /// OnCreateAsync before it is returned.
        /// </summary>
        private async Task<TabSubContentViewModel> GetOrCreateSubContentViewModelAsync(SubContentNavigationStateEnum target)
        {
            EnableCacheTimerForCurrentSubContentViewModel();
            bool wasCreated = false;

            TabSubContentViewModel viewModel;
            switch (target)
            {
                case SubContentNavigationStateEnum.Home:
                    if (!_subContentViewModelCache.TryGetCachedInstanceAndDisableTimer(out HomeSubContentViewModel? dashboardViewModel))
                    {
                        wasCreated = true;
                        dashboardViewModel = new HomeSubContentViewModel(SourceInfo, _savedInstance, NavigationController, BusyController);
                    }
                    viewModel = dashboardViewModel;
                    break;
                case SubContentNavigationStateEnum.TrendSystem:
                    if (!_subContentViewModelCache.TryGetCachedInstanceAndDisableTimer(out TrendSystemSubContentViewModel? trendSystemViewModel))
                    {
                        wasCreated = true;
                        // Receives this tab's trend system handle, which is null for sources that
                        // created none.
                        trendSystemViewModel = new TrendSystemSubContentViewModel(SourceInfo, _trendSystemHandle!, _savedInstance, NavigationController, BusyController);
                    }
                    viewModel = trendSystemViewModel;
                    break;
                case SubContentNavigationStateEnum.Components:
                    if (!_subContentViewModelCache.TryGetCachedInstanceAndDisableTimer(out ComponentsSubContentViewModel? componentsViewModel))
                    {
                        wasCreated = true;
                        componentsViewModel = new ComponentsSubContentViewModel(SourceInfo, _savedInstance, NavigationController, BusyController);
                    }
                    viewModel = componentsViewModel;
                    break;
                case SubContentNavigationStateEnum.InputOutputDiagnosis:
                    if (!_subContentViewModelCache.TryGetCachedInstanceAndDisableTimer(out InputOutputDiagnosisSubContentViewModel? inputOutputDiagnosisViewModel))
                    {
                        wasCreated = true;
                        inputOutputDiagnosisViewModel = new InputOutputDiagnosisSubContentViewModel(SourceInfo, _savedInstance, NavigationController, BusyController);
                    }
                    viewModel = inputOutputDiagnosisViewModel;
                    break;
                case SubContentNavigationStateEnum.Configuration:
                    if (!_subContentViewModelCache.TryGetCachedInstanceAndDisableTimer(out ConfigurationSubContentViewModel? configurationViewModel))
                    {
                        wasCreated = true;
                        configurationViewModel = new ConfigurationSubContentViewModel(SourceInfo, _savedInstance, NavigationController, BusyController);
                    }
                    viewModel = configurationViewModel;
                    break;
                case SubContentNavigationStateEnum.Diagnosis:
                    if (!_subContentViewModelCache.TryGetCachedInstanceAndDisableTimer(out DiagnosisSubContentViewModel? diagnosisViewModel))
                    {
                        wasCreated = true;
                        diagnosisViewModel = new DiagnosisSubContentViewModel(SourceInfo, _savedInstance, NavigationController, BusyController);
                    }
                    viewModel = diagnosisViewModel;
                    break;
                default:
                    throw new ArgumentException($"[{nameof(SourceTabViewModel)}] Tab navigation state {target} is not implemented.");
            }

            if (wasCreated)
            {
                // A newly created view model is cached without a timer while it is shown; leaving it
                // starts the timer (EnableCacheTimerForCurrentSubContentViewModel).
                _subContentViewModelCache.UpsertCachedInstance(viewModel, doKeepAlive: true);

                // Extended lifecycle
                if (viewModel is IExtendedLifecycleViewModel extViewModel)
                    await extViewModel.OnCreateAsync().ConfigureAwait(true);
            }
            return viewModel;
        }

        /// <summary>
        /// Re-inserts the currently shown view model without keep-alive so its expiry timer starts.
        /// Does nothing when no sub-content is shown.
        /// </summary>
        private void EnableCacheTimerForCurrentSubContentViewModel()
        {
            TabSubContentViewModel? vm = SubContentViewModel;
            if (vm == null)
            {
                return;
            }

            _subContentViewModelCache.UpsertCachedInstance(vm, doKeepAlive: false);
        }

        /// <summary>
        /// File sources show their directory. Connection sources show the connection string, and
        /// the tooltip keeps its previous value when the manager has no connection for this id.
        /// </summary>
        private void SetTooltipSourceLocationInfo()
        {
            // Set tooltip source location info
            if (SourceInfo is ImportedDataSourceInfo importedFileInfo)
            {
                TabTooltipInfoSourceLocation = importedFileInfo.Directory;
            }
            else
            {
                IBoilerConnectionsManager connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
                var connection = connectionsManager.GetConnection(SourceInfo.SourceId);
                if (connection != null)
                {
                    TabTooltipInfoSourceLocation = connection.ConnectionInfo?.ConnectionString;
                }
            }
        }

        /// <summary>
        /// Pushes the current status as an initial badge before subscribing. Removing the handler
        /// before adding it keeps one subscription when this runs again from OnPrepareClose(false).
        /// </summary>
        private void RegisterConnectionStatusChanges()
        {
            IBoilerConnectionsManager connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = connectionsManager.GetConnection(SourceInfo.SourceId);
            if (connection != null)
            {
                ConnectionStatusChangedEventArgs eventArgs = new(connection.StatusInfo.CurrentConnectionStatus, 1d);
                TaskUtilities.FireAndForgetSafeAsync(UpdateConnectionStatusBadgeAsync(eventArgs), this);

                connection.OnConnectionStatusChanged -= OnConnectionStatusChanged;
                connection.OnConnectionStatusChanged += OnConnectionStatusChanged;
            }
            else
            {
                Logger.Warn("Failed to subscribe to connection status changed event in tab header.");
            }
        }

        /// <summary>
        /// Uses the same remove-then-add pattern, so repeated registration never doubles the
        /// handler.
        /// </summary>
        private void RegisterConfigurationChanges()
        {
            IBoilerConnectionsManager connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = connectionsManager.GetConnection(SourceInfo.SourceId);
            if (connection != null)
            {
                connection.OnConfigurationChanged -= OnConnectionConfigurationChanged;
                connection.OnConfigurationChanged += OnConnectionConfigurationChanged;
            }
            else
            {
                Logger.Warn("[SourceTabViewModel.RegisterConfigurationChanges] Failed to subscribe to connection configuration changed event.");
            }
        }

        /// <summary>
        /// A user change can alter the permission level, which is why forcing eligibility is
        /// checked again in the handler.
        /// </summary>
        private void RegisterUserPermissionChanges()
        {
            IBoilerConnectionsManager connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = connectionsManager.GetConnection(SourceInfo.SourceId);
            if (connection != null)
            {
                connection.OnUserChanged -= OnConnectionUserChanged;
                connection.OnUserChanged += OnConnectionUserChanged;
            }
            else
            {
                Logger.Warn("[SourceTabViewModel.RegisterUserPermissionChanges] Failed to subscribe to connection user changed event.");
            }
        }

        /// <summary>
        /// Connection tabs always show the menu bar and every menu except input/output diagnosis,
        /// which needs a v2_8 or Simulator controller. File tabs derive each menu from the data the
        /// file contains and hide the dashboard. The cast assumes every non-connection source is an
        /// ImportedDataSourceInfo and throws InvalidCastException otherwise.
        /// </summary>
        private void ConfigureMenuVisibilities()
        {
            if (SourceInfo.SourceType == DataSourceType.TcpConnection)
            {
                IsMenuBarVisible = true;

                IBoilerConnectionsManager connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
                var connection = connectionsManager.GetConnection(SourceInfo.SourceId);
                var controllerType = connection?.ConnectionInfo?.ControllerType;

                DoShowDashboardMenu = true;
                DoShowTrendMenu = true;
                DoShowComponentsMenu = true;
                DoShowDiagnosisMenu = true;
                DoShowConfigurationMenu = true;

                DoShowInputOutputDiagnosisMenu = controllerType is Common.BoilerControllerType.v2_8 or Common.BoilerControllerType.Simulator;
                return;
            }

            var fileSourceInfo = (ImportedDataSourceInfo)SourceInfo;
            DoShowDashboardMenu = false;
            DoShowTrendMenu = fileSourceInfo.HasTrend;
            DoShowComponentsMenu = fileSourceInfo.HasComponents;
            DoShowInputOutputDiagnosisMenu = fileSourceInfo.HasComponents;
            DoShowDiagnosisMenu = fileSourceInfo.HasErrorLogs;
            // Configuration is hidden for components-only configurations, whose content is reached
            // through the components menus instead.
            DoShowConfigurationMenu = fileSourceInfo.HasConfiguration
                && fileSourceInfo.ConfigurationType is not ISystemConfiguration.ConfigurationType.ComponentsOnly;

            // Bottom "menu" with buttons to show related views
            IsMenuBarVisible = DoShowComponentsMenu || DoShowInputOutputDiagnosisMenu || AvailableMenusCount > 1;

            // Configure tab to preselect.
            if (DoShowTrendMenu)
                SubContentNavigationState = SubContentNavigationStateEnum.TrendSystem;
            else if (DoShowComponentsMenu)
                SubContentNavigationState = SubContentNavigationStateEnum.Components;
            else if (DoShowInputOutputDiagnosisMenu)
                SubContentNavigationState = SubContentNavigationStateEnum.InputOutputDiagnosis;
            else if (DoShowDiagnosisMenu)
                SubContentNavigationState = SubContentNavigationStateEnum.Diagnosis;
            else if (DoShowConfigurationMenu)
                SubContentNavigationState = SubContentNavigationStateEnum.Configuration;
        }

        /// <summary>
        /// Handles a three-step protocol: Changing enters busy mode and shows the reloading badge,
        /// Aborted undoes both, and Changed reloads the shared models on the thread pool. In the
        /// Changing case, GetResult blocks the raising thread until busy mode is entered.
        /// </summary>
        private void OnConnectionConfigurationChanged(object? sender, ConfigurationChangedEventArgs e)
        {
            switch (e.Reason)
            {
                case EventReason.ComponentsChanging:
                {
                    Logger.Info("[SourceTabViewModel.OnConnectionConfigurationChanged] Components configuration is changing.");

                    IsReloadingComponents = true;

                    // Any earlier handle is released first, so a repeated Changing event does not
                    // leave an extra busy mode open.
                    _configChangeBusyModeHandle?.Dispose();
                    _configChangeBusyModeHandle = this.BusyController.EnterBusyModeAsync().GetAwaiter().GetResult();

                    break;
                }
                case EventReason.ComponentsChangingAborted:
                {
                    Logger.Info("[SourceTabViewModel.OnConnectionConfigurationChanged] Components configuration change aborted.");

                    _configChangeBusyModeHandle?.Dispose();
                    _configChangeBusyModeHandle = null;
                    IsReloadingComponents = false;

                    break;
                }
                case EventReason.ComponentsChanged:
                {
                    Logger.Info("[SourceTabViewModel.OnConnectionConfigurationChanged] Components configuration has changed.");

                    // Runs on the thread pool so the event source is not blocked. The finally
                    // block always clears the reloading flag and the busy handle, and releases the
                    // semaphore only if it was taken.
                    TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
                    {
                        bool wasLocked = false;
                        try
                        {
                            IsReloadingComponents = true;

                            if (_configChangeBusyModeHandle == null)
                            {
                                // Busy mode from the configuration changed eventargs got lost, we should enter another one.
                                BusyHandle busyHandle = await BusyController.EnterBusyModeAsync().ConfigureAwait(false);
                                _configChangeBusyModeHandle = busyHandle;
                            }

                            // Taken after busy mode is entered, so the tab already shows as busy
                            // while it waits for another tab's reload to finish.
                            await STATIC_CONFIG_CHANGE_SEMAPHORE.WaitAsync().ConfigureAwait(false);
                            wasLocked = true;

                            await NotifyModelsControllerConfigurationChangedAsync(e).ConfigureAwait(false);
                        }
                        finally
                        {
                            IsReloadingComponents = false;
                            _configChangeBusyModeHandle?.Dispose();
                            _configChangeBusyModeHandle = null;

                            if (wasLocked)
                            {
                                STATIC_CONFIG_CHANGE_SEMAPHORE.Release();
                            }
                        }
                    }), this);

                    break;
                }
                default:
                    // Any other reason is only logged and changes no state.
                    Logger.Error($"[{nameof(SourceTabViewModel)}.{nameof(OnConnectionConfigurationChanged)}] Event not handled: {e.Reason}");
                    break;
            }
        }

        /// <summary>
        /// Recomputes forcing eligibility, which updates the switch visibility. A user who is now
        /// allowed gets the forcing subscription and the current forcing state.
        /// </summary>
        private void OnConnectionUserChanged(string connId)
        {
            if (CheckIfForcingIsAllowed())
            {
                RegisterForcingStatusChanges();
            }
        }

        /// <summary>
        /// Static, and notifies only models the container has already created, so none is
        /// instantiated just to receive the event. The components and schema models are called
        /// synchronously; the trend model is awaited last. Other reasons return at once.
        /// </summary>
        private static async Task NotifyModelsControllerConfigurationChangedAsync(ConfigurationChangedEventArgs e)
        {
            if (e.Reason != EventReason.ComponentsChanged)
            {
                return;
            }

            SimpleIoc ioc = SimpleIoc.Default;
            if (ioc.ContainsCreated<IComponentsModel>())
            {
                ioc.GetInstance<IComponentsModel>().OnControllerConfigurationChanged(e);
            }

            if (ioc.ContainsCreated<ISystemSchemaModel>())
            {
                ioc.GetInstance<ISystemSchemaModel>().OnControllerConfigurationChanged(e);
            }

            if (ioc.ContainsCreated<ITrendModel>())
            {
                await ioc.GetInstance<ITrendModel>().OnControllerConfigurationChangedAsync(e).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Allowed only when a connection exists, it supports IOForcing, its permission is at least
        /// ForceValues, and the license has IsForceIOs. The license is queried only if the
        /// connection checks pass. The result also sets DoShowForcingSwitch.
        /// </summary>
        private bool CheckIfForcingIsAllowed()
        {
            bool shouldRegister = true;

            IBoilerConnectionsManager connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = connectionsManager.GetConnection(SourceInfo.SourceId);
            if (connection != null)
            {
                if (!connection.IsFeatureSupported(Communication.Common.Api.IBoilerApi.ApiFeature.IOForcing))
                {
                    shouldRegister = false;
                }
                else if (connection.StatusInfo.CurrentPermission < Communication.Common.Api.Requests.Permission.ForceValues)
                {
                    shouldRegister = false;
                }
            }
            else
            {
                shouldRegister = false;
            }

            if (shouldRegister)
            {
                ILicensedFeaturesHandler h = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
                shouldRegister = h.IsForceIOs;
            }

            DoShowForcingSwitch = shouldRegister;

            return shouldRegister;
        }

        /// <summary>
        /// Copies the connection's current forcing state into IsForcing and the badge, then
        /// subscribes once to later changes. A connection without the IOForcing feature is skipped
        /// silently.
        /// </summary>
        private void RegisterForcingStatusChanges()
        {
            IBoilerConnectionsManager connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = connectionsManager.GetConnection(SourceInfo.SourceId);
            if (connection != null)
            {
                if (!connection.IsFeatureSupported(Communication.Common.Api.IBoilerApi.ApiFeature.IOForcing))
                {
                    return;
                }

                IsForcing = connection.StatusInfo.IsForcingEnabled;
                TaskUtilities.FireAndForgetSafeAsync(UpdateForcingStatusAndBadgeAsync(IsForcing), this);

                connection.OnForcingEnabledChanged -= OnForcingStatusChanged;
                connection.OnForcingEnabledChanged += OnForcingStatusChanged;
            }
            else
            {
                Logger.Warn("Failed to subscribe to forcing status changed event in tab header.");
            }
        }

        /// <summary>
        /// Releases busy mode, suspends and drops the status bar, suspends the transfer view model,
        /// then suspends the shown sub-content, starts its cache timer and clears the reference.
        /// SubContentNavigationState is kept, so the next resume returns to the same view.
        /// </summary>
        public override async Task OnSuspendAsync()
        {
            if (!_isResumed || _isDisposed)
            {
                return;
            }

            LogOnSuspend(SourceInfo?.ToString());
            
            _configChangeBusyModeHandle?.Dispose();
            _configChangeBusyModeHandle = null;

            await StatusBarViewModel.OnSuspendIfNotNullAsync().ConfigureAwait(false);
            StatusBarViewModel = null;

            await ConfigurationTransferViewModel.OnSuspendIfNotNullAsync().ConfigureAwait(false);
            
            if (SubContentViewModel == null)
            {
                Logger.Warn($"[{nameof(SourceTabViewModel)}.{nameof(OnSuspendAsync)}] Sub-content was null.");
                return;
            }
            else
            {
                await SubContentViewModel.OnSuspendIfNotNullAsync().ConfigureAwait(false);
                EnableCacheTimerForCurrentSubContentViewModel();
                SubContentViewModel = null;
            }

            _isResumed = false;
        }

        /// <summary>
        /// The whole swap runs inside one busy mode on the thread pool. Any destination other than
        /// a TabSubContentViewModel throws. The old view model is suspended before the new one
        /// resumes. The old one is not disposed here; its cache timer was already started when the
        /// target was looked up.
        /// </summary>
        public async Task OnNavigateAsync(INavigationState destination)
        {
            const string METHOD = nameof(OnNavigateAsync);
            using IDisposable _ = await BusyController.EnterBusyModeAsync().ConfigureAwait(true);

            await Task.Run(async () =>
            {
                if (destination is not TabSubContentViewModel newSubContent)
                {
                    throw new ArgumentException($"[{nameof(SourceTabViewModel)}.{METHOD}] Unexpected navigation target of type {destination?.GetType().Name}", nameof(destination));
                }

                // Suspend current view model
                if (SubContentViewModel != null)
                {
                    await SubContentViewModel.OnSuspendAsync().ConfigureAwait(false);
                }

                // Set the new sub content view model and resume it.
                SubContentViewModel = newSubContent;
                if (SubContentViewModel != null)
                {
                    await SubContentViewModel.OnResumeAsync().ConfigureAwait(false);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>This function shall be called prior to have this instance destroyed via <see cref="Dispose()"/>, but this may be skipped in exceptional cases such as application quit etc.</summary>
        /// <returns>Shutdown result; 0 for success, anything else for failure.</returns>
        public async Task<int?> OnShutdownAsync()
        {
            Logger.Debug($"[{nameof(SourceTabViewModel)}.{nameof(OnShutdownAsync)}] {SourceInfo}");

            // Suspends, destroys and disposes the shown sub-content and clears the reference. The
            // result is 0 when the suspend task completed successfully and 1 otherwise; it is 0
            // when nothing is shown. Cached view models are left to Dispose.
            if (SubContentViewModel != null)
            {
                var onSuspendTask = SubContentViewModel.OnSuspendAsync();
                await onSuspendTask.ConfigureAwait(true);

                if (SubContentViewModel is IExtendedLifecycleViewModel lifecycleViewModel)
                {
                    await lifecycleViewModel.OnDestroyAsync().ConfigureAwait(false);
                }

                (SubContentViewModel as IDisposable)?.Dispose();
                SubContentViewModel = null;

                if (!onSuspendTask.IsCompletedSuccessfully)
                {
                    Logger.Warn($"[{nameof(SourceTabViewModel)}.{nameof(OnShutdownAsync)}] {SourceInfo}; Shutdown did not complete successfully.");
                }

                return onSuspendTask.IsCompletedSuccessfully ? 0 : 1;
            }

            return 0;
        }

        /// <summary>
        /// Idempotent. If a sub-content is still shown, shutdown runs fire-and-forget and the
        /// navigation controller is disposed only after it ends, whatever the outcome. Then the
        /// cache, the saved bundle and the trend handle are released, and the status and forcing
        /// handlers are removed. The configuration and user handlers are removed only by
        /// OnPrepareClose(true).
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;

            Logger.Debug($"[{nameof(SourceTabViewModel)}.{nameof(Dispose)}] {SourceInfo}");

            _configChangeBusyModeHandle?.Dispose();
            _configChangeBusyModeHandle = null;

            if (SubContentViewModel != null)
            {
                Logger.Warn($"[{nameof(SourceTabViewModel)}.{nameof(Dispose)}] OnShutdownAsync should be called before to suspend all view models of this tab.");
                TaskUtilities.FireAndForgetSafeAsync(OnShutdownAsync().ContinueWith(_ => NavigationController.Dispose(), TaskScheduler.Current), this);
            }
            else
            {
                NavigationController.Dispose();
            }

            _subContentViewModelCache?.Dispose();
            _savedInstance?.Clear();
            _trendSystemHandle?.Dispose();

            // Unsubscribe connection events if connection status was registered.
            if (SourceInfo.SourceType == DataSourceType.TcpConnection)
            {
                IBoilerConnectionsManager connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
                var connection = connectionsManager.GetConnection(SourceInfo.SourceId);
                if (connection != null)
                {
                    connection.OnConnectionStatusChanged -= OnConnectionStatusChanged;
                    connection.OnForcingEnabledChanged -= OnForcingStatusChanged;
                }
            }
        }

        /// <summary>
        /// View models with an extended lifecycle get OnDestroyAsync on the thread pool and are
        /// disposed afterwards. Others are disposed synchronously.
        /// </summary>
        public void OnSubContentViewModelCacheExpired(TabSubContentViewModel expiredViewModel)
        {
            if (expiredViewModel is IExtendedLifecycleViewModel extLifecycleViewModel)
            {
                TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
                {
                    await extLifecycleViewModel.OnDestroyAsync().ConfigureAwait(false);
                    (expiredViewModel as IDisposable)?.Dispose();
                }), this);
            }
            else
            {
                (expiredViewModel as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Sub-content view models created after this call receive the new busy controller, because
        /// creation reads the BusyController property.
        /// </summary>
        public void UpdateTabHost(IBusyController newBusyController, int tabHostId)
        {
            BusyController = newBusyController ?? throw new ArgumentNullException(nameof(newBusyController), "Tried to set busy controller to null!");
            TabHostId = tabHostId;
        }

        /// <summary>
        /// Closing removes all four connection handlers. A cancelled close (false) repeats the
        /// constructor's registrations, which the remove-then-add pattern keeps free of duplicates.
        /// File tabs are unaffected.
        /// </summary>
        public void OnPrepareClose(bool isClosing)
        {
            if (SourceInfo.SourceType == DataSourceType.TcpConnection)
            {
                if (isClosing)
                {
                    IBoilerConnectionsManager connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
                    var connection = connectionsManager.GetConnection(SourceInfo.SourceId);
                    if (connection != null)
                    {
                        connection.OnConnectionStatusChanged -= OnConnectionStatusChanged;
                        connection.OnForcingEnabledChanged -= OnForcingStatusChanged;
                        connection.OnConfigurationChanged -= OnConnectionConfigurationChanged;
                        connection.OnUserChanged -= OnConnectionUserChanged;
                    }
                }
                else
                {
                    RegisterConnectionStatusChanges();
                    RegisterConfigurationChanges();
                    RegisterUserPermissionChanges();
                    if (CheckIfForcingIsAllowed())
                    {
                        RegisterForcingStatusChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the tab has no trend handle or the handle has no horizontal range
        /// configuration.
        /// </summary>
        public void EnableTrendRangeManipulation(bool doEnable)
        {
            HorizontalRangeConfig? rangeConfig = _trendSystemHandle?.ConfigurationModel?.HorizontalRangeConfig;
            rangeConfig?.EnableRangeOverride(doEnable);
        }

        /// <summary>
        /// The connection can raise this on any thread; the badge change is dispatched to the UI
        /// thread and not awaited.
        /// </summary>
        private void OnConnectionStatusChanged(object? sender, ConnectionStatusChangedEventArgs e)
        {
            TaskUtilities.FireAndForgetSafeAsync(UpdateConnectionStatusBadgeAsync(e), this);
        }

        private void OnForcingStatusChanged(object? sender, ForcingEnabledChangedEventArgs e)
        {
            TaskUtilities.FireAndForgetSafeAsync(UpdateForcingStatusAndBadgeAsync(e.IsEnabled), this);
        }

        /// <summary>
        /// The decision is computed from the event arguments before dispatching, so the queued UI
        /// work does not depend on later events.
        /// </summary>
        private Task UpdateConnectionStatusBadgeAsync(ConnectionStatusChangedEventArgs e)
        {
            // Connecting, disconnected and unstable connections show the connection badge, orange
            // for an unstable one and red otherwise; a stable connection removes it.
            bool doAddOrUpdate = e.Status == ConnectionStatus.Connecting
                                 || e.Status == ConnectionStatus.Disconnected
                                 || e.Status == ConnectionStatus.ConnectedUnstable;
            bool isWarning = e.Status == ConnectionStatus.ConnectedUnstable;

            return ExecuteOnUiThreadAsync(() =>
            {
                lock (_badgesUpdateLock)
                {
                    if (doAddOrUpdate)
                    {
                        const string ERROR_RED = "AlarmRed";
                        const string WARNING_ORANGE = "ErrorOrange";

                        string tintBrushKey = isWarning ? WARNING_ORANGE : ERROR_RED;
                        // An existing badge is reused and only its tint changes. Example:
                        // Disconnected adds a red badge, ConnectedUnstable then retints the same
                        // badge orange, and a stable connection removes it.
                        SourceTabBadgeViewModel? vm1 = Badges.FirstOrDefault(x => x.Type == SourceTabBadgeViewModel.BadgeType.ConnectionStatus);
                        bool doAdd = false;
                        if (vm1 == null)
                        {
                            vm1 = SourceTabBadgeViewModel.CreateBadge(SourceTabBadgeViewModel.BadgeType.ConnectionStatus);
                            doAdd = true;
                        }

                        vm1.TintBrushKey = tintBrushKey;

                        if (doAdd)
                        {
                            Badges.Add(vm1);
                        }
                    }
                    else
                    {
                        // Matches are copied with ToList before removal, because removing from an
                        // ObservableCollection while it is being enumerated would throw.
                        foreach (SourceTabBadgeViewModel badgeViewModel in Badges.Where(x => x.Type == SourceTabBadgeViewModel.BadgeType.ConnectionStatus).ToList())
                        {
                            Badges.Remove(badgeViewModel);
                        }
                    }
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Updates IsForcing on the UI thread and then adds or removes the badge. Adding is skipped
        /// when a forcing badge already exists, so repeated true events keep one badge.
        /// </summary>
        private Task UpdateForcingStatusAndBadgeAsync(bool doShowBadge)
        {
            return ExecuteOnUiThreadAsync(() =>
            {
                IsForcing = doShowBadge;

                lock (_badgesUpdateLock)
                {
                    if (doShowBadge)
                    {
                        SourceTabBadgeViewModel? forcingBadge = Badges.FirstOrDefault(x => x.Type == SourceTabBadgeViewModel.BadgeType.Forcing);
                        if (forcingBadge != null)
                        {
                            return;
                        }

                        forcingBadge = SourceTabBadgeViewModel.CreateBadge(SourceTabBadgeViewModel.BadgeType.Forcing);
                        Badges.Add(forcingBadge);
                    }
                    else
                    {
                        foreach (SourceTabBadgeViewModel badgeViewModel in Badges.Where(x => x.Type == SourceTabBadgeViewModel.BadgeType.Forcing).ToList())
                        {
                            Badges.Remove(badgeViewModel);
                        }
                    }
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Follows the same add-once or remove-all pattern as the forcing badge. It does not set
        /// IsReloadingComponents, because that property's setter is what calls it.
        /// </summary>
        private Task UpdateReloadingComponentsBadgeAsync(bool doShowBadge)
        {
            return ExecuteOnUiThreadAsync(() =>
            {
                lock (_badgesUpdateLock)
                {
                    if (doShowBadge)
                    {
                        SourceTabBadgeViewModel? componentsReloadingBadge = Badges.FirstOrDefault(x => x.Type == SourceTabBadgeViewModel.BadgeType.ReloadingComponents);
                        if (componentsReloadingBadge != null)
                        {
                            return;
                        }

                        componentsReloadingBadge = SourceTabBadgeViewModel.CreateBadge(SourceTabBadgeViewModel.BadgeType.ReloadingComponents);
                        Badges.Add(componentsReloadingBadge);
                    }
                    else
                    {
                        foreach (SourceTabBadgeViewModel badgeViewModel in Badges.Where(x => x.Type == SourceTabBadgeViewModel.BadgeType.ReloadingComponents).ToList())
                        {
                            Badges.Remove(badgeViewModel);
                        }
                    }
                }
            }, DispatcherPriority.Normal);
        }
    }
}
