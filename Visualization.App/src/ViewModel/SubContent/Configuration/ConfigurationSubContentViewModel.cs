using System;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.ViewModel.Command;
using Visualization.App.ViewModel.SubContent.Configuration.ConfigurationFile;
using Visualization.App.ViewModel.SubContent.Configuration.FactoryReset;
using Visualization.App.ViewModel.SubContent.Configuration.OpcServer;
using Visualization.App.ViewModel.SubContent.Configuration.OperatorData;
using Visualization.App.ViewModel.SubContent.Configuration.Transfer;
using Visualization.App.ViewModel.ViewState.Data;
using Visualization.App.ViewModel.ViewState.Id;
using ZENROVEX.MVVM;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Common;
using Common.Extension;
using Common.Licensing;
using Common.Util;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Logging;

namespace Visualization.App.ViewModel.SubContent.Configuration
{
    /// <summary>
    /// ViewModel for the base configuration sub-content, which provides access to various configuration tools like the
    /// config-file tool or a factory-reset feature (depending on the user ode). Each of those tools are accessible
    /// through a navigation-menu inside this sub-content.
    /// </summary>
    /// <inheritdoc cref="TabSubContentViewModel"/>
    /// <inheritdoc cref="IExtendedLifecycleViewModel"/>
    /// <inheritdoc cref="System.IDisposable"/>
    internal class ConfigurationSubContentViewModel : TabSubContentViewModel, IExtendedLifecycleViewModel,
                                                      System.IDisposable
    {
        /// <summary>
        /// Identifier of bundle data.
        /// </summary>
        private const string BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED = "KEY_SHARED_IS_SIDE_MENU_OPEN";

        private readonly Bundle _savedInstanceBundle;
        private bool _isDisposed;

        private AbstractConfigurationSubContentViewModel? _configurationFileViewModel;
        private OperatorDataSubContentViewModel? _operatorDataViewModel;
        private FactoryResetSubContentViewModel? _factoryResetViewModel;
        private OpcSettingsSubContentViewModel? _opcSettingsViewModel;

        /// <summary>
        /// Backing field for <see cref="SelectedSubMenuViewModel"/>.
        /// </summary>
        private BaseViewModel? _backingFieldSelectedSubMenuViewModel;
        /// <summary>
        /// Backing field for <see cref="DoShowConfigurationFileMenu"/>.
        /// </summary>
        private bool _backingFieldDoShowConfigurationFileMenu;
        /// <summary>
        /// Backing field for <see cref="DoShowOperatorDataMenu"/>.
        /// </summary>
        private bool _backingFieldDoShowOperatorDataMenu;
        /// <summary>
        /// Backing field for <see cref="DoShowFactoryResetMenu"/>.
        /// </summary>
        private bool _backingFieldDoShowFactoryResetMenu;
        /// <summary>
        /// Backing field for <see cref="DoShowOpcSettingsMenu"/>.
        /// </summary>
        private bool _backingFieldDoShowOpcSettingsMenu;
        /// <summary>
        /// Backing field for <see cref="CurrentNavigationState"/>.
        /// </summary>
        private ConfigurationSubContentNavigationState _backingFieldCurrentNavigationState;
        /// <summary>
        /// Backing field for <see cref="BoilerControllerType"/>.
        /// </summary>
        private BoilerControllerType _boilerControllerType;
        /// <summary>
        /// Command for <see cref="SetSidebarVisibilityCommand"/>.
        /// </summary>
        private IAsyncCommand<bool>? _setSidebarVisibilityCommand;
        /// <summary>
        /// Command for <see cref="NavigateToSubMenuCommand"/>.
        /// </summary>
        private IAsyncCommand<ConfigurationSubContentNavigationState>? _backingFieldNavigateToSubMenuCommand;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationSubContentViewModel"/> class using the specified
        /// parameters. </summary>
        /// <param name="tabSourceInfo"><inheritdoc cref="TabSubContentViewModel(AbstractDataSourceInfo, Bundle?,
        /// INavigationController, IBusyController)" path="/param[@name='tabSourceInfo']"/></param>
        /// <param name="savedInstance"><inheritdoc cref="TabSubContentViewModel(AbstractDataSourceInfo, Bundle?,
        /// INavigationController, IBusyController)" path="/param[@name='savedInstance']"/></param>
        /// <param name="navigationController"><inheritdoc cref="TabSubContentViewModel(AbstractDataSourceInfo,
        /// Bundle?, INavigationController, IBusyController)" path="/param[@name='navigationController']"/></param>
        /// <param name="busyController"><inheritdoc cref="TabSubContentViewModel(AbstractDataSourceInfo, Bundle?,
        /// INavigationController, IBusyController)" path="/param[@name='busyController']"/></param>
        /// <inheritdoc cref="TabSubContentViewModel(AbstractDataSourceInfo, Bundle?, INavigationController,
        /// IBusyController)" path="/exception"/>
        public ConfigurationSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle? savedInstance,
                                                INavigationController? navigationController,
                                                IBusyController? busyController) : base(tabSourceInfo, savedInstance,
                                                                                        navigationController,
                                                                                        busyController)
        {
            _savedInstanceBundle = savedInstance;

            // IsImport is fixed at construction. It also decides the default sidebar visibility
            // and which menus the availability checks allow.
            IsImport = tabSourceInfo.SourceType == DataSourceType.Imported;

            if (!IsImport)
            {
                // For a live connection, the connection is expected to exist while this tab is
                // built; the null-forgiving operator makes a missing connection throw here.
                // Imports skip this and keep the default controller type.
                BoilerControllerType = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                                                .GetConnection(TabSourceInfo.SourceId)!.ConnectionInfo.ControllerType;
            }
        }

