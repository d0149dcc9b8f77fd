using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Ioc;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem.Manager;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Tab;

namespace Visualization.App.ViewModel.Split
{
    /// <summary>
    /// One panel of the split screen. It holds source tabs and shows one of them at a time, and it has its own
    /// busy controller, so a busy tab only blocks the panel it is shown in.
    /// </summary>
    internal sealed class SplitPanelViewModel : BaseViewModel, ISplitPanel, IBusyHandler, IDisposable
    {
        private readonly ISplitPanelsHost _host;
        private readonly SemaphoreSlim _selectionSemaphore = new(1, 1);
        private bool _isResumed;
        private bool _isDisposed;

        public SplitPanelViewModel(ISplitPanelsHost host, int panelId)
            : base(SimpleIoc.Default.GetInstance<IDialogController>(), SimpleIoc.Default.GetInstance<INavigationController>(),
                new BusyController())
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            PanelId = panelId;
            BusyController.Handler = this;
        }

        /// <summary>
        /// The id the tabs of this panel carry as their tab host id.
        /// </summary>
        public int PanelId { get; }

        public ObservableCollection<SourceTabViewModel> Tabs { get; } = new();

        public bool IsEmpty => Tabs.Count == 0;

        private SourceTabViewModel _backingFieldSelectedTab;
        /// <summary>
        /// The tab shown. Setting it (the view does when the user picks a tab) suspends the tab shown so far and
        /// resumes the new one.
        /// </summary>
        public SourceTabViewModel SelectedTab
        {
            get => _backingFieldSelectedTab;
            set => TaskUtilities.FireAndForgetSafeAsync(SelectTabAsync(value), this);
        }

        private bool _backingFieldIsBusy;
        public bool IsBusy
        {
            get => _backingFieldIsBusy;
            private set => SetBackingField(ref _backingFieldIsBusy, value);
        }

        private IAsyncCommand<SourceTabViewModel> _backingFieldCloseTabCommand;
        public IAsyncCommand<SourceTabViewModel> CloseTabCommand =>
            _backingFieldCloseTabCommand ??= new AsyncCommand<SourceTabViewModel>(CloseTabAsync, this);

        #region ISplitPanel

        public async Task AddConnectionTabAsync(ConnectResult connectResult)
        {
            if (connectResult is not { WasSuccessful: true })
            {
                throw new ArgumentException("Only a successful connection gets a tab.", nameof(connectResult));
            }

            await AddTabAsync(connectResult.DataSourceInfo).ConfigureAwait(true);
            connectResult.NotifyConnectionTabAdded();
        }

        #endregion

        /// <summary>
        /// Opens a new tab for the source in this panel and shows it.
        /// </summary>
        public async Task AddTabAsync(AbstractDataSourceInfo sourceInfo)
        {
            SourceTabViewModel tab = await ExecuteOnUiThreadAsync(() => new SourceTabViewModel(sourceInfo, PanelId, BusyController))
                .ConfigureAwait(true);
            await AttachTabAsync(tab).ConfigureAwait(true);
        }

        /// <summary>
        /// Takes over a tab (new, or moved here from another panel) and shows it.
        /// </summary>
        public async Task AttachTabAsync(SourceTabViewModel tab)
        {
            tab.UpdateTabHost(BusyController, PanelId);
            await ExecuteOnUiThreadAsync(() =>
            {
                Tabs.Add(tab);
                RaisePropertyChanged(nameof(IsEmpty));
            }).ConfigureAwait(true);

            await SelectTabAsync(tab).ConfigureAwait(true);
        }

        /// <summary>
        /// Takes the tab out of this panel; it is suspended if it was shown, and its neighbour is shown instead.
        /// Returns false if the tab is not in this panel.
        /// </summary>
        public async Task<bool> DetachTabAsync(SourceTabViewModel tab)
        {
            int index = Tabs.IndexOf(tab);
            if (index < 0)
            {
                return false;
            }

            if (ReferenceEquals(SelectedTab, tab))
            {
                SourceTabViewModel neighbour = Tabs.Count > 1 ? Tabs[index > 0 ? index - 1 : 1] : null;
                await SelectTabAsync(neighbour).ConfigureAwait(true);
            }

            await ExecuteOnUiThreadAsync(() =>
            {
                Tabs.Remove(tab);
                RaisePropertyChanged(nameof(IsEmpty));
            }).ConfigureAwait(true);

            return true;
        }

        /// <summary>
        /// Drops the tab of a source that is being closed. Returns false if the tab is not in this panel.
        /// </summary>
        public async Task<bool> RemoveTabAsync(SourceTabViewModel tab)
        {
            if (!await DetachTabAsync(tab).ConfigureAwait(true))
            {
                return false;
            }

            // Disposing the tab releases the sub-content view models it still caches.
            tab.Dispose();
            return true;
        }

