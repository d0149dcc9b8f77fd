/*
 * Runs an embedded OPC UA server plugin in step with the app settings and the licensed features,
 * and keeps it in sync with the available boiler connections. Initialize subscribes to settings,
 * license and data-source events and then checks whether the server should run; each settings or
 * license change re-runs that check, which starts, stops or restarts the server in a background
 * task. Start and stop share one semaphore, and the plugin instance is created on start and
 * dropped on stop, so its address and credentials are read fresh for each start. Per-connection
 * node mapping settings are saved to and loaded from an XML file in each connection's cache
 * directory and reapplied whenever a connection is added to the server. ShutdownAsync unsubscribes
 * from all events and stops a running server.
 */
using Communication.Common.Caching;
using Communication.Common.Values.Service;
using Communication.Connection;
using Communication.Manager;
using Communication.Plugin;
using Common.Licensing;
using Common.Settings;
using Common.Util;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using log4net;
using Plugin.OPC.Server;
using Plugin.OPC.Server.Configuration;
using Plugin.OPC.Server.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Plugins.OpcServer.Config;
using Visualization.App.Model.Plugins.OpcServer.IO;
using Visualization.App.Model.Settings;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.Model.Plugins.OpcServer
{
    /// <summary>
    /// Acts both as the manager the UI talks to and as a data-source listener, so it can add
    /// connections to and remove them from the running server.
    /// </summary>
    internal class OpcUaPluginManager : IOpcUaPluginManager, IDataSourceAsyncEventListener, IDisposable
    {
        /// <summary>
        /// Name of the per-connection settings file; it is combined with the cache directory of
        /// each connection, so every connection has its own copy.
        /// </summary>
        private const string SAVED_CONFIG_FILENAME = "opc_config.xml";

        private readonly ILog _logger = Logger.Default();
        /// <summary>
        /// One permit, so a start and a stop never run at the same time, even when several
        /// background checks are queued.
        /// </summary>
        private readonly SemaphoreSlim _startStopSemaphore = new SemaphoreSlim(1, 1);

        private IErrorHandler? _errorHandler;
        /// <summary>
        /// Null while stopped; StopOpcServerAsync always clears it, and a start that fails with a
        /// socket error before running clears it too.
        /// </summary>
        private IOpcServerPlugin? _opcUaServerPlugin;
        private bool _isRunning = false;

        public event Action<bool>? OnIsRunningChanged;

        public event EventHandler<ConnectedClientsChangedEventArgs>? OnConnectedClientsChanged;

        public event Action<bool>? OnHasStaticConfigurationErrorsChanged;

        public bool IsRunning
        {
            get => _isRunning;
            private set
            {
                // Raises OnIsRunningChanged only on a real change, so setting the same value twice
                // notifies listeners once.
                if (value == _isRunning)
                {
                    return;
                }

                _isRunning = value;
                OnIsRunningChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Both properties report a neutral value (false, 0) while no plugin exists, so callers
        /// need no null checks.
        /// </summary>
        public bool HasStaticNodeConfigurationError => _opcUaServerPlugin?.HasStaticNodeConfigurationError ?? false;

        public long ConnectedClients => _opcUaServerPlugin?.ConnectedClients ?? 0;

        public void Initialize(IErrorHandler errorHandler)
        {
            _logger.Info($"[{nameof(OpcUaPluginManager)}.{nameof(Initialize)}]");

            // A null handler is accepted; background failures are then passed on with a null
            // handler and the handler calls further down are skipped.
            _errorHandler = errorHandler;

            if (_errorHandler == null)
            {
                _logger.Info("[OpcUaPluginManager.Initialize] Initialize without error handler.");
            }

            // Subscribing comes before the first check, so a settings or license change that
            // arrives right after the check still triggers another one.
            SubscribeToEvents(true);
            // Passes false because a first check should only start or stop the server, never
            // restart it.
            CheckOpcUaServerStatus(false);
        }

        public async Task ShutdownAsync()
        {
            _logger.Info($"[{nameof(OpcUaPluginManager)}.{nameof(ShutdownAsync)}]");

            // Unsubscribing first keeps a settings or license change during shutdown from queuing
            // a new start.
            SubscribeToEvents(false);

            if (IsRunning)
            {
                await StopOpcServerAsync().ConfigureAwait(false);
            }

            _errorHandler = null;
        }

        public string GetServerUrl(OpcServerAddressSettings? settings)
        {
            // With no settings given, the current app settings are used, so the URL matches the
            // port the server would use now.
            settings ??= GetServerAddressSettings();

            return OpcPathUtil.GetBaseUrl(settings);
        }

        public string GetServerUrl(IBoilerConnection connection, bool doIncludeStaticValuesPath = false)
        {
            OpcServerAddressSettings addressSettings = GetServerAddressSettings();

            // A custom node path reported by the running plugin takes precedence; the default URL
            // built from the address settings is used while stopped or when the plugin has no path
            // for this connection.
            if (_opcUaServerPlugin is { } serverPlugin &&
                serverPlugin.TryGetConnectionNodePath(connection, doIncludeStaticValuesPath, out string? customPath))
            {
                return customPath!;
            }

            return OpcPathUtil.GetDefaultConnectionUrl(addressSettings, connection, doIncludeStaticValuesPath);
        }

        public async Task<bool> ApplyServerSettingsAsync(
            IBoilerConnection connection,
            ExtendedOpcServerSettings? settings)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            // Null settings are only logged, not rejected: they turn into a null mapping DTO below
            // and are handed on to the plugin as they are.
            if (settings == null)
            {
                _logger.Warn($"[{nameof(OpcUaPluginManager)}.{nameof(ApplyServerSettingsAsync)}] Passed null settings!");
            }

            // Changes can only be applied to a live server; while stopped the caller gets false
            // and the mapping is applied later from the saved file on start.
            if (IsRunning == false)
            {
                _logger.Warn($"[{nameof(OpcUaPluginManager)}.{nameof(ApplyServerSettingsAsync)}] OPC plugin not running!");
                return false;
            }

            try
            {
                if (_opcUaServerPlugin is not { } plugin)
                {
                    return false;
                }

                // The mapping is keyed by the connection id, so the plugin updates only this
                // connection's nodes.
                bool wasSuccessful = await plugin.ApplyMappingConfigurationAsync(
                    connection.ConnectionInfo.ConnectionId,
                    settings?.ToStaticNodesConfigurationDto()).ConfigureAwait(false);

                if (wasSuccessful)
                {
                    _logger.Info($"[{nameof(OpcUaPluginManager)}.{nameof(ApplyServerSettingsAsync)}] Applied new configuration.");
                }
                else
                {
                    _logger.Error($"[{nameof(OpcUaPluginManager)}.{nameof(ApplyServerSettingsAsync)}] Failed to apply new configuration.");
                }

                return wasSuccessful;
            }
            catch (Exception e)
            {
                _logger.Error($"[{nameof(OpcUaPluginManager)}.{nameof(ApplyServerSettingsAsync)}] Failed to apply configuration.", e);
            }

            return false;
        }

        public async Task<ExportResult> SaveServerSettingsAsync(IBoilerConnection connection, ExtendedOpcServerSettings? settings)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            // A missing settings object is reported as NothingToExport instead of throwing, unlike
            // a missing connection.
            if (settings == null)
            {
                return ExportResult.FromError(
                    ExportResultCode.NothingToExport,
                    new ArgumentNullException(nameof(settings)));
            }

            try
            {
                string filePath = Path.Combine(
                    CacheDirectoryUtil.GetCacheDirectory(connection.CacheKey),
                    SAVED_CONFIG_FILENAME);

                var serializer = new OpcServerSettingsXmlSerializer();

                ExportResult exportResult = await serializer.SerializeAsync(settings, filePath).ConfigureAwait(false);

                _logger.Debug($"[{nameof(OpcUaPluginManager)}.{nameof(SaveServerSettingsAsync)}] Export: {exportResult.ResultCode}");

                // A failed export is returned as it is so the caller sees the serializer's result
                // code; a success is replaced by a plain success result.
                if (exportResult.WasSuccessful == false)
                {
                    _logger.Error($"[{nameof(OpcUaPluginManager)}.{nameof(SaveServerSettingsAsync)}] Failed to save configuration: {exportResult.ResultCode}");
                    return exportResult;
                }

                return ExportResult.FromSuccess();
            }
            catch (Exception e)
            {
                _logger.Error($"[{nameof(OpcUaPluginManager)}.{nameof(SaveServerSettingsAsync)}] Failed to save configuration.", e);

                return ExportResult.FromException(e);
            }
        }
        public async Task<ExtendedOpcServerSettings?> LoadSavedServerSettingsAsync(IBoilerConnection connection)
        {
            try
            {
                string filePath = Path.Combine(
                    CacheDirectoryUtil.GetCacheDirectory(connection.CacheKey),
                    SAVED_CONFIG_FILENAME);

                // No saved file is a normal case, not an error: callers receive null and then
                // apply a null mapping.
                if (File.Exists(filePath) == false)
                {
                    return null;
                }

                var deserializer = new OpcServerSettingsXmlDeserializer();
                (ImportResult result, ExtendedOpcServerSettings settings)
                    = await deserializer.DeserializeAsync(filePath, false, true).ConfigureAwait(false);

                // A file that cannot be read gives null, the same as no file, so start-up
                // continues for the remaining connections.
                if (result.WasSuccessful == false)
                {
                    _logger.Error(
                        $"[{nameof(OpcUaPluginManager)}." +
                        $"{nameof(LoadSavedServerSettingsAsync)}] Failed to load configuration: {result.ResultCode}");
                    return null;
                }

                return settings;
            }
            catch (Exception e)
            {
                _logger.Error(
                    $"[{nameof(OpcUaPluginManager)}.{nameof(LoadSavedServerSettingsAsync)}] Failed to load configuration.",
                    e);
            }

            return null;
        }

        public IReadOnlyList<string> GetStaticConfigurationErrorConnectionIds()
        {
            // A new empty list is returned when no plugin exists, so callers can enumerate the
            // result without a null check.
            return _opcUaServerPlugin?.GetStaticConfigurationErrorConnectionIds()
                ?? new List<string>(0);
        }

        /// <summary>
        /// Handles both directions in one place; the app settings and license handlers are always
        /// removed first so that repeated calls never attach a handler twice.
        /// </summary>
        private void SubscribeToEvents(bool doSubscribe)
        {
            IApplicationSettings appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            ILicensedFeaturesHandler flpsHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();
            IDataSourceManager dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();

            appSettings.OnOpcUaSettingsChanged -= OnOpcUaAppSettingsChanged;
            flpsHandler.OnUnlockedFeaturesChanged -= OnUnlockedFeaturesChanged;

            if (doSubscribe)
            {
                appSettings.OnOpcUaSettingsChanged += OnOpcUaAppSettingsChanged;
                flpsHandler.OnUnlockedFeaturesChanged += OnUnlockedFeaturesChanged;

                // Registers this object as an IDataSourceAsyncEventListener so that added or
                // removed data sources reach OnDataSourceAddedAsync and OnDataSourceRemoveAsync.
                dataSourceManager.SubscribeToEvents(this);

                return;
            }

            dataSourceManager.UnsubscribeFromEvents(this);
        }

        /// <summary>
        /// A license change can only make the server start or stop, so no restart is requested.
        /// </summary>
        private void OnUnlockedFeaturesChanged()
        {
            CheckOpcUaServerStatus(false);
        }

        /// <summary>
        /// Passes true so a running server is restarted and picks up a new port or new credentials.
        /// </summary>
        private void OnOpcUaAppSettingsChanged()
        {
            CheckOpcUaServerStatus(true);
        }

        /// <summary>
        /// Compares the wanted state with IsRunning and queues the needed work on the thread pool,
        /// with failures going to the error handler.
        /// </summary>
        private void CheckOpcUaServerStatus(bool didSettingsChange)
        {
            bool shouldServerBeStarted = ShouldOpcUaServerBeEnabled();

            // Example: license granted, server enabled and nothing running starts the server; if
            // either condition is false while it runs, it is stopped.
            if (shouldServerBeStarted && IsRunning == false)
            {
                TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
                {
                    await StartOpcServerAsync().ConfigureAwait(false);
                }), _errorHandler);
            }
            else if (shouldServerBeStarted == false && IsRunning)
            {
                TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
                {
                    await StopOpcServerAsync().ConfigureAwait(false);
                }), _errorHandler);
            }
            else if (didSettingsChange & shouldServerBeStarted && IsRunning)
            {
                TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
                {
                    Logger.Default().Info(
                        $"[{nameof(OpcUaPluginManager)}.{nameof(CheckOpcUaServerStatus)}] Restarting the server due the authentication credentials change.");

                    // Stop clears the plugin, so the following start builds a new one from the
                    // current settings.
                    await StopOpcServerAsync().ConfigureAwait(false);
                    await StartOpcServerAsync().ConfigureAwait(false);
                }), _errorHandler);
            }
        }

        /// <summary>
        /// The server is wanted only when the license grants OPC UA reading and the app settings
        /// enable the server; either one missing means off.
        /// </summary>
        private static bool ShouldOpcUaServerBeEnabled()
        {
            IApplicationSettings appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            ILicensedFeaturesHandler licenseHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();

            return licenseHandler.IsOpcUaRead
                   && appSettings.OpcUaSettings.IsOpcUaServerEnabled;
        }

        private async Task StartOpcServerAsync()
        {
            _logger.Info($"[{nameof(StartOpcServerAsync)}]");

            try
            {
                // Waits for any stop in progress, so the plugin field is not created or cleared by
                // two tasks at once.
                await _startStopSemaphore.WaitAsync().ConfigureAwait(false);

                // An existing plugin is reused, for example one left by a failed start that was
                // not a socket error; a new one reads the current address and credentials.
                if (_opcUaServerPlugin == null)
                {
                    OpcServerSettings serverSettings = new()
                    {
                        AddressSettings = GetServerAddressSettings(),
                        Credentials = GetServerCredentialSettings()
                    };

                    var encoding = new ASCIIEncoding();
                    string storedKey = "<OPC_LICENSE_DECRYPTION_KEY>";
                    byte[] keyBytes = encoding.GetBytes(storedKey);

                    // Toggles the case of each ASCII letter in the key bytes: masking with 0xDF
                    // clears the lowercase bit so both cases pass the test, and XOR 0x20 flips it,
                    // for example 'a' (0x61) becomes 'A' (0x41) and 'A' becomes 'a'; other bytes
                    // stay unchanged.
                    for (int index = storedKey.Length - 1; index >= 0; index--)
                    {
                        int upperCased = keyBytes[index] & 0xDF;
                        if (upperCased >= 'A' && upperCased <= 'Z')
                        {
                            keyBytes[index] ^= 0x20;
                        }
                    }

                    string decryptedLicense = AesOperation.DecryptString(
                        encoding.GetString(keyBytes),
                        "<ENCRYPTED_OPC_LICENSE>");

                    // The decrypted string is passed on with its characters reversed, as a
                    // SecureString that is disposed when this if block ends.
                    using var secureString = string.Join(string.Empty, decryptedLicense.Reverse()).ToSecureString();

                    _opcUaServerPlugin = new OpcServerPlugin(secureString, serverSettings);
                    // Plugin events are forwarded to this manager's own events; the handlers are
                    // detached again on stop or after a failed start.
                    _opcUaServerPlugin.OnHasStaticConfigurationErrorsChanged += ServerPluginOnHasStaticConfigurationErrorsChanged;
                    _opcUaServerPlugin.OnConnectedClientsChanged += ServerPluginOnConnectedClientsChanged;
                }

                var localizationManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
                await _opcUaServerPlugin.StartAsync(localizationManager, ValueConversionUtilProxy.Instance).ConfigureAwait(false);
                // IsRunning is set only after StartAsync returns, so a failure during StartAsync
                // leaves it false and lets the catch block drop the plugin.
                IsRunning = true;

                var ioc = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
                // Every connection known at start is added and given its saved mapping, or a null
                // mapping when nothing was saved.
                foreach (var (_, connection) in ioc.AvailableConnections)
                {
                    await _opcUaServerPlugin.AddConnectionAsync(connection).ConfigureAwait(false);
                    var settings = await LoadSavedServerSettingsAsync(connection).ConfigureAwait(false);

                    var staticNodeConfig = settings?.ToStaticNodesConfigurationDto();
                    await _opcUaServerPlugin.ApplyMappingConfigurationAsync(
                        connection.ConnectionInfo.ConnectionId,
                        staticNodeConfig)
                        .ConfigureAwait(false);
                }
            }
            catch (SocketException e)
            {
                // A plugin that never started is dropped, so the next start reads the current
                // settings.
                if (IsRunning == false && _opcUaServerPlugin != null)
                {
                    _opcUaServerPlugin.OnConnectedClientsChanged -= ServerPluginOnConnectedClientsChanged;
                    _opcUaServerPlugin.OnHasStaticConfigurationErrorsChanged -= ServerPluginOnHasStaticConfigurationErrorsChanged;
                    _opcUaServerPlugin = null;
                }

                // Only a port that is already in use leads to a warning dialog; other socket
                // errors end here after the plugin cleanup, and exceptions of other types reach
                // the caller after the semaphore is released.
                if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    _logger.Warn("Attempted to start OPC server with an address that is already in use.");

                    string title = ViewLocalizationManager.Instance.DIAG_OPC_SERVER_ERROR_TITLE;
                    string? text = ViewLocalizationManager.Instance.DIAG_OPC_SERVER_ERROR_MSG_ALREADY_IN_USE;

                    var vm = GenericDialogViewModel
                        .FromWarning(title, text)
                        .Build();

                    var dlgController = SimpleIoc.Default.GetInstance<IDialogController>();
                    if (dlgController != null)
                    {
                        await dlgController.ShowDialogAsync(vm).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                _startStopSemaphore.Release();
            }
        }

        private static OpcServerAddressSettings GetServerAddressSettings()
        {
            IOpcUaSettings opcUaSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.OpcUaSettings;

            // The port comes from the settings, and the URL suffix is the fixed value "visu".
            return new OpcServerAddressSettings()
            {
                ServerPort = opcUaSettings.OpcUaServerPort,
                UrlSuffix = "visu"
            };
        }

        private static NetworkCredential GetServerCredentialSettings()
        {
            IOpcUaSettings opcUaSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.OpcUaSettings;
            // The password stays a SecureString and is put into the credential through
            // SecurePassword.
            return new NetworkCredential()
            {
                UserName = opcUaSettings.OpcUaServerUsername,
                SecurePassword = opcUaSettings.OpcUaServerPassword
            };
        }

        private async Task StopOpcServerAsync()
        {
            _logger.Info($"[{nameof(StopOpcServerAsync)}]");

            try
            {
                await _startStopSemaphore.WaitAsync().ConfigureAwait(false);

                if (_opcUaServerPlugin != null)
                {
                    // IsRunning is cleared only after StopAsync returns; if it throws, the flag
                    // stays true and the plugin field is not cleared.
                    await _opcUaServerPlugin.StopAsync(true).ConfigureAwait(false);
                    IsRunning = false;

                    _opcUaServerPlugin.OnConnectedClientsChanged -= ServerPluginOnConnectedClientsChanged;
                    _opcUaServerPlugin.OnHasStaticConfigurationErrorsChanged -= ServerPluginOnHasStaticConfigurationErrorsChanged;
                }

                // Cleared even when no plugin existed, so the next start always constructs a fresh
                // plugin.
                _opcUaServerPlugin = null;
            }
            finally
            {
                _startStopSemaphore.Release();
            }
        }

        private void ServerPluginOnConnectedClientsChanged(object? sender, ConnectedClientsChangedEventArgs e)
        {
            // The plugin's original sender and arguments are passed on unchanged.
            OnConnectedClientsChanged?.Invoke(sender, e);
        }

        private void ServerPluginOnHasStaticConfigurationErrorsChanged(bool hasErrors)
        {
            OnHasStaticConfigurationErrorsChanged?.Invoke(hasErrors);
        }

        public Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
        {
            // Only connections are forwarded, and only to a running server; while stopped, the
            // start-up loop picks them up later.
            if (IsRunning && eventArgs.IsConnection)
            {
                var ioc = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
                var connection = ioc.GetConnection(eventArgs.SourceInfo.SourceId);

                // The work runs in the background, so the data-source manager gets true at once,
                // before the connection is added.
                TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
                {
                    try
                    {
                        await _opcUaServerPlugin!.AddConnectionAsync(connection!).ConfigureAwait(false);
                        var settings = await LoadSavedServerSettingsAsync(connection!).ConfigureAwait(false);

                        var staticNodeConfig = settings?.ToStaticNodesConfigurationDto();
                        await _opcUaServerPlugin.ApplyMappingConfigurationAsync(
                                connection!.ConnectionInfo.ConnectionId,
                                staticNodeConfig)
                            .ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        // Failures are logged and passed to the error handler here, so one bad
                        // connection does not reach the fire-and-forget wrapper.
                        _logger.Error("Failed to add connection to OPC-UA server.");

                        if (_errorHandler != null)
                        {
                            await _errorHandler.HandleErrorAsync(e).ConfigureAwait(false);
                        }
                    }
                }), _errorHandler);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Removal requests are not vetoed or prepared; the actual removal is handled in
        /// OnDataSourceRemoveAsync.
        /// </summary>
        public Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unlike adding, removal is awaited, so the data-source manager continues only after the
        /// server has dropped the connection.
        /// </summary>
        public async Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
        {
            if (IsRunning && eventArgs.IsConnection)
            {
                try
                {
                    await _opcUaServerPlugin!.RemoveConnectionAsync(eventArgs.SourceInfo.SourceId).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.Error("Failed to remove connection from OPC-UA server.");

                    if (_errorHandler != null)
                    {
                        await _errorHandler.HandleErrorAsync(e).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Releases only the semaphore and the handler reference; it does not stop the server, so
        /// ShutdownAsync has to be awaited before disposing.
        /// </summary>
        public void Dispose()
        {
            _startStopSemaphore.SafeDispose();
            _errorHandler = null;
        }
    }
}