        /// <summary>
        /// The <see cref="BaseViewModel"/> of the sub menu that is currently open.
        /// </summary>
        public BaseViewModel? SelectedSubMenuViewModel
        {
            get => _backingFieldSelectedSubMenuViewModel;
            private set => SetBackingField(ref _backingFieldSelectedSubMenuViewModel, value);
        }

        /// <summary>
        /// This flag indicates whether this configuration sub-content was handling an import from a file. If so, the
        /// set of visible sub menus is different from a usual user-mode-dependent filtering.
        /// </summary>
        public bool IsImport { get; }

        /// <summary>
        /// This flag controls whether the configuration file menu is enabled (i.e. it will be listed in the navigation
        /// bar).
        /// </summary>
        public bool DoShowConfigurationFileMenu
        {
            get => _backingFieldDoShowConfigurationFileMenu;
            private set => SetBackingField(ref _backingFieldDoShowConfigurationFileMenu, value);
        }

        /// <summary>
        /// This flag controls whether the operator data menu is enabled (i.e. it will be listed in the navigation
        /// bar).
        /// </summary>
        public bool DoShowOperatorDataMenu
        {
            get => _backingFieldDoShowOperatorDataMenu;
            private set => SetBackingField(ref _backingFieldDoShowOperatorDataMenu, value);
        }

        /// <summary>
        /// This flag controls whether the factory reset menu is enabled (i.e. it will be listed in the navigation
        /// bar).
        /// </summary>
        public bool DoShowFactoryResetMenu
        {
            get => _backingFieldDoShowFactoryResetMenu;
            private set => SetBackingField(ref _backingFieldDoShowFactoryResetMenu, value);
        }

        /// <summary>
        /// This flag controls whether the OPC settings menu is enabled (i.e. it will be listed in the navigation bar).
        /// </summary>
        public bool DoShowOpcSettingsMenu
        {
            get => _backingFieldDoShowOpcSettingsMenu;
            private set => SetBackingField(ref _backingFieldDoShowOpcSettingsMenu, value);
        }

        /// <summary>
        /// Indicates which menu/sub-content is currently selected.
        /// </summary>
        public ConfigurationSubContentNavigationState CurrentNavigationState
        {
            get => _backingFieldCurrentNavigationState;
            private set => SetBackingField(ref _backingFieldCurrentNavigationState, value);
        }

