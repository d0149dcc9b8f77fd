/*
 * Tracks the auto export state of one live data source and lets the user toggle it from the title
 * bar. The constructor checks the source and looks up its display name from the data source
 * manager. OnResumeAsync subscribes to the auto trend export manager's state event and loads the
 * current state, and OnSuspendAsync unsubscribes, so the two calls must come in pairs. Both the
 * initial load and later events go through UpdateProperties, which copies the state's flags into
 * change-notifying properties. The toggle command reads the manager's latest state, not the cached
 * properties, and then either takes over the export, asks how to enable it, or stops it after a
 * final export.
 */
namespace Visualization.App.ViewModel.TitleBar
{
    using System;
    using System.Threading.Tasks;
    using System.Windows;
    using ZENROVEX.MVVM.Command;
    using ZENROVEX.MVVM.Navigation;
    using GalaSoft.MvvmLight.Ioc;
    using Model.Common.DataSources;
    using Model.Common.DataSources.Info;
    using Model.Common.DataSources.Manager;
    using Model.Common.Localization;
    using Model.TrendSystem.Manager;

    /// <summary>
    /// The view-model for an auto export state entry. <see cref="AutoExportState"/>.
    /// </summary>
    internal class AutoExportStateItemViewModel : BaseViewModel
    {
        private readonly AbstractDataSourceInfo _sourceInfo;
        private bool _backingFieldIsAutoExportEnabled;
        private bool _backingFieldIsBusy;
        private bool _backingFieldIsEnabledByUser;
        private IAsyncCommand _backingFieldToggleAutoExportStateCommand;

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoExportStateItemViewModel"/> class.
        /// </summary>
        /// <param name="sourceInfo">The source information associated to the state.</param>
        public AutoExportStateItemViewModel(LiveDataSourceInfo sourceInfo)
            : base(null)
        {
            // A null source, or a source id that is null, empty or whitespace, is rejected because
            // SourceId is the key for every manager call and event match below.
            if (sourceInfo == null || string.IsNullOrWhiteSpace(sourceInfo.SourceId))
            {
                throw new ArgumentException("Did not specify a valid source for the auto export state entry.");
            }

            this._sourceInfo = sourceInfo;
            // Services come from the SimpleIoc default container, so IDataSourceManager must be
            // registered before any entry is constructed.
            var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            this.SourceName = dataSourceManager.GetSourceName(this._sourceInfo);
        }

        /// <summary>
        /// Gets the associated source id.
        /// </summary>
        public string SourceId => this._sourceInfo.SourceId;

        /// <summary>
        /// Gets the source name to display.
        /// </summary>
        public DataSourceName SourceName { get; }

