/*
 * Shows the configuration entries of a live device connection, or of an imported .ibn or .cfg
 * file, as a list of entry view models, and exports them back. The constructor fixes the
 * configuration type; for live connections it also fixes the controller type and whether transfer
 * is supported. OnCreateAsync enables cross-thread binding of the list and subscribes to
 * connection events, which Dispose removes again. Resume loads the configuration when the dirty
 * flag is set, and change events set that flag, reloading at once only while the view is resumed.
 * Export turns each entry back into an IBN entry and pairs the resulting configuration with a file
 * header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using ZENROVEX.MVVM.Navigation;
using Communication.Common.Client;
using Communication.Common.Data.Configuration;
using Communication.Connection;
using Communication.Legacy.Ibn.Data;
using Common.Util;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.ViewModel;
using BoilerControllerType = Common.BoilerControllerType;
using Communication.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.SystemConfiguration;
using Visualization.App.ViewModel.ViewState.Data;
using Visualization.App.ViewModel.Dialog.Generic;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.SubContent.Configuration.Transfer;
using static Visualization.App.Model.Common.DataSources.Info.ImportedDataSourceInfo;

namespace Visualization.App.ViewModel.SubContent.Configuration.ConfigurationFile
{
    /// <summary>
    /// Represents the configuration file feature tab <see cref="TabType.ConfigurationFile"/>.
    /// </summary>
    internal class ConfigurationFileSubContentViewModel
        : AbstractConfigurationSubContentViewModel, IExtendedLifecycleViewModel, IDisposable
    {
        /// <summary>
        /// Lower bound for how long the loading indicator stays visible: LoadConfigurationAsync
        /// waits at least this long before fetching, so even a fast load shows progress for 250 ms.
        /// </summary>
        private const int MIN_PROGRESS_DURATION_MS = 250;

        // other
        private bool _isResuming;
        /// <summary>
        /// Its token is handed to the configuration fetch; while it is null the load runs with
        /// CancellationToken.None.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Makes Dispose run its body once; later calls return at once.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Set once in the constructor: imported .cfg files get CfgConfiguration, every other shown
        /// case gets IbnConfiguration; export passes it to the file header lookup.
        /// </summary>
        private readonly ISystemConfiguration.ConfigurationType _configurationType;
        /// <summary>
        /// Stays K for imports and for K or Unknown connections; only an E connection changes it.
        /// Export hands it to the IbnConfiguration it builds.
        /// </summary>
        private readonly BoilerControllerType _controllerType = BoilerControllerType.K;
        /// <summary>
        /// Null for imported sources, because the constructor returns before creating it; the
        /// members that use it are null-conditional for that reason.
        /// </summary>
        private readonly ConfigurationTransferViewModel _transferViewModel;

        /// <summary>
        /// Shared with WPF through EnableCollectionSynchronization, so the binding engine and the
        /// background load and export code all use this one monitor for ConfigurationEntries.
        /// </summary>
        private readonly object _configurationEntriesLock = new object();
        /// <summary>
        /// Gets a collection of <see cref="ConfigurationFileEntryViewModel"/> to display.
        /// </summary>
        public RangedObservableCollection<ConfigurationFileEntryViewModel> ConfigurationEntries
        { get; } = new RangedObservableCollection<ConfigurationFileEntryViewModel>();

        /// <summary>
        /// Starts true so that the first resume loads the data; a successful load clears it, and
        /// change events or a failed load set it again.
        /// </summary>
        private bool _isDirty = true;

        private bool _backingFieldIsLoading;
        /// <summary>
        /// Gets a value indicating whether loading progress is being shown.
        /// </summary>
        public bool IsLoading
        {
            get => _backingFieldIsLoading;
            private set
            {
                if (_backingFieldIsLoading == value)
                { return; }
                _backingFieldIsLoading = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current instance was created to display a config file from import.
        /// </summary>
        public bool IsImport { get; }

        /// <summary>
        /// False while a load runs and true only after a load that produced at least one entry; the
        /// export command checks it.
        /// </summary>
        private bool _backingFieldIsExportReady;
        /// <summary>
        /// Gets a value indicating whether this view is ready for configurations to be exported.
        /// </summary>
        public bool IsExportReady
        {
            get => _backingFieldIsExportReady;
            private set
            {
                if (_backingFieldIsExportReady == value)
                { return; }
                _backingFieldIsExportReady = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets a value indicating whether this view is allowed to use the configuration transfer to send configurations.
        /// </summary>
        public bool DoesSupportSetConfigurationRequest { get; }

        /// <summary>
        /// Gets a command that will transfer a configuration file to a device in a direct fashion
        /// (by sending each parameter).
        /// </summary>
        public IAsyncCommand DirectTransferConfigurationFileCommand => _transferViewModel?.ChooseAndTransferConfigurationCommand;

        /// <summary>
        /// Created on first access and then reused for every later access.
        /// </summary>
        private IAsyncCommand _backingFieldExportConfigurationFileCommand;
        /// <summary>
        /// Gets a command that will export this configuration to a file.
        /// </summary>
        public IAsyncCommand ExportConfigurationFileCommand =>
            _backingFieldExportConfigurationFileCommand ?? (_backingFieldExportConfigurationFileCommand =
                new AsyncCommand(async () =>
                    {
                        // Ignores the command while a load runs or after a failed or empty load,
                        // even if the UI still invokes it.
                        if (!IsExportReady)
                        { return; }
                        await LoadAndExportConfigurationAsync();
                    },
                    this));


        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationFileSubContentViewModel"/> class.
        /// </summary>
        /// <param name="tabSourceInfo">
        /// <see cref="AbstractDataSourceInfo"/> containing source identification of the device to display.
        /// </param>
        /// <param name="savedInstanceBundle">The view state. May be <see cref="Bundle.Empty"/>.</param>
        /// <param name="navigationController">The <see cref="INavigationController"/> instance.</param>
        /// <param name="busyController">The <see cref="IBusyController"/> instance.</param>
        /// <exception cref="NotSupportedException">
        /// Throws, if the <see cref="BoilerControllerType"/> is not supported by this tab type.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Throws if the argument <paramref name="tabSourceInfo"/> refers to a <see cref="ImportedDataSourceInfo"/> with a
        /// unsupported category.
        /// </exception>
        public ConfigurationFileSubContentViewModel(AbstractDataSourceInfo tabSourceInfo,
                                                    Bundle savedInstanceBundle,
                                                    INavigationController navigationController,
                                                    IBusyController busyController)
            : base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
        {
            // Imported sources skip the connection lookup: no transfer view model is made,
            // DoesSupportSetConfigurationRequest stays false and the controller type stays K.
            if (tabSourceInfo is ImportedDataSourceInfo importedDataSource)
            {
                IsImport = true;

                switch (importedDataSource.DataSourceCategory)
                {
                    case Category.ConfigurationIbn:
                        _configurationType = ISystemConfiguration.ConfigurationType.IbnConfiguration;
                        break;
                    case Category.ConfigurationCfg:
                        _configurationType = ISystemConfiguration.ConfigurationType.CfgConfiguration;
                        break;
                    default:
                        // Only the two configuration categories can be shown here, so any other
                        // import category fails construction.
                        throw new ArgumentException($"invalid data source type ({importedDataSource.DataSourceCategory}) for configuration file tab.");
                }
                return;
            }

            IsImport = false;

            // Live sources resolve their connection from the IoC container by source id; its
            // controller type decides the configuration kind and whether transfer is allowed.
            var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(tabSourceInfo.SourceId);
            switch (connection.ConnectionInfo.ControllerType)
            {
                // E controllers use the IBN format without set-configuration transfer, and E is
                // kept so that export builds its IbnConfiguration for E.
                case BoilerControllerType.E:
                    _configurationType = ISystemConfiguration.ConfigurationType.IbnConfiguration;
                    DoesSupportSetConfigurationRequest = false;
                    _controllerType = BoilerControllerType.E;
                    break;

                // K and Unknown share the IBN path with transfer support; the controller type
                // keeps its K default.
                case BoilerControllerType.K:
                case BoilerControllerType.Unknown:
                    _configurationType = ISystemConfiguration.ConfigurationType.IbnConfiguration;
                    DoesSupportSetConfigurationRequest = true;
                    break;

                default:
                    // Any other controller type cannot show this tab, so construction fails.
                    throw new NotSupportedException("Configuration file tab not supported for controller type " + connection.ConnectionInfo.ControllerType);
            }

            // Exists only for live connections; it supplies
            // DirectTransferConfigurationFileCommand.
            _transferViewModel = new ConfigurationTransferViewModel(tabSourceInfo);
        }

        /// <inheritdoc />
        protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            // Set before the load starts so that change events arriving from now on reload at once
            // instead of only marking the data dirty.
            _isResuming = true;

            // Fire-and-forget so that resume returns at once; nothing is fetched when the shown
            // data is current.
            if (_isDirty)
            { TaskUtilities.FireAndForgetSafeAsync(LoadConfigurationAsync(), this); }

            // Passes this view's lifecycle on to the transfer view model; nothing happens for
            // imports, where it is null.
            ViewModelExtensions.OnResumeIfNotNullAsync(_transferViewModel);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        protected override Task OnSuspendAsync(Bundle saveInstance)
        {
            // While suspended, change events only set the dirty flag, and the next resume does the
            // reload.
            _isResuming = false;

            ViewModelExtensions.OnSuspendIfNotNullAsync(_transferViewModel);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override SubContentNavigationStateEnum NavigationState
        { get { return SubContentNavigationStateEnum.Configuration; } }

        /// <inheritdoc />
        protected override Task<(ISystemConfiguration Configuration, Visualization.App.Model.Common.ImportExport.FileHeader FileHeader)> GetExportConfigurationAsync()
        {
            // Runs on the thread pool. The entries are copied under the lock, so a concurrent
            // reload cannot change the collection during enumeration; the header is then awaited
            // outside the lock.
            return Task.Run(async () =>
            {
                List<IbnFileMenuEntry> entryFileViewModel;
                lock (_configurationEntriesLock)
                {
                    entryFileViewModel = new List<IbnFileMenuEntry>(ConfigurationEntries.Count);
                    foreach (ConfigurationFileEntryViewModel entry in ConfigurationEntries)
                    {
                        // AsIbnEntry throws NotSupportedException for an entry type it does not
                        // handle, and that exception leaves the returned task.
                        IbnFileMenuEntry ibnEntry = entry.AsIbnEntry();
                        if (!(ibnEntry is null))
                        { entryFileViewModel.Add(ibnEntry); }
                    }
                }
                ISystemConfiguration configuration = new IbnConfiguration(entryFileViewModel, _controllerType);
                var fileHeader = await GetFileHeaderInformationAsync(_configurationType).ConfigureAwait(false);
                return (configuration, fileHeader);
            });
        }

        #region ConfigurationEvents

        /// <inheritdoc />
        public Task OnCreateAsync()
        {
            // Run on the UI thread so that the binding engine takes _configurationEntriesLock when
            // it reads ConfigurationEntries, which lets the background load replace the contents.
            ExecuteOnUiThread(() =>
            {
                BindingOperations.EnableCollectionSynchronization(ConfigurationEntries, _configurationEntriesLock);
            }, priority: DispatcherPriority.Normal);

            // Imports have no connection, so there are no events to follow.
            if (!IsImport)
            {
                var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
                if (connection is null)
                { Logger.Warn($"[{nameof(ConfigurationFileSubContentViewModel)}.{nameof(OnCreateAsync)}] Connection was null."); }
                else
                {
                    // These two subscriptions are removed in Dispose, which looks the connection
                    // up again by the same source id.
                    connection.OnConfigurationChanged += OnComponentsConfigurationChanged;
                    connection.OnUserChanged += OnUserChanged;
                }
            }
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task OnDestroyAsync()
        {
            // ObjectDisposedException and AggregateException from Dispose are swallowed so that
            // destroy always completes; any other exception still propagates.
            try
            { Dispose(); }
            catch (ObjectDisposedException) { } // ignore result
            catch (AggregateException) { } // ignore result
            return Task.CompletedTask;
        }

        /// <summary>
        /// The connection id is ignored: any user change is handled like a configuration change.
        /// </summary>
        private void OnUserChanged(string connectionId)
        { OnReloadRequired(); }

        private void OnReloadRequired()
        {
            // Set before the resume check, so a suspended view reloads on its next resume.
            _isDirty = true;
            if (_isResuming)
            { TaskUtilities.FireAndForgetSafeAsync(LoadConfigurationAsync(), this); }
        }

        private void OnComponentsConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            switch (e.Reason)
            {
                // Changed components, configuration codes or software version leave the shown data
                // stale; a components change in progress or aborted needs no reload.
                case EventReason.ComponentsChanged:
                case EventReason.ConfigurationCodesChanged:
                case EventReason.SoftwareVersionChanged:
                    OnReloadRequired();
                    return;

                case EventReason.ComponentsChanging:
                case EventReason.ComponentsChangingAborted:
                    return;

                // An unknown reason is logged as fatal and thrown, so a new EventReason value does
                // not go unnoticed.
                default:
                    Logger.Fatal($"[{nameof(ConfigurationFileSubContentViewModel)}.{nameof(OnComponentsConfigurationChanged)}]" +
                                     $" Config change type '{e.Reason}' not implemented!");
                    throw new NotSupportedException($"Config change type '{e.Reason}' not implemented!");
            }
        }

        #endregion ConfigurationEvents

        private async Task LoadConfigurationAsync()
        {
            // Stays false unless the load yields entries; the finally block uses it for export
            // readiness and for resetting the dirty flag.
            bool wasSuccessful = false;
            try
            {
                // The flags change on the UI thread. Awaiting this together with the delay means
                // the fetch starts only after both finish, for example after 250 ms when showing
                // the indicator takes 10 ms.
                var showProgressTask = ExecuteOnUiThreadAsync(() =>
                {
                    IsExportReady = false;
                    IsLoading = true;
                }, priority: DispatcherPriority.Normal);

                await Task.WhenAll(Task.Delay(MIN_PROGRESS_DURATION_MS), showProgressTask).ConfigureAwait(false);
                var cancellationToken = _cancellationTokenSource?.Token ?? CancellationToken.None;

                var configuration = await SimpleIoc.Default.GetInstance<ISystemConfigurationModel>()
                                                  .GetSystemConfigurationAsync(TabSourceInfo.SourceId, cancellationToken)
                                                  .ConfigureAwait(false);
                // On a null result the error dialog is awaited and the list is emptied; the
                // finally block then leaves export disabled and the data dirty.
                if (configuration is null)
                {
                    var dialog = GenericDialogViewModel.FromError(
                            ViewLocalizationManager.Instance.DIAG_SYS_CONFIG_LOADING_FAILED_TITLE,
                            ViewLocalizationManager.Instance.DIAG_SYS_CONFIG_LOADING_REFRESH_FAILED_MSG)
                        .Build();
                    await DialogController.ShowDialogAsync(dialog).ConfigureAwait(false);

                    lock (_configurationEntriesLock)
                    { ConfigurationEntries.Clear(); }
                    return;
                }

                IReadOnlyList<ConfigurationFileEntryViewModel> viewModels;
                // Only IbnConfiguration is converted; any other type throws, and the general catch
                // passes the exception to HandleErrorAsync.
                if (configuration is IbnConfiguration ibnConfiguration)
                {
                    viewModels = CreateViewModelsForIbnConfiguration(ibnConfiguration, cancellationToken);
                }
                else
                { throw new NotSupportedException("Configuration of type '" + configuration.GetType().Name + "' is not supported or not implemented yet."); }


                // A null list gives a null comparison and so false, and an empty list also gives
                // false; both leave export disabled.
                wasSuccessful = viewModels?.Count > 0;

                lock (_configurationEntriesLock)
                { ConfigurationEntries.ReplaceRange(viewModels); }
                // Cleared even for an empty result, but the finally block sets it again when the
                // load was not successful.
                _isDirty = false;
            }
            catch (TaskCanceledException)
            { Logger.Warn($"[{nameof(LoadConfigurationAsync)}] Operation cancelled."); }
            catch (Exception ex)
            { TaskUtilities.FireAndForgetSafeAsync(HandleErrorAsync(ex), this); }
            finally
            {
                // Runs on every exit path, including cancellation and errors: the indicator hides,
                // and export becomes ready only after a non-empty load.
                IsLoading = false;
                IsExportReady = wasSuccessful;
                if (!wasSuccessful)
                { _isDirty = true; }
            }
        }

        /// <summary>
        /// Builds one entry view model per IBN entry, keeping their order, and checks the token
        /// before each one so that a cancelled load stops partway.
        /// </summary>
        private static IReadOnlyList<ConfigurationFileEntryViewModel> CreateViewModelsForIbnConfiguration(IbnConfiguration ibnConfiguration,
                                                                                                          CancellationToken cancellationToken)
        {
            var entryViewModels = new List<ConfigurationFileEntryViewModel>(ibnConfiguration.ConfigurationEntries.Count);

            foreach (IbnFileMenuEntry ibnFileEntry in ibnConfiguration.ConfigurationEntries)
            {
                // check for cancel
                cancellationToken.ThrowIfCancellationRequested();

                var viewModel = new ConfigurationFileEntryViewModel(ibnFileEntry);
                entryViewModels.Add(viewModel);
            }

            return entryViewModels;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Repeated calls, for example from OnDestroyAsync after an explicit Dispose, do
            // nothing.
            if (_isDisposed)
            { return; }

            _isDisposed = true;
            // Once it is cleared, any later load runs with CancellationToken.None.
            _cancellationTokenSource?.SafeDispose();
            _cancellationTokenSource = null;

            // Removes the handlers added in OnCreateAsync; imports never added any.
            if (!IsImport)
            {
                var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);
                if (connection is null)
                { Logger.Warn($"[{nameof(ConfigurationFileSubContentViewModel)}.{nameof(Dispose)}] Connection was null."); }
                else
                {
                    connection.OnConfigurationChanged -= OnComponentsConfigurationChanged;
                    connection.OnUserChanged -= OnUserChanged;
                }
            }
        }
    }
}