        /// <summary>
        /// Type of boiler controller as reported by the associated boiler connection.
        /// </summary>
        /// <remarks>
        /// At the moment, this is unnecessarily public to (also) appear in the backup/restore-menu
        /// ("FileTransferSubContentView"). That view probably should be based on the property
        /// "ConfigurationFileSubContentViewModel.FileSystemGatewayViewModel.ConnectionInfo.ControllerType" instead,
        /// which has the advantage of being available for both connections and file imports.
        /// </remarks>
        public BoilerControllerType BoilerControllerType
        {
            get => _boilerControllerType;
            set => SetBackingField(ref _boilerControllerType, value);
        }

        /// <summary>
        /// Whether the side bar is visible.
        /// </summary>
        public bool IsSidebarVisible
        {
            // The flag is stored in the shared saved-instance bundle, so it lasts across
            // navigation history. When the flag is absent, the sidebar starts open for connections
            // and closed for imports.
            get => _savedInstanceBundle.GetBool(BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED, !IsImport);
            set
            {
                // Returning on an unchanged value avoids writing to the bundle and avoids a
                // redundant change notification.
                if (IsSidebarVisible == value)
                {
                    return;
                }

                _savedInstanceBundle.PutBool(BUNDLE_KEY_SHARED_IS_SIDE_MENU_OPENED, value);
                RaisePropertyChanged(nameof(IsSidebarVisible));
            }
        }

        /// <inheritdoc cref="TabSubContentViewModel.OnResumeAsync"/>
        protected override async Task OnResumeAsync(IReadOnlyBundle? savedInstance)
        {
            LogOnResume();

            // When a sub-menu already exists, resuming it is enough. Without one, for example
            // after the navigation state was restored, the menu has to be built for the stored
            // CurrentNavigationState.
            if (SelectedSubMenuViewModel != null)
            {
                await SelectedSubMenuViewModel.OnResumeAsync().ConfigureAwait(false);
            }
            else
            {
                // This branch is probably only triggered after a navigation state restore (i.e. the user
                // stepping through bundles in navigation history).
                await NavigateToSubMenuAsync(CurrentNavigationState).ConfigureAwait(false);
            }
        }

        /// <inheritdoc cref="TabSubContentViewModel.OnSuspendAsync"/>
        protected override async Task OnSuspendAsync(Bundle saveInstance)
        {
            LogOnSuspend();

            if (SelectedSubMenuViewModel != null)
            {
                await SelectedSubMenuViewModel.OnSuspendAsync().ConfigureAwait(false);
            }
        }

        /// <inheritdoc cref="TabSubContentViewModel.NavigationState"/>
        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Configuration;

