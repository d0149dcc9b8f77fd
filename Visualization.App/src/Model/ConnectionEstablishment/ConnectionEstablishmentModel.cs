/*
 * Connects the application to boiler controllers over serial, IP, hostname or a direct Ethernet
 * cable, and handles license checks, connection history, time synchronisation, and user login and
 * logout around each connection. CreateConnectionAsync validates credentials and multi-session
 * rules, may reconfigure the local adapter, builds connect arguments and saves a history entry. It
 * then opens the data source through CreateConnectionInternalAsync, which also runs the time and
 * license checks. Services are resolved from SimpleIoc at each call, and direct Ethernet settings
 * of live connections sit in a lock-guarded dictionary so the adapter can later be reset to a DHCP
 * client.
 */
extern alias IPNetwork2;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using IPNetwork = IPNetwork2::System.Net.IPNetwork;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.System;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Connection;
using Communication.DirectEthernet;
using Communication.Manager;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Visualization.App.Model.Common.DataSources.Info;
using ConnectResult = Visualization.App.Model.Common.DataSources.Manager.ConnectResult;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.Connections;
using Visualization.App.Model.Connections.Dao;
using Visualization.App.Model.Settings;
using Visualization.App.Model.TrendSystem.Manager;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.App.Utils;
using Visualization.App.View.Dialog;
using Visualization.App.ViewModel.Dialog.Connections;
using Visualization.App.ViewModel.Dialog.Generic;
using Common;
using Common.Licensing;
using Common.Util;

namespace Visualization.App.Model.ConnectionEstablishment
{
    /// <summary>
    /// Holds two pieces of state: the map of live direct Ethernet connections and an auto-logout
    /// manager whose enabled state follows the licensed features. Dispose must be called to
    /// unsubscribe from the feature handler event; otherwise the handler keeps this instance
    /// reachable and keeps toggling its auto-logout manager.
    /// </summary>
    internal class ConnectionEstablishmentModel : IConnectionEstablishmentModel, IDisposable
    {
        /// <summary>
        /// Tolerance for clock differences between this PC and the controller, in minutes. A
        /// difference of 90 seconds is 1.5 minutes and fails the check, while 30 seconds (0.5)
        /// passes. It is used both before and after a time sync and in the license cross-check.
        /// </summary>
        private const int MAX_TIME_SYNC_DIFF_MINUTES = 1;

        /// <summary>
        /// Shared application logger. The static helpers below call Logger.Default() themselves
        /// because they cannot reach this instance field.
        /// </summary>
        private readonly ILog _logger = Logger.Default();

        /// <summary>
        /// Maps a connection ID to the settings that configured the local adapter for that direct
        /// Ethernet connection. An entry is added only after a successful direct connect and
        /// removed when the adapter is reset with a known ID. It is the only source for resetting
        /// the adapter on disconnect.
        /// </summary>
        private readonly Dictionary<string, ConnectionSettings> _directEthernetConnections = new Dictionary<string, ConnectionSettings>();
        /// <summary>
        /// Guards every read and write of the dictionary above, because connect, reset and query
        /// calls can run on different threads.
        /// </summary>
        private readonly object _directEthernetConnectionsLock = new object();
        /// <summary>
        /// Created once per model and switched on or off by the constructor and by
        /// FeatureManagerOnUnlockedFeaturesChanged, depending on whether the keep-logon feature is
        /// licensed.
        /// </summary>
        private readonly AutoLogoutManager _autoLogoutManager = new AutoLogoutManager();

        public ConnectionEstablishmentModel()
        {
            // The handler is resolved eagerly here, so the feature handler must already be
            // registered in SimpleIoc before this model is constructed.
            var keepAssuranceRelevantData = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
            // Subscribing first ensures that later license changes flip auto-logout on or off.
            // Dispose removes this subscription again.
            keepAssuranceRelevantData.OnUnlockedFeaturesChanged += this.FeatureManagerOnUnlockedFeaturesChanged;

            // Auto-logout starts enabled unless the current license grants keep-logon. With no
            // license loaded, IsKeepLogon decides alone.
            if (!this._autoLogoutManager.IsEnabled && !keepAssuranceRelevantData.IsKeepLogon)
            {
                this._autoLogoutManager.Enable();
            }
        }

        /// <summary>
        /// Runs the full connect flow and returns a ConnectResult instead of throwing for expected
        /// failures such as license, direct Ethernet or login errors. The settings object is
        /// mutated along the way: direct Ethernet DHCP setup overwrites DeviceIpAddress, and a
        /// failed setup may switch DirectEthernetType to ResetToDhcpClient. Callers should not
        /// reuse it assuming it is unchanged.
        /// </summary>
        public async Task<ConnectResult> CreateConnectionAsync(ConnectionSettings settings, EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            // Simulation controllers are rejected before any side effect, so no history entry or
            // adapter change happens for them.
            if (settings.BoilerControllerType == BoilerControllerType.Simulation)
            {
                throw new InvalidOperationException("This connection type is only intended to be used for development purposes!");
            }

            // The settings' ToString output goes to the debug log in full; whatever it prints
            // about credentials ends up in the log at that level.
            this._logger.Debug($"[{nameof(this.CreateConnectionAsync)}] Settings:\r\n{settings}");

            // Check for license credentials and if they are invalid abort with a message (skip when ignore flag was set in settings)
            if (!settings.DoIgnoreInvalidCredentials && !this.DoCheckLicenseCredentials(settings.LoginCredentials, out var codeDesc))
            {
                // codeDesc carries the mapped license failure, for example InvalidLicenseFile or
                // LicenseFileTargetIsWrong, straight to the caller.
                return ConnectResult.FromError(codeDesc);
            }

            // Check if multi session is allowed or if there exist connections
            var dataSrcManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();

            // Multi-session is allowed if either the application-wide feature handler or the
            // license being used for this connection grants it. The check only triggers when at
            // least one live data source already exists, so a first connection always passes this
            // gate.
            var featureManager = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
            if (!featureManager.IsMultiSession && dataSrcManager.GetLiveDataSourceInfos().Any())
            {
                // Non-license credentials such as user code or user and password cannot carry a
                // multi-session grant, so they fail here whenever another live source is open.
                if (!(settings.LoginCredentials is LicenseCredentialsBase licenseCredentials) || !licenseCredentials.LicenseContent.MultiSession)
                {
                    // No controller has been contacted yet, so the dialog receives empty boiler
                    // and customer information and only shows the allowed device list.
                    var boilerInfo = new BoilerInformation();
                    var customerInfo = new CustomerInformation();
                    // This await has no ConfigureAwait, so the continuation returns to the
                    // captured context, as the dialog controller presumably expects.
                    await ShowInsufficientLicenseDialogAsync(boilerInfo, customerInfo, featureManager.GetAllowedDevices()?.ToList(), false);

                    return ConnectResult.FromError(ConnectResultCode.InsufficientConnectLicense, new ApplicationException());
                }
            }

            // Connection via an ethernet cable needs to set a new ip address
            var isDirectEthernetConnection = settings.ConnectMode == ConnectionType.IpDirect;
            // The adapter must be configured before GetConnectArguments below, because in DHCP
            // mode SetupDirectEthernetConnectionAsync writes the chosen device address into
            // settings.DeviceIpAddress, and the IP connect-argument builder reads it from there.
            if (isDirectEthernetConnection)
            {
                // Any failure from the adapter change, including the exceptions thrown for a
                // failed AddressChanger result, is caught here and turned into a
                // DirectEthernetError after the user has seen an error dialog.
                try
                {
                    await SetupDirectEthernetConnectionAsync(settings).ConfigureAwait(false);
                }
                catch (Exception exc)
                {
                    this._logger.Error("Failed to setup direct ethernet connection.", exc);
                    var dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
                    var errorDialogViewModel = GenericDialogViewModel.FromError(ViewLocalizationManager.Instance.TXT_DIAG_DIRECT_ETHERNERT_ERROR_TITLE,
                        ViewLocalizationManager.Instance.TXT_DIAG_DIRECT_ETHERNERT_ERROR_MSG)
                        .SetException(exc).Build();
                    // ConfigureAwait(true) keeps the following dialogs on the captured context, so
                    // both dialogs are shown from the same context.
                    await dialogController.ShowDialogAsync(errorDialogViewModel).ConfigureAwait(true);

                    var dialogViewModel = GenericDialogViewModel.FromInfo(ViewLocalizationManager.Instance.TXT_DIAG_DIRECT_ETHERNET_RESET_TITLE,
                        ViewLocalizationManager.Instance.TXT_DIAG_DIRECT_ETHERNET_RESET_MSG)
                        .SetDisplayButtons(MessageBoxButton.YesNo).Build();
                    var dialogResult = await dialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true);
                    // Only an explicit Yes resets the adapter. Closing the dialog or pressing No
                    // leaves the adapter as the failed setup left it.
                    if (dialogResult == DialogResult.YesPressed)
                    {
                        // Switching the type on the caller's settings object is what makes the
                        // second SetupDirectEthernetConnectionAsync call take the reset branch. If
                        // this reset itself throws, the exception propagates out of
                        // CreateConnectionAsync instead of returning the DirectEthernetError
                        // result.
                        settings.DirectEthernetSettings.DirectEthernetType = DirectEthernetType.ResetToDhcpClient;
                        await SetupDirectEthernetConnectionAsync(settings).ConfigureAwait(false);
                    }

                    // The original setup exception is reported, not anything from the optional
                    // reset.
                    return ConnectResult.FromError(ConnectResultCode.DirectEthernetError, exc);
                }
            }

