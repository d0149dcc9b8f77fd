/*
 * Hosts an OPC UA server for machine connections and keeps its address space, client count and
 * static-configuration error state in step with them. StartAsync builds the node manager, server,
 * session helper and machine-events node, and it must run before the connection methods, which
 * dereference these fields. StopAsync tears them down, and a later StartAsync begins afresh. Each
 * connection becomes an OpcConnectionNode under the root node, kept in the node manager and in a
 * local map keyed by connection ID. Session handlers count only authenticated sessions, store the
 * count in a locked status map and raise StatusChanged and OnConnectedClientsChanged.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Tasks;
using Common.Util;
using Communication.Common.Values.Service;
using Communication.Connection;
using Communication.Plugin;
using Opc.UaFx;
using Opc.UaFx.Server;
using Plugin.OPC.Server.Configuration;
using Plugin.OPC.Server.DataTypes;
using Plugin.OPC.Server.EventTypes;
using Plugin.OPC.Server.Manager;
using Plugin.OPC.Server.Nodes;
using Plugin.OPC.Server.Session;
using Plugin.OPC.Server.Util;
using log4net;
using Logging;

#endregion

namespace Plugin.OPC.Server
{
    public sealed class OpcServerPlugin : IOpcServerPlugin, IDataExchangePlugin
    {
        #region Constants

        /// <summary>
        /// Status-map key whose value is always a boxed long, since GetStatusValue's callers unbox
        /// it with a (long) cast. Every StatusChanged raise in this class uses this key.
        /// </summary>
        public const string STATUS_KEY_NUM_OF_CLIENTS = "NUM_OF_CLIENTS";

        /// <summary>
        /// Status-map key whose value is a boxed bool, read through
        /// HasStaticNodeConfigurationError.
        /// </summary>
        public const string STATUS_KEY_HAS_STATIC_NODE_MAPPING_ERRORS = "STATIC_NODE_ERROR";

        /// <summary>
        /// Name of the root node of this plug-in's OPC server instance.
        /// </summary>
        private const string ROOT_NODE_NAME = "Machines";

        /// <summary>
        /// Name of the machine events node of this plug-in's OPC server instance.
        /// </summary>
        private const string MACHINE_EVENTS_NODE_NAME = "MachineEvents";

        #endregion

        #region Fields

        /// <summary>
        /// Is the OPA UA SDK already licensed?
        ///
        /// The license is set for all instances of the opc server plugin!
        /// </summary>
        private static bool _IsLicensed;

        /// <summary>
        /// Built-in logger for this class.
        /// </summary>
        private readonly ILog _logger = Logger.Default();


        /// <summary>
        /// Container for the OPC server settings used when setting up a new server instance.
        /// </summary>
        private readonly OpcServerSettings _serverSettings;

        /// <summary>
        /// Holds the values behind GetStatusValue. It is read and written only under
        /// _statusMapLock, because session events arrive from the server while callers read the
        /// counts.
        /// </summary>
        private readonly Dictionary<string, object?> _statusMap;
        private readonly object _statusMapLock = new();
        /// <summary>
        /// Plugin-side registry of live connection nodes, keyed by ConnectionInfo.ConnectionId and
        /// guarded by _connectionNodesLock. The static-configuration error check reads only this
        /// map, so a node counts there only while it is registered here.
        /// </summary>
        private readonly Dictionary<string, OpcConnectionNode> _connectionNodes;
        private readonly object _connectionNodesLock = new();

        /// <summary>
        /// Injected by machine controller.
        /// </summary>
        private ILanguageFileResolver? _languageFileResolver;

        /// <summary>
        /// Injected by machine controller.
        /// </summary>
        private IValueConversionUtil? _valueConversionUtil;

        /// <summary>
        /// These four are created in StartAsync and set back to null in StopAsync. Between a stop
        /// and the next start they are null, and the members that use the ! operator on them would
        /// throw.
        /// </summary>
        private NodeManager? _nodeManager;
        private OpcServer? _opcServer;
        private SessionHelper? _sessionHelper;

        /// <summary>
        /// Target of every MachineAdded and MachineRemoved event. ReportMachineEvent logs an error
        /// and drops the event while this is null.
        /// </summary>
        private MachineEventNode? _machineEventNode;

        #endregion
        
        #region Constructors

        /// <summary>
        /// Creates a new plug-in instance and sets the SDK license on first use.
        /// </summary>
        /// <param name="licenseKey">Your personal license key.</param>
        /// <param name="settings">Settings container with which to configure our
        /// underlying <see cref="OpcServer"/> instance.</param>
        public OpcServerPlugin
        (
            SecureString? licenseKey,
            OpcServerSettings settings
        )
        {
            // The settings are checked here so StartAsync can read the address, credentials and
            // timeouts without null checks.
            _serverSettings = settings ?? throw new ArgumentNullException(nameof(settings));

            // On first instance configuration (or restart), set the SDK license.
            SetSdkLicense(licenseKey);

            // Both keys are seeded so the two status getters never hit the KeyNotFoundException
            // branch. The seeded types, long and bool, must match the casts in those getters,
            // because unboxing to a different type throws InvalidCastException.
            _statusMap = new Dictionary<string, object?>
            {
                [STATUS_KEY_NUM_OF_CLIENTS] = 0L,
                [STATUS_KEY_HAS_STATIC_NODE_MAPPING_ERRORS] = false
            };
            _connectionNodes = new Dictionary<string, OpcConnectionNode>();
        }

        #endregion

        #region Interface implementation of IOpcServerPlugin

        /// <inheritdoc />
        public event EventHandler<ConnectedClientsChangedEventArgs>? OnConnectedClientsChanged;

        /// <inheritdoc />
        public event Action<bool>? OnHasStaticConfigurationErrorsChanged;

        /// <inheritdoc />
        public long ConnectedClients => (long)GetStatusValue(STATUS_KEY_NUM_OF_CLIENTS);

        /// <inheritdoc />
        public bool HasStaticNodeConfigurationError
        {
            // Reads the seeded bool. The value stays false unless something stores a new bool
            // under this key.
            get { return (bool)GetStatusValue(STATUS_KEY_HAS_STATIC_NODE_MAPPING_ERRORS); }
        }

        /// <inheritdoc />
        public bool TryGetConnectionNodePath(IBoilerConnection? connection, bool doAddStaticNodesPath, out string? path)
        {
            // A null connection returns false with a null path rather than throwing.
            if (connection == null)
            {
                path = null;
                return false;
            }

            // Get corresponding connection node.
            string connId = connection.ConnectionInfo.ConnectionId;
            // The node manager's list is searched, not _connectionNodes, so the node's actual name
            // is used. That name may carry a " (n)" suffix added by GetNewConnectionNodeName, and
            // the URL then matches the node clients really see.
            OpcConnectionNode? connNode = _nodeManager!
                                          .GetConnectionNodes()
                                          .FirstOrDefault(x => x.ConnectionId == connId);
            if (connNode == null)
            {
                path = null;
                return false;
            }

            string name = connNode.Name.Value!;
            path = OpcPathUtil.GetConnectionUrl(_serverSettings.AddressSettings!, name, doAddStaticNodesPath);

            return true;
        }

        /// <inheritdoc />
        public async Task<bool> ApplyMappingConfigurationAsync(string? connectionId, StaticNodesConfiguration? configuration)
        {
            // This early return sits outside the try block, so no
            // OnHasStaticConfigurationErrorsChanged event is raised for an empty ID.
            if (string.IsNullOrEmpty(connectionId))
            {
                _logger.Error("Passed a null or empty connection ID!");
                return false;
            }

            try
            {
                // Get corresponding connection OPC node.
                OpcConnectionNode? connectionNode = _nodeManager!
                                                    .GetConnectionNodes()
                                                    .FirstOrDefault(x => x.ConnectionId == connectionId);

                // Reaching this return still runs the finally block, so subscribers receive the
                // current error state even when no node matched.
                if (connectionNode == null)
                {
                    _logger.Error($"[{nameof(OpcServerPlugin)}.{nameof(ApplyMappingConfigurationAsync)}] No matching connection node found.");
                    return false;
                }

                await connectionNode.ApplyMappingConfigurationAsync(configuration).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from applying the configuration are logged and turned into false, so
                // callers get no exception from this method.
                _logger.Error($"[{nameof(OpcServerPlugin)}.{nameof(ApplyMappingConfigurationAsync)}] Failed to apply configuration.", ex);
                return false;
            }
            finally
            {
                // The error flag is recomputed across all registered connections, not just this
                // one. For example, if connection A still has NotFound entries after B's
                // configuration succeeds, true is still raised.
                bool hasErrors = GetStaticConfigurationErrorConnectionIds().Any();
                OnHasStaticConfigurationErrorsChanged?.Invoke(hasErrors);
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<string> GetStaticConfigurationErrorConnectionIds()
        {
            // ToList runs inside the lock, so the caller gets a snapshot that later adds or
            // removals cannot change.
            lock (_connectionNodesLock)
            {
                return _connectionNodes.Values
                                       .Where(x =>
                                       {
                                           // A connection that has never had a configuration
                                           // applied has a null result and is not counted as
                                           // having errors.
                                           StaticNodeConfigurationResult? conf = x.LastStaticNodeConfigurationResult;
                                           if (conf == null)
                                               return false;

                                           // Is there a static configuration that was not found by the node manager?
                                           return conf.GetStaticConfigEntries(StaticNodeConfigurationResult.ConfigStatus.NotFound).Any();
                                       })
                                       .Select(x => x.ConnectionId)
                                       .ToList();
            }
        }

        /// <inheritdoc />
        public async Task StartAsync(ILanguageFileResolver languageFileResolver, IValueConversionUtil valueConversionUtil)
        {
            // Both dependencies are passed to each connection node that AddConnectionAsync
            // creates, which is why they are required here.
            _languageFileResolver = languageFileResolver ?? throw new ArgumentNullException(nameof(languageFileResolver));
            _valueConversionUtil = valueConversionUtil ?? throw new ArgumentNullException(nameof(valueConversionUtil));

            string baseUrl = OpcPathUtil.GetBaseUrl(_serverSettings.AddressSettings);
            _logger.Info($"[OpcServerPlugin] StartAsync: {baseUrl}");

            // A new node manager and server are built on every start, because StopAsync disposes
            // both.
            _nodeManager = new NodeManager(ROOT_NODE_NAME);
            _opcServer = new OpcServer(baseUrl, _nodeManager);

            // With credentials set, only that user may open a session; without, sessions are anonymous.
            var credentials = _serverSettings.Credentials;
            // Anonymous access is enabled exactly when no credentials are configured.
            _opcServer.Security.AnonymousAcl.IsEnabled = credentials == null;
            if (credentials != null)
            {
                // The configured user is the only entry this code adds to the user-name ACL.
                _opcServer.Security.UserNameAcl.AddEntry(credentials.UserName, credentials.Password);
                _opcServer.Security.UserNameAcl.IsEnabled = true;
            }

            // The session timeout bounds are passed through unchanged in milliseconds.
            _opcServer.Configuration.ServerConfiguration.MinSessionTimeout = _serverSettings.SessionTimeoutMinMs;
            _opcServer.Configuration.ServerConfiguration.MaxSessionTimeout = _serverSettings.SessionTimeoutMaxMs;

            // The helper exists before the first session can activate, so every session is counted.
            _sessionHelper = new SessionHelper(_opcServer);
            // StateChanged is wired separately from the session events, so it stays attached
            // during Stop and can reset the client count.
            _opcServer.StateChanged += OnServerStateChanged;
            SubscribeSessionEvents(_opcServer, true);

            try
            {
                // Start can throw, for example when the port is already taken.
                _opcServer.Start();
            }
            catch
            {
                // A failed start (e.g. the port in use) leaves nothing behind, so a later start begins afresh.
                await StopAsync().ConfigureAwait(false);
                // The original exception reaches the caller after the partial state has been torn
                // down.
                throw;
            }

            // The events node is added only after a successful start, so a failed start leaves
            // _machineEventNode null.
            _machineEventNode = InitMachineEventNode(_nodeManager.GetRootNode());
        }

        /// <inheritdoc />
        public Task StopAsync(bool doForce = false)
        {
            // doForce is not read here. StopAsync tolerates null fields, so it works after a
            // failed start or when called twice.
            _logger.Info("[OpcServerPlugin] StopAsync");

            // Clear machine connection nodes.
            lock (_connectionNodesLock)
            {
                // Each node is cleaned up separately, so one failure is logged and does not stop
                // the others. Removal runs while the machine-events node still exists, so the
                // MachineRemoved events are still reported.
                foreach ((_, OpcConnectionNode node) in _connectionNodes)
                {
                    try { RemoveOpcConnectionNode(node); }
                    catch (Exception exc) { _logger.Error($"[{nameof(OpcServerPlugin)}.{nameof(StopAsync)}] Failed to cleanup connection node.", exc); }
                }

                // The map is cleared after the loop, because removing entries while enumerating
                // the dictionary would throw.
                _connectionNodes.Clear();
            }

            // The events node is detached only after all connection nodes are gone, since their
            // removal reports through it.
            if (_machineEventNode != null)
            {
                _machineEventNode.Parent?.RemoveNotifier(_opcServer!.SystemContext, _machineEventNode);
                _nodeManager!.RemoveOpcNode(_machineEventNode);
                _machineEventNode = null;
            }

            // With the helper gone, session handlers that are still running skip authentication
            // and the closing handler returns early, so no per-session counts are written during
            // shutdown.
            _sessionHelper = null;

            if (_opcServer != null)
            {
                // The session handlers are detached before Stop, so closing sessions during
                // shutdown does not change the count. The Stopping state handler resets the count
                // instead.
                SubscribeSessionEvents(_opcServer, false);
                _opcServer.Stop();
                // The state handler is detached only after Stop, so a Stopping transition raised
                // during Stop still resets the count to 0.
                _opcServer.StateChanged -= OnServerStateChanged;
                _opcServer.SafeDispose(null, "StopAsync");
                _opcServer = null;
            }

            if (_nodeManager != null)
            {
                // The node manager is disposed after the server that was built around it.
                _nodeManager.SafeDispose(null, "StopAsync");
                _nodeManager = null;
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public async Task AddConnectionAsync(IBoilerConnection connection)
        {
            // Instantiate new connection node.
            string connNodeName = GetNewConnectionNodeName(connection);
            // This uses the ! operator on fields that StartAsync creates, so calling it before a
            // start throws NullReferenceException.
            var connectionNode = new OpcConnectionNode(_nodeManager!.GetRootNode(),
                                                       connection,
                                                       connNodeName,
                                                       _languageFileResolver!,
                                                       _valueConversionUtil!,
                                                       _opcServer!.SystemContext,
                                                       _nodeManager);

            // Error-log events from the connection are forwarded to the server as OPC events.
            // RemoveOpcConnectionNode detaches this handler again.
            connectionNode.OnErrorLogReportedLocally += OnErrorLogReportedByConnection;

            // First initialize connection with data point and mapping node.
            await connectionNode.InitializeAsync(ReportMachineEvent).ConfigureAwait(false);

            // Then add it to the node manager and
            // subscribe it to the root node notifications.
            _nodeManager.AddConnectionNode(connectionNode);
            // The root node must be the notifier of the connection node so that events reported on
            // the connection reach subscribers of the root node.
            _nodeManager.GetRootNode().AddNotifier(_opcServer.SystemContext, connectionNode);
            connectionNode.ApplyChanges(_opcServer.SystemContext, all: true);

            // Add the new connection node to our local registry.
            lock (_connectionNodesLock)
            {
                // The indexer overwrites any earlier entry with the same connection ID instead of
                // throwing. The old node stays in the node manager.
                _connectionNodes[connection.ConnectionInfo.ConnectionId] = connectionNode;
            }

            // MachineAdded is reported last, only after the node is fully initialized and visible.
            ReportMachineEvent(connectionNode, MachineEventCode.MachineAdded);
        }

        /// <inheritdoc />
        public Task RemoveConnectionAsync(string? connectionId)
        {
            // A null ID is a no-op. An unknown ID leaves connectionNode null, and
            // RemoveOpcConnectionNode then returns at once.
            if (connectionId == null)
                return Task.CompletedTask;

            // Get connection node.
            OpcConnectionNode? connectionNode;
            lock (_connectionNodesLock)
            {
                // The entry leaves the map before cleanup, so the recount in
                // RemoveOpcConnectionNode no longer includes this connection.
                _connectionNodes.Remove(connectionId, out connectionNode);
            }

            RemoveOpcConnectionNode(connectionNode);

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public event EventHandler<(string key, object value)>? StatusChanged;

        /// <summary>
        /// Keys are compared exactly, using the default string comparer. The returned value is
        /// boxed, so callers must cast it to the type that was stored.
        /// </summary>
        public object GetStatusValue(string key)
        {
            // A null or empty key throws KeyNotFoundException, not ArgumentException, so callers
            // catch a single exception type.
            if (string.IsNullOrEmpty(key))
                throw new KeyNotFoundException("Invalid key (null or empty).");

            lock (_statusMapLock)
            {
                if (_statusMap.TryGetValue(key, out object? val))
                {
                    return val!;
                }
            }

            throw new KeyNotFoundException($"No status value for key '{key}' found!");
        }

        #endregion

        #region Define and apply SDK licensing

        /// <summary>
        /// Defines and verifies the OPA UA SDK license on the first call.
        /// Any later calls are just returning immediately.
        /// </summary>
        /// <param name="licenseKey">The SDK license key.</param>
        private void SetSdkLicense(SecureString? licenseKey)
        {
            // The flag is static, so the license is applied once per process, whatever the number
            // of plugin instances.
            if (_IsLicensed)
                return;

            Licenser.LicenseKey = licenseKey.ToPlainString();

            ILicenseInfo license = Licenser.LicenseInfo;
            if (license.IsExpired)
            {
                // Expiry and evaluation mode are only logged. ThrowIfUnlicensed below decides
                // whether construction fails.
                _logger.Fatal("The OPA UA SDK license is expired!");
            }

            if (license.IsEvaluation)
            {
                _logger.Fatal("The OPA UA SDK license is in evaluation mode!");
            }

            // If this throws, _IsLicensed stays false, the constructor fails, and the next
            // instance tries to license again.
            Licenser.ThrowIfUnlicensed();
            _IsLicensed = true;
        }

        #endregion

        #region Session event subscription

        private void OnServerStateChanged(object? sender, OpcServerStateChangedEventArgs e)
        {
            Logger.Default().Info($"[{nameof(OpcServerPlugin)}.StateChanged] " +
                                  $"{e.OldState} -> {e.NewState}");

            // When the server is stopping, reset the client count.
            if (e.NewState == OpcServerState.Stopping)
            {
                // The old count is read and zeroed under one lock. The events fire outside the
                // lock and only when the count changed, so a stop with 0 clients raises nothing.
                long prevCount;
                lock (_statusMapLock)
                {
                    prevCount = (long)_statusMap[STATUS_KEY_NUM_OF_CLIENTS]!;
                    _statusMap[STATUS_KEY_NUM_OF_CLIENTS] = 0L;
                }

                if (prevCount != 0)
                {
                    StatusChanged?.Invoke(this, (STATUS_KEY_NUM_OF_CLIENTS, 0L));
                    OnConnectedClientsChanged?.Invoke(this, new ConnectedClientsChangedEventArgs(0, ConnectedClientsChangedEventArgs.Trigger.Disconnect));
                }
            }
        }

        /// <summary>
        /// Every handler is removed first, because removing a handler that is not attached does
        /// nothing. Calling with true therefore never doubles a handler, and calling with false
        /// detaches all of them.
        /// </summary>
        private void SubscribeSessionEvents(OpcServer opcServer, bool doSubscribe)
        {
            // Ensure we aren't setting the event handler twice.
            opcServer.SessionCreating -= OnSessionCreating;
            opcServer.SessionCreated -= OnSessionCreated;
            opcServer.SessionActivating -= OnSessionActivating;
            opcServer.SessionActivated -= OnSessionActivated;
            opcServer.SessionClosing -= OnSessionClosing;
            opcServer.SessionClosed -= OnSessionClosed;

            if (doSubscribe)
            {
                opcServer.SessionCreating += OnSessionCreating;
                opcServer.SessionCreated += OnSessionCreated;
                opcServer.SessionActivating += OnSessionActivating;
                opcServer.SessionActivated += OnSessionActivated;
                opcServer.SessionClosing += OnSessionClosing;
                opcServer.SessionClosed += OnSessionClosed;
            }
        }

        /// <summary>
        /// The log shows authenticated sessions, with the server's total in brackets, for example
        /// "Sessions=1 (2)" while a second client is still connecting.
        /// </summary>
        private void OnSessionCreating(object? sender, EventArgs e)
        {
            // In this event the security token is not yet available.
            string sessCount = $"{_sessionHelper?.SessionsCount} ({_sessionHelper?.TotalSessionsCount})";
            _logger.Debug($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionCreating)}]: Sessions={sessCount}");
        }

        /// <summary>
        /// Creation alone is not counted. A session counts only once it is authenticated in
        /// OnSessionActivated.
        /// </summary>
        private void OnSessionCreated(object? sender, OpcSessionEventArgs e)
        {
            // This has no effect on the client count and is only informational.
            OpcSession session = e.Session;
            string sessCount = $"{_sessionHelper?.SessionsCount} ({_sessionHelper?.TotalSessionsCount})";
            _logger.Info($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionCreated)}]: ID='{session.Id}', Sessions={sessCount}");
        }

        // Session Activation = Authentication
        private void OnSessionActivating(object? sender, EventArgs e)
        {
            // In this event the security token is not yet available.
            string sessCount = $"{_sessionHelper?.SessionsCount} ({_sessionHelper?.TotalSessionsCount})";
            _logger.Debug($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionActivating)}]: Sessions={sessCount}");
        }

        /// <summary>
        /// The helper is copied into a local so that StopAsync setting the field to null cannot
        /// change it midway through this handler.
        /// </summary>
        private void OnSessionActivated(object? sender, OpcSessionEventArgs e)
        {
            // Authenticate the session
            OpcSession session = e.Session;
            SessionHelper? sessionHelper = _sessionHelper;
            string? user;
            // A failed authentication returns before AddSession, so the session is never counted.
            // Its later close then finds nothing to remove.
            if (sessionHelper != null && !sessionHelper.TrySessionAuthenticate(session, out user))
            {
                _logger.Warn($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionActivated)}]: Failed to authenticate: User={user}, ID='{session.Id}'");
                return;
            }

            // Sessions are keyed by ID, so activating the same session again overwrites its entry
            // and leaves the count unchanged.
            sessionHelper?.AddSession(session);

            // Update the client count.
            long clients = sessionHelper?.SessionsCount ?? 0;
            string sessCount = $"{clients} ({sessionHelper?.TotalSessionsCount})";
            _logger.Info($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionActivated)}]: ID='{session.Id}', Sessions={sessCount}");

            // The stored value is a long, which is what the ConnectedClients cast expects.
            lock (_statusMapLock)
                _statusMap[STATUS_KEY_NUM_OF_CLIENTS] = clients;

            StatusChanged?.Invoke(this, (STATUS_KEY_NUM_OF_CLIENTS, clients));
            OnConnectedClientsChanged?.Invoke(this, new ConnectedClientsChangedEventArgs(clients, ConnectedClientsChangedEventArgs.Trigger.Connect));
        }

        private void OnSessionClosing(object? sender, OpcSessionEventArgs e)
        {
            // Close and MAYBE unauthenticate the session
            OpcSession session = e.Session;
            // Only sessions that were added on activation are removed. For example, with 2 counted
            // clients, an unauthenticated session closing leaves the count at 2 and raises no
            // events.
            if (_sessionHelper?.TryRemoveSession(session) != true)
            {
                _logger.Debug($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionClosing)}]: Session was unauthenticated. ID='{session.Id}'");
                return;
            }

            // Update the client count.
            long clients = _sessionHelper?.SessionsCount ?? 0;
            string sessCount = $"{clients} ({_sessionHelper?.TotalSessionsCount})";
            _logger.Info($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionClosing)}]: ID='{session.Id}', Sessions={sessCount}");

            lock (_statusMapLock)
                _statusMap[STATUS_KEY_NUM_OF_CLIENTS] = clients;

            StatusChanged?.Invoke(this, (STATUS_KEY_NUM_OF_CLIENTS, clients));
            OnConnectedClientsChanged?.Invoke(this, new ConnectedClientsChangedEventArgs(clients, ConnectedClientsChangedEventArgs.Trigger.Disconnect));
        }

        private void OnSessionClosed(object? sender, EventArgs e)
        {
            // This has no effect on the client count and is only informational.
            string sessCount = $"{_sessionHelper?.SessionsCount} ({_sessionHelper?.TotalSessionsCount})";
            _logger.Debug($"[{nameof(OpcServerPlugin)}.{nameof(OnSessionClosed)}]: Sessions={sessCount}");
        }

        #endregion


        #region Helpers

        /// <summary>
        /// Synchronized locks this instance, so concurrent callers choose names one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private string GetNewConnectionNodeName(IBoilerConnection connection)
        {
            string connNodeName = OpcPathUtil.GetConnectionNodeName(connection);

            // Example: if "003470001" is taken, "003470001 (1)" is tried next, then "003470001
            // (2)", and so on. The first name not in use is returned.
            List<string> existing = _nodeManager!.GetConnectionNodes().Select(x => x.Name.Value!).ToList();
            int counter = 1;
            while (existing.Contains(connNodeName))
            {
                connNodeName = OpcPathUtil.GetConnectionNodeName(connection, counter);
                counter++;
            }

            // The chosen name is sanitized again with spaces allowed, so the " (n)" suffix is
            // kept.
            return OpcPathUtil.FixInvalidCharacters(connNodeName, true);
        }

        private void OnErrorLogReportedByConnection(ErrorLogEventNode eventNode)
        {
            // When the server has been stopped, the forwarded error event is dropped.
            _opcServer?.ReportEvent(eventNode);
        }

        private void RemoveOpcConnectionNode(OpcConnectionNode? connectionNode)
        {
            if (connectionNode == null)
                return;

            // MachineRemoved is reported before the node is torn down, while its name is still
            // available for the event.
            ReportMachineEvent(connectionNode, MachineEventCode.MachineRemoved);

            // Check if the removed connection had any static node errors.
            bool wasHavingStaticNodeErrors = connectionNode.LastStaticNodeConfigurationResult != null
                                          && connectionNode.LastStaticNodeConfigurationResult.GetStaticConfigEntries(StaticNodeConfigurationResult.ConfigStatus.NotFound).Any();

            connectionNode.OnErrorLogReportedLocally -= OnErrorLogReportedByConnection;
            connectionNode.Deinitialize();

            // Changes are applied after Deinitialize and before the node is detached from the root
            // notifier and the node manager.
            connectionNode.ApplyChanges(_opcServer!.SystemContext, all: true);

            _nodeManager!.GetRootNode().RemoveNotifier(_opcServer.SystemContext, connectionNode);
            _nodeManager.RemoveConnectionNode(connectionNode);

            // The flag is raised again only if this connection contributed errors. The new value
            // comes from the connections that remain.
            if (wasHavingStaticNodeErrors)
            {
                bool hasErrors = GetStaticConfigurationErrorConnectionIds().Any();
                OnHasStaticConfigurationErrorsChanged?.Invoke(hasErrors);
            }
        }

        private MachineEventNode InitMachineEventNode(IOpcNode parent)
        {
            var mcAlarmsNode = new MachineEventNode(parent, MACHINE_EVENTS_NODE_NAME);
            // The events node becomes a notifier of the root node, so machine events reach
            // subscribers of the root.
            parent.AddNotifier(_opcServer!.SystemContext, mcAlarmsNode);
            return mcAlarmsNode;
        }

        private void ReportMachineEvent(OpcConnectionNode sender, MachineEventCode eventCode)
        {
            // The field is read once into a local so that StopAsync clearing it cannot cause a
            // NullReferenceException after the check.
            MachineEventNode? eventNode = _machineEventNode;
            if (eventNode == null)
            {
                Logger.Default().Error($"[{nameof(OpcServerPlugin)}.{nameof(ReportMachineEvent)}] Event node was null.");
                return;
            }

            var machineName = $"{sender.Name!}";
            // The event is timestamped in UTC when it is reported.
            var mcEvent = new MachineEvent(machineName, eventCode, DateTime.UtcNow);
            eventNode.ReportEvent(mcEvent, sender, _opcServer?.SystemContext);
        }

        #endregion
    }
}