        /// <summary>
        /// Gets a value indicating whether the auto export is enabled for the <see cref="SourceId"/>.
        /// </summary>
        public bool IsAutoExportEnabled
        {
            get => this._backingFieldIsAutoExportEnabled;
            private set
            {
                if (this._backingFieldIsAutoExportEnabled == value)
                {
                    return;
                }

                this._backingFieldIsAutoExportEnabled = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the auto export is currently busy.
        /// True if toggling the state or waiting for an export to happen before disabling the export.
        /// </summary>
        public bool IsBusy
        {
            get => this._backingFieldIsBusy;
            private set
            {
                if (this._backingFieldIsBusy == value)
                {
                    return;
                }

                this._backingFieldIsBusy = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the auto export is enabled by the user.
        /// </summary>
        public bool IsEnabledByUser
        {
            get => this._backingFieldIsEnabledByUser;
            private set
            {
                if (this._backingFieldIsEnabledByUser == value)
                {
                    return;
                }

                this._backingFieldIsEnabledByUser = value;
                this.RaisePropertyChanged();
                // IsEnabledBySoftware has no setter and is derived from IsEnabledByUser, so its
                // change notification is raised here to keep bindings in step.
                this.RaisePropertyChanged(nameof(this.IsEnabledBySoftware));
            }
        }

        /// <summary>
        /// Gets a value indicating whether the auto export is enabled by the software.
        /// </summary>
        public bool IsEnabledBySoftware => !this.IsEnabledByUser;

        /// <inheritdoc />
        public override Task OnResumeAsync()
        {
            var autoExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
            // The handler is attached before the current state is read, so no change that happens
            // between the two steps is lost.
            autoExportManager.OnAutoExportStateChanged += this.AutoExportManagerOnAutoExportStateChanged;
            var currentState = autoExportManager.GetCurrentAutoExportState(this.SourceId);
            this.UpdateProperties(currentState);

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override Task OnSuspendAsync()
        {
            var autoExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
            // This detaches the handler added in OnResumeAsync; while it stays attached, the
            // manager's event holds a reference to this instance and keeps updating it.
            autoExportManager.OnAutoExportStateChanged -= this.AutoExportManagerOnAutoExportStateChanged;
            return Task.CompletedTask;
        }

        private void AutoExportManagerOnAutoExportStateChanged(object sender, AutoExportStateChangedEventArgs e)
        {
            // An event may carry an added state, an updated state or both, and each is checked on
            // its own with an ordinal id comparison; a missing SourceInfo gives null, which never
            // matches.
            if (e.AddedExportState != null)
            {
                if (this.SourceId.Equals(e.AddedExportState.SourceInfo?.SourceId, StringComparison.Ordinal))
                {
                    // An added state for this id is logged as a warning but is still applied.
                    this.Logger.Warn("[AutoExportStateItemViewModel.OnAutoExportStateChanged] Received new state with matching ID after view model has been created.");
                    this.UpdateProperties(e.AddedExportState);
                }
            }

            if (e.UpdatedExportState != null)
            {
                if (this.SourceId.Equals(e.UpdatedExportState.SourceInfo?.SourceId, StringComparison.Ordinal))
                {
                    this.UpdateProperties(e.UpdatedExportState);
                }
            }
        }

        private void UpdateProperties(AutoExportState exportState)
        {
            // A null state leaves the current property values as they were.
            if (exportState == null)
            {
                return;
            }

            this.IsAutoExportEnabled = exportState.IsEnabled;
            this.IsEnabledByUser = exportState.IsEnabledByUser;
        }

        private async Task HandleStopAutoExportAsync(IAutoTrendExportManager autoExportManager, AutoExportState currentState)
        {
            // If an export is already running, the source is disabled at once. Otherwise an export
            // is forced first, and disabling follows only if it succeeds or the user answers Yes
            // in the failure dialog; any other answer leaves auto export on.
            if (currentState.IsCurrentlyExporting)
            {
                autoExportManager.DisableAutoExport(this.SourceId);
            }
            else
            {
                // ConfigureAwait(true) resumes on the captured context, so the dialog below is
                // opened from the same context as the command.
                var isSuccess = await autoExportManager.ForceExportAsync(this.SourceId).ConfigureAwait(true);
                if (!isSuccess)
                {
                    var localization = ViewLocalizationManager.Instance;
                    var diag = Dialog.Generic.GenericDialogViewModel.FromError(localization.TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_TITLE, localization.TXT_DIAG_FORCE_AUTO_EXPORT_FAILED_ON_DISABLE_MSG)
                                .SetDisplayButtons(MessageBoxButton.YesNo)
                                .Build();
                    var diagResult = await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(diag).ConfigureAwait(true);
                    if (diagResult != DialogResult.Yes)
                    {
                        return;
                    }
                }

                autoExportManager.DisableAutoExport(this.SourceId);
            }
        }

        private async Task ToggleAutoExportStateAsync()
        {
            var autoExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
            var currentState = autoExportManager.GetCurrentAutoExportState(this.SourceId);
            // The state is fetched again instead of using the bound properties, so the decision
            // uses the manager's latest view; a null state only logs a warning.
            if (currentState == null)
            {
                this.Logger.Warn("[AutoExportStateItemViewModel.ToggleAutoExportStateCommand] Associated state was null.");
                return;
            }

            // Three cases: an export enabled by software is taken over by the user with no dialog;
            // a disabled export asks how to enable; an export enabled by the user is stopped
            // through HandleStopAutoExportAsync.
            if (currentState.IsEnabledBySoftware)
            {
                // Passes true and no start time, just as the dialog's Yes answer does below.
                autoExportManager.EnableAutoExport(this.SourceId, true, null);
            }
            else
            {
                if (currentState.IsEnabled == false)
                {
                    var localization = ViewLocalizationManager.Instance;
                    var diag = Dialog.Generic.GenericDialogViewModel.FromInfo(localization.TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_TITLE, localization.TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_MSG)
                                .SetDisplayButtons(MessageBoxButton.YesNoCancel)
                                .Build();
                    diag.YesButtonText = localization.TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_YES_BTN;
                    diag.NoButtonText = localization.TXT_AUTO_EXPORT_CONTROL_ENABLE_RANGE_DIAG_NO_BTN;
                    var diagResult = await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(diag).ConfigureAwait(true);
                    if (diagResult == DialogResult.Cancel)
                    {
                        return;
                    }

                    // Cancel has already returned, so only Yes or No reach this point. For
                    // example, Yes gives startingAt = null, and No gives the current local time.
                    DateTime? startingAt = diagResult == DialogResult.No ? DateTime.Now : null;
                    autoExportManager.EnableAutoExport(this.SourceId, true, startingAt);
                }
                else
                {
                    await this.HandleStopAutoExportAsync(autoExportManager, currentState).ConfigureAwait(true);
                }
            }
        }

        /// <summary>
        /// Toggles the state of the auto export.
        /// </summary>
        public IAsyncCommand ToggleAutoExportStateCommand
        {
            // The command is created on first access and then reused from the backing field.
            get => this._backingFieldToggleAutoExportStateCommand ??= new AsyncCommand(
                       async () =>
                       {
                           try
                           {
                               this.IsBusy = true;
                               // The toggle runs alongside a 500 ms delay, so IsBusy stays true
                               // for at least that long. For example, a toggle that takes 100 ms
                               // keeps the entry busy for 500 ms, and one that takes 2 s keeps it
                               // busy for 2 s. The finally block clears IsBusy even when WhenAll
                               // rethrows a failure from the toggle.
                               var waitAtLeast = Task.Delay(500);
                               await Task.WhenAll(waitAtLeast, this.ToggleAutoExportStateAsync()).ConfigureAwait(true);
                           }
                           finally
                           {
                               this.IsBusy = false;
                           }
                       },
                       this);
        }
    }
}