            // Create connect arguments
            var connectArguments = GetConnectArguments(settings);

            // Save to connection history
            var isConnectionExisting = settings.OriginalEntry != null;
            // OriginalEntry is set when the user connects from an existing history item. In that
            // case the item is updated in place and kept even if the connect fails. A new entry is
            // created otherwise and deleted again on failure.
            ConnectionEntry historyEntry;
            if (isConnectionExisting)
            {
                // Update existing connection history entry
                this.UpdateConnectionEntry(settings.OriginalEntry, settings);
                // UpdateConnectionEntry copies only connection and credential fields, so the
                // entry's identity, device settings and permission are preserved.
                historyEntry = settings.OriginalEntry;
            }
            else
            {
                // Create new connection history entry
                historyEntry = this.CreateConnectionEntry(settings);
            }
            // LastUsed is stamped before the connect attempt, so a failed attempt on an existing
            // entry still moves it to the top of the history by time.
            historyEntry.LastUsed = DateTime.Now;

            var connectionEntriesModel = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();
            // The entry is persisted before connecting, because CreateConnectionInternalAsync maps
            // the new connection ID to this entry during opening.
            connectionEntriesModel.AddOrUpdateEntry(historyEntry);

            // Establish the data source connection
            ConnectResult result = null;
            // The loop runs at most twice. On the first pass result is null and doRetry stays
            // false. If that attempt returns PasswordExpired, the condition loops, the second pass
            // sets doRetry to true and calls again, and the loop then ends whatever that result
            // is. HandleTimeLicenseChecksAsync returns PasswordExpired after a time sync for
            // controller types that handle the time difference themselves, which is what causes
            // this single reconnect.
            var doRetry = false;
            do
            {
                if (result?.ResultCode == ConnectResultCode.PasswordExpired)
                {
                    doRetry = true;
                }
                result = await this.CreateConnectionInternalAsync(connectArguments, historyEntry, progressEventHandler, cancellationToken).ConfigureAwait(false);
            } while (result?.ResultCode == ConnectResultCode.PasswordExpired && !doRetry);

            // Only failure returns reach this point with result set. The loop always assigns it at
            // least once, so it is never null here.
            if (!result.WasSuccessful)
            {
                // Revert connection history entry if connection fails
                if (!isConnectionExisting)
                {
                    // Only entries created by this attempt are removed. Existing entries keep
                    // their updated settings.
                    connectionEntriesModel.DeleteEntry(historyEntry);
                }

                // revert direct ethernet settings if failed with user invalidated login
                if (isDirectEthernetConnection)
                {
                    // The user is asked whether to put the adapter back to a DHCP client. No
                    // connection ID is passed, because nothing was added to the direct Ethernet
                    // map for a failed connect.
                    await this.ConnectionSettingsResetConnectionWithUserQuestionAsync(settings).ConfigureAwait(true);
                }
                return result;
            }
            // The data source ID from the result doubles as the connection ID in the connections
            // manager.
            var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(result.DataSourceInfo.SourceId);

            // Update connection history entry on successful connect
            UpdateConnectionHistoryEntrySuccessfulConnect(historyEntry, connection, settings, dataSrcManager, connectionEntriesModel);

            // Save direct ethernet settings (for ip change on disconnect)
            if (isDirectEthernetConnection)
            {
                // The settings are recorded only after success, so ResetConnectionWith...Async can
                // later find them by ID. Dictionary.Add throws if the same connection ID is
                // already present.
                lock (this._directEthernetConnectionsLock)
                {
                    this._directEthernetConnections.Add(connection.ConnectionInfo.ConnectionId, settings);
                }
            }

            // Always true at this point, because the failure case returned above.
            if (result.WasSuccessful)
            {
                this.StartAutoExportIfSettingEnabled(connection);
            }

            return result;
        }

