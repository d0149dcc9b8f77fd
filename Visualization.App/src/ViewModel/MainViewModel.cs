/*
 * Drives the main window. On the first resume it builds the title bar, subscribes to data source
 * events and progress notifications, and opens a first split panel; later resumes and suspends go
 * to the title bar and each panel. Files and connections open as tabs in a given or active panel,
 * with at most two panels, and tabs change panels by detaching and attaching. Shutdown shows a
 * dialog while settings, panels, auto exports, data sources and services are closed in that order.
 * Failures are OR-ed into the returned code, and then the window closes.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Common;
using GalaSoft.MvvmLight.Ioc;
using ZENROVEX.MVVM;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.Diagnosis.Errors.Service;
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.Model.TrendSystem.Manager;
using Visualization.App.ViewModel.Dialog;
using Visualization.App.ViewModel.Dialog.Connections;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Settings;
using Visualization.App.ViewModel.Split;
using Visualization.App.ViewModel.Tab;
using Visualization.App.ViewModel.TitleBar;

namespace Visualization.App.ViewModel
{
    /// <summary>
    /// The view model of the main window and the root of the navigation: it shows the root busy mode, darkens
    /// the window behind dialogs, holds the title bar, the settings page and the split panels with the source
    /// tabs, starts the background services, opens files and the connect dialog, and shuts the program down.
    /// </summary>
    internal sealed class MainViewModel : BaseViewModel,
        INavigationState,
        INavigationHandler,
        IBusyHandler,
        IDialogOwner,
        ISplitPanelsHost,
        IDataSourceAsyncEventListener,
        IDisposable
    {
        /// <summary>
        /// The split screen shows at most two panels side by side.
        /// </summary>
        private const int MAX_SPLIT_PANELS = 2;

        /// <summary>
        /// Makes repeated resume and suspend calls no-ops. It also tells OpenSplitPanelAsync
        /// whether a new panel must be resumed at once.
        /// </summary>
        private bool _isResumed;
        /// <summary>
        /// Set in the finally block of OnShutdownAsync. KillOnDialogConfirmedAsync reads it so that
        /// the kill button no longer exits once the shutdown is over.
        /// </summary>
        private bool _isShutdownDone;
        /// <summary>
        /// Makes Dispose run its work once.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Only ever incremented, so ids are not reused: with panels 0 and 1, closing 1 and
        /// splitting again gives panel 2.
        /// </summary>
        private int _nextPanelId;

        /// <summary>
        /// Created when the main window is first shown, since it needs the services registered after this
        /// view model was built.
        /// </summary>
        public TitleBarViewModel TitleBarViewModel { get; private set; }

        /// <summary>
        /// Null while the settings page is closed; OpenSettingsAsync and CloseSettingsAsync use
        /// that to ignore repeated calls.
        /// </summary>
        private SettingsViewModel _backingFieldSettingsViewModel;
        /// <summary>
        /// The settings page; it exists while it is open.
        /// </summary>
        public SettingsViewModel SettingsViewModel
        {
            get => _backingFieldSettingsViewModel;
            private set => SetBackingField(ref _backingFieldSettingsViewModel, value);
        }

        /// <summary>
        /// Changed only inside ExecuteOnUiThreadAsync; OpenSplitPanelAsync and CloseSplitPanelAsync
        /// keep it at one or two panels.
        /// </summary>
        public ObservableCollection<SplitPanelViewModel> SplitPanels { get; } = new();

        /// <summary>
        /// Set to the first panel when it opens, by OnSelectedTabChanged, and to the remaining
        /// panel when the active one closes.
        /// </summary>
        private SplitPanelViewModel _backingFieldActivePanel;
        /// <summary>
        /// The panel the user worked in last: files and connections opened from the main window go there.
        /// </summary>
        public SplitPanelViewModel ActivePanel
        {
            get => _backingFieldActivePanel;
            set => SetBackingField(ref _backingFieldActivePanel, value);
        }

        /// <summary>
        /// Has no backing field, so OpenSplitPanelAsync and CloseSplitPanelAsync raise its change
        /// by hand after changing SplitPanels.
        /// </summary>
        public bool IsSplitScreen => SplitPanels.Count > 1;

        /// <summary>
        /// Switched only by EnterBusyMode and LeaveBusyMode.
        /// </summary>
        private bool _backingFieldIsBusy;
        public bool IsBusy
        {
            get => _backingFieldIsBusy;
            private set => SetBackingField(ref _backingFieldIsBusy, value);
        }

        /// <summary>
        /// Switched only by DarkenBackground, when a dialog is shown or closed.
        /// </summary>
        private bool _backingFieldIsBackgroundDarkened;
        public bool IsBackgroundDarkened
        {
            get => _backingFieldIsBackgroundDarkened;
            private set => SetBackingField(ref _backingFieldIsBackgroundDarkened, value);
        }

        private string _backingFieldSnackbarMessage;
        /// <summary>
        /// The last short notification of a background task (export started, finished...).
        /// </summary>
        public string SnackbarMessage
        {
            get => _backingFieldSnackbarMessage;
            private set => SetBackingField(ref _backingFieldSnackbarMessage, value);
        }

        private IAsyncCommand<SplitPanelViewModel> _backingFieldShowConnectDialogCommand;
        public IAsyncCommand<SplitPanelViewModel> ShowConnectDialogCommand =>
            _backingFieldShowConnectDialogCommand ??= new AsyncCommand<SplitPanelViewModel>(
                panel => ShowConnectDialogAsync(null, panel), this);

        private IAsyncCommand _backingFieldOpenSplitScreenCommand;
        public IAsyncCommand OpenSplitScreenCommand =>
            _backingFieldOpenSplitScreenCommand ??= new AsyncCommand(OpenSplitPanelAsync, this);

        private IAsyncCommand<SplitPanelViewModel> _backingFieldCloseSplitPanelCommand;
        public IAsyncCommand<SplitPanelViewModel> CloseSplitPanelCommand =>
            _backingFieldCloseSplitPanelCommand ??= new AsyncCommand<SplitPanelViewModel>(CloseSplitPanelAsync, this);

        private IAsyncCommand<SourceTabViewModel> _backingFieldMoveTabToOtherPanelCommand;
        /// <summary>
        /// Moves a tab into the other panel, opening the split screen if there is only one panel.
        /// </summary>
        public IAsyncCommand<SourceTabViewModel> MoveTabToOtherPanelCommand =>
            _backingFieldMoveTabToOtherPanelCommand ??= new AsyncCommand<SourceTabViewModel>(async tab =>
            {
                // Null when the tab is in no panel, for example when it was closed before the
                // command ran.
                SplitPanelViewModel source = FindPanel(tab);
                if (source == null)
                {
                    return;
                }

                // The second panel must exist before the lookup below. With a single panel, First
                // would find no other panel and throw.
                if (!IsSplitScreen)
                {
                    await OpenSplitPanelAsync().ConfigureAwait(true);
                }

                // With two panels, the target is the only one that is not the source.
                await MoveTabAsync(tab, source, SplitPanels.First(x => !ReferenceEquals(x, source))).ConfigureAwait(true);
            }, this);

        #region Start

        /// <summary>
        /// Starts the background services the main window needs: the error-log mail service, the OPC UA server
        /// plug-in and the daily licence check. One that fails to start is logged and does not stop the others.
        /// </summary>
        public void StartupServices()
        {
            // Each service is started in its own guarded step, so an exception in one is logged
            // and the next one still starts.
            RunStartupStep("error-log mail service", () => SimpleIoc.Default.GetInstance<IErrorLogsMailServiceManager>().Initialize());
            RunStartupStep("OPC UA plug-in", () => SimpleIoc.Default.GetInstance<IOpcUaPluginManager>().Initialize(this));
            RunStartupStep("licence expiry reminder", () =>
            {
                SoftwareLicenseExpirationReminderTimer reminderTimer = SoftwareLicenseExpirationReminderTimer.Instance;
                // Removing before adding keeps a single handler if StartupServices runs more than
                // once.
                reminderTimer.OnForceApplicationClose -= OnForceApplicationClose;
                reminderTimer.OnForceApplicationClose += OnForceApplicationClose;
                // The timer is started without being awaited, so startup does not wait for it.
                TaskUtilities.FireAndForgetSafeAsync(reminderTimer.StartAsync(), this);
            });
        }

        /// <summary>
        /// Opens a file or directory as a data source and shows it in a new tab of the active panel; a failed
        /// import is reported to the user.
        /// </summary>
        public async Task ImportFileAsync(string path)
        {
            ImportResult result;
            // Busy mode covers only the import itself. The error dialog below is shown after busy
            // mode is left.
            using (await BusyController.EnterBusyModeAsync().ConfigureAwait(true))
            {
                // Directory.Exists tells the manager whether the path is a directory rather than a
                // file.
                result = await SimpleIoc.Default.GetInstance<IDataSourceManager>()
                    .ImportDataSourceAsync(path, Directory.Exists(path))
                    .ConfigureAwait(true);
            }

            if (!result.WasSuccessful)
            {
                ViewLocalizationManager texts = ViewLocalizationManager.Instance;
                GenericDialogViewModel dialog = GenericDialogViewModel.FromError(texts.TXT_DIAG_IMPORT_ERR_TITLE,
                        texts.GetLocalizedErrorMessage(result.ResultCode))
                    .SetDetails(path)
                    .SetException(result.Exception)
                    .Build();
                await DialogController.ShowDialogAsync(dialog).ConfigureAwait(true);
                return;
            }

            // A successful import without a DataSourceInfo opens no tab.
            if (result.DataSourceInfo != null)
            {
                // A null panel resolves to the active panel, then the first panel, and throws if
                // there is none.
                await GetTargetPanel(null).AddTabAsync(result.DataSourceInfo).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Shows the connection wizard; a new connection opens in the given panel (the active one without).
        /// </summary>
        public async Task ShowConnectDialogAsync(CommandLineArguments arguments, SplitPanelViewModel targetPanel = null)
        {
            ConnectionWizardDialogViewModel wizard = new(GetTargetPanel(targetPanel), arguments);
            // The wizard is disposed even when showing it throws. The as-cast disposes it only if
            // it implements IDisposable.
            try
            {
                await DialogController.ShowDialogAsync(wizard).ConfigureAwait(true);
            }
            finally
            {
                (wizard as IDisposable)?.Dispose();
            }
        }

        #endregion

        #region INavigationState

        /// <summary>
        /// The main view is only ever left to shut the program down.
        /// </summary>
        public Task<bool> HandleNavigateAsync(INavigationState destination)
        {
            // Any other destination is refused, so the main view stays current.
            return Task.FromResult(destination is ShutdownNavigationState);
        }

        #endregion

        #region INavigationHandler

        public async Task OnNavigateAsync(INavigationState destination)
        {
            // This handler expects to be navigated to only as itself.
            if (!ReferenceEquals(destination, this))
            {
                throw new ArgumentException($"[{nameof(MainViewModel)}] Unexpected navigation target {destination?.GetType().Name}.", nameof(destination));
            }

            // Returns at once if the view is already resumed.
            await OnResumeAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Shows the shutdown dialog while every tab is shut down, auto exports get their last export, the data
        /// sources are closed and the services stop; then the window closes. The dialog's button, unlocked after
        /// a while, kills the program if this hangs.
        /// </summary>
        public async Task<int?> OnShutdownAsync()
        {
            Logger.Info($"[{nameof(MainViewModel)}.{nameof(OnShutdownAsync)}]");
            ViewLocalizationManager texts = ViewLocalizationManager.Instance;
            // Stays 0 only if every panel shutdown and every guarded step reports 0. Each failure
            // ORs in its bit.
            int result = 0;

            ShutDownDialogViewModel shutDownDialog = new();
            // The dialog task is not awaited here, so the shutdown runs while the dialog is shown.
            Task<DialogResult> dialogTask = DialogController.ShowDialogAsync(shutDownDialog);
            // Waits in the background for the dialog's answer to decide whether to kill the
            // process.
            TaskUtilities.FireAndForgetSafeAsync(KillOnDialogConfirmedAsync(dialogTask), this);

            try
            {
                // The settings page is closed first so it is suspended before anything it shows
                // goes away.
                if (SettingsViewModel != null)
                {
                    await CloseSettingsAsync().ConfigureAwait(true);
                }

                // The title bar can still be null if the view was never resumed.
                await TitleBarViewModel.OnSuspendIfNotNullAsync().ConfigureAwait(true);

                // Unsubscribing before the panels shut down means closing the data sources later
                // does not route remove events back into panels that are already shut down.
                SimpleIoc.Default.GetInstance<IDataSourceManager>().UnsubscribeFromEvents(this);
                // Iterates over a copy so the loop is not affected if the panel list changes while
                // it awaits.
                foreach (SplitPanelViewModel panel in SplitPanels.ToList())
                {
                    // Each tab being shut down is named in the dialog, for example the close-tab
                    // text followed by the tab's display name.
                    result |= await panel.ShutdownAsync(tab => shutDownDialog.UpdateShutdownTaskMessage(
                        $"{texts.TXT_DIAG_SHUTDOWN_CLOSE_TAB} {tab.TabDisplayName?.Name}")).ConfigureAwait(true);
                }

                // Auto exports get their final export before the data sources they export from are
                // closed on the next line.
                result |= await RunShutdownStepAsync(() => StopAutoExportsAsync(shutDownDialog)).ConfigureAwait(true);
                result |= await RunShutdownStepAsync(() => CloseDataSourcesAsync(shutDownDialog)).ConfigureAwait(true);

                shutDownDialog.UpdateShutdownTaskMessage(texts.TXT_DIAG_SHUTDOWN_SHUTDOWN_EMAIL_SERVICE);
                // The mail service shuts down synchronously, so it is wrapped in a completed task
                // to fit the guarded step.
                result |= await RunShutdownStepAsync(() =>
                {
                    SimpleIoc.Default.GetInstance<IErrorLogsMailServiceManager>().Shutdown();
                    return Task.CompletedTask;
                }).ConfigureAwait(true);

                shutDownDialog.UpdateShutdownTaskMessage(texts.TXT_DIAG_SHUTDOWN_STOPPING_OPC_SERVER);
                result |= await RunShutdownStepAsync(() => SimpleIoc.Default.GetInstance<IOpcUaPluginManager>().ShutdownAsync())
                    .ConfigureAwait(true);

                // Unsubscribing before stopping keeps the licence timer from starting a second
                // shutdown navigation.
                SoftwareLicenseExpirationReminderTimer.Instance.OnForceApplicationClose -= OnForceApplicationClose;
                SoftwareLicenseExpirationReminderTimer.Instance.Stop();
            }
            finally
            {
                // Set even when a step throws, so the kill button can no longer end the process
                // after this point.
                _isShutdownDone = true;
                // Closes the dialog with Cancel rather than OK, so KillOnDialogConfirmedAsync sees
                // no kill request.
                shutDownDialog.Completion?.TrySetResult(DialogResult.Cancel);
            }

            // The navigation controller is shutting down now, so the window lets itself be closed.
            await ExecuteOnUiThreadAsync(() => Application.Current.MainWindow?.Close()).ConfigureAwait(true);
            // For example, panels returning 0 and only the OPC step failing gives 0 | 1 = 1.
            return result;
        }

        #endregion

        #region ISplitPanelsHost

        public void OnSelectedTabChanged(SplitPanelViewModel panel, SourceTabViewModel selectedTab)
        {
            // Selecting a tab makes its panel active. A null tab clears the source and user info
            // in the title bar.
            ActivePanel = panel;
            TitleBarViewModel?.UpdateSourceAndUserInfo(selectedTab?.SourceInfo);
        }

        #endregion

        #region IDataSourceAsyncEventListener

        /// <summary>
        /// No tab is opened here; the true result is returned unconditionally.
        /// </summary>
        public Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
        {
            // Tabs are opened by whoever opened the source (import, connection wizard).
            return Task.FromResult(true);
        }

        /// <summary>
        /// Nothing has to be done before a source is removed.
        /// </summary>
        public Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// A closed source loses its tab, whichever panel it is in.
        /// </summary>
        public async Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
        {
            // Every panel is searched, so a source shown in both panels loses both tabs.
            foreach (SplitPanelViewModel panel in SplitPanels.ToList())
            {
                SourceTabViewModel tab = panel.Tabs.FirstOrDefault(x => x.SourceInfo.SourceId == eventArgs.SourceInfo.SourceId);
                if (tab != null)
                {
                    await panel.RemoveTabAsync(tab).ConfigureAwait(true);
                }
            }
        }

        #endregion

        #region IBusyHandler

        public void EnterBusyMode()
        {
            IsBusy = true;
        }

        public void LeaveBusyMode()
        {
            IsBusy = false;
        }

        #endregion

        #region IDialogOwner

        public void DarkenBackground(bool doDarken)
        {
            IsBackgroundDarkened = doDarken;
        }

        #endregion

        public override async Task OnResumeAsync()
        {
            // A repeated resume is ignored.
            if (_isResumed)
            {
                return;
            }

            LogOnResume();

            // The title bar is null only before the first resume, so its creation, the
            // subscriptions and the first panel happen once.
            if (TitleBarViewModel == null)
            {
                TitleBarViewModel = await ExecuteOnUiThreadAsync(() => new TitleBarViewModel()).ConfigureAwait(true);
                TitleBarViewModel.OnSettingsButtonPressed += OnSettingsButtonPressed;
                // TitleBarViewModel is a plain auto-property, so its change is raised by hand.
                RaisePropertyChanged(nameof(TitleBarViewModel));

                SimpleIoc.Default.GetInstance<IDataSourceManager>().SubscribeToEvents(this);
                SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>().OnShowNotification += OnShowNotification;
                // _isResumed is still false here, so OpenSplitPanelAsync does not resume the new
                // panel. The loop below resumes it once.
                await OpenSplitPanelAsync().ConfigureAwait(true);
            }

            // Set before the children resume, so a panel opened from now on is resumed by
            // OpenSplitPanelAsync.
            _isResumed = true;
            await TitleBarViewModel.OnResumeAsync().ConfigureAwait(true);
            foreach (SplitPanelViewModel panel in SplitPanels.ToList())
            {
                await panel.OnResumeAsync().ConfigureAwait(true);
            }
        }

        public override async Task OnSuspendAsync()
        {
            // A suspend without a prior resume is ignored.
            if (!_isResumed)
            {
                return;
            }

            LogOnSuspend();
            // Cleared before the children suspend, so a panel opened meanwhile is not resumed.
            _isResumed = false;
            await TitleBarViewModel.OnSuspendIfNotNullAsync().ConfigureAwait(true);
            foreach (SplitPanelViewModel panel in SplitPanels.ToList())
            {
                await panel.OnSuspendAsync().ConfigureAwait(true);
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // The two handlers were attached together with the title bar's creation on first
            // resume, so they are detached only if that happened.
            if (TitleBarViewModel != null)
            {
                TitleBarViewModel.OnSettingsButtonPressed -= OnSettingsButtonPressed;
                SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>().OnShowNotification -= OnShowNotification;
            }

            // Each panel is disposed, whether or not it was suspended.
            foreach (SplitPanelViewModel panel in SplitPanels)
            {
                panel.Dispose();
            }
        }

        #region Split panels

        /// <summary>
        /// Adds a panel (the first one at start, the second one for the split screen).
        /// </summary>
        private async Task OpenSplitPanelAsync()
        {
            // A request for a third panel is ignored.
            if (SplitPanels.Count >= MAX_SPLIT_PANELS)
            {
                return;
            }

            // The post-increment gives this panel the current id and reserves the next one.
            SplitPanelViewModel panel = new(this, _nextPanelId++);
            // The collection is changed on the UI thread, where the view observes it.
            await ExecuteOnUiThreadAsync(() =>
            {
                SplitPanels.Add(panel);
                RaisePropertyChanged(nameof(IsSplitScreen));
            }).ConfigureAwait(true);

            // Only the first panel becomes active here; a second panel leaves the active panel as
            // it is.
            ActivePanel ??= panel;
            // A panel added while the window is resumed, for example for the split screen, is
            // resumed at once.
            if (_isResumed)
            {
                await panel.OnResumeAsync().ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Closes a panel of the split screen. The tabs it still holds are closed or moved to the other panel,
        /// as the user chooses.
        /// </summary>
        private async Task CloseSplitPanelAsync(SplitPanelViewModel panel)
        {
            // The last remaining panel can never be closed.
            if (panel == null || !IsSplitScreen)
            {
                return;
            }

            SplitPanelViewModel otherPanel = SplitPanels.First(x => !ReferenceEquals(x, panel));
            // An empty panel closes without a question.
            if (!panel.IsEmpty)
            {
                ViewLocalizationManager texts = ViewLocalizationManager.Instance;
                GenericDialogViewModel question = GenericDialogViewModel.FromWarning(texts.TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_TITLE,
                        texts.TXT_SPLIT_SCREEN_CLOSE_NON_EMPTY_MSG)
                    .SetDisplayButtons(MessageBoxButton.YesNoCancel)
                    .Build();
                // Yes closes the panel's tabs, No moves them to the other panel, and Cancel leaves
                // them, so the check below keeps the panel.
                question.YesButtonText = texts.BTN_SPLIT_SCREEN_CLOSE_NON_EMPTY_CLOSE;
                question.NoButtonText = texts.BTN_SPLIT_SCREEN_CLOSE_NON_EMPTY_MOVE;

                DialogResult answer = await DialogController.ShowDialogAsync(question).ConfigureAwait(true);
                if (answer == DialogResult.Yes)
                {
                    // Iterates over a copy because closing removes tabs from panel.Tabs.
                    foreach (SourceTabViewModel tab in panel.Tabs.ToList())
                    {
                        await panel.CloseTabAsync(tab).ConfigureAwait(true);
                    }
                }
                else if (answer == DialogResult.No)
                {
                    foreach (SourceTabViewModel tab in panel.Tabs.ToList())
                    {
                        await MoveTabAsync(tab, panel, otherPanel).ConfigureAwait(true);
                    }
                }

                // A tab whose source could not be closed keeps the panel open.
                if (!panel.IsEmpty)
                {
                    return;
                }
            }

            // The panel is suspended before it leaves the collection and disposed only after that.
            await panel.OnSuspendAsync().ConfigureAwait(true);
            await ExecuteOnUiThreadAsync(() =>
            {
                SplitPanels.Remove(panel);
                RaisePropertyChanged(nameof(IsSplitScreen));
            }).ConfigureAwait(true);

            // If the closed panel was active, the remaining panel takes over and the title bar
            // shows its selected tab.
            if (ReferenceEquals(ActivePanel, panel))
            {
                ActivePanel = otherPanel;
                TitleBarViewModel?.UpdateSourceAndUserInfo(otherPanel.SelectedTab?.SourceInfo);
            }

            panel.Dispose();
        }

        private static async Task MoveTabAsync(SourceTabViewModel tab, SplitPanelViewModel source, SplitPanelViewModel target)
        {
            // Moving within one panel, or a detach the source refuses, leaves the tab where it is.
            if (ReferenceEquals(source, target) || !await source.DetachTabAsync(tab).ConfigureAwait(true))
            {
                return;
            }

            // The tab is attached only after it has left the source panel.
            await target.AttachTabAsync(tab).ConfigureAwait(true);
        }

        private SplitPanelViewModel FindPanel(SourceTabViewModel tab)
        {
            return SplitPanels.FirstOrDefault(x => x.Tabs.Contains(tab));
        }

        private SplitPanelViewModel GetTargetPanel(SplitPanelViewModel panel)
        {
            // Resolves to the given panel, else the active one, else the first one; with no panels
            // at all it throws.
            return panel ?? ActivePanel ?? SplitPanels.FirstOrDefault()
                ?? throw new InvalidOperationException("The main window has no panel to open a tab in.");
        }

        #endregion

        #region Settings

        private void OnSettingsButtonPressed()
        {
            // Event handlers return void, so the async opening runs without being awaited.
            TaskUtilities.FireAndForgetSafeAsync(OpenSettingsAsync(), this);
        }

        private async Task OpenSettingsAsync()
        {
            // A second press while the page is open does nothing.
            if (SettingsViewModel != null)
            {
                return;
            }

            SettingsViewModel settings = await ExecuteOnUiThreadAsync(() => new SettingsViewModel()).ConfigureAwait(true);
            // The close handler is attached before the page is published and resumed.
            settings.SettingsCloseButtonPressed += OnSettingsCloseButtonPressed;
            SettingsViewModel = settings;
            await settings.OnResumeAsync().ConfigureAwait(true);
        }

        private void OnSettingsCloseButtonPressed()
        {
            TaskUtilities.FireAndForgetSafeAsync(CloseSettingsAsync(), this);
        }

        private async Task CloseSettingsAsync()
        {
            // The property is cleared before the suspend is awaited, so a concurrent second call
            // returns early.
            SettingsViewModel settings = SettingsViewModel;
            if (settings == null)
            {
                return;
            }

            settings.SettingsCloseButtonPressed -= OnSettingsCloseButtonPressed;
            SettingsViewModel = null;
            await settings.OnSuspendAsync().ConfigureAwait(true);
        }

        #endregion

        #region Shutdown helpers

        /// <summary>
        /// The kill button of the shutdown dialog ends the process if the shutdown has not finished by then.
        /// </summary>
        private async Task KillOnDialogConfirmedAsync(Task<DialogResult> dialogTask)
        {
            // Without the UI context the continuation may run on another thread.
            DialogResult dialogResult = await dialogTask.ConfigureAwait(false);
            // OK comes only from the dialog's kill button; the finally block in OnShutdownAsync
            // answers Cancel.
            if (dialogResult == DialogResult.OK && !_isShutdownDone)
            {
                Logger.Warn($"[{nameof(MainViewModel)}] The user killed the application during shutdown.");
                // Buffered log entries are written before Environment.Exit ends the process
                // without the rest of the shutdown.
                Logging.Logger.FlushAndCloseBufferedFileAppender();
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Gives every enabled auto export its last export, then ends it; a failed export is reported.
        /// </summary>
        private async Task StopAutoExportsAsync(ShutDownDialogViewModel shutDownDialog)
        {
            IAutoTrendExportManager autoExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
            ViewLocalizationManager texts = ViewLocalizationManager.Instance;
            // The enabled states are copied, since DisablAutoExport below changes them while the
            // loop runs.
            foreach (AutoExportState state in autoExportManager.GetCurrentAutoExportStates().Where(x => x.IsEnabled).ToList())
            {
                string sourceId = state.SourceInfo.SourceId;
                shutDownDialog.UpdateShutdownTaskMessage(texts.TXT_DIAG_SHUTDOWN_DISABLE_AUTO_EXPORT);
                // A source that is already exporting is not forced again. Only a forced export
                // that fails shows the error, which waits for the user.
                if (!state.IsCurrentlyExporting && !await autoExportManager.ForceExportAsync(sourceId).ConfigureAwait(true))
                {
                    GenericDialogViewModel dialog = GenericDialogViewModel.FromError(texts.TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_TITLE,
                            texts.TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_SHUTDOWN_MSG)
                        .Build();
                    await DialogController.ShowDialogAsync(dialog).ConfigureAwait(true);
                }

                // The auto export is disabled whether or not its last export succeeded.
                autoExportManager.DisableAutoExport(sourceId);
            }
        }

        /// <summary>
        /// Closes every open file and connection; a direct Ethernet connection gets its network settings back.
        /// </summary>
        private static async Task CloseDataSourcesAsync(ShutDownDialogViewModel shutDownDialog)
        {
            IDataSourceManager dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            IConnectionEstablishmentModel connectionModel = SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>();
            ViewLocalizationManager texts = ViewLocalizationManager.Instance;
            foreach (AbstractDataSourceInfo sourceInfo in dataSourceManager.GetCombinedDataSourceInfos().ToList())
            {
                // A live source is a connection; any other source type is treated as a file for
                // the message.
                bool isConnection = sourceInfo.SourceType == DataSourceType.Live;
                shutDownDialog.UpdateShutdownTaskMessage(isConnection ? texts.TXT_DIAG_SHUTDOWN_CLOSE_CONNECTION : texts.TXT_DIAG_SHUTDOWN_CLOSE_FILE);
                // Each source is forced closed and awaited until closed, so the Ethernet check
                // below sees the closed state.
                await dataSourceManager.CloseDataSourceAsync(sourceInfo.SourceId, doForce: true, waitUntilClosed: true).ConfigureAwait(true);

                // The direct Ethernet check runs after each closed connection and resets its
                // network settings without asking.
                if (isConnection && connectionModel.IsDirectEthernetConnectionActive())
                {
                    shutDownDialog.UpdateShutdownTaskMessage(texts.TXT_DIAG_SHUTDOWN_DIRECT_ETHERNET_RESET);
                    await connectionModel.ResetConnectionWithoutUserQuestionAsync(sourceInfo.SourceId).ConfigureAwait(true);
                }
            }
        }

        /// <summary>
        /// One failing step is logged and the shutdown goes on; returns 1 on failure.
        /// </summary>
        private async Task<int> RunShutdownStepAsync(Func<Task> step)
        {
            // Catches any exception of the step, so one failure never stops the steps after it.
            try
            {
                await step().ConfigureAwait(true);
                return 0;
            }
            catch (Exception e)
            {
                Logger.Error($"[{nameof(MainViewModel)}.{nameof(OnShutdownAsync)}] A shutdown step failed.", e);
                // The 1 sets the failure bit in OnShutdownAsync's result.
                return 1;
            }
        }

        #endregion

        private void RunStartupStep(string name, Action step)
        {
            try
            {
                // Runs synchronously; an exception is logged under the step's name and swallowed.
                step();
            }
            catch (Exception e)
            {
                Logger.Error($"[{nameof(MainViewModel)}.{nameof(StartupServices)}] Starting the {name} failed.", e);
            }
        }

        /// <summary>
        /// The licence check ends the program when no usable licence is left.
        /// </summary>
        private void OnForceApplicationClose()
        {
            // The navigation runs on the UI thread. HandleNavigateAsync accepts a
            // ShutdownNavigationState, which leads to OnShutdownAsync.
            TaskUtilities.FireAndForgetSafeAsync(
                ExecuteOnUiThreadAsync(() => NavigationController.NavigateAsync(new ShutdownNavigationState())), this);
        }

        /// <summary>
        /// Shows the notifications of background tasks: short ones in the snackbar, the others as a dialog.
        /// </summary>
        private void OnShowNotification(object sender, Notification notification)
        {
            // A null notification is ignored.
            if (notification == null)
            {
                return;
            }

            if (notification.NotificationType == Notification.Type.Snackbar)
            {
                // An empty message falls back to the title; for example, an empty message with the
                // title "Export" shows "Export".
                SnackbarMessage = string.IsNullOrEmpty(notification.Message) ? notification.Title : notification.Message;
                return;
            }

            GenericDialogViewModel dialog = new(notification.Title, notification.Severity, notification.Message, MessageBoxButton.OK,
                failureCause: notification.FailureCause);
            // The dialog is not awaited, so the notifying background task is not held up until the
            // user closes it.
            TaskUtilities.FireAndForgetSafeAsync(DialogController.ShowDialogAsync(dialog), this);
        }
    }
}