        /// <summary>
        /// Asks the data source manager to close the tab's source; the tab goes once the manager removes the
        /// source. A source still in use is not closed: the user is told why, and an enabled auto export may be
        /// ended (after a last export) so the tab can close.
        /// </summary>
        public async Task CloseTabAsync(SourceTabViewModel tab)
        {
            if (tab == null)
            {
                return;
            }

            string sourceId = tab.SourceInfo.SourceId;
            IDataSourceManager dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            ViewLocalizationManager texts = ViewLocalizationManager.Instance;

            tab.OnPrepareClose(true);
            CloseResult result = await dataSourceManager.CloseDataSourceAsync(sourceId).ConfigureAwait(true);

            if (!result.WasSuccessful && result.ResultCodeFlags.HasFlag(CloseResultCodeFlags.AutoExportEnabled)
                && !result.ResultCodeFlags.HasFlag(CloseResultCodeFlags.ActiveExport))
            {
                GenericDialogViewModel question = GenericDialogViewModel.FromWarning(
                        texts.TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_TITLE,
                        texts.TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_AUTO_EXPORT_ENABLED_MSG)
                    .SetDisplayButtons(MessageBoxButton.YesNo)
                    .Build();
                if (await DialogController.ShowDialogAsync(question).ConfigureAwait(true) == DialogResult.Yes
                    && await StopAutoExportAsync(sourceId).ConfigureAwait(true))
                {
                    result = await dataSourceManager.CloseDataSourceAsync(sourceId).ConfigureAwait(true);
                }
            }

            if (result.WasSuccessful)
            {
                return;
            }

            // The tab stays: it listens to its connection again.
            tab.OnPrepareClose(false);

            CloseResultCodeFlags flags = result.ResultCodeFlags;
            string title = texts.TXT_DIAG_TAB_CLOSE_FAILED_TITLE;
            string message = texts.TXT_DIAG_TAB_CLOSE_FAILED_MSG;
            if (flags.HasFlag(CloseResultCodeFlags.ActiveExport))
            {
                title = texts.TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_TITLE;
                message = texts.TXT_TAB_CLOSE_DIAG_CURRENLTY_CONNECTION_IN_USE_EXPORT_MSG;
            }
            else if (flags.HasFlag(CloseResultCodeFlags.AutoExportEnabled))
            {
                // The user chose to keep the auto export.
                return;
            }
            else if (flags.HasFlag(CloseResultCodeFlags.ClosingPrevented) || flags.HasFlag(CloseResultCodeFlags.ActiveOpcUaSubscription))
            {
                message = texts.TXT_DIAG_TAB_CLOSE_PREVENTED_MSG;
            }

            GenericDialogViewModel info = GenericDialogViewModel.FromError(title, message)
                .SetException(result.Exception)
                .Build();
            await DialogController.ShowDialogAsync(info).ConfigureAwait(true);
        }

        /// <summary>
        /// Shuts every tab down (for the end of the program). Returns 0 when all went well.
        /// </summary>
        public async Task<int> ShutdownAsync(Action<SourceTabViewModel> onTabShuttingDown)
        {
            int result = 0;
            foreach (SourceTabViewModel tab in Tabs.ToList())
            {
                onTabShuttingDown?.Invoke(tab);
                try
                {
                    result |= await tab.OnShutdownAsync().ConfigureAwait(true) ?? 0;
                }
                catch (Exception e)
                {
                    Logger.Error($"[{nameof(SplitPanelViewModel)}.{nameof(ShutdownAsync)}] Shutting down the tab of {tab.SourceInfo} failed.", e);
                    result = 1;
                }

                tab.Dispose();
            }

            return result;
        }

        public override async Task OnResumeAsync()
        {
            LogOnResume($"Panel {PanelId}");
            _isResumed = true;
            await SelectedTab.OnResumeIfNotNullAsync().ConfigureAwait(true);
        }

        public override async Task OnSuspendAsync()
        {
            LogOnSuspend($"Panel {PanelId}");
            _isResumed = false;
            await SelectedTab.OnSuspendIfNotNullAsync().ConfigureAwait(true);
        }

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

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            foreach (SourceTabViewModel tab in Tabs.ToList())
            {
                tab.Dispose();
            }

            _selectionSemaphore.Dispose();
        }

        private async Task SelectTabAsync(SourceTabViewModel tab)
        {
            await _selectionSemaphore.WaitAsync().ConfigureAwait(true);
            try
            {
                SourceTabViewModel previousTab = _backingFieldSelectedTab;
                if (ReferenceEquals(previousTab, tab))
                {
                    return;
                }

                _backingFieldSelectedTab = tab;
                RaisePropertyChanged(nameof(SelectedTab));

                if (_isResumed)
                {
                    await previousTab.OnSuspendIfNotNullAsync().ConfigureAwait(true);
                    await tab.OnResumeIfNotNullAsync().ConfigureAwait(true);
                }
            }
            finally
            {
                _selectionSemaphore.Release();
            }

            _host.OnSelectedTabChanged(this, tab);
        }

        /// <summary>
        /// Ends the auto export of the source after a last export; if that export fails the user decides.
        /// </summary>
        private async Task<bool> StopAutoExportAsync(string sourceId)
        {
            IAutoTrendExportManager autoExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
            if (!(autoExportManager.GetCurrentAutoExportState(sourceId)?.IsCurrentlyExporting ?? false)
                && !await autoExportManager.ForceExportAsync(sourceId).ConfigureAwait(true))
            {
                ViewLocalizationManager texts = ViewLocalizationManager.Instance;
                GenericDialogViewModel question = GenericDialogViewModel.FromError(texts.TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_TITLE,
                        texts.TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_TAB_CLOSE_MSG)
                    .SetDisplayButtons(MessageBoxButton.YesNo)
                    .Build();
                if (await DialogController.ShowDialogAsync(question).ConfigureAwait(true) != DialogResult.Yes)
                {
                    return false;
                }
            }

            return autoExportManager.DisableAutoExport(sourceId);
        }
    }
}
