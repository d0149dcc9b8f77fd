/*
 * Lets the user connect from saved favorites, recent history or devices found on the network, or
 * start a manual Ethernet or serial setup, and opens a connection tab in the target split panel
 * for each successful connect. Entry view models report selection changes through a callback that
 * keeps SelectedConnections current, and that selection together with BoilerControllerType decides
 * which connection modes are enabled. Each connect pushes an authentication or manual-setup stage
 * onto the wizard and then sets Completion to close the dialog. Device discovery runs on the
 * thread pool, guarded by IsDiscoveringDevices and a cancellation source that suspend and Dispose
 * cancel, and fills DiscoveredDevices under a lock shared with WPF bindings. On resume, pending
 * command-line arguments take priority and are consumed once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using ZENROVEX.MVVM.Command;
using Common;
using Common.Util;
using Communication.Common.Client;
using Communication.Service;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.Connections;
using Visualization.App.Model.Connections.Dao;
// the connect settings, not the stored record of the same name in Connections.Dao
using ConnectionSettings = Visualization.App.Model.ConnectionEstablishment.ConnectionSettings;
using Visualization.App.View.Dialog;
using Visualization.App.View.Helper.ValueConverters;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Split;
using IDialog = ZENROVEX.MVVM.Navigation.IDialog;
using DialogResult = ZENROVEX.MVVM.Navigation.DialogResult;

namespace Visualization.App.ViewModel.Dialog.Connections;

/// <summary>
/// Dispose releases the manual connection settings and the cancellation source of any running
/// discovery.
/// </summary>
internal class ConnectionsMainDialogViewModel : AbstractDialogViewModel, IDisposable
{
    /// <summary>
    /// Passed to GetHistoryEntries, so the Recent tab shows at most ten history entries.
    /// </summary>
    private const int MAX_VISIBLE_HISTORY_ENTRIES = 10;
    /// <summary>
    /// Scan window given to the discovery service, so a scan ends after ten seconds unless it is
    /// cancelled earlier.
    /// </summary>
    private const int DISCOVER_DEVICES_TIMEOUT_SECONDS = 10;

    private readonly IConnectionEstablishmentModel _connectionEstablishmentModel;
    private readonly IConnectionDialogWizard _connectionDialogWizard;
    private readonly ISplitPanel _targetSplitPanel;

    /// <summary>
    /// Set to null once HandleCommandLineArgumentsAsync has read it, so the arguments act only on
    /// the first resume.
    /// </summary>
    private CommandLineArguments? _commandLineArguments;
    /// <summary>
    /// Non-null only while ResetAndStartDeviceDiscoveryAsync is running a scan. OnSuspendAsync and
    /// Dispose cancel it through this field.
    /// </summary>
    private CancellationTokenSource? _discoverDevicesCts;

    private bool _isConnectionSelected;

    #region Properties

    /// <summary>
    /// Written from the discovery thread in OnDeviceDiscovered. The constructor registers
    /// _discoveredDevicesLock with WPF, so every write must hold that lock.
    /// </summary>
    public RangedObservableCollection<DiscoveredDeviceEntryViewModel> DiscoveredDevices { get; } = new();
    private readonly object _discoveredDevicesLock = new();

    #endregion

    #region Dependency properties

    private IList<ConnectionEntryViewModel> _favoriteConnections = new List<ConnectionEntryViewModel>();
    private IList<ConnectionEntryViewModel> _recentConnections = new List<ConnectionEntryViewModel>();
    /// <summary>
    /// Holds the selected entries of all three tabs, kept in step by
    /// OnConnectionEntrySelectionChanged. It is changed in place, so code that changes it must
    /// raise PropertyChanged itself.
    /// </summary>
    private IList<IConnectionsListEntryViewModel> _selectedConnections = new List<IConnectionsListEntryViewModel>();

    /// <summary>
    /// Filled in by the manual Ethernet and serial stages. It is replaced by a fresh instance after
    /// a successful manual connect when another connection should follow.
    /// </summary>
    private ConnectionSettings _manualConnectionSettings = new();

    #endregion

    #region Commands

    private IAsyncCommand? _restEthernetConnectionSelectedCommand;
    private IAsyncCommand? _serialEthernetConnectionSelectedCommand;
    private IAsyncCommand? _legacySerialCommand;
    private IAsyncCommand? _cancelCommand;
    private IAsyncCommand? _connectCommand;
    private IAsyncCommand<IConnectionsListEntryViewModel>? _quickConnectCommand;
    private IAsyncCommand? _backingFieldDiscoverDevicesCommand;

    #endregion

    #region Contructor

    /// <summary>
    /// Command-line arguments are only stored here and are acted on in OnResumeAsync. The
    /// establishment model is resolved from the MvvmLight SimpleIoc container.
    /// </summary>
    public ConnectionsMainDialogViewModel(IConnectionDialogWizard wizard, ISplitPanel newConnectionsTarget,
        CommandLineArguments? arguments = null)
        : base(null)
    {
        this._commandLineArguments = arguments;
        this._connectionDialogWizard = wizard ?? throw new ArgumentNullException(nameof(wizard));
        this._targetSplitPanel = newConnectionsTarget ?? throw new ArgumentNullException(nameof(newConnectionsTarget));
        this._connectionEstablishmentModel = SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>();

        // The lists must be built before SelectedTab is chosen below, because that choice looks at
        // them.
        this.UpdateConnectionLists();
        this.BoilerControllerType = this._manualConnectionSettings.BoilerControllerType;

        // Tells WPF to take this lock whenever it reads DiscoveredDevices. This lets
        // OnDeviceDiscovered change the collection off the UI thread.
        BindingOperations.EnableCollectionSynchronization(this.DiscoveredDevices, this._discoveredDevicesLock);

        // Opens Favorites if any exist, otherwise Recent if any history exists, otherwise
        // Discovery.
        this.SelectedTab = this.FavoriteConnections.Any()
            ? ConnectionsMainDialogTab.Favorites
            : this.RecentConnections.Any()
                ? ConnectionsMainDialogTab.Recent
                : ConnectionsMainDialogTab.Discovery;
    }

    public override async Task OnResumeAsync()
    {
        LogOnResume("");

        // Rebuilds both lists so that favorites or history changed while the dialog was suspended
        // are shown.
        this.UpdateConnectionLists();

        this.BoilerControllerType = this._manualConnectionSettings.BoilerControllerType;
        // Called explicitly because the BoilerControllerType setter recomputes only when the value
        // actually changes.
        this.UpdateCompatibleConnectionModes();

        // While command-line arguments are pending they take precedence, and no discovery is
        // started on that resume.
        if (this._commandLineArguments is not null)
        {
            await this.HandleCommandLineArgumentsAsync().ConfigureAwait(true);
        }
        else if (this.SelectedTab == ConnectionsMainDialogTab.Discovery && !this.IsDiscoveringDevices)
        {
            // Runs the scan on the thread pool without awaiting it, so the resume returns at once.
            Task.Run(this.ResetAndStartDeviceDiscoveryAsync).FireAndForgetSafeAsync(this);
        }
    }

    public override Task OnSuspendAsync()
    {
        LogOnSuspend("");

        // Cancels a running scan. The finally block in ResetAndStartDeviceDiscoveryAsync later
        // disposes it and sets the field back to null.
        this._discoverDevicesCts?.SafeCancel();
        this._discoverDevicesCts?.SafeDispose();

        return Task.CompletedTask;
    }

    #endregion

    #region Public members

    public override string WindowTitle => ViewLocalizationManager.Instance.TXT_ESTABLISH_CONNECTION;

    public IList<ConnectionEntryViewModel> FavoriteConnections
    {
        get => this._favoriteConnections;
        // Moves the ListUpdateNeeded subscriptions from the old entries to the new ones, so only
        // entries currently shown can trigger a rebuild of the lists.
        set
        {
            if (Equals(this._favoriteConnections, value))
            {
                return;
            }

            foreach (ConnectionEntryViewModel entryViewModel in this._favoriteConnections)
            {
                entryViewModel.ListUpdateNeeded -= this.ConnectionOnListUpdateNeeded;
            }

            foreach (ConnectionEntryViewModel entryViewModel in value)
            {
                entryViewModel.ListUpdateNeeded += this.ConnectionOnListUpdateNeeded;
            }

            this._favoriteConnections = value;
            this.RaisePropertyChanged(nameof(this.FavoriteConnections));
        }
    }

    public IList<ConnectionEntryViewModel> RecentConnections
    {
        get => this._recentConnections;
        // Same subscription hand-over as FavoriteConnections, but the check here is for reference
        // equality.
        set
        {
            if (ReferenceEquals(this._recentConnections, value))
            {
                return;
            }

            foreach (ConnectionEntryViewModel entryViewModel in this._recentConnections)
            {
                entryViewModel.ListUpdateNeeded -= this.ConnectionOnListUpdateNeeded;
            }

            foreach (ConnectionEntryViewModel entryViewModel in value)
            {
                entryViewModel.ListUpdateNeeded += this.ConnectionOnListUpdateNeeded;
            }

            this._recentConnections = value;
            this.RaisePropertyChanged(nameof(this.RecentConnections));
        }
    }

    public IList<IConnectionsListEntryViewModel> SelectedConnections
    {
        get => this._selectedConnections;
        // Notifies only when the list instance is replaced. Add, Remove and Clear on it do not
        // notify.
        set => this.SetBackingField(ref this._selectedConnections, value);
    }

    public bool IsConnectionSelected
    {
        get => this._isConnectionSelected;
        set => this.SetBackingField(ref this._isConnectionSelected, value);
    }

    public ConnectionsMainDialogTab SelectedTab
    {
        get => this._backingFieldSelectedTab;
        // The side effects below run only when the tab actually changes. They unselect the entries
        // of every tab except the new one.
        set
        {
            if (!this.SetBackingField(ref this._backingFieldSelectedTab, value))
            {
                return;
            }

            switch (value)
            {
                case ConnectionsMainDialogTab.Favorites:
                    DeselectConnectionEntries(this.RecentConnections);
                    // The discovered list is unselected under its lock, because the discovery
                    // thread may replace its items at the same time.
                    DeselectConnectionEntries(this.DiscoveredDevices, this._discoveredDevicesLock);
                    this.UpdateCompatibleConnectionModes();
                    break;

                case ConnectionsMainDialogTab.Recent:
                    DeselectConnectionEntries(this.FavoriteConnections);
                    DeselectConnectionEntries(this.DiscoveredDevices, this._discoveredDevicesLock);
                    this.UpdateCompatibleConnectionModes();
                    break;

                case ConnectionsMainDialogTab.Discovery:
                    DeselectConnectionEntries(this.RecentConnections);
                    DeselectConnectionEntries(this.FavoriteConnections);

                    // Entering the Discovery tab starts a fresh scan unless one is already
                    // running. This case does not recompute the connection modes.
                    if (!this.IsDiscoveringDevices)
                    {
                        Task.Run(this.ResetAndStartDeviceDiscoveryAsync).FireAndForgetSafeAsync(this);
                    }

                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }
    }

    public BoilerControllerType BoilerControllerType
    {
        get => this._boilerControllerType;
        // A new controller type changes which connection buttons are enabled.
        set
        {
            if (this.SetBackingField(ref this._boilerControllerType, value))
            {
                this.UpdateCompatibleConnectionModes();
            }
        }
    }

    /* view backing fields */

    private ConnectionsMainDialogTab _backingFieldSelectedTab;
    private BoilerControllerType _boilerControllerType;
    /// <summary>
    /// Starts as true and is recomputed by UpdateConnectionLists, which the constructor calls.
    /// </summary>
    private bool _anyHistoryOrFavorites = true;

    #endregion

    #region Backing properties

    public bool AnyHistoryOrFavorites
    {
        get => this._anyHistoryOrFavorites;
        set => this.SetBackingField(ref this._anyHistoryOrFavorites, value);
    }

    private bool _canEthernetConnection;

    public bool CanEthernetConnection
    {
        get => this._canEthernetConnection;
        set => this.SetBackingField(ref this._canEthernetConnection, value);
    }

    private bool _canSerialOverEthernetConnection;

    public bool CanSerialOverEthernetConnection
    {
        get => this._canSerialOverEthernetConnection;
        set => this.SetBackingField(ref this._canSerialOverEthernetConnection, value);
    }

    private bool _canSerialConnection;

    public bool CanSerialConnection
    {
        get => this._canSerialConnection;
        set => this.SetBackingField(ref this._canSerialConnection, value);
    }

    private bool _backingFieldIsDiscoveringDevices;

    /// <summary>
    /// Only DiscoverDevicesAsync sets this: true while the scan runs and false in its finally
    /// block.
    /// </summary>
    public bool IsDiscoveringDevices
    {
        get => this._backingFieldIsDiscoveringDevices;
        private set => this.SetBackingField(ref this._backingFieldIsDiscoveringDevices, value);
    }

    #endregion

    #region Private helper methods

    /// <summary>
    /// Pass a lock only for collections that other threads write to. Here that is DiscoveredDevices
    /// and its lock.
    /// </summary>
    private static void DeselectConnectionEntries(IEnumerable<IConnectionsListEntryViewModel> connectionList,
        object? lockObject = null)
    {
        if (lockObject != null)
        {
            lock (lockObject)
            {
                foreach (IConnectionsListEntryViewModel connectionEntryViewModel in connectionList)
                {
                    connectionEntryViewModel.IsSelected = false;
                }
            }
        }
        else
        {
            foreach (IConnectionsListEntryViewModel connectionEntryViewModel in connectionList)
            {
                connectionEntryViewModel.IsSelected = false;
            }
        }
    }

    /// <summary>
    /// Disposes the old settings before replacing them, so the next manual stage starts from
    /// default values.
    /// </summary>
    private void CreateNewManualConnectionSettings()
    {
        this._manualConnectionSettings.SafeDispose();
        this._manualConnectionSettings = new ConnectionSettings();
    }

    /// <summary>
    /// When the arguments yield at least one setting, it connects to them, disposes them, and
    /// closes the dialog with Ok whatever QuickConnectAsync returned. When they yield none, the
    /// dialog stays open.
    /// </summary>
    private async Task HandleCommandLineArgumentsAsync()
    {
        if (this._commandLineArguments is null)
        {
            return;
        }

        IReadOnlyList<ConnectionSettings> connectSettings =
            this._connectionEstablishmentModel.CreateConnectSettingsFromCommandLineArguments(
                this._commandLineArguments);
        // Cleared before connecting, so a later resume does not run the same arguments again.
        this._commandLineArguments = null;

        if (connectSettings is not null && connectSettings.Count > 0)
        {
            DialogResult result = await this.QuickConnectAsync(connectSettings).ConfigureAwait(true);

            foreach (ConnectionSettings settings in connectSettings)
            {
                settings.SafeDispose();
            }

            this.Completion.TrySetResult(DialogResult.Ok);
        }
    }

    /// <summary>
    /// Raised by an entry view model. It rebuilds both lists from the entries model.
    /// </summary>
    private void ConnectionOnListUpdateNeeded(object? sender, EventArgs e)
    {
        this.UpdateConnectionLists();
    }

    /// <summary>
    /// Creates new entry view models on each call, each wired to OnConnectionEntrySelectionChanged,
    /// and then swaps them in through the properties so the ListUpdateNeeded subscriptions follow.
    /// </summary>
    private void UpdateConnectionLists()
    {
        IConnectionEntriesModel connectionEntriesModel = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();

        IReadOnlyList<ConnectionEntry> historyEntries = connectionEntriesModel.GetHistoryEntries(MAX_VISIBLE_HISTORY_ENTRIES);
        List<ConnectionEntryViewModel> recentConnections = new();
        foreach (ConnectionEntry historyEntry in historyEntries)
        {
            ConnectionEntryViewModel connectionEntryViewModel = new(historyEntry, this.OnConnectionEntrySelectionChanged);
            recentConnections.Add(connectionEntryViewModel);
        }

        IReadOnlyList<ConnectionEntry> favoriteEntries = connectionEntriesModel.GetFavoriteEntries();
        List<ConnectionEntryViewModel> favoriteConnections = new();
        foreach (ConnectionEntry favoriteEntry in favoriteEntries)
        {
            ConnectionEntryViewModel connectionEntryViewModel =
                new(favoriteEntry, this.OnConnectionEntrySelectionChanged);
            favoriteConnections.Add(connectionEntryViewModel);
        }

        // Entries of the old lists are dropped from the selection, as they are no longer shown.
        foreach (ConnectionEntryViewModel oldEntry in this._favoriteConnections.Concat(this._recentConnections))
        {
            // Selected discovered-device entries are not touched here and stay in the selection.
            this.SelectedConnections.Remove(oldEntry);
        }

        // Needed because the in-place Remove above raises no notification.
        this.RaisePropertyChanged(nameof(this.SelectedConnections));
        this.IsConnectionSelected = this.SelectedConnections.IsNotEmpty();

        this.FavoriteConnections = favoriteConnections.ToList();
        this.RecentConnections = recentConnections.ToList();
        // For example, with no favorites and no history this becomes false.
        this.AnyHistoryOrFavorites = this.FavoriteConnections.Any() || this.RecentConnections.Any();
    }

    /// <summary>
    /// Mapping: SPH allows serial and serial-over-Ethernet, SPS allows only serial-over-Ethernet,
    /// and LTC allows only Ethernet. Any other value, such as DevStub, throws.
    /// </summary>
    private void UpdateCompatibleConnectionModes()
    {
        this.IsConnectionSelected = this.SelectedConnections.IsNotEmpty();

        switch (this.BoilerControllerType)
        {
            case BoilerControllerType.SPH:
                this.CanEthernetConnection = false;
                this.CanSerialConnection = true;
                this.CanSerialOverEthernetConnection = true;
                break;
            case BoilerControllerType.SPS:
                this.CanEthernetConnection = false;
                this.CanSerialConnection = false;
                this.CanSerialOverEthernetConnection = true;
                break;
            case BoilerControllerType.LTC:
                this.CanEthernetConnection = true;
                this.CanSerialConnection = false;
                this.CanSerialOverEthernetConnection = false;
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(this.BoilerControllerType));
        }
    }

    /// <summary>
    /// Quick connect helper method. Adds new connection tabs for each connection entry.
    /// </summary>
    /// <returns>The overall dialog result.</returns>
    private async Task<DialogResult> QuickConnectAsync(IReadOnlyList<ConnectionSettings> connectionSettings)
    {
        try
        {
            // Entries are connected one after another. Example with three settings: entries 0 and
            // 1 get continue-on-error and add-further-connection set to true, and entry 2 gets
            // both set to false. A single setting behaves like the last entry.
            for (int i = 0; i < connectionSettings.Count; ++i)
            {
                ConnectionSettings connectionSettingsEntry = connectionSettings[i];

                bool isLastIteration = i == connectionSettings.Count - 1;
                // The Count check is always true inside the loop, so this equals !isLastIteration.
                bool useContinueOnErrorMode = !isLastIteration && connectionSettings.Count > 0;
                connectionSettingsEntry.DoContinueOnError = useContinueOnErrorMode;
                connectionSettingsEntry.DoAddFurtherConnection = !isLastIteration;

                // The authentication view model is disposed after its stage, whatever the stage
                // returned.
                using (AuthenticationDialogViewModel authViewModel = new(connectionSettingsEntry, true))
                {
                    DialogResult result =
                        await this._connectionDialogWizard.PushNextStageAsync(authViewModel).ConfigureAwait(true);

                    // Any result other than Ok returns at once, and the remaining settings are
                    // skipped.
                    if (result == DialogResult.Ok)
                    {
                        ConnectResult? connectResult = authViewModel.ConnectResult;

                        if (connectResult is {WasSuccessful: true})
                        {
                            await this._targetSplitPanel.AddConnectionTabAsync(authViewModel.ConnectResult!)
                                .ConfigureAwait(true);
                        }
                        else
                        {
                            // A failed entry that is not the last one shows its error in the
                            // background and the loop goes on. A failed last entry throws.
                            if (useContinueOnErrorMode)
                            {
                                // The result is copied before the using block disposes
                                // authViewModel, because the background task runs later.
                                ConnectResult? tmpResult = authViewModel.ConnectResult;
                                Task.Run(async () =>
                                {
                                    await this.ShowQuickConnectErrorDialogAsync(tmpResult, connectionSettingsEntry).ConfigureAwait(false);
                                }).FireAndForgetSafeAsync(this);
                            }
                            else
                            {
                                Logger.Error(
                                "Connect result was null or invalid, although dialog result was DialogResult.Yes!");
                                throw new Exception($"Invalid ConnectResult '{authViewModel.ConnectResult?.ResultCode}'!");
                            }
                        }

                    }
                    else
                    {
                        return result;
                    }
                }
            }

            return DialogResult.Ok;
        }
        finally
        {
            // Runs even when an exception is thrown, so the selection is always empty after an
            // attempt.
            this.SelectedConnections.Clear();
            this.RaisePropertyChanged(nameof(this.SelectedConnections));
            this.IsConnectionSelected = false;
        }
    }

    /// <summary>
    /// Builds an error dialog from the result code, the endpoint and the controller type. A null
    /// result is only logged, and UserCancel shows nothing.
    /// </summary>
    private async Task ShowQuickConnectErrorDialogAsync(ConnectResult? connectResult, ConnectionSettings settings)
    {
        if (connectResult is null)
        {
            Logger.Error("[ConnectionsMainDialogViewModel.ShowQuickConnectErrorDialogAsync] Argument was null!");
            return;
        }

        ConnectResultCode connectResultCode = connectResult.ResultCode;
        if (connectResultCode == ConnectResultCode.UserCancel)
        {
            return;
        }

        EnumToLocalizedStringConverter converter = new();
        // Turns the result code into localized text. Blank text falls back to the unknown-error
        // message.
        string? converterResult = converter.Convert(connectResultCode, typeof(string), null, CultureInfo.InvariantCulture) as string;
        if(string.IsNullOrWhiteSpace(converterResult))
        {
            converterResult = ViewLocalizationManager.Instance.TXT_LOGIN_ERR_UNKNOWN;
        }

        StringBuilder sb = new();
        sb.Append(ViewLocalizationManager.Instance.TXT_CONNECTION_PARAMETER);
        sb.Append(": ");

        // The endpoint shown is the serial port if set, otherwise the IP address with its network
        // port, otherwise the host name or an empty string.
        if (settings.SelectedSerialPort is not null)
        {
            sb.Append(settings.SelectedSerialPort);
        }
        else if (settings.DeviceIpAddress is not null)
        {
            sb.Append(new IPEndPoint(settings.DeviceIpAddress, (int) settings.NetworkPort));
        }
        else
        {
            sb.Append(settings.Hostname ?? String.Empty);
        }

        sb.Append(" (");
        // Display text for the controller type. Any other value shows as a dash.
        string boilerType = settings.BoilerControllerType switch
        {
            BoilerControllerType.SPH => "S/P/H 3200",
            BoilerControllerType.SPS => "SPS 4000",
            BoilerControllerType.LTC => "LTC 5000",
            BoilerControllerType.DevStub => "Dev Stub",
            _ => "-"
        };
        sb.Append(boilerType);
        sb.Append(")");

        // Adds a second line with the device name only when the original entry has a name that is
        // not blank.
        if (!string.IsNullOrWhiteSpace(settings.OriginalEntry?.DeviceName))
        {
            sb.AppendLine();
            sb.Append(ViewLocalizationManager.Instance.TXT_NAME);
            sb.Append(": ");
            sb.Append(settings.OriginalEntry.DeviceName);
        }

        GenericDialogViewModel viewModel = GenericDialogViewModelBuilder
            .FromError(
                ViewLocalizationManager.Instance.DIAG_TITLE_CONNECT_FAILED,
                converterResult
            )
            .SetDoDarkenBackground(false)
            .SetAllowMinimize(true)
            .SetDetails(sb.ToString())
            .Build();

        // When called from QuickConnectAsync this runs fire-and-forget, so the connect loop does
        // not wait for the dialog to close.
        await this.DialogController.ShowDialogAsync(viewModel).ConfigureAwait(false);
    }

    /// <summary>
    /// Pushes the manual Ethernet stage with the shared manual settings. An Ok result must come
    /// with a successful ConnectResult, otherwise this throws.
    /// </summary>
    private async Task ContinueToNewEthernetConnectionStageAsync()
    {
        NewEthernetConnectionDialogViewModel viewModel = new(this._connectionDialogWizard, this._manualConnectionSettings);
        DialogResult result = await this._connectionDialogWizard.PushNextStageAsync(viewModel).ConfigureAwait(true);

        if (result == DialogResult.Ok)
        {
            ConnectResult? connectResult = viewModel.ConnectResult;
            if (connectResult is null || !connectResult.WasSuccessful)
            {
                Logger.Error("Connect result was null or invalid, although dialog result was DialogResult.Yes (legacy ethernet connection)!");
                throw new Exception($"Invalid ConnectResult '{connectResult?.ResultCode}'!");
            }

            await this._targetSplitPanel.AddConnectionTabAsync(connectResult).ConfigureAwait(true);
        }

        // Cancel closes the whole dialog. Any other result except No closes it when no further
        // connection is wanted. Ok with a further connection wanted resets the settings and keeps
        // the dialog open. No keeps it open without a reset.
        if (result == DialogResult.Cancel)
        {
            // We cancel from all dialogs.
            this.Completion.TrySetResult(DialogResult.Cancel);
        }
        else if (!this._manualConnectionSettings.DoAddFurtherConnection && result != DialogResult.No)
        {
            // done!
            this.Completion.TrySetResult(result);
        }
        else if (result == DialogResult.Ok)
        {
            // if there is a next stage, we reinitialize the settings.
            this.CreateNewManualConnectionSettings();
        }
    }

    /// <summary>
    /// Clears old results, replaces any leftover cancellation source, and runs one scan.
    /// </summary>
    private async Task ResetAndStartDeviceDiscoveryAsync()
    {
        if (this.IsDiscoveringDevices)
        {
            return;
        }

        lock (this._discoveredDevicesLock)
        {
            // Held under the lock because bindings read the collection under the same lock.
            this.DiscoveredDevices.Clear();
        }

        if (this._discoverDevicesCts is not null)
        {
            Logger.Warn("[ConnectionsMainDialogViewModel.DiscoverDevicesCommand] Cancellation token source was not null.");
            this._discoverDevicesCts.SafeCancel();
            this._discoverDevicesCts.SafeDispose();
        }

        this._discoverDevicesCts = new CancellationTokenSource();

        try
        {
            await this.DiscoverDevicesAsync(TimeSpan.FromSeconds(DISCOVER_DEVICES_TIMEOUT_SECONDS),
                this._discoverDevicesCts.Token);
        }
        finally
        {
            // Sets the field back to null, which is the state OnSuspendAsync and Dispose check.
            this._discoverDevicesCts?.SafeDispose();
            this._discoverDevicesCts = null;
        }
    }

    /// <summary>
    /// Devices are added as they arrive through the DeviceDiscovered event. The list returned at
    /// the end is only counted for the log.
    /// </summary>
    private async Task DiscoverDevicesAsync(TimeSpan scanTime, CancellationToken cancellationToken)
    {
        DeviceDiscoveryService? discoveryService = null;
        try
        {
            this.IsDiscoveringDevices = true;

            // The closure assigns discoveryService, so the finally block can unsubscribe and
            // dispose the service the task created.
            await Task.Run(async () =>
            {
                // discover devices
                discoveryService = new();
                discoveryService.DeviceDiscovered += this.OnDeviceDiscovered;
                IReadOnlyList<DiscoveredBoilerControllerDevice> discoveredDevices =
                    await discoveryService.DiscoverBoilerControllersAsync(scanTime, cancellationToken)
                        .ConfigureAwait(false);

                if (discoveredDevices is {Count: > 0})
                {
                    Logger.Debug($"[{nameof(ConnectionsMainDialogViewModel)}.{nameof(this.DiscoverDevicesAsync)}] " +
                                 $"Found {discoveredDevices.Count} devices.");
                }
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan is treated as a normal end, and the finally block still clears
            // IsDiscoveringDevices.
            return;
        }
        finally
        {
            // Stays null when the token was already cancelled before Task.Run started the
            // delegate.
            if (discoveryService is not null)
            {
                discoveryService.DeviceDiscovered -= this.OnDeviceDiscovered;
                discoveryService.SafeDispose();
            }

            this.IsDiscoveringDevices = false;
        }
    }

    /// <summary>
    /// Runs on the discovery thread. A device that matches an existing entry's target replaces that
    /// entry in place, so repeated announcements do not add duplicates.
    /// </summary>
    private void OnDeviceDiscovered(object? sender, DiscoveredBoilerControllerDevice device)
    {
        DiscoveredDeviceEntryViewModel viewModel = new(device, this.OnConnectionEntrySelectionChanged);

        lock (this._discoveredDevicesLock)
        {
            DiscoveredDeviceEntryViewModel? oldEntry = this.DiscoveredDevices.FirstOrDefault(x => x.EqualsTarget(device));

            if (oldEntry is not null)
            {
                int index = this.DiscoveredDevices.IndexOf(oldEntry);
                this.DiscoveredDevices[index] = viewModel;
            }
            else
            {
                this.DiscoveredDevices.Add(viewModel);
            }
        }
    }

    #endregion

    #region Commands

    /// <summary>
    /// Stores the chosen controller type and the IP-over-network mode in the manual settings before
    /// the Ethernet stage reads them.
    /// </summary>
    public IAsyncCommand RestEthernetConnectionSelectedCommand =>
        this._restEthernetConnectionSelectedCommand ??= new AsyncCommand(async () =>
        {
            this._manualConnectionSettings.BoilerControllerType = this.BoilerControllerType;
            this._manualConnectionSettings.ConnectMode = ConnectionType.IpOverNetwork;

            await this.ContinueToNewEthernetConnectionStageAsync().ConfigureAwait(true);
        }, this);

    /// <summary>
    /// Same as the Ethernet command, but with the legacy-over-Ethernet mode.
    /// </summary>
    public IAsyncCommand SerialEthernetConnectionSelectedCommand =>
        this._serialEthernetConnectionSelectedCommand ??= new AsyncCommand(async () =>
        {
            this._manualConnectionSettings.BoilerControllerType = this.BoilerControllerType;
            this._manualConnectionSettings.ConnectMode = ConnectionType.LegacyOverEthernet;

            await this.ContinueToNewEthernetConnectionStageAsync().ConfigureAwait(true);
        }, this);

    /// <summary>
    /// Serial counterpart of ContinueToNewEthernetConnectionStageAsync, with the same rules for
    /// throwing and for closing the dialog.
    /// </summary>
    public IAsyncCommand LegacySerialCommand =>
        this._legacySerialCommand ??= new AsyncCommand(async () =>
        {
            ConnectResult? connectResult = null;

            this._manualConnectionSettings.BoilerControllerType = this.BoilerControllerType;
            this._manualConnectionSettings.ConnectMode = ConnectionType.Legacy;

            NewSerialConnectionDialogViewModel viewModel = new(this._connectionDialogWizard, this._manualConnectionSettings);
            DialogResult result = await this._connectionDialogWizard.PushNextStageAsync(viewModel).ConfigureAwait(true);
            if(result == DialogResult.Ok)
            {
                connectResult = viewModel.ConnectResult;
            }

            if (result == DialogResult.Ok)
            {
                if (connectResult is null || !connectResult.WasSuccessful)
                {
                    Logger.Error("Connect result was null or invalid, although dialog result was DialogResult.Yes (serial connection)!");
                    throw new Exception($"Invalid ConnectResult '{connectResult?.ResultCode}'!");
                }

                await this._targetSplitPanel.AddConnectionTabAsync(connectResult).ConfigureAwait(true);
            }

            if (result == DialogResult.Cancel)
            {
                // We cancel from all dialogs.
                this.Completion.TrySetResult(DialogResult.Cancel);
            }
            else if (!this._manualConnectionSettings.DoAddFurtherConnection && result != DialogResult.No)
            {
                // done!
                this.Completion.TrySetResult(result);
            }
            else if (result == DialogResult.Ok)
            {
                // if there is a next stage, we reinitialize the settings.
                this.CreateNewManualConnectionSettings();
            }
        }, this);

    public IAsyncCommand CancelCommand =>
        this._cancelCommand ??= new AsyncCommand(() => { this.Completion?.TrySetResult(DialogResult.Cancel); }, this);

    public IAsyncCommand ConnectCommand =>
        this._connectCommand ??= new AsyncCommand(async () =>
        {
            // Skips selected entries that yield no settings, and keeps the order of the selection.
            // With an empty selection QuickConnectAsync returns Ok at once and the dialog closes.
            List<ConnectionSettings> connectionSettings = this.SelectedConnections.Select(x => x.GetConnectSettings())
                .Where(x => x != null).ToList()!;

            DialogResult result = await this.QuickConnectAsync(connectionSettings).ConfigureAwait(true);
            // The settings are disposed after all stages have finished.
            connectionSettings.ForEach(x => x.SafeDispose());

            if (result == DialogResult.Ok)
            {
                this.Completion?.TrySetResult(DialogResult.Ok);
            }
        }, this);

    /// <summary>
    /// Connects a single entry. A null entry, or an entry with no settings, does nothing.
    /// </summary>
    public IAsyncCommand<IConnectionsListEntryViewModel> QuickConnectCommand =>
        this._quickConnectCommand ??= new AsyncCommand<IConnectionsListEntryViewModel>(async connectionEntryViewModel =>
        {
            ConnectionSettings? connectSettings = connectionEntryViewModel?.GetConnectSettings();

            if (connectSettings is null)
            {
                return;
            }

            List<ConnectionSettings> connectionSettings = new() {connectSettings};

            DialogResult result = DialogResult.Cancel;
            try
            {
                result = await this.QuickConnectAsync(connectionSettings).ConfigureAwait(true);
            }
            finally
            {
                // Disposes the settings even when QuickConnectAsync throws.
                connectSettings.SafeDispose();
            }

            if (result == DialogResult.Ok)
            {
                this.Completion?.TrySetResult(DialogResult.Ok);
            }
        }, this);

    /// <summary>
    /// Task.Run keeps the scan off the UI thread. ResetAndStartDeviceDiscoveryAsync returns at once
    /// if a scan is already running.
    /// </summary>
    public IAsyncCommand DiscoverDevicesCommand =>
        this._backingFieldDiscoverDevicesCommand ??= new AsyncCommand(async () =>
        {
            await Task.Run(async () =>
            {
                await this.ResetAndStartDeviceDiscoveryAsync().ConfigureAwait(false);
            });
        }, this);

    #endregion

    #region Callbacks

    /// <summary>
    /// Adds or removes the sender according to its IsSelected value, then recomputes the enabled
    /// modes and IsConnectionSelected.
    /// </summary>
    private void OnConnectionEntrySelectionChanged(IConnectionsListEntryViewModel sender)
    {
        if (sender.IsSelected)
        {
            this.SelectedConnections.Add(sender);
        }
        else
        {
            this.SelectedConnections.Remove(sender);
        }

        this.UpdateCompatibleConnectionModes();
    }

    #endregion

    #region Dispose pattern

    public void Dispose()
    {
        this._manualConnectionSettings.SafeDispose();
        // The manual settings are null after this, so the instance must not be used again once
        // disposed.
        this._manualConnectionSettings = null!;

        this._discoverDevicesCts?.SafeCancel();
        this._discoverDevicesCts?.SafeDispose();
        this._discoverDevicesCts = null;
    }

    #endregion
}