        /// <summary>
        /// Shows the Yes/No prompt about resetting the direct Ethernet adapter. It returns true
        /// only for YesPressed, so closing the dialog counts as No.
        /// </summary>
        public async Task<bool> ConnectionSettingsResetConnectionQuestion()
        {
            var dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
            var title = ViewLocalizationManager.Instance.TXT_DIAG_DIRECT_ETHERNET_RESET_TITLE;
            var message = ViewLocalizationManager.Instance.TXT_DIAG_DIRECT_ETHERNET_RESET_MSG;

            var dialogViewModel = GenericDialogViewModel.FromInfo(title, message)
                .SetDisplayButtons(MessageBoxButton.YesNo).Build();
            var result = await dialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true);
            return result == DialogResult.YesPressed;
        }

        /// <summary>
        /// True while at least one successful direct Ethernet connection has not yet been reset
        /// through an ID-based reset.
        /// </summary>
        public bool IsDirectEthernetConnectionActive()
        {
            lock (this._directEthernetConnectionsLock)
            {
                return this._directEthernetConnections.Any();
            }
        }

        /// <summary>
        /// Looks up the settings under the lock but awaits outside it, because C# does not allow
        /// await inside a lock block. Unknown IDs, including connections that were not direct
        /// Ethernet, return without prompting.
        /// </summary>
        public async Task ResetConnectionWithUserQuestionAsync(string connectionId)
        {
            ConnectionSettings settings = null;

            lock (this._directEthernetConnectionsLock)
            {
                if (this._directEthernetConnections.ContainsKey(connectionId))
                {
                    settings = this._directEthernetConnections[connectionId];
                }
            }

            if (settings == null)
            {
                return;
            }

            await this.ConnectionSettingsResetConnectionWithUserQuestionAsync(settings, connectionId).ConfigureAwait(true);
        }

        /// <summary>
        /// Same lookup as the question variant, but resets the adapter immediately. The ID is
        /// passed on so the map entry is removed after the reset.
        /// </summary>
        public async Task ResetConnectionWithoutUserQuestionAsync(string connectionId)
        {
            ConnectionSettings settings = null;

            lock (this._directEthernetConnectionsLock)
            {
                if (this._directEthernetConnections.ContainsKey(connectionId))
                {
                    settings = this._directEthernetConnections[connectionId];
                }
            }

            if (settings == null)
            {
                return;
            }

            await this.ConnectionSettingsResetConnectionWithoutUserQuestionAsync(settings, connectionId).ConfigureAwait(true);
        }

        /// <summary>
        /// Logs in a different user on an existing connection and keeps the license features in
        /// step with the new credentials. The body runs on the thread pool with the cancellation
        /// token. If the token is already cancelled, Task.Run cancels the task and the await throws
        /// instead of returning a result.
        /// </summary>
        public async Task<ChangeUserResult> ChangeUserAsync(IBoilerConnection connection, LoginCredentials credentials, CancellationToken cancellation)
        {
            return await Task.Run(async () =>
            {
                // Null credentials are answered with InvalidCredentials after a fixed half-second
                // delay rather than immediately.
                if (credentials == null)
                {
                    await Task.Delay(500).ConfigureAwait(false);
                    return new ChangeUserResult(ChangeUserState.InvalidCredentials, null);
                }

                // License credentials are validated locally before anything is sent to the
                // controller. The license failure code is translated into a ChangeUserState.
                if (!this.DoCheckLicenseCredentials(credentials, out var connectResultCode))
                {
                    return new ChangeUserResult(ChangeUserResult.ConvertConnectResultCode(connectResultCode), null);
                }

                try
                {
                    var loginResponse = await connection.LoginAsync(new LoginRequest(credentials, cancellation)).ConfigureAwait(false);
                    // A null response and an unsuccessful one are both failures. Only the
                    // unsuccessful case has a reason code to translate.
                    if (loginResponse == null || !loginResponse.WasSuccessful)
                    {
                        return new ChangeUserResult(loginResponse == null ? ChangeUserState.UnknownError : ChangeUserResult.ConvertLoginFailureCode(loginResponse.LoginFailureReason), null);
                    }
                }
                catch (Exception exc)
                {
                    this._logger.Error("[ConnectionEntriesModel.ChangeUserAsync]", exc);
                    return new ChangeUserResult(ChangeUserState.UnknownError, exc);
                }

                // The license bookkeeping happens only after a successful login. A license login
                // replaces the connection's license features, re-checking an existing login keeps
                // them, and any other credential type removes them.
                var featureManager = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
                var connectionId = connection.ConnectionInfo.ConnectionId;
                if (credentials is LicenseCredentialsBase licenseCredentials)
                {
                    // This reads the content that DoCheckLicenseCredentials already validated
                    // above.
                    var license = FileHandling.ReadLicense(licenseCredentials.LicenseFileContent);
                    featureManager.AddLicense(connectionId, license);
                }
                else if (!(credentials is ChangePermissionAlreadyLoggedInCredentials))
                {
                    featureManager.RemoveLicense(connectionId);
                }

                return new ChangeUserResult(ChangeUserState.Success, null);
            }, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Logs the current user out and always drops the connection's license features unless the
        /// logout call itself throws. A null or failed response still removes them and is mapped
        /// into the returned state.
        /// </summary>
        public async Task<ChangeUserResult> LogoutUserAsync(IBoilerConnection connection, CancellationToken cancellation)
        {
            return await Task.Run(async () =>
            {
                LogoutResponse logoutResponse;
                try
                {
                    logoutResponse = await connection.LogoutAsync(new LogoutRequest(cancellation)).ConfigureAwait(false);
                }
                catch (Exception exc)
                {
                    // An exception leaves the license features in place and reports UnknownError
                    // with the exception attached.
                    this._logger.Error($"[{nameof(ConnectionEstablishmentModel)}.{nameof(this.LogoutUserAsync)}]", exc);
                    return new ChangeUserResult(ChangeUserState.UnknownError, exc);
                }

                SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().RemoveLicense(connection.ConnectionInfo.ConnectionId);
                // A null response maps to UnknownError. Otherwise the response status code is
                // translated into a ChangeUserState.
                return new ChangeUserResult(logoutResponse == null ? ChangeUserState.UnknownError : ChangeUserResult.ConvertResponseCode(logoutResponse.StatusCode), null);
            }).ConfigureAwait(false);
        }


        /// <summary>
        /// Asks the user first and resets only on Yes. connectionId is optional: without it the
        /// adapter is reset but the direct Ethernet map is left alone.
        /// </summary>
        private async Task ConnectionSettingsResetConnectionWithUserQuestionAsync(ConnectionSettings settings, string connectionId = null)
        {
            if (settings == null)
            {
                this._logger.Warn("try to reset null connection is not possible");
                return;
            }

            // Waits for the user's answer before touching the adapter, so a No leaves both the
            // adapter and the map unchanged.
            var qustionResult = await this.ConnectionSettingsResetConnectionQuestion().ConfigureAwait(true);
            if (!qustionResult)
            {
                return;
            }

            await this.ConnectionSettingsResetConnectionWithoutUserQuestionAsync(settings, connectionId).ConfigureAwait(true);
        }

        /// <summary>
        /// Resets the adapter to a DHCP client by switching the settings' type and running the
        /// normal setup path. The type change is written into the caller's settings object and
        /// stays there.
        /// </summary>
        private async Task ConnectionSettingsResetConnectionWithoutUserQuestionAsync(ConnectionSettings settings, string connectionId = null)
        {
            if (settings == null)
            {
                this._logger.Warn("try to reset null connection is not possible");
                return;
            }

            settings.DirectEthernetSettings.DirectEthernetType = DirectEthernetType.ResetToDhcpClient;

            // An exception from the reset propagates to the caller, and the map entry is then not
            // removed.
            await SetupDirectEthernetConnectionAsync(settings).ConfigureAwait(false);

            // Callers that reset after a failed connect pass no ID, because such a connection was
            // never added to the map.
            if (connectionId == null)
            {
                return;
            }

            lock (this._directEthernetConnectionsLock)
            {
                if (this._directEthernetConnections.ContainsKey(connectionId))
                {
                    this._directEthernetConnections.Remove(connectionId);
                }
            }
        }

        /// <summary>
        /// Creates connect arguments by the specified connect settings.
        /// </summary>
        /// <param name="connectionSettings">The connect settings.</param>
        /// <returns>Arguments to connect to a device based on the specified settings.</returns>
        private static ConnectArguments GetConnectArguments(ConnectionSettings connectionSettings)
        {
            // Language and trend request interval come from the application settings at the moment
            // of connecting, so later settings changes do not affect an already built argument
            // set.
            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            var requestedLanguage = settingsModel.AppSettings.CultureSettings.UiCulture.ToLanguage();
            var initialDataServiceInterval = TimeSpan.FromMilliseconds(settingsModel.AppSettings.TrendSystemSettings.RequestInterval);

            ConnectArgumentsBuilder builder;
            // The transport is chosen by the first field that is set, in the order serial port,
            // then IP address, then hostname. For example, settings with both a serial port and an
            // IP address produce serial arguments.
            if (connectionSettings.SelectedSerialPort != null)
            {
                builder = new SerialConnectArgumentsBuilder(connectionSettings.BoilerControllerType,
                    requestedLanguage,
                    connectionSettings.SelectedSerialPort);
            }
            else if (connectionSettings.DeviceIpAddress != null)
            {
                // The port is cast to int for IPEndPoint. IPEndPoint throws
                // ArgumentOutOfRangeException for values outside 0 to 65535.
                builder = new IpEndPointConnectArgumentsBuilder(connectionSettings.BoilerControllerType,
                    requestedLanguage,
                    new IPEndPoint(connectionSettings.DeviceIpAddress,
                        (int)connectionSettings.NetworkPort));
            }
            else if (!string.IsNullOrWhiteSpace(connectionSettings.Hostname))
            {
                builder = new HostnameEndPointConnectArgumentsBuilder(connectionSettings.BoilerControllerType,
                    requestedLanguage,
                    connectionSettings.Hostname,
                    connectionSettings.NetworkPort);
            }
            else
            {
                // Settings with no serial port, no IP address and a blank hostname cannot be
                // connected, and this exception propagates out of CreateConnectionAsync.
                throw new ArgumentException("Configured connect arguments are invalid! Cannot create arguments parameter!");
            }

            // The device cache is never deleted on connect from this path.
            builder.SetDoDeleteCache(false);
            builder.SetSynchronizeTime(connectionSettings.TimeSyncOption);
            builder.SetInitialDataServiceInterval(initialDataServiceInterval);
            builder.SetLoginCredentials(connectionSettings.LoginCredentials);

            builder.SetDoIgnoreInvalidCredentials(connectionSettings.DoIgnoreInvalidCredentials);

            // Collects the controller IDs this connection may reach. An empty list means no
            // restriction, and then no check callback is installed.
            var allowedControllers = new List<string>();

            var keepAssuranceRelevantData = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
            var doesAllowMultipleDevices = keepAssuranceRelevantData.IsMultiSession;
            var allowedControllerIds = keepAssuranceRelevantData.GetAllowedDevices();
            // A null result from GetAllowedDevices is treated the same as an empty list.
            if (allowedControllerIds != null && allowedControllerIds.Any())
            {
                allowedControllers.AddRange(allowedControllerIds);
            }

            // License credentials decide the final list. With equipment IDs, those IDs are added
            // to the handler's allowed devices. With none, the list is cleared, which lifts the
            // restriction even if the handler had allowed devices.
            if (connectionSettings.LoginCredentials is LicenseCredentialsBase licenseCredentials)
            {
                if (licenseCredentials.LicenseContent.EquipmentIDs.Any())
                {
                    allowedControllers.AddRange(licenseCredentials.LicenseContent.EquipmentIDs);
                }
                else
                {
                    allowedControllers.Clear();
                }
            }

            if (allowedControllers.Any())
            {
                // The controller calls this callback once it knows the boiler and customer
                // identity. Returning false is expected to stop the connect, after the dialog has
                // explained why.
                builder.SetCheckIfControllerIsAllowedCallback(
                async (boilerInformation, customerInformation) =>
                {
                    // The three real controller types share the same rule: the boiler ID or the
                    // manufacturer ID, formatted with the invariant culture, must appear in the
                    // list. The non-short-circuit | evaluates both lookups, which makes no
                    // difference to the result. Any other controller type throws inside the
                    // callback.
                    var isAllowed = connectionSettings.BoilerControllerType switch
                    {
                        BoilerControllerType.Ltc3200 =>
                            allowedControllers.Contains(boilerInformation.BoilerId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                            | allowedControllers.Contains(boilerInformation.ManufacturerId.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        BoilerControllerType.Sps4000 =>
                            allowedControllers.Contains(boilerInformation.BoilerId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                            | allowedControllers.Contains(boilerInformation.ManufacturerId.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        BoilerControllerType.Ltc5000 =>
                            allowedControllers.Contains(boilerInformation.BoilerId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                            | allowedControllers.Contains(boilerInformation.ManufacturerId.ToString(System.Globalization.CultureInfo.InvariantCulture)),

                        // Needed to run VisuServer with version < 4.5.13000 which contained a bug when checking the allowed connections.
                        BoilerControllerType.Simulation => true,
                        _ => throw new NotSupportedException($"Controller of type '{connectionSettings.BoilerControllerType}' not supported/implemented!"),
                    };

                    if (!isAllowed)
                    {
                        // The dialog receives the real boiler and customer information here,
                        // unlike the multi-session rejection in CreateConnectionAsync.
                        await ShowInsufficientLicenseDialogAsync(boilerInformation, customerInformation, allowedControllers, doesAllowMultipleDevices);
                    }

                    return isAllowed;
                });
            }

            return builder.Build();
        }

        /// <summary>
        /// Builds and shows the insufficient-license dialog and completes only after it is closed.
        /// </summary>
        private static async Task ShowInsufficientLicenseDialogAsync(BoilerInformation boilerInformation, CustomerInformation customerInformation, IReadOnlyList<string> allowedControllerIds, bool isMultipleConnectionsAllowed)
        {
            var viewModel = new InsufficientLicensedConnectionDialogViewModel(boilerInformation, customerInformation, allowedControllerIds, isMultipleConnectionsAllowed);
            await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(viewModel);
        }

        /// <summary>
        /// Opens the data source and runs the time and license checks. Every failure is turned into
        /// a ConnectResult, and anything already opened or registered is undone. On success with
        /// license file credentials, the license features are registered for the new connection.
        /// </summary>
        private async Task<ConnectResult> CreateConnectionInternalAsync(ConnectArguments connectArguments, ConnectionEntry connectionEntry, EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            // The Start stage is reported before any work, so a progress UI sees it even if
            // opening fails immediately.
            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.Start));
            var dataSrcManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();

            // Both values are written inside the Task.Run lambda and read after it completes. They
            // let the failure path undo the entry mapping and close the source even when the
            // failure came from an exception.
            string alreadyRegisteredConnection = null;
            string connectionId = null;
            ConnectResult connectResult;
            try
            {
                // The open and check sequence runs on the thread pool with the caller's token. A
                // token that is already cancelled makes the task fail with TaskCanceledException,
                // which is caught below.
                connectResult = await Task.Run(async () =>
                    {
                        var openResult = await dataSrcManager.OpenConnectionAsync(connectArguments,
                            SimpleIoc.Default.GetInstance<ILanguageManager>(),
                            connection =>
                            {
                                // This callback runs while the connection is being registered and
                                // links the new connection ID to the history entry. Its return
                                // value is passed back to the data source manager.
                                alreadyRegisteredConnection = connection.ConnectionInfo.ConnectionId;
                                return SimpleIoc.Default.GetInstance<IConnectionEntriesModel>().SetConnectionIdToConnectionEntryMapping(connection.ConnectionInfo.ConnectionId, connectionEntry);
                            },
                            progressEventHandler, cancellationToken).ConfigureAwait(false);
                        if (!openResult.WasSuccessful)
                        {
                            return openResult;
                        }

                        // From here on connectionId is set, so any later exception leads to the
                        // source being closed in the failure block below.
                        connectionId = openResult.DataSourceInfo.SourceId;
                        var boilerConnection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(connectionId);
                        progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.LoginCheckTime));

                        // A null result means the checks found nothing against the connection, so
                        // the open result stands. Any non-null result replaces it, including
                        // PasswordExpired, which makes CreateConnectionAsync retry once.
                        var timeLicenseResult = await this.HandleTimeLicenseChecksAsync(connectArguments.SynchronizeTime, boilerConnection, dataSrcManager, progressEventHandler, cancellationToken).ConfigureAwait(true);
                        var finalResult = timeLicenseResult ?? openResult;
                        // The source is closed here as soon as a check fails, rather than leaving
                        // it open until the caller reacts.
                        if (!finalResult.WasSuccessful && !string.IsNullOrWhiteSpace(connectionId))
                        {
                            await dataSrcManager.CloseDataSourceAsync(connectionId).ConfigureAwait(false);
                        }

                        return finalResult;
                    },
                    cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                // Cancellation surfaces as TaskCanceledException and a disposed connection as
                // ObjectDisposedException. Both are reported to the user as a cancel rather than
                // an error.
                connectResult = ConnectResult.FromError(ConnectResultCode.CancelledByUser);
            }
            catch (ObjectDisposedException)
            {
                connectResult = ConnectResult.FromError(ConnectResultCode.CancelledByUser);
            }
            catch (Exception exc)
            {
                connectResult = ConnectResult.FromError(ConnectResultCode.UnknownError, exc);
            }

            // The failure path undoes the work in reverse: close the opened source, then remove
            // the connection-to-entry mapping that the registration callback created.
            if (!connectResult.WasSuccessful)
            {
                if (connectionId != null)
                {
                    await dataSrcManager.CloseDataSourceAsync(connectionId).ConfigureAwait(false);
                }

                if (alreadyRegisteredConnection != null)
                {
                    SimpleIoc.Default.GetInstance<IConnectionEntriesModel>().RemoveConnectionIdToConnectionEntryMapping(alreadyRegisteredConnection);
                }

                return connectResult;
            }

            // Only LicenseFileCredentials are registered here. Program license credentials do not
            // match this type test unless their class derives from it.
            if (connectArguments.LoginCredentials is LicenseFileCredentials licenseFileCredentials)
            {
                try
                {
                    var featureManager = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();

                    var license = FileHandling.ReadLicense(licenseFileCredentials.LicenseFileContent);
                    // An unreadable license leaves the connection up without extra features, and
                    // nothing is logged.
                    if (license == null)
                    {
                        return connectResult;
                    }

                    featureManager.AddLicense(connectionId, license);
                }
                catch (Exception exc)
                {
                    // Failing to register license features does not fail the connect. The
                    // connection stays open with its default features.
                    this._logger.Error($"[{nameof(ConnectionEstablishmentModel)}.{nameof(this.CreateConnectionInternalAsync)}] Unlocking additional license features failed.", exc);
                }
            }

            return connectResult;
        }

        /// <summary>
        /// Returns null when time and license are acceptable, or a ConnectResult that should
        /// replace the open result. The three options mean: Download compares clocks and offers to
        /// set the controller's clock, UploadOnly only validates the license against the
        /// controller's clock, and DoNothing skips every check. An unknown option throws.
        /// </summary>
        private async Task<ConnectResult> HandleTimeLicenseChecksAsync(ConnectArguments.TimeSyncOption timeSyncOption,
            IBoilerConnection boilerConnection,
            IDataSourceManager dataSrcManager,
            EventHandler<ConnectProgressEventArgs> progressEventHandler,
            CancellationToken cancellationToken)
        {
            ConnectResult timeLicenseValidation = null;
            switch (timeSyncOption)
            {
                case ConnectArguments.TimeSyncOption.Download:
                    // A failed time read is only logged and leaves the result null, so in Download
                    // mode the connection proceeds unchecked.
                    var response = await boilerConnection.GetSystemDateTimeAsync(new GetSystemDateTimeRequest(cancellationToken)).ConfigureAwait(true);
                    if (!response.WasSuccessful)
                    {
                        Logger.Default().Error($"[{nameof(ConnectionEstablishmentModel)}.{nameof(this.HandleTimeLicenseChecksAsync)}] Failed to fetch target system time!");
                        break;
                    }

                    // Both sides are compared in UTC so that time zone and daylight-saving
                    // differences between PC and controller do not count as drift.
                    var targetDateTime = response.DateTime.ToUniversalTime();
                    if (Math.Abs(targetDateTime.Subtract(DateTime.UtcNow).TotalMinutes) > MAX_TIME_SYNC_DIFF_MINUTES)
                    {
                        // Yes sets the controller to this PC's time, No keeps the controller time
                        // and checks the license against it, and any other answer fails the
                        // connect.
                        var errorDialog = new GenericDialogViewModel(ViewLocalizationManager.Instance.TXT_LOGIN_ERR_TIME_MISMATCH_TITLE,
                            Severity.Warning,
                            ViewLocalizationManager.Instance.TXT_LOGIN_ERR_TIME_MISMATCH_DESCRIPTION,
                            MessageBoxButton.YesNo);
                        var result = await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(errorDialog).ConfigureAwait(true);
                        switch (result)
                        {
                            case DialogResult.YesPressed:
                                progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.LoginSyncTime));

                                // The local time is captured once, so the value sent and the value
                                // compared afterwards are the same instant.
                                var currentDateTime = DateTime.Now;
                                var task = boilerConnection.SetSystemDateTimeAsync(new SetSystemDateTimeRequest(currentDateTime, cancellationToken));
                                // Reading Result blocks this thread-pool thread until the set
                                // request completes.
                                if (task.Result.StatusCode != ResponseState.StatusCode.Success)
                                {
                                    timeLicenseValidation = ConnectResult.FromError(ConnectResultCode.UnknownError);
                                    this._logger.Warn("Failed to synchronize time");
                                }
                                else
                                {
                                    var syncedTime = task.Result.DateTime.ToUniversalTime();
                                    // Verifies that the controller accepted the new time. The time
                                    // it reports back may not be more than one minute later than
                                    // the value sent.
                                    if ((syncedTime - currentDateTime.ToUniversalTime()).TotalMinutes > MAX_TIME_SYNC_DIFF_MINUTES)
                                    {
                                        timeLicenseValidation = ConnectResult.FromError(ConnectResultCode.UnknownError);

                                        this._logger.Warn($"Synced time does not match: Sent {currentDateTime.ToLongTimeString()}, " +
                                                          $"Received {response.DateTime.ToLongTimeString()}");
                                    }
                                }

                                // For these controller types a clock change forces a fresh
                                // connect. PasswordExpired is returned as the signal, and
                                // CreateConnectionAsync reconnects once on it. This return also
                                // takes precedence over a failed sync recorded just above.
                                if (LiveTrendDataSource.DoesHandleTimeDifference(boilerConnection.ConnectionInfo.ControllerType))
                                {
                                    return ConnectResult.FromError(ConnectResultCode.PasswordExpired);
                                }
                                break;
                            case DialogResult.NoPressed:
                                // The user declined the sync, so the connection is allowed only if
                                // the license holds at the controller's clock.
                                timeLicenseValidation = await ValidateLicenseWithControllerTimeAsync(boilerConnection, dataSrcManager, cancellationToken).ConfigureAwait(true);
                                break;
                            default:
                                timeLicenseValidation = ConnectResult.FromError(ConnectResultCode.UnknownError);
                                break;
                        }
                    }
                    break;
                case ConnectArguments.TimeSyncOption.UploadOnly:
                    timeLicenseValidation = await ValidateLicenseWithControllerTimeAsync(boilerConnection, dataSrcManager, cancellationToken).ConfigureAwait(true);
                    break;
                case ConnectArguments.TimeSyncOption.DoNothing:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return timeLicenseValidation;
        }

        /// <summary>
        /// Reads the controller's clock and returns null when the license check passes. On failure
        /// the data source is closed and ConnectLicenseFileOutdatedOrFaultyTimeSystem is returned.
        /// A failed time read returns UnknownError without closing anything here;
        /// CreateConnectionInternalAsync closes the source on any non-null failure.
        /// </summary>
        private static async Task<ConnectResult> ValidateLicenseWithControllerTimeAsync(IBoilerConnection boilerConnection,
            IDataSourceManager dataSrcManager,
            CancellationToken cancellationToken)
        {
            var response = await boilerConnection.GetSystemDateTimeAsync(new GetSystemDateTimeRequest(cancellationToken)).ConfigureAwait(true);
            if (!response.WasSuccessful)
            {
                Logger.Default().Error($"[{nameof(ConnectionEstablishmentModel)}.{nameof(ValidateLicenseWithControllerTimeAsync)}] Failed to fetch target system time!");
                return ConnectResult.FromError(ConnectResultCode.UnknownError);
            }
            if (LicenseTimeCrossCheck(response))
            {
                return null;
            }

            // The second argument false is passed to the data source manager's close call.
            await dataSrcManager.CloseDataSourceAsync(boilerConnection.ConnectionInfo.ConnectionId, false).ConfigureAwait(true);
            return ConnectResult.FromError(ConnectResultCode.ConnectLicenseFileOutdatedOrFaultyTimeSystem);
        }

        /// <summary>
        /// Passes when the controller clock is within one minute of local time. Otherwise it passes
        /// only if the software license, checked at the controller's time, is a forever license. A
        /// default time-limited license fails whenever the clocks differ by more than a minute.
        /// </summary>
        private static bool LicenseTimeCrossCheck(GetSystemDateTimeResponse response)
        {
            // check validity
            var targetDateTime = response.DateTime;
            if (Math.Abs(targetDateTime.Subtract(DateTime.Now).TotalMinutes) <= MAX_TIME_SYNC_DIFF_MINUTES)
            {
                return true;
            } // load software license
            return SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>().CheckLicense(response.DateTime) == LicenseResult.CorrectCheckedForeverLicenseFile;
        }

        /// <summary>
        /// Creates a new instance of <see cref="Visualization.App.Model.Connections.Dao.ConnectionEntry"/> of the specified <see cref="ConnectArguments"/>.
        /// </summary>
        /// <param name="connectSettings">The connect settings.</param>
        /// <returns>A new instance of <see cref="Visualization.App.Model.Connections.Dao.ConnectionEntry"/> of the specified <see cref="ConnectArguments"/>.</returns>
        /// <exception cref="ArgumentNullException">The parameter <paramref name="connectSettings"/> was <c>null</c>.</exception>
        private ConnectionEntry CreateConnectionEntry(ConnectionSettings connectSettings)
        {
            // A null settings object is a caller error and throws, unlike the unsupported-shape
            // case at the end, which only logs and returns null.
            if (connectSettings == null)
            {
                throw new ArgumentNullException(nameof(connectSettings));
            }

            // Credentials are stored in history only when the user chose to save them. Otherwise
            // the entry is created without credentials.
            var credentials = ConvertCredentials(connectSettings.DoSaveCredentials ? connectSettings.LoginCredentials : null);
            var deviceCacheSettings = new DeviceSettings(connectSettings.BoilerControllerType);

            // Legacy mode always stores the serial port, even if an IP address or hostname is also
            // set.
            if (connectSettings.ConnectMode == ConnectionType.Legacy)
            {
                return new ConnectionEntry(new Visualization.App.Model.Connections.Dao.ConnectionSettings(connectSettings.ConnectMode, connectSettings.SelectedSerialPort), deviceCacheSettings, credentials);
            }
            if (connectSettings.DeviceIpAddress != null)
            {
                if (connectSettings.ConnectMode == ConnectionType.IpDirect)
                {
                    // Only direct Ethernet entries keep the adapter type, netmask and interface,
                    // so a reconnect from history can reconfigure the same adapter.
                    // Convert.ToUInt16 throws OverflowException for ports that do not fit in 16
                    // bits.
                    return new ConnectionEntry(new Visualization.App.Model.Connections.Dao.ConnectionSettings(connectSettings.ConnectMode, connectSettings.DeviceIpAddress, Convert.ToUInt16(connectSettings.NetworkPort), connectSettings.DirectEthernetSettings.DirectEthernetType, connectSettings.DirectEthernetSettings.DirectEthernetNetmask, connectSettings.DirectEthernetSettings.DirectEthernetInterface), deviceCacheSettings, credentials);
                }

                // Used by every IP-based mode other than IpDirect, including serial over Ethernet.
                return new ConnectionEntry(new Visualization.App.Model.Connections.Dao.ConnectionSettings(connectSettings.ConnectMode, connectSettings.DeviceIpAddress, Convert.ToUInt16(connectSettings.NetworkPort)), deviceCacheSettings, credentials);
            }
            // A hostname is used only when no IP address was given. The port here is passed
            // without conversion.
            if (!string.IsNullOrWhiteSpace(connectSettings.Hostname))
            {
                return new ConnectionEntry(new Visualization.App.Model.Connections.Dao.ConnectionSettings(connectSettings.ConnectMode, connectSettings.Hostname, connectSettings.NetworkPort), deviceCacheSettings, credentials);
            }

            this._logger.Error("Failed to convert connect arguments to connection entry. History will not be saved/updated.");
            return null;
        }

        /// <summary>
        /// Updates an already existing connection entry to the specified <see cref="ConnectionSettings"/>.
        /// </summary>
        /// <param name="entry">The already existing connection entry to be updated.</param>
        /// <param name="connectSettings">The connect settings.</param>
        /// <exception cref="ArgumentNullException">The parameter 'entry' or 'connectSettings' was <c>null</c>.</exception>
        private void UpdateConnectionEntry(ConnectionEntry entry, ConnectionSettings connectSettings)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }

            if (connectSettings == null)
            {
                throw new ArgumentNullException(nameof(connectSettings));
            }

            var tempEntry = this.CreateConnectionEntry(connectSettings);
            // Settings that CreateConnectionEntry cannot convert leave the entry unchanged.
            if (tempEntry == null)
            {
                this._logger.Error("Cannot update entry. Result was null.");
                return;
            }

            entry.ConnectionSettings.ConnectionType = tempEntry.ConnectionSettings.ConnectionType;
            entry.ConnectionSettings.SerialPort = tempEntry.ConnectionSettings.SerialPort;
            entry.ConnectionSettings.Address = tempEntry.ConnectionSettings.Address;
            entry.ConnectionSettings.DirectEthernetInterface = tempEntry.ConnectionSettings.DirectEthernetInterface;
            entry.ConnectionSettings.DirectEthernetType = tempEntry.ConnectionSettings.DirectEthernetType;
            entry.ConnectionSettings.DirectEthernetNetmask = tempEntry.ConnectionSettings.DirectEthernetNetmask;
            entry.ConnectionSettings.Hostname = tempEntry.ConnectionSettings.Hostname;
            entry.ConnectionSettings.Port = tempEntry.ConnectionSettings.Port;

            // Replaced even when null, so turning off credential saving clears previously stored
            // credentials.
            entry.Credentials = tempEntry.Credentials;
        }

        /// <summary>
        /// Converts the specified <see cref="LoginCredentials"/> to instance of <see cref="Credentials"/>.
        /// </summary>
        /// <param name="credentials">The login credentials.</param>
        /// <returns>An instance of <see cref="Credentials"/> of the specified <paramref name="credentials"/> or <c>null</c> if the login credentials were <c>null</c>.</returns>
        private static Credentials ConvertCredentials(LoginCredentials credentials)
        {
            if (credentials == null)
            {
                return null;
            }

            if (credentials is UserCodeCredentials userCodeCredentials)
            {
                return new Credentials(userCodeCredentials.UserCode);
            }

            if (credentials is UserAndPasswordCredentials userAndPasswordCredentials)
            {
                return new Credentials(userAndPasswordCredentials.User, userAndPasswordCredentials.Password.ToPlainString());
            }

            // Checked before LicenseFileCredentials, so a program license is stored as the marker
            // type rather than by file path.
            if (credentials is ProgramLicenseFileCredentials)
            {
                return new Credentials(Credentials.Type.ApplicationLicense);
            }

            if (credentials is LicenseFileCredentials licenseFileCredentials)
            {
                return new Credentials(licenseFileCredentials.LicenseFilePath);
            }

            return null;
        }

        /// <summary>
        /// Converts the specified <see cref="Credentials"/> to instance of <see cref="LoginCredentials"/>.
        /// </summary>
        /// <param name="credentials">The login credentials.</param>
        /// <returns>An instance of <see cref="LoginCredentials"/> of the specified <paramref name="credentials"/> or <c>null</c> if the login credentials were <c>null</c>.</returns>
        private static async Task<LoginCredentials> ConvertCredentialsAsync(Credentials credentials)
        {
            if (credentials == null)
            {
                return null;
            }

            switch (credentials.CredentialsType)
            {
                case Credentials.Type.UserCode:
                    // A user code entry without a value falls through to null instead of throwing.
                    if (credentials.UserCode.HasValue)
                    {
                        return new UserCodeCredentials(credentials.UserCode.Value);
                    }
                    break;
                case Credentials.Type.UserPasswordCombination:
                    return new UserAndPasswordCredentials(credentials.UserName, credentials.UserPassword);
                case Credentials.Type.ApplicationLicense:
                    return new ProgramLicenseFileCredentials();
                case Credentials.Type.LicenseFile:
                    return await LoadLicenseFileContentAsync(credentials.LicenseFilePath).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>
        /// Picks a host address for this PC inside the target's subnet that is neither the network
        /// address nor the target. For a /30 there are exactly two usable hosts, and the one the
        /// target does not use is returned. For larger networks the search starts at the network
        /// address and steps up by one. If the target is network + 1, the loop skips it and returns
        /// network + 2. Otherwise network + 1 is returned.
        /// </summary>
        private static IPAddress FindUsableDirectIpAddress(DirectEthernetSettings settings, IPAddress targetIp)
        {
            // The netmask enum value is cast to a byte and used directly as the CIDR prefix
            // length.
            var ipNetwork = IPNetwork.Parse(targetIp.ToString(), (byte)settings.DirectEthernetNetmask);

            IPAddress result;
            if (ipNetwork.Usable == 2)
            {
                result = ipNetwork.FirstUsable.Equals(targetIp)
                    ? ipNetwork.LastUsable
                    : ipNetwork.FirstUsable;
            }
            else
            {
                result = ipNetwork.Network;
                while (ipNetwork.Contains(result))
                {
                    // Addresses are stepped as big integers so the same code works for IPv4 and
                    // IPv6.
                    result = IPNetwork.ToIPAddress(IPNetwork.ToBigInteger(result) + 1, result.AddressFamily);

                    if (!ipNetwork.Network.Equals(result) && !targetIp.Equals(result))
                    {
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first candidate network that overlaps none of the used networks, or null
        /// when every candidate collides. Candidates are tested in list order, so the lowest free
        /// subnet wins.
        /// </summary>
        private static IPNetwork FindNonOverlappingNetwork(IEnumerable<IPNetwork> ipNetworks, IReadOnlyCollection<IPNetwork> list)
        {
            foreach (var possibleNetwork in ipNetworks)
            {
                if (!list.Any(usedNetwork => possibleNetwork.Overlap(usedNetwork)))
                {
                    return possibleNetwork;
                }
            }

            return null;
        }

        /// <summary>
        /// Chooses a free /30 subnet for the direct link that does not overlap any address range
        /// already configured on other adapters. The adapter being set up is skipped by physical
        /// address so its own old address does not block reuse.
        /// </summary>
        private static IPNetwork FindUsableDirectDhcpIpAddress(DirectEthernetInterface directEthernetInterface)
        {
            // RFC 6890 reserved CIDR blocks
            var list = new List<IPNetwork>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.GetPhysicalAddress().Equals(directEthernetInterface.PhysicalAddress))
                {
                    continue;
                }

                foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                {
                    // Each unicast address is turned into the network it belongs to using its
                    // prefix length, so whole subnets, not just single addresses, are avoided.
                    list.Add(IPNetwork.Parse(ip.Address.ToString(), (byte)ip.PrefixLength));
                }
            }

            // The initial capacity of 16384 equals a /16 block split into /30 pieces (2 to the
            // power 14). Larger blocks grow the list as needed.
            var ipNetworks = new List<IPNetwork>(16384);

            // The reserved blocks are tried in a fixed order: C block first, then B, then A. The
            // first block with a free /30 wins. A null result means all three are taken, and
            // SetupDirectEthernetConnectionDhcp would then fail on the null network.
            ipNetworks.AddRange(IPNetwork.IANA_CBLK_RESERVED1.Subnet(30));
            var result = FindNonOverlappingNetwork(ipNetworks, list);
            if (result != null) return result;

            ipNetworks.Clear();
            ipNetworks.AddRange(IPNetwork.IANA_BBLK_RESERVED1.Subnet(30));
            result = FindNonOverlappingNetwork(ipNetworks, list);
            if (result != null) return result;

            ipNetworks.Clear();
            ipNetworks.AddRange(IPNetwork.IANA_ABLK_RESERVED1.Subnet(30));
            result = FindNonOverlappingNetwork(ipNetworks, list);

            return result;
        }

        /// <summary>
        /// Lists adapters that can carry a direct cable: Ethernet kinds plus Unknown. Adapters that
        /// are Up come first, adapters with the same status are ordered by name with the invariant
        /// culture, and each adapter is turned into the lightweight interface description the UI
        /// shows.
        /// </summary>
        private static IEnumerable<DirectEthernetInterface> GetAllNetworkInterfacesAsIEnumerable()
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(static nic =>
                    nic.NetworkInterfaceType == NetworkInterfaceType.Unknown
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                    || nic.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet
                    || nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT
                    || nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx)
                .ToList();

            nic.Sort((nic1, nic2) =>
            {
                if (nic1.OperationalStatus.Equals(nic2.OperationalStatus))
                {
                    return string.Compare(nic1.Name, nic2.Name, StringComparison.InvariantCulture);
                }

                switch (nic1.OperationalStatus)
                {
                    case OperationalStatus.Up:
                        return -1;
                    case OperationalStatus.Down:
                        return nic2.OperationalStatus == OperationalStatus.Up ? -1 : 1;
                    default:
                        return -1;
                }
            });

            foreach (var networkInterface in nic)
            {
                // The display name wraps the adapter name in quotes and appends its description.
                // The physical address is what later identifies the adapter, both for
                // reconfiguring it and for excluding it when searching for a free subnet.
                yield return new DirectEthernetInterface
                {
                    PhysicalAddress = networkInterface.GetPhysicalAddress(),
                    Name = "\"" + networkInterface.Name + "\" " + networkInterface.Description,
                    OperationalStatus = networkInterface.OperationalStatus
                };
            }
        }

        /// <summary>
        /// Applies the chosen direct Ethernet mode on the thread pool. DHCP mode picks a free
        /// subnet, starts a DHCP server and writes the device address back into settings. Static
        /// mode derives this PC's address from the configured device address. Reset returns the
        /// adapter to a DHCP client. Exceptions surface through the returned task.
        /// </summary>
        private static Task SetupDirectEthernetConnectionAsync(ConnectionSettings settings)
        {
            return Task.Run(() =>
            {
                var setting = settings.DirectEthernetSettings;

                switch (setting.DirectEthernetType)
                {
                    case DirectEthernetType.Dhcp:
                        {
                            var dhcpNetwork = FindUsableDirectDhcpIpAddress(setting.DirectEthernetInterface);
                            var newTargetIpAddress = SetupDirectEthernetConnectionDhcp(dhcpNetwork, setting);
                            // Writing the address back is what lets GetConnectArguments build an
                            // IP endpoint for a DHCP direct connection.
                            settings.DeviceIpAddress = newTargetIpAddress;
                        }
                        break;
                    case DirectEthernetType.IpPortSettings:
                        SetupDirectEthernetConnectionStatic(setting, settings.DeviceIpAddress);
                        break;
                    case DirectEthernetType.ResetToDhcpClient:
                        SetupDirectEthernetConnectionReset(setting);
                        break;
                    default:
                        throw new InvalidOperationException("Direct ethernet connection type 'DirectEthernetType' is not supported!");
                }
            });
        }

        /// <summary>
        /// Gives this PC the first usable address of the /30 and the device the last one, and
        /// starts a DHCP server so the device can obtain its address. Returns the device address.
        /// The mask is the subnet's CIDR cast to the netmask enum, which is 30 for subnets from
        /// FindUsableDirectDhcpIpAddress.
        /// </summary>
        private static IPAddress SetupDirectEthernetConnectionDhcp(IPNetwork dhcpNetwork, DirectEthernetSettings setting)
        {
            var result = AddressChanger.SetNewAddress(new IpSettings
            {
                DirectEthernetInterface = setting.DirectEthernetInterface,
                Mask = (DirectEthernetNetmask)dhcpNetwork.Cidr,
                IpAddress = dhcpNetwork.FirstUsable,
                TargetIpAddress = dhcpNetwork.LastUsable,
                StartDhcpd = true
            }, static s =>
            {
                // The info and error callbacks only log with the method name as prefix. Their null
                // return values are handed back to AddressChanger.
                Logger.Default().Info($"[{nameof(SetupDirectEthernetConnectionDhcp)}] {s}");
                return null;
            }, static (s, e) =>
            {
                Logger.Default().Error($"[{nameof(SetupDirectEthernetConnectionDhcp)}] {s}", e);
                return null;
            });
            // The result is a success flag, a numeric code and a reason text. A false flag is
            // turned into an exception that CreateConnectionAsync catches and reports.
            var (result1, number, s1) = result;
            if (!result1)
            {
                throw new Exception($"Failed to setup DHCP server for direct ethernet: code={number} reason={s1}");
            }

            return dhcpNetwork.LastUsable;
        }

        /// <summary>
        /// Uses the netmask from the settings and the configured device address, and gives this PC
        /// a different address in the same subnet. No DHCP server is started, so the device must
        /// already use the target address.
        /// </summary>
        private static void SetupDirectEthernetConnectionStatic(DirectEthernetSettings settings, IPAddress targetIpAddress)
        {
            var result = AddressChanger.SetNewAddress(new IpSettings
            {
                DirectEthernetInterface = settings.DirectEthernetInterface,
                Mask = settings.DirectEthernetNetmask,
                IpAddress = FindUsableDirectIpAddress(settings, targetIpAddress),
                TargetIpAddress = targetIpAddress,
                StartDhcpd = false
            }, static s =>
            {
                Logger.Default().Info($"[{nameof(SetupDirectEthernetConnectionStatic)}] {s}");
                return null;
            }, static (s, e) =>
            {
                Logger.Default().Error($"[{nameof(SetupDirectEthernetConnectionStatic)}] {s}", e);
                return null;
            });
            var (result1, number, s1) = result;
            if (!result1)
            {
                throw new Exception($"Failed to configure static IP for direct ethernet: code={number} reason={s1}");
            }
        }

        /// <summary>
        /// Passes no local or target address and no DHCP server, which is the input that puts the
        /// adapter back into DHCP client mode. A failure throws, and callers of the reset methods
        /// receive the exception.
        /// </summary>
        private static void SetupDirectEthernetConnectionReset(DirectEthernetSettings settings)
        {
            var result = AddressChanger.SetNewAddress(new IpSettings
            {
                DirectEthernetInterface = settings.DirectEthernetInterface,
                IpAddress = null,
                TargetIpAddress = null,
                StartDhcpd = false
            }, static s =>
            {
                Logger.Default().Info($"[{nameof(SetupDirectEthernetConnectionReset)}] {s}");
                return null;
            }, static (s, e) =>
            {
                Logger.Default().Error($"[{nameof(SetupDirectEthernetConnectionReset)}] {s}", e);
                return null;
            });
            var (result1, number, s1) = result;
            if (!result1)
            {
                throw new Exception($"Failed to reset IP from direct ethernet: code={number} reason={s1}");
            }
        }

        /// <inheritdoc/>
        public IEnumerable<SerialPort> GetAllComPorts()
        {
            // Each port name is wrapped in a new, unopened SerialPort. The Select is lazy, so each
            // enumeration of the result creates new objects.
            return SerialPort.GetPortNames().Select(static value => new SerialPort(value));
        }

        /// <inheritdoc/>
        public IList<DirectEthernetInterface> GetAllNetworkInterfaces()
        {
            // Materialises the sorted adapter list so callers get a stable snapshot.
            return GetAllNetworkInterfacesAsIEnumerable().ToList();
        }

        /// <inheritdoc/>
        public IReadOnlyList<ConnectionSettings> CreateConnectSettingsFromCommandLineArguments(CommandLineArguments arguments)
        {
            var connectionSettings = new List<ConnectionSettings>();
            if (arguments == null)
            {
                return connectionSettings;
            }

            if (arguments.HasValidConnectionParameters())
            {
                var argumentsBasedSettings = this.GetNewConnectionSettingsFromCommandLineArgs(arguments);
                if (argumentsBasedSettings != null)
                {
                    connectionSettings.Add(argumentsBasedSettings);
                }
            }

            if (arguments.IsAutostart || arguments.ConnectionEntryId.HasValue)
            {
                var connectionEntriesModel = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();

                if (arguments.IsAutostart)
                {
                    var autostartEntries = connectionEntriesModel.GetAutostartEntries();
                    if (autostartEntries != null && autostartEntries.Count > 0)
                    {
                        // GetConnectionSettingsFromEntry returns null only for a null entry, so
                        // this filter drops null items from the autostart list.
                        var autostartBasedSettings = autostartEntries.Select(this.GetConnectionSettingsFromEntry).Where(static x => x != null);
                        connectionSettings.AddRange(autostartBasedSettings);
                    }
                }

                if (arguments.ConnectionEntryId.HasValue)
                {
                    var entry = connectionEntriesModel.GetEntryById(arguments.ConnectionEntryId.Value);
                    if (entry != null)
                    {
                        var entryBasedSetting = this.GetConnectionSettingsFromEntry(entry);
                        if (entryBasedSetting != null)
                        {
                            connectionSettings.Add(entryBasedSetting);
                        }
                    }
                }
            }

            return connectionSettings;
        }

        /// <summary>
        /// Builds settings from explicit command-line values and returns null when any of them is
        /// unusable. Login credentials are required: arguments without them produce no settings.
        /// </summary>
        private ConnectionSettings GetNewConnectionSettingsFromCommandLineArgs(CommandLineArguments arguments)
        {
            if (arguments == null)
            {
                return null;
            }

            var settings = new ConnectionSettings();
            try
            {
                if (!string.IsNullOrWhiteSpace(arguments.ComPort))
                {
                    settings.SelectedSerialPort = arguments.ComPort;
                }

                if (!string.IsNullOrWhiteSpace(arguments.IpOrHostName))
                {
                    // Uri.CheckHostName classifies the text, so an IPv4 or IPv6 literal becomes an
                    // address and any other valid DNS name becomes a hostname. Basic and Unknown
                    // kinds are rejected.
                    var hostNameType = Uri.CheckHostName(arguments.IpOrHostName);
                    switch (hostNameType)
                    {
                        // Parse IP address
                        case UriHostNameType.IPv4:
                        case UriHostNameType.IPv6:
                            if (IPAddress.TryParse(arguments.IpOrHostName, out var ip))
                            {
                                settings.DeviceIpAddress = ip;
                            }
                            else
                            {
                                this._logger.Error($"Failed to parse IP address '{arguments.IpOrHostName}'");
                                return null;
                            }
                            break;
                        // Hostname
                        case UriHostNameType.Dns:
                            settings.Hostname = arguments.IpOrHostName;
                            break;
                        // Invalid hostname type
                        case UriHostNameType.Unknown:
                        case UriHostNameType.Basic:
                        default:
                            this._logger.Error($"Address type ({hostNameType}) not supported for ethernet connections!");
                            return null;
                    }
                }

                if (arguments.Port.HasValue)
                {
                    settings.NetworkPort = arguments.Port.Value;
                }

                // Only serial, serial over Ethernet and REST modes can be started from the command
                // line. Direct Ethernet is not among them, so no adapter is changed from here.
                switch (arguments.ConnectionMode)
                {
                    case ConnectionModeEnum.Serial:
                        settings.ConnectMode = ConnectionType.Legacy;
                        break;
                    case ConnectionModeEnum.SerialOverEthernet:
                        settings.ConnectMode = ConnectionType.LegacyOverEthernet;
                        break;
                    case ConnectionModeEnum.Rest:
                        settings.ConnectMode = ConnectionType.IpOverNetwork;
                        break;
                    default:
                        return null;
                }

                // The command-line controller type is mapped to the internal type one to one.
                // Unknown values return null and reject the whole set of arguments.
                switch (arguments.ControllerType)
                {
                    case ControllerTypeEnum.Ltc3200:
                        settings.BoilerControllerType = BoilerControllerType.Ltc3200;
                        break;
                    case ControllerTypeEnum.Sps4000:
                        settings.BoilerControllerType = BoilerControllerType.Sps4000;
                        break;
                    case ControllerTypeEnum.Ltc5000:
                        settings.BoilerControllerType = BoilerControllerType.Ltc5000;
                        break;
                    default:
                        return null;
                }

                // The first complete credential source wins, in the order license file path, then
                // user name together with password, then user code. A user name without a password
                // is skipped.
                if (!string.IsNullOrWhiteSpace(arguments.LoginLicenseFilePath))
                {
                    // Result blocks until the license file is read. An unreadable file yields null
                    // credentials and so rejects the settings below.
                    settings.LoginCredentials = ConvertCredentialsAsync(new Credentials(arguments.LoginLicenseFilePath)).Result;
                }
                else if (!string.IsNullOrWhiteSpace(arguments.LoginUserName) && !string.IsNullOrWhiteSpace(arguments.LoginUserPassword))
                {
                    settings.LoginCredentials = ConvertCredentialsAsync(new Credentials(arguments.LoginUserName, arguments.LoginUserPassword)).Result;
                }
                else if (arguments.LoginUserCode.HasValue)
                {
                    settings.LoginCredentials = ConvertCredentialsAsync(new Credentials(arguments.LoginUserCode.Value)).Result;
                }

                if (settings.LoginCredentials == null)
                {
                    // The settings are disposed before returning null, so a rejected object is not
                    // left undisposed.
                    settings.Dispose();
                    return null;
                }

                return settings;
            }
            catch (Exception exc)
            {
                this._logger.Error("Failed to convert command line args to connect settings.", exc);
                settings.Dispose();
            }

            return null;
        }

        /// <inheritdoc/>
        public ConnectionSettings GetConnectionSettingsFromEntry(ConnectionEntry entry)
        {
            if (entry == null)
            {
                return null;
            }

            var credentials = ConvertCredentialsAsync(entry.Credentials).Result;
            return new ConnectionSettings(entry, credentials);
        }

        // ReSharper disable once InconsistentNaming
        /// <inheritdoc/>
        public CloseResult CloseConnectionAsync(string sourceId)
        {
            var assuranceRelevantData = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
            assuranceRelevantData.RemoveLicense(sourceId);

            return CloseResult.FromSuccess();
        }

        /// <summary>
        /// Reads the license file as UTF-8 text within a 30-second limit and keeps it as a
        /// read-only SecureString together with its path. A blank path, a timeout or any read error
        /// is logged and yields null.
        /// </summary>
        public static async Task<LoginCredentials> LoadLicenseFileContentAsync(string licenseFilePath)
        {
            if (string.IsNullOrWhiteSpace(licenseFilePath))
            {
                Logger.Default().Warn("Tried to load a license file with an empty path.");
                return null;
            }

            try
            {
                // The token source is disposed when the method leaves this block, after the read
                // has finished.
                using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var result = (await File.ReadAllTextAsync(licenseFilePath, Encoding.UTF8, cancellationTokenSource.Token).ConfigureAwait(false)).ToSecureString();
                result.MakeReadOnly();
                return new LicenseFileCredentials(result, licenseFilePath);
            }
            catch (Exception exc)
            {
                Logger.Default().Error("Failed to load license file.", exc);
            }

            return null;
        }

        /// <summary>
        /// Keeps auto-logout in step with the license whenever unlocked features change. It is
        /// enabled when keep-logon is not licensed and disabled when it is, and it is only switched
        /// when the state actually differs.
        /// </summary>
        private void FeatureManagerOnUnlockedFeaturesChanged()
        {
            var isLogoutFeatureLicensed = !SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().IsKeepLogon;
            if (isLogoutFeatureLicensed && !this._autoLogoutManager.IsEnabled)
            {
                this._autoLogoutManager.Enable();
            }
            else if (!isLogoutFeatureLicensed && this._autoLogoutManager.IsEnabled)
            {
                this._autoLogoutManager.Disable();
            }
        }

        /// <summary>
        /// Checks if the user credentials restrict the connection to the license before checking permission in virtual memory service
        /// (parent code: abort if <code>false</code>)
        /// </summary>
        /// <param name="connectResultCode">
        /// When <code>false</code>, there is a reason to abort connect process - see ConnectResultCode must always be <code>ConnectResultCode.Success</code> if true.
        /// </param>
        private bool DoCheckLicenseCredentials(LoginCredentials credentials, out ConnectResultCode connectResultCode)
        {
            if (!(credentials is LicenseCredentialsBase lcBase))
            {
                connectResultCode = ConnectResultCode.Success;
                return true;
            }

            var license = FileHandling.ReadLicense(lcBase.LicenseFileContent, out var isAssuranceFile);
            var licenseResult = license.CheckLicense(isAssuranceFile, DateTime.Now, sendEventToWatchdog: true);
            // Both forever and default license files are accepted. Every other result is logged
            // and mapped to a specific connect code, with PermissionError for any result not
            // listed.
            if (licenseResult != LicenseResult.CorrectCheckedForeverLicenseFile && licenseResult != LicenseResult.CorrectCheckedDefaultLicenseFile)
            {
                this._logger.Warn(
                    $"[{nameof(ConnectionEstablishmentModel)}.{nameof(this.DoCheckLicenseCredentials)}] License credentials validation failed: {licenseResult}");
                connectResultCode = licenseResult switch
                {
                    LicenseResult.InvalidFile => ConnectResultCode.InvalidLicenseFile,
                    LicenseResult.WatchdogFileNotConfigured => ConnectResultCode.LicenseFileRequiresHardwareWatchdog,
                    LicenseResult.HardwareWatchdogActive => ConnectResultCode.LicenseFileFailsDueToActiveHardwareWatchdog,
                    LicenseResult.WrongMachineId => ConnectResultCode.LicenseFileTargetIsWrong,
                    _ => ConnectResultCode.PermissionError
                };
                return false;
            }

            connectResultCode = ConnectResultCode.Success;
            return true;
        }

        /// <summary>
        /// Finalises the history entry after a successful connect, saving the permission, linking
        /// the shared device settings for the controller's cache key, refreshing the cache key with
        /// the software version, and updating the generated device name. The entry is persisted at
        /// the end.
        /// </summary>
        private static void UpdateConnectionHistoryEntrySuccessfulConnect(ConnectionEntry historyEntry, IBoilerConnection connection, ConnectionSettings settings, IDataSourceManager dataSrcManager, IConnectionEntriesModel model)
        {
            historyEntry.LastUsed = DateTime.Now;
            // The actual permission is stored only when credentials are saved. Without saved
            // credentials a later reconnect is assumed to have only read permission.
            historyEntry.Permission = settings.DoSaveCredentials ? connection.StatusInfo.CurrentPermission : Permission.Read;

            // Update cache key
            var connectionInfo = connection.ConnectionInfo;

            var existingDeviceSettings = model.GetDeviceSettings(connection.CacheKey);
            // Device settings are shared per cache key. When another settings record already
            // exists for this controller, the entry switches to it, and the entry's previous
            // settings are deleted only if they hold nothing.
            if (existingDeviceSettings != null && historyEntry.DeviceSettings?.Id != existingDeviceSettings.Id)
            {
                var oldDeviceCacheSettings = historyEntry.DeviceSettings;
                historyEntry.DeviceSettings = existingDeviceSettings;
                if (oldDeviceCacheSettings != null && oldDeviceCacheSettings.IsEmpty())
                {
                    model.DeleteEntry(oldDeviceCacheSettings);
                }
            }

            // An entry that still has no device settings gets new ones for the controller type
            // reported by the connection.
            historyEntry.DeviceSettings ??= new DeviceSettings(connection.CacheKey.ControllerType);
            historyEntry.DeviceSettings.CacheKey = Visualization.App.Model.Connections.Dao.CacheKey.FromConnectionCacheKey(connection.CacheKey, connectionInfo.BoilerSoftwareVersion);
            // A user-chosen device name is kept. The generated default name is used when the entry
            // has no name or the name was not customised, and an empty generated name changes
            // nothing.
            if (string.IsNullOrWhiteSpace(historyEntry.DeviceName) || !historyEntry.DeviceSettings.IsCustomDeviceName)
            {
                var generatedName = dataSrcManager.GetSourceName(connection.ConnectionInfo.ConnectionId)?.DefaultName;
                if (!string.IsNullOrEmpty(generatedName))
                {
                    historyEntry.DeviceSettings.DeviceName = generatedName;
                }
            }
            model.AddOrUpdateEntry(historyEntry);
        }

        /// <summary>
        /// Starts automatic trend export for the new connection when the device settings ask for it
        /// and full trending is licensed. Missing settings, a disabled option or a missing license
        /// return quietly with at most a log entry. Only a failed start or an exception leads to an
        /// error dialog.
        /// </summary>
        private void StartAutoExportIfSettingEnabled(IBoilerConnection connection)
        {
            GenericDialogViewModel errorDialogViewModel = null;
            var textManager = ViewLocalizationManager.Instance;
            try
            {
                var deviceSettings = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>().GetDeviceSettings(connection.CacheKey);
                if (deviceSettings == null)
                {
                    this._logger.Warn($"[{nameof(ConnectionEstablishmentModel)}.{nameof(StartAutoExportIfSettingEnabled)}] Device settings were null.");
                    return;
                }

                if (!deviceSettings.DoEnableAutoExportOnConnect)
                {
                    return;
                }

                if (!ViewFeatureManager.Instance.IsTrendingFull)
                {
                    connection.ConnectionLogger.Warn($"[{nameof(ConnectionEstablishmentModel)}.{nameof(StartAutoExportIfSettingEnabled)}] The feature 'IsTrendingFull' is not licensed and therefore disabled.");
                    return;
                }

                // The second argument true is passed to the export manager, and its boolean result
                // decides between the started notification and the error dialog.
                var doAutoExport = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>().EnableAutoExport(connection.ConnectionInfo.ConnectionId, true);
                if (doAutoExport)
                {
                    SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>().PushSnackbarNotification(textManager.NOTIFY_AUTO_EXPORT_STARTED);
                }
                else
                {
                    errorDialogViewModel = GenericDialogViewModelBuilder.FromError(textManager.NOTIFY_AUTO_EXPORT_FAILED_TITLE, textManager.NOTIFY_AUTO_EXPORT_FAILED_MSG).Build();
                }
            }
            catch (Exception exc)
            {
                connection.ConnectionLogger.Error($"[{nameof(ConnectionEstablishmentModel)}.{nameof(this.CreateConnectionAsync)}] Failed to start auto export.", exc);
                errorDialogViewModel = GenericDialogViewModelBuilder.FromError(textManager.NOTIFY_AUTO_EXPORT_FAILED_TITLE, textManager.NOTIFY_AUTO_EXPORT_FAILED_MSG).SetException(exc).Build();
            }

            if (errorDialogViewModel != null)
            {
                var dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
                // The error dialog is shown fire-and-forget on the thread pool, so a failed auto
                // export never delays or fails the connect that has already succeeded.
                Task.Run(() => dialogController.ShowDialogAsync(errorDialogViewModel)).FireAndForgetSafeAsync();
            }
        }
        #region IDisposable

        /// <summary>
        /// Disposes the auto-logout manager and detaches the feature-change handler, so license
        /// changes no longer reach this instance.
        /// </summary>
        public void Dispose()
        {
            this._autoLogoutManager?.Dispose();

            SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().OnUnlockedFeaturesChanged -= this.FeatureManagerOnUnlockedFeaturesChanged;
        }

        #endregion IDisposable
    }
}