        /// <inheritdoc cref="IExtendedLifecycleViewModel.OnCreateAsync"/>
        public Task OnCreateAsync()
        {
            // The handler is subscribed before the first evaluation so a licence change that
            // arrives later still updates the menu flags. It must be removed in OnDestroyAsync, or
            // the singleton handler keeps this instance alive.
            SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().OnUnlockedFeaturesChanged +=
                ReevaluateVisibleMenus;

            // The flags must be computed before the initial menu is chosen below, since the choice
            // depends on them.
            ReevaluateVisibleMenus();

            // Select and inform some initial menu
            if (DoShowConfigurationFileMenu)
            {
                CurrentNavigationState = ConfigurationSubContentNavigationState.ConfigurationFile;
            }
            else if (DoShowOpcSettingsMenu)
            {
                CurrentNavigationState = ConfigurationSubContentNavigationState.OpcSettings;
            }
            else if (DoShowFactoryResetMenu)
            {
                CurrentNavigationState = ConfigurationSubContentNavigationState.FactoryReset;
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc cref="IExtendedLifecycleViewModel.OnDestroyAsync"/>
        public async Task OnDestroyAsync()
        {
            // This unsubscribe matches the subscription in OnCreateAsync and must stay in step
            // with it.
            SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().OnUnlockedFeaturesChanged -=
                ReevaluateVisibleMenus;

            if (_configurationFileViewModel != null)
            {
                // The configuration file view model is destroyed, then disposed, then cleared, so
                // a later Dispose call does not dispose it a second time.
                await _configurationFileViewModel.OnDestroyIfNotNullAsync().ConfigureAwait(false);
                (_configurationFileViewModel as IDisposable).SafeDispose();
                _configurationFileViewModel = null;
            }

            // The OPC settings view model is destroyed and cleared, so a later navigation to it
            // creates a new one. The operator data view model is neither destroyed nor cleared here.
            await _opcSettingsViewModel.OnDestroyIfNotNullAsync().ConfigureAwait(false);
            _opcSettingsViewModel = null;

            _factoryResetViewModel = null; // No need to destroy, as it has no purpose outside of this menu
        }
        /// <summary>
        /// Checks the specified data source and returns whether at least one of the submenu of this sub-menu could be
        /// opened successfully.
        /// </summary>
        /// <param name="sourceInfo">Identification of data source that is going to be configured.</param>
        /// <returns>True, if at least one menu is enabled and accessible for the specified data source.</returns>
        public static bool HasAnyEnabledMenusForSource(AbstractDataSourceInfo? sourceInfo)
        {
            if (sourceInfo == null)
            {
                Logging.Logger.Default().Error($"[{nameof(HasAnyEnabledMenusForSource)}] Passed null argument.");
                return false;
            }

            // The operator data and OPC settings menus are not considered here, so a source that
            // offers only those menus counts as having no enabled menu.
            if (IsConfigurationFileMenuAvailable(sourceInfo))
            {
                return true;
            }

            if (IsFactoryResetMenuAvailable(sourceInfo))
            {
                return true;
            }

            return false;
        }

        private void ReevaluateVisibleMenus()
        {
            // This runs on licence changes as well as on creation. It only updates the flags; a
            // sub-menu that is already open stays selected even if its flag becomes false.
            DoShowConfigurationFileMenu = IsConfigurationFileMenuAvailable(TabSourceInfo);
            DoShowOperatorDataMenu = IsOperatorDataMenuAvailable(TabSourceInfo);
            DoShowFactoryResetMenu = IsFactoryResetMenuAvailable(TabSourceInfo);
            DoShowOpcSettingsMenu = IsOpcSettingsMenuAvailable(TabSourceInfo);
        }

        private static bool IsConfigurationFileMenuAvailable(AbstractDataSourceInfo sourceInfo)
        {
            if (sourceInfo.SourceType == DataSourceType.Imported)
            {
                // An imported source that is not an ImportedDataSourceInfo yields null here and is
                // rejected as unexpected, rather than raising an exception.
                ImportedDataSourceInfo.Category? importedFileType =
                    (sourceInfo as ImportedDataSourceInfo)?.DataSourceCategory;
                if (!importedFileType.HasValue)
                {
                    Logging.Logger.Default().Error($"[{nameof(IsConfigurationFileMenuAvailable)}] Unexpected data source info " +
                                    "type for imported file.");
                    return false;
                }

                return importedFileType.Value == ImportedDataSourceInfo.Category.ConfigurationIbn;
            }

            // The licence feature check comes before the connection lookup, so an unlicensed tab
            // never queries the connection manager.
            if (!ViewFeatureManager.Instance.IsSystemConfigurationGet)
            {
                return false;
            }

            IBoilerConnection? connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                                                     .GetConnection(sourceInfo.SourceId);
            if (connection == null)
            {
                Logging.Logger.Default().Warn($"[{nameof(IsConfigurationFileMenuAvailable)}] Connection is not available " +
                                      $"(anymore).");
                return false;
            }

            BoilerControllerType controllerType = connection.ConnectionInfo.ControllerType;
            // Opsc is accepted here but excluded from the factory reset menu below. For Opsc, this
            // menu opens the file transfer view instead of the configuration file view.
            return controllerType is BoilerControllerType.Pma33 or BoilerControllerType.Ibo1 or BoilerControllerType.Opsc;
        }

        private static bool IsOperatorDataMenuAvailable(AbstractDataSourceInfo sourceInfo)
        {
            // This check depends only on the source type: no licence feature and no controller
            // type is involved.
            return sourceInfo.SourceType == DataSourceType.Connection;
        }

        private static bool IsFactoryResetMenuAvailable(AbstractDataSourceInfo sourceInfo)
        {
            if (sourceInfo.SourceType == DataSourceType.Imported)
            {
                return false;
            }

            if (!ViewFeatureManager.Instance.IsSystemConfigurationReSet)
            {
                return false;
            }

            IBoilerConnection? connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                                                     .GetConnection(sourceInfo.SourceId);
            if (connection == null)
            {
                Logging.Logger.Default().Warn($"[{nameof(IsFactoryResetMenuAvailable)}] Connection is not available "
                                      + $"(anymore).");
                return false;
            }

            BoilerControllerType controllerType = connection.ConnectionInfo.ControllerType;
            return controllerType == BoilerControllerType.Ibo1
                   || controllerType == BoilerControllerType.Pma33;
        }

        private static bool IsOpcSettingsMenuAvailable(AbstractDataSourceInfo sourceInfo)
        {
            if (sourceInfo.SourceType == DataSourceType.Imported)
            {
                return false;
            }

            // For connections, this menu depends only on the licence feature, not on the
            // controller type or on whether the connection still exists.
            return ViewFeatureManager.Instance.IsOpcUaRead;
        }


        /*
         * Sub-Menu Navigation
         */

        /// <summary>
        /// Navigates to the specified sub-menu/sub-content.
        /// </summary>
        private async Task NavigateToSubMenuAsync(ConfigurationSubContentNavigationState targetState)
        {
            // CurrentNavigationState is set before the availability checks so the view already
            // shows the target selection; each rejected target must restore backupState, or the
            // menu would stay highlighted while the old sub-menu remains displayed.
            ConfigurationSubContentNavigationState backupState = CurrentNavigationState;
            CurrentNavigationState = targetState;

            // Prevent navigation to disabled menus (shouldn't be possible by a user, but only due to the UI design at
            // the moment).
            if (targetState == ConfigurationSubContentNavigationState.ConfigurationFile
                && !DoShowConfigurationFileMenu)
            {
                Logger.Warn($"[{nameof(NavigateToSubMenuAsync)}] Attempted to navigate to the configuration file menu, " +
                             $"but it is disabled.");
                CurrentNavigationState = backupState;
                return;
            }

            if (targetState == ConfigurationSubContentNavigationState.FactoryReset
                && !DoShowFactoryResetMenu)
            {
                Logger.Warn($"[{nameof(NavigateToSubMenuAsync)}] Attempted to navigate to the factory reset menu, but it " +
                             $"is disabled.");
                CurrentNavigationState = backupState;
                return;
            }

            if (targetState == ConfigurationSubContentNavigationState.OpcSettings && !DoShowOpcSettingsMenu)
            {
                Logger.Warn($"[{nameof(NavigateToSubMenuAsync)}] Attempted to navigate to the OPC settings menu, " +
                             $"but it is disabled.");
                CurrentNavigationState = backupState;
                return;
            }


            // Pause old sub menu
            if (SelectedSubMenuViewModel != null)
            {
                await SelectedSubMenuViewModel.OnSuspendAsync()
                                              .ConfigureAwait(false);
            }

            // Create new sub menu
            if (targetState == ConfigurationSubContentNavigationState.ConfigurationFile)
            {
                // The instance is cached and reused across navigations so its state survives
                // switching between menus. It is released only in OnDestroyAsync or Dispose.
                if (_configurationFileViewModel == null)
                {
                    // Due to the different API versions, the configuration files use two different views for configuration
                    // files (config.txt + softwareConfig.txt, not available for OPSC) and restore files (*.ibn, late machine
                    // generations, available for OPSC).
                    _configurationFileViewModel = _boilerControllerType switch
                    {
                        BoilerControllerType.Opsc => new FileTransferSubContentViewModel(TabSourceInfo,
                                                                        _savedInstanceBundle,
                                                                        NavigationController, BusyController),
                        _ => new ConfigurationFileSubContentViewModel(TabSourceInfo, _savedInstanceBundle,
                                                                        NavigationController, BusyController)
                    };
                    await _configurationFileViewModel.OnCreateIfNotNullAsync().ConfigureAwait(false);
                }

                SelectedSubMenuViewModel = _configurationFileViewModel;
            }
            else if (targetState == ConfigurationSubContentNavigationState.OperatorData)
            {
                // Internally, this sub-menu refreshes its data on resume, so there is no need to call its
                // "OnResumeAsync"-method.
                _operatorDataViewModel ??= new(TabSourceInfo, _savedInstanceBundle, NavigationController, BusyController);

                SelectedSubMenuViewModel = _operatorDataViewModel;
            }
            else if (targetState == ConfigurationSubContentNavigationState.FactoryReset)
            {
                _factoryResetViewModel ??= new(TabSourceInfo, _savedInstanceBundle, NavigationController,
                                                BusyController);

                SelectedSubMenuViewModel = _factoryResetViewModel;
            }
            else
            {
                // OnCreateIfNotNullAsync runs only when the view model is first created, not on
                // each return to the OPC settings.
                if (_opcSettingsViewModel == null)
                {
                    _opcSettingsViewModel = new(TabSourceInfo, _savedInstanceBundle, NavigationController, BusyController);
                    await _opcSettingsViewModel.OnCreateIfNotNullAsync().ConfigureAwait(false);
                }

                SelectedSubMenuViewModel = _opcSettingsViewModel;
            }

            // SelectedSubMenuViewModel is always assigned by one of the branches above, so it is
            // non-null here. Every target, including one reached for the first time, is resumed
            // after its creation.
            await SelectedSubMenuViewModel.OnResumeAsync().ConfigureAwait(false);
        }


        /*
         * Commands
         */

        /// <summary>
        /// Command to change the visibility of the sidebar/navigation bar.
        /// </summary>
        public IAsyncCommand<bool> SetSidebarVisibilityCommand
        {
            get
            {
                return _setSidebarVisibilityCommand ??= new AsyncCommand<bool>((bool isVisible) =>
                {
                    IsSidebarVisible = isVisible;
                    return;
                }, this);
            }
        }

        /// <summary>
        /// Command to trigger the navigation to the specified configuration sub-content/menu.
        /// </summary>
        public IAsyncCommand<ConfigurationSubContentNavigationState> NavigateToSubMenuCommand
        {
            get
            {
                return _backingFieldNavigateToSubMenuCommand
                       ??= new AsyncCommand<ConfigurationSubContentNavigationState>(async target =>
                       {
                           // Busy mode is held for the whole navigation, including the suspend,
                           // create and resume steps, and is released by the using block even when
                           // navigation throws.
                           using (await BusyController.EnterBusyModeAsync().ConfigureAwait(false))
                           {
                               // The navigation runs on a thread-pool thread so the lifecycle
                               // calls of the sub-menus do not block the UI thread; property
                               // changes raised there are expected to be marshalled by the binding
                               // layer.
                               await Task.Run(async () =>
                               {
                                   await NavigateToSubMenuAsync(target).ConfigureAwait(false);
                               }).ConfigureAwait(false);
                           }
                       }, this);
            }
        }


        /*
         * IDisposable
         */

        /// <inheritdoc cref="System.IDisposable.Dispose"/>
        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            // Terminate sub content not handled by the automatic life cycle (resume/suspend)
            (_configurationFileViewModel as IDisposable).SafeDispose();
        }
    }
}
