/*
 * Drives the status bar for one tab's data source. On resume it fills the display from the live
 * boiler connection, or from the import timestamps for an imported source. For an online source it
 * reads the software version and the two status values, subscribes to value updates and
 * configuration changes, and starts a one-second timer that recomputes the uptime. Value updates,
 * configuration changes and a switch to a connected state all refresh these properties while the
 * tab is active. On suspend the subscriptions are removed, the timer is torn down and every
 * display value is cleared, so resume and suspend are meant to alternate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Timers;
using ZENROVEX.MVVM.Navigation;
using Common;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Settings;
using Visualization.App.ViewModel.SubContent.TrendSystem;
using Timer = System.Timers.Timer;

namespace Visualization.App.ViewModel.SubContent;

#region StatusBarViewModel

internal class StatusBarViewModel :
    BaseViewModel,
    IValueObserver,
    IDisposable
{
    /// <summary>
    /// Created by StartUpTimeTimer and torn down in OnSuspendAsync or Dispose; null while no online
    /// source is shown.
    /// </summary>
    private Timer _upTimeTimer;
    /// <summary>
    /// Cached connection info whose ConnectedTimestamp is read on every timer tick, so the uptime
    /// follows whatever connection was last passed to UpdateConnectionProperties.
    /// </summary>
    private ConnectionInfo _connectionInfo;

    public AbstractDataSourceInfo SelectedTabSourceInfo
    {
        get => _backingFieldSelectedTabSourceInfo;
        private set
        {
            if (value == _backingFieldSelectedTabSourceInfo) return;
            _backingFieldSelectedTabSourceInfo = value;
            RaisePropertyChanged();
        }
    }

    private string _connectionVersion = string.Empty;
    public string ConnectionVersion
    {
        get => _connectionVersion;
        private set
        {
            if (_connectionVersion == value) return;
            _connectionVersion = value;
            RaisePropertyChanged();
        }
    }

    public int ConnectionUpDays
    {
        get => _connectionUpDays;
        set
        {
            if (_connectionUpDays == value) return;
            _connectionUpDays = value;
            RaisePropertyChanged();
        }
    }

    public string ConnectionUpTime
    {
        get => _connectionUpTime;
        private set
        {
            if (_connectionUpTime == value) return;
            _connectionUpTime = value;
            RaisePropertyChanged();
        }
    }

    public ConnectionStatus CurrentConnectionStatus
    {
        get => _currentConnectionStatus;
        set
        {
            if (_currentConnectionStatus == value) return;
            _currentConnectionStatus = value;
            RaisePropertyChanged();

            // Other dependencies...
            RaisePropertyChanged(nameof(IsConnected));
        }
    }
    /// <summary>
    /// DemoMode counts as connected too, so a switch into demo mode also triggers the refresh in
    /// OnConnectionStatusChanged.
    /// </summary>
    public bool IsConnected => CurrentConnectionStatus == ConnectionStatus.Connected
                               || CurrentConnectionStatus == ConnectionStatus.DemoMode;

    /// <summary>
    /// Auto-property without change notification; every assignment is followed by an explicit
    /// RaisePropertyChanged.
    /// </summary>
    public ValueAndDescriptor BoilerPlantStatusValue { get; private set; }

    public ValueAndDescriptor BoilerStatusValue
    {
        get => _boilerStatusValue;
        private set
        {
            if (Equals(value, _boilerStatusValue)) return;
            _boilerStatusValue = value;
            RaisePropertyChanged();
        }
    }

    public string ImportedAtTimestamp
    {
        get => _importedAtTimestamp;
        set
        {
            if (_importedAtTimestamp == value) return;
            _importedAtTimestamp = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// The data source is fixed for the lifetime of the instance; a null source makes both resume
    /// and suspend return without doing anything.
    /// </summary>
    public StatusBarViewModel(
        INavigationController navigationController,
        IBusyController busyController,
        AbstractDataSourceInfo selectedTabSourceInfo)
        : base(
            SimpleIoc.Default.GetInstance<IDialogController>(),
            navigationController,
            busyController
        )
    {
        SelectedTabSourceInfo = selectedTabSourceInfo;
    }

    public override Task OnResumeAsync()
    {
        if (SelectedTabSourceInfo is null)
        {
            return Task.CompletedTask;
        }
        
        // The UI culture from the settings formats the version and the import timestamps on
        // resume, while the event handlers use the localization manager's culture instead.
        var settings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.CultureSettings;
        var uiCulture = settings.UiCulture;
        switch (SelectedTabSourceInfo.SourceType)
        {
            case DataSourceType.OnlineSource:
                
                // Get connection...
                var conn = SimpleIoc.Default
                    .GetInstance<IBoilerConnectionsManager>()
                    .GetConnection(SelectedTabSourceInfo.SourceId);

                if (conn is not null)
                {
                    // Update connection stuff...
                    UpdateConnectionProperties(conn, uiCulture);

                    // Register other events as well...
                    conn.OnConfigurationChanged -= OnConnectionConfigurationChanged;
                    // Removing before adding leaves exactly one subscription even when resume runs
                    // several times, since removing a handler that is not attached does nothing.
                    conn.OnConfigurationChanged += OnConnectionConfigurationChanged;

                    // For the moment we need to always forward this information, because this way it will be updated...
                    StartUpTimeTimer(_connectionInfo.ConnectedTimestamp);
                }

                break;

            case DataSourceType.ImportedSource:

                // The timestamps we display should depend on whether the data source is a mere import or an exported file...
                if (SelectedTabSourceInfo is ImportedDataSourceInfo importedDataSourceInfo)
                {
                    // A creation timestamp later than the Unix epoch is preferred; a default or
                    // epoch value falls back to the import time. Both are shown with the "g"
                    // general short date/time pattern.
                    ImportedAtTimestamp = importedDataSourceInfo.CreationTimestamp > DateTime.UnixEpoch
                        ? importedDataSourceInfo.CreationTimestamp.ToString("g", uiCulture)
                        : importedDataSourceInfo.ImportTimestamp.ToString("g", uiCulture);
                }
                else
                {
                    ImportedAtTimestamp = string.Empty;
                }

                // No need for updates here...

                break;
            default:
                // Only online and imported sources are supported; any other source type fails both
                // on resume and on suspend.
                throw new InvalidOperationException(
                    $"Data source type '{SelectedTabSourceInfo.SourceType.ToString()}' cannot be handled by the status bar.");
        }

        return Task.CompletedTask;
    }

    public override Task OnSuspendAsync()
    {
        if (SelectedTabSourceInfo is null)
        {
            return Task.CompletedTask;
        }

        switch (SelectedTabSourceInfo.SourceType)
        {
            case DataSourceType.OnlineSource:
                var conn = SimpleIoc.Default
                    .GetInstance<IBoilerConnectionsManager>()
                    .GetConnection(SelectedTabSourceInfo.SourceId);

                if (conn is not null)
                {
                    conn.DataService.UnregisterObserver(this);
                    conn.OnConfigurationChanged -= OnConnectionConfigurationChanged;
                }

                // Falls through to the imported-source branch, so online sources get the same
                // timer teardown and clearing of values after their subscriptions are removed.
                goto case DataSourceType.ImportedSource;

            case DataSourceType.ImportedSource:
                if (_upTimeTimer is not null)
                {
                    _upTimeTimer.Elapsed -= UpTimeTimerOnElapsed;
                    _upTimeTimer.Stop();
                    _upTimeTimer.Dispose();
                    _upTimeTimer = null;
                }

                ConnectionVersion = string.Empty;
                ConnectionUpTime = string.Empty;
                // The plant status has no notifying setter, so both properties are raised by hand
                // to make sure bindings see the cleared state.
                BoilerPlantStatusValue = null;
                BoilerStatusValue = null;
                RaisePropertyChanged(nameof(BoilerPlantStatusValue));
                RaisePropertyChanged(nameof(BoilerStatusValue));
                ImportedAtTimestamp = string.Empty;
                break;
            default:
                throw new InvalidOperationException(
                    $"Data source type '{SelectedTabSourceInfo.SourceType.ToString()}' cannot be handled by the status bar.");
        }

        return Task.CompletedTask;
    }

    #region ConfigurationChanged event handler

    /// <summary>
    /// Only component or software version changes cause a reload; any other reason is ignored. The
    /// connection is looked up by the event's ID, not taken from the sender.
    /// </summary>
    private void OnConnectionConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
    {
        // If the components or the software version changed, update data...
        if (e.Reason is EventReason.ComponentsChanged or EventReason.SoftwareVersionChanged)
        {
            var conn = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(e.ConnectionId);
            UpdateConnectionProperties(conn, ViewLocalizationManager.Instance.UiCulture);
        }
    }

    #endregion

    #region Property update helper methods

    /// <summary>
    /// Central refresh used by resume, configuration changes and reconnects: caches the connection
    /// info, sets the version text and re-subscribes to the status values. A null connection leaves
    /// everything unchanged.
    /// </summary>
    private void UpdateConnectionProperties(IBoilerConnection conn, CultureInfo culture)
    {
        if (conn is null)
        {
            return;
        }

        // Keep a reference...
        _connectionInfo = conn.ConnectionInfo;
        // When the connection has no software version, ConnectionVersion becomes null rather than
        // empty.
        ConnectionVersion = _connectionInfo.BoilerSoftwareVersion?.ToString(culture,
            _connectionInfo.ControllerType);

        RegisterForStatusValueUpdates(conn);
    }

    private string _connectionUpTime;
    private int _connectionUpDays;
    private ConnectionStatus _currentConnectionStatus;
    private AbstractDataSourceInfo _backingFieldSelectedTabSourceInfo;
    private ValueAndDescriptor _boilerStatusValue;
    private string _importedAtTimestamp;

    /// <summary>
    /// Wraps the connection's two status values with its cache key, then subscribes this observer
    /// to their IDs so OnValuesReceived can update them.
    /// </summary>
    private void RegisterForStatusValueUpdates(IBoilerConnection conn)
    {
        if (conn is null)
            return;

        var statusInfo = conn.StatusInfo;

        var cacheKey = conn.CacheKey;
        // Each wrap gets a new ValueAndDescriptor, so BoilerStatusValue always raises a change,
        // while BoilerPlantStatusValue's change is raised by hand.
        BoilerPlantStatusValue = statusInfo?.BoilerPlantStatusValue is null
            ? null
            : new ValueAndDescriptor(statusInfo.BoilerPlantStatusValue, cacheKey);
        RaisePropertyChanged(nameof(BoilerPlantStatusValue));
        BoilerStatusValue = statusInfo?.BoilerStatusValue is null
            ? null
            : new ValueAndDescriptor(statusInfo.BoilerStatusValue, cacheKey);

        // Unregistering before registering makes each call start from a fresh registration when
        // resume, configuration changes or reconnects repeat it.
        conn.DataService.UnregisterObserver(this);
        conn.DataService.Register(
            observer: this,
            notifyMode: IValueDataService.NotifyMode.ValueChanged
        );

        // Only non-empty descriptor IDs are requested; if neither wrapper exists no subscription
        // update is sent at all.
        if (BoilerPlantStatusValue is not null || BoilerStatusValue is not null)
        {
            var ids = new List<string>(2);
            if (!string.IsNullOrEmpty(BoilerPlantStatusValue?.ValueDescriptor?.Id))
            {
                ids.Add(BoilerPlantStatusValue.ValueDescriptor.Id);
            }

            if (!string.IsNullOrEmpty(BoilerStatusValue?.ValueDescriptor?.Id))
            {
                ids.Add(BoilerStatusValue.ValueDescriptor.Id);
            }

            conn.DataService.UpdateSubscriptionAdd(
                observer: this,
                valueIds: ids
            );
        }
    }

    #endregion

    #region Timer used to update connection UpTime

    /// <summary>
    /// Updates the display immediately so the first value does not wait a full second, then
    /// replaces any previous timer with a new repeating one.
    /// </summary>
    private void StartUpTimeTimer(DateTime ts)
    {
        // Perform an initial update of the connection UpTime...
        UpdateConnectionUpDaysAndUpTime(ts);

        // The old timer is detached before disposal so it cannot write a stale value after the new
        // one starts.
        if (_upTimeTimer is not null)
        {
            _upTimeTimer.Elapsed -= UpTimeTimerOnElapsed;
            _upTimeTimer.Dispose();
        }

        // Initialize timer object...
        _upTimeTimer = new Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
        _upTimeTimer.Elapsed += UpTimeTimerOnElapsed;
        _upTimeTimer.Start();
        _upTimeTimer.AutoReset = true;
    }

    /// <summary>
    /// Raised on a thread-pool thread by System.Timers.Timer; it reads the cached connection info,
    /// so a null cache clears the display.
    /// </summary>
    private void UpTimeTimerOnElapsed(object sender, ElapsedEventArgs e)
    {
        UpdateConnectionUpDaysAndUpTime(_connectionInfo?.ConnectedTimestamp);
    }

    /// <summary>
    /// A missing or DateTime.MinValue timestamp clears the display and sets the days to zero.
    /// </summary>
    private void UpdateConnectionUpDaysAndUpTime(DateTime? ts)
    {
        if (ts is null || ts.Value == DateTime.MinValue)
        {
            ConnectionUpDays = 0;
            ConnectionUpTime = string.Empty;
            return;
        }

        // Example: connected 1 day, 2 h, 3 min and 4 s ago gives ConnectionUpDays 1 and
        // ConnectionUpTime "02:03:04"; the days are kept out of the time string.
        TimeSpan opTime = DateTime.Now.Subtract(ts.Value);

        ConnectionUpDays = opTime.Days;
        ConnectionUpTime =
            opTime.Hours.ToString("D2", CultureInfo.InvariantCulture) + ":" +
            opTime.Minutes.ToString("D2", CultureInfo.InvariantCulture) + ":" +
            opTime.Seconds.ToString("D2", CultureInfo.InvariantCulture);
    }

    #endregion

    #region IValueObserver interface for parameter updates

    /// <summary>
    /// Matches each incoming value to one of the two wrapped status values by ordinal ID comparison
    /// and notifies the matching property.
    /// </summary>
    public void OnValuesReceived(object sender, ValueChangedEventArgs args)
    {
        foreach (var v in args.ValueUpdates)
        {
            IValue value = v;

            if (value is null)
            {
                // Should not happen...
                continue;
            }

            // Remember IDs to evaluate and check for...
            var idPlantStatus = BoilerPlantStatusValue?.ValueDescriptor?.Id;
            // The IDs are re-read for each update because the wrappers can be replaced between
            // notifications.
            var idStatus = BoilerStatusValue?.ValueDescriptor?.Id;

            // The plant status is checked first, so when both wrappers share an ID only the plant
            // status is updated.
            if (!string.IsNullOrEmpty(idPlantStatus) &&
                idPlantStatus.Equals(value.Id, StringComparison.Ordinal))
            {
                // The value is passed by reference into the existing wrapper, so the property
                // keeps its instance and needs an explicit change notification.
                BoilerPlantStatusValue.UpdateValue(ref value);
                RaisePropertyChanged(nameof(BoilerPlantStatusValue));
            }
            else if (!string.IsNullOrEmpty(idStatus) &&
                     idStatus.Equals(value.Id, StringComparison.Ordinal))
            {
                BoilerStatusValue.UpdateValue(ref value);
                RaisePropertyChanged(nameof(BoilerStatusValue));
            }
        }
    }

    #endregion

    #region Connection status notifications

    /// <summary>
    /// Records the new status and reloads connection data only when moving from a non-connected
    /// state into Connected or DemoMode.
    /// </summary>
    public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
    {
        // Captured before assignment because the setter changes what IsConnected returns.
        bool lastIsConnected = IsConnected;
        CurrentConnectionStatus = args.Status;

        if (!lastIsConnected && IsConnected)
        {
            // Now we are connected - so update connection data!
            var conn = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                .GetConnection(args.ConnectionId);
            UpdateConnectionProperties(conn, ViewLocalizationManager.Instance.UiCulture);
        }
    }

    #endregion

    /// <summary>
    /// Only tears down the timer; subscriptions are removed in OnSuspendAsync.
    /// </summary>
    public void Dispose()
    {
        if (_upTimeTimer is not null)
        {
            _upTimeTimer.Elapsed -= UpTimeTimerOnElapsed;
            _upTimeTimer.Dispose();
            _upTimeTimer = null;
        }
    }
}

#endregion
