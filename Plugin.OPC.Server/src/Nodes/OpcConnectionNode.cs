/*
 * Publishes one device connection as an OPC UA folder node. It builds a subtree of component and
 * status variable nodes from the descriptors fetched over the connection, keeps a map from value
 * ID to the variable nodes showing that value, and writes each received value into those nodes
 * with a matching OPC status code. InitializeAsync must run before anything else. It fetches
 * components, creates the static slot nodes, builds the tree, computes visibility, applies the
 * current connection status, subscribes to connection events and replays the existing error logs.
 * Visibility drives the value subscriptions: after each visibility pass the node re-registers as
 * observer for the IDs of visible nodes only. Static slot nodes mirror chosen value IDs according
 * to a StaticNodesConfiguration and are also entered into the map so they receive updates. Two
 * locks guard the shared state, one for the map and one for the static root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Data.Collections;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Common.Values.Service;
using Communication.Connection;
using Communication.Plugin;
using Common.Util;
using Logging;
using Opc.UaFx;
using Opc.UaFx.Advanced;
using Plugin.OPC.Server.Configuration;
using Plugin.OPC.Server.DataTypes;
using Plugin.OPC.Server.EventTypes;
using Plugin.OPC.Server.Manager;
using ValueMode = Communication.Common.Values.ValueMode;

namespace Plugin.OPC.Server.Nodes;

#region Types

/// <summary>
/// Acts as the connection's value observer, so the data service delivers values through
/// OnValuesReceived and status changes through OnConnectionStatusChanged. Status value nodes, the
/// Components folder, the error log event node and the static root all hang directly under this
/// node.
/// </summary>
internal class OpcConnectionNode : OpcFolderNode, IValueObserver
{
    private const string NODE_NAME_COMPONENTS = "Components";
    private const string NODE_NAME_ERROR_LOGS_EVENT = "ErrorLogReceived";
    /// <summary>
    /// ID format handed to factory.CreateStaticNodes when the static slot nodes are created.
    /// </summary>
    private const string STATIC_NODES_ID_FORMAT = "staticValues";
    /// <summary>
    /// Display name handed to factory.CreateStaticNodes for each static slot node.
    /// </summary>
    private const string STATIC_NODES_DISPLAY_NAME = "value";
    /// <summary>
    /// Number of static slots created. ApplyStaticNodesConfiguration resets every position from 1
    /// up to this number that the configuration did not take.
    /// </summary>
    private const int MAX_NUMBER_OF_STATIC_NODES = 30;
    /// <summary>
    /// Inclusive upper bound for integer point-of-time values, so both 0 and 1440 are accepted by
    /// SetPointOfTimeValue.
    /// </summary>
    private const int TOTAL_MINUTES_IN_DAY = 1440;

    private readonly IPluginNodeManager _pluginNodeManager;
    private readonly OpcContext _opcContext;
    private readonly IBoilerConnection _connection;
    private readonly IValueConversionUtil _valueConversionUtil;
    private readonly ILanguageFileResolver _languageFileResolver;
    /// <summary>
    /// Cache key of the connection, passed to every OpcNodeFactory and to string conversion of
    /// values.
    /// </summary>
    private readonly CacheKey _cacheKey;

    // Map of value IDs to OPC nodes
    private readonly Dictionary<string, List<OpcVariableNode>> _nodesMap;
    /// <summary>
    /// Guards _nodesMap and each list inside it. OnValuesReceived holds this lock while writing
    /// values, so a map rebuild and incoming values cannot interleave.
    /// </summary>
    private readonly object _nodesMapLock = new object();

    // Static OPC nodes
    // NOTE: Manual synchronization required/done
    private readonly object _staticNodesRootLock = new object();
    /// <summary>
    /// Root returned by CreateStaticNodes. Its children are cast to OpcStaticMappedValueNode
    /// elsewhere, so every child must be of that type. It stays null until SetupStaticOpcNodes
    /// runs, so the status, clear and static methods depend on InitializeAsync having run first.
    /// </summary>
    private IOpcNode _staticNodesRoot;

    // State
    private bool _isDeinitialized;
    /// <summary>
    /// Last non-null mapping configuration, stored so HandleConfigurationChangedAsync can re-apply
    /// it after a rebuild. A null value means no mapping is active.
    /// </summary>
    private StaticNodesConfiguration _staticNodesConfiguration;
    /// <summary>
    /// Set by InitializeAsync and cleared by Deinitialize. It is invoked with StaticNodesUpdated
    /// after a configuration has been applied to the slots.
    /// </summary>
    private ReportMachineEvent _reportDelegate;

    #endregion

    #region Events

    /// <summary>
    /// Raised after each error log entry is reported from ErrorLogReceivedEventNode. At that point
    /// the node carries that entry's properties.
    /// </summary>
    public event Action<ErrorLogEventNode> OnErrorLogReportedLocally;

    #endregion

    #region Properties

    public ErrorLogEventNode ErrorLogReceivedEventNode { get; }

    /// <summary>
    /// Folder named "Components" that holds one subtree per component. UpdateNodeVisibilities
    /// starts its walk at this folder's children separately.
    /// </summary>
    public OpcFolderNode ComponentRootNode { get; }

    public string ConnectionId => _connection.ConnectionInfo.ConnectionId;

    /// <summary>
    /// Result of the last ApplyMappingConfigurationAsync call. It is an empty result after a null
    /// configuration cleared the mapping.
    /// </summary>
    public StaticNodeConfigurationResult LastStaticNodeConfigurationResult { get; private set; }

    #endregion

    #region Constructors

    /// <summary>
    /// Validates the arguments, then creates the Components folder and the error log event node as
    /// children. The map starts empty, and nothing is fetched from the connection until
    /// InitializeAsync.
    /// </summary>
    public OpcConnectionNode(IOpcNode parent, IBoilerConnection connection, string nodeName, ILanguageFileResolver langFileResolver, IValueConversionUtil valueConversionUtil, OpcContext opcContext, IPluginNodeManager nodeManager)
        : base(parent, nodeName)
    {
        if (parent == null)
        {
            throw new ArgumentNullException(nameof(parent));
        }

        if (string.IsNullOrEmpty(nodeName))
        {
            throw new ArgumentException("Connection name cannot be null or empty!", nameof(nodeName));
        }

        _valueConversionUtil = valueConversionUtil ?? throw new ArgumentNullException(nameof(valueConversionUtil));
        _languageFileResolver = langFileResolver ?? throw new ArgumentNullException(nameof(langFileResolver));
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _opcContext = opcContext ?? throw new ArgumentNullException(nameof(opcContext));
        _pluginNodeManager = nodeManager ?? throw new ArgumentNullException(nameof(nodeManager));
        _cacheKey = _connection.CacheKey;

        ComponentRootNode = new OpcFolderNode(this, NODE_NAME_COMPONENTS);

        // Events raised by this node carry the connection node's symbolic name as their source.
        ErrorLogReceivedEventNode = new ErrorLogEventNode(this, NODE_NAME_ERROR_LOGS_EVENT) { SourceName = SymbolicName };

        _nodesMap = new Dictionary<string, List<OpcVariableNode>>();
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Runs once after construction. The order matters because the status update and the
    /// subscription refresh read the tree, the map and the static root built by the earlier steps.
    /// </summary>
    public async Task InitializeAsync(ReportMachineEvent reportDelegate)
    {
        _reportDelegate = reportDelegate;

        // If the fetch fails, an empty list comes back, and the tree then holds only the
        // connection status value nodes.
        var components = await GetComponentsAsync().ConfigureAwait(false);

        // Created before the initial status update below, because UpdateAllNodesStatus walks the
        // static root's children.
        SetupStaticOpcNodes();

        var statusValueDescriptors = GetStatusValueDescriptors();

        GenerateOpcNodeTree(components, statusValueDescriptors);

        // Besides setting visibility, this registers the node as observer for the IDs of visible
        // nodes, which starts value delivery.
        UpdateNodeVisibilities();

        // Initial connection status
        var connectionStatus = _connection.StatusInfo.CurrentConnectionStatus;
        // Feeds the current connection status through the same handler a status change event uses,
        // so every node starts with a status that matches the connection.
        OnConnectionStatusChanged(this, new ConnectionStatusChangedEventArgs(connectionStatus, -1, _connection.ConnectionInfo.ConnectionId));

        // Subscriptions
        SubscribeUserAndConfigurationChanges(true);
        SubscribeErrorLogs(true);

        // Existing error logs are fetched after subscribing, and each entry is replayed through
        // ReportErrorLogEvent. A failed response is skipped without a log message.
        var errorsResponse = await _connection.GetErrorLogsAsync(new GetErrorLogsRequest());
        if (errorsResponse.WasSuccessful)
        {
            foreach (var errorLogEntry in errorsResponse.ErrorLogs)
            {
                ReportErrorLogEvent(errorLogEntry);
            }
        }
    }

    /// <summary>
    /// The flag is set first so that OnValuesReceived and UpdateOpcNodeValue ignore values arriving
    /// during teardown. After that, every mapped and static node has its value cleared and is set
    /// to BadOutOfService. The nodes themselves stay in the tree.
    /// </summary>
    public void Deinitialize()
    {
        _isDeinitialized = true;
        _reportDelegate = null;
        SubscribeUserAndConfigurationChanges(false);
        SubscribeErrorLogs(false);
        _connection.DataService.UnregisterObserver(this);
        ClearAllValues();
    }

    /// <summary>
    /// A null configuration clears the mapping and resets all slots. Otherwise the configuration is
    /// applied and logged, and a copy is kept for later re-apply. The current values of all Applied
    /// entries are then fetched and fed through OnValuesReceived, so mapped slots are filled
    /// without waiting for a change notification.
    /// </summary>
    public async Task<StaticNodeConfigurationResult> ApplyMappingConfigurationAsync(StaticNodesConfiguration configuration)
    {
        if (configuration == null)
        {
            // Both the stored configuration and the last result are reset, so a later components
            // rebuild re-applies nothing.
            _staticNodesConfiguration = null;
            ResetStaticOpcNodes();
            LastStaticNodeConfigurationResult = new StaticNodeConfigurationResult();
            return new StaticNodeConfigurationResult();
        }

        var result = ApplyStaticNodesConfiguration(configuration);
        Logger.Default().Debug($"[{nameof(OpcConnectionNode)}.{nameof(ApplyStaticNodesConfiguration)}]:\n{result.ToShortString()}");
        LastStaticNodeConfigurationResult = result;
        // Kept so HandleConfigurationChangedAsync can re-apply this mapping after the node tree is
        // rebuilt.
        _staticNodesConfiguration = configuration.Clone();

        // Request values from boiler
        var requiredValueIds = result.GetStaticConfigEntries(StaticNodeConfigurationResult.ConfigStatus.Applied)
            .Select(x => x.AssignedValueId).ToList();

        // If no entry was applied, there is nothing to fetch, and the result goes back with the
        // slots already configured.
        if (requiredValueIds.Count == 0)
        {
            return result;
        }

        var request = new GetValuesRequest(requiredValueIds);
        var response = await _connection.GetValuesAsync(request).ConfigureAwait(false);

        // A failed request still returns the result, because the slot assignments are already in
        // place. Only the initial values are missing.
        if (!response.WasSuccessful || response.Values?.Count == 0)
        {
            return result;
        }

        // The fetched values are wrapped as an observer-mode change with the response timestamp.
        // That timestamp then takes part in the timestamp check in UpdateOpcNodeValue.
        var eventArgs = new ValueChangedEventArgs(_connection.ConnectionInfo.ConnectionId, response.Values, IValueDataService.NotifyMode.Observer, response.TimeStamp);
        OnValuesReceived(this, eventArgs);

        return result;
    }

    /// <summary>
    /// The first pass removes every non-static node in the map from the tree and from the node
    /// manager, then empties the map. With deleteStaticMappedNodes true, a second pass removes all
    /// children of the static root. GenerateOpcNodeTree passes false, so the slots survive a
    /// rebuild while their map entries vanish with Clear.
    /// </summary>
    public void DeleteChildrenNodes(bool deleteStaticMappedNodes = true)
    {
        lock (_nodesMapLock)
        {
            if (_nodesMap == null)
            {
                return;
            }

            // Collect all nodes
            var nodeCollection = _nodesMap.SelectMany(x => x.Value);

            // Remove all nodes from OPC tree
            foreach (var node in nodeCollection)
            {
                // Static slot nodes also sit in the map under their assigned value ID. Here they
                // are left for the second pass, which is the only pass that removes them.
                if (node is OpcStaticMappedValueNode)
                {
                    continue;
                }

                RemoveChild(_opcContext, node);

                // Remove reference from node manager
                _pluginNodeManager.RemoveOpcNode(node);
            }

            // Clear map
            _nodesMap.Clear();
        }

        if (!deleteStaticMappedNodes)
        {
            return;
        }

        lock (_staticNodesRootLock)
        {
            // The list is copied because RemoveChild changes the child collection during the loop.
            // Cast requires every child to be an OpcStaticMappedValueNode.
            var children = _staticNodesRoot.Children().Cast<OpcStaticMappedValueNode>().ToList(); // Copy
            foreach (var node in children)
            {
                RemoveChild(_opcContext, node);

                // Remove reference from node manager
                _pluginNodeManager.RemoveOpcNode(node);
            }
        }
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Deferred iterator that yields the plant status descriptor, then the boiler status
    /// descriptor, each only when present. A null StatusInfo yields nothing. The descriptors are
    /// read when GenerateOpcNodeTree enumerates the sequence, not when this method is called.
    /// </summary>
    private IEnumerable<IValueDescriptor> GetStatusValueDescriptors()
    {
        var connectionStatusInfo = _connection.StatusInfo;
        var boilerPlantStatus = connectionStatusInfo?.BoilerPlantStatusValue;
        var boilerStatus = connectionStatusInfo?.BoilerStatusValue;

        if (boilerPlantStatus != null)
        {
            yield return boilerPlantStatus;
        }

        if (boilerStatus != null)
        {
            yield return boilerStatus;
        }
    }

    /// <summary>
    /// On failure it logs a fatal message and returns an empty list rather than throwing, so the
    /// callers continue with status nodes only.
    /// </summary>
    private async Task<IReadOnlyCollection<Component>> GetComponentsAsync()
    {
        var request = new GetComponentsRequest();
        var response = await _connection.GetComponentsAsync(request).ConfigureAwait(false);

        if (!response.WasSuccessful)
        {
            Logger.Default().Fatal("Failed to fetch components for new OPC connection node.");
            return new List<Component>(0);
        }

        return response.Components;
    }

    /// <summary>
    /// Rebuilds the whole dynamic tree. It removes old component nodes and non-static map entries,
    /// creates one node per component with its value subtree and optional status node, then adds
    /// the connection status nodes. The map is trimmed and all changes are applied in one call.
    /// </summary>
    private void GenerateOpcNodeTree(IEnumerable<Component> components, IEnumerable<IValueDescriptor> statusValueDescriptors)
    {
        // Clear children
        foreach (var child in ComponentRootNode.Children(_opcContext).ToList()) // Copy
        {
            if (child is OpcInstanceNode opcNode)
            {
                ComponentRootNode.RemoveChild(_opcContext, opcNode);
            }
        }

        // Clears the map and drops the non-static nodes, but keeps the static slots. Their
        // assignments are re-applied later by HandleConfigurationChangedAsync.
        DeleteChildrenNodes(false);

        // Setup factory
        var factory = new OpcNodeFactory(_languageFileResolver, _cacheKey, _valueConversionUtil);

        // Create OPC nodes from given components
        foreach (var component in components)
        {
            var componentNode = factory.CreateOpcNode(component, ComponentRootNode);

            // With isComponentRoot true, the root value of the component's tree gets no node of
            // its own. Its children attach directly under componentNode. For example, root R with
            // children A and B yields A and B under the component node.
            AttachOpcNodesRecursive(componentNode, component.Values, factory, true);

            if (component.Status != null)
            {
                // Create status node for given component
                if (factory.CreateOpcNode(component.Status, componentNode) is OpcVariableNode opcNode)
                {
                    // By default, wait for the initial value
                    opcNode.Status.Update(OpcStatusCode.BadWaitingForInitialData);
                    // Status nodes start in BadWaitingForInitialData and join the map so the
                    // component status value reaches them.
                    AddToValueNodesMap(opcNode);
                }
            }
        }

        // Create OPC nodes for any known connection values
        if (statusValueDescriptors != null)
        {
            foreach (var valueDescriptor in statusValueDescriptors)
            {
                // Connection status descriptors become direct children of this node, not of the
                // Components folder.
                if (factory.CreateOpcNode(valueDescriptor, this) is OpcVariableNode opcNode)
                {
                    opcNode.Status.Update(OpcStatusCode.BadWaitingForInitialData);
                    AddToValueNodesMap(opcNode);
                }
            }
        }

        // Trim excess for efficiency
        TrimNodesMapExcess();

        // Apply changes
        ApplyChanges(_opcContext, true);
    }

    /// <summary>
    /// Walks the descriptor tree depth-first. It creates a node for each value under the current
    /// parent, maps the node when it is a variable, also maps any DayTimeSchedule variables the
    /// factory created beneath it, then recurses with the new node as parent.
    /// </summary>
    private void AttachOpcNodesRecursive(IOpcNode parent, IReadOnlyTreeNode<IValueDescriptor> tree, OpcNodeFactory factory, bool isComponentRoot = false)
    {
        if (tree == null)
        {
            return;
        }

        if (!isComponentRoot)
        {
            // Create OPC node
            var opcNode = factory.CreateOpcNode(tree.Value, parent);

            // When the factory returns null, this value and its whole subtree are skipped.
            if (opcNode == null)
            {
                return;
            }

            if (opcNode is OpcVariableNode variableOpcNode)
            {
                // By default, wait for the initial value
                variableOpcNode.Status.Update(OpcStatusCode.BadWaitingForInitialData);
                AddToValueNodesMap(variableOpcNode);
            }

            // Set status of all child variables
            foreach (var opcChild in opcNode.Children())
            {
                // The factory may create DayTimeSchedule child variables under a node. They are
                // mapped under their own descriptor ID so schedule values reach them through
                // SetTimeScheduleValue.
                if (opcChild is OpcDataVariableNode<DayTimeSchedule> opcDayTimeScheduleVariableNode)
                {
                    opcDayTimeScheduleVariableNode.Status.Update(OpcStatusCode.BadWaitingForInitialData);
                    AddToValueNodesMap(opcDayTimeScheduleVariableNode);
                }
            }

            parent = opcNode;
        }

        // Create OPC nodes for children
        foreach (var child in tree.Children)
        {
            AttachOpcNodesRecursive(parent, child, factory);
        }
    }

    /// <summary>
    /// Groups nodes by descriptor ID. Several nodes may share one ID, and a single incoming value
    /// updates all of them. It throws when the Tag is not OpcNodeMetaInfo. Mock-category
    /// descriptors are never mapped, so they never receive values.
    /// </summary>
    private void AddToValueNodesMap(OpcVariableNode node)
    {
        if (!(node.Tag is OpcNodeMetaInfo metaInfo))
        {
            throw new ArgumentException("You need to provide a proper OPC-node tag!");
        }

        // Do not map mock values
        if (metaInfo.ValueDescriptor.ValueCategory == ValueCategory.Mock)
        {
            return;
        }

        var id = metaInfo.ValueDescriptor.Id;
        lock (_nodesMapLock)
        {
            if (!_nodesMap.TryGetValue(id, out var list))
            {
                list = new List<OpcVariableNode>();
                _nodesMap[id] = list;
            }

            list.Add(node);
        }
    }

    /// <summary>
    /// Shrinks every list and the dictionary itself to their current sizes once the rebuild has
    /// finished adding nodes.
    /// </summary>
    private void TrimNodesMapExcess()
    {
        lock (_nodesMapLock)
        {
            foreach ((string _, List<OpcVariableNode> list) in _nodesMap)
            {
                list.TrimExcess();
            }
            _nodesMap.TrimExcess();
        }
    }

    /// <summary>
    /// Both handlers are removed before the optional add, so repeated calls with true still leave
    /// at most one subscription per handler.
    /// </summary>
    private void SubscribeUserAndConfigurationChanges(bool doSubscribe)
    {
        _connection.OnUserChanged -= OnUserOrComponentVisibilitiesChanged;
        _connection.OnConfigurationChanged -= OnComponentsConfigurationChanged;

        if (doSubscribe)
        {
            _connection.OnUserChanged += OnUserOrComponentVisibilitiesChanged;
            _connection.OnConfigurationChanged += OnComponentsConfigurationChanged;
        }
    }

    /// <summary>
    /// The connection ID argument is ignored. The work runs on the thread pool and nothing awaits
    /// it, so exceptions are caught and logged here.
    /// </summary>
    private void OnUserOrComponentVisibilitiesChanged(string _)
    {
        Task.Run(() =>
        {
            try
            {
                UpdateNodeVisibilities();
            }
            catch (Exception e)
            {
                Logger.Default().Error("Failed to update OPC node tree after user or configuration change.", e);
            }
        });
    }

    /// <summary>
    /// ConfigurationCodesChanged only recomputes visibility. ComponentsChanged triggers a full
    /// rebuild on the thread pool. The three listed reasons are ignored. Any other reason logs and
    /// throws NotSupportedException on the thread that raised the event.
    /// </summary>
    private void OnComponentsConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
    {
        var eventReason = e.Reason;
        switch (eventReason)
        {
            case EventReason.ConfigurationCodesChanged:
                OnUserOrComponentVisibilitiesChanged(e.ConnectionId);
                break;
            case EventReason.ComponentsChanged:
                Task.Run(async () =>
                {
                    try
                    {
                        await HandleConfigurationChangedAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex) 
                    {
                        Logger.Default().Error($"[{nameof(OpcConnectionNode)}.{nameof(HandleConfigurationChangedAsync)}] An exception occurred.", ex);
                    }
                });
                break;
            case EventReason.SoftwareVersionChanged:
            case EventReason.ComponentsChanging:
            case EventReason.ComponentsChangingAborted:
                break;
            default:
                Logger.Default().Fatal($"[{nameof(OpcConnectionNode)}.{nameof(OnComponentsConfigurationChanged)}] Config change type '{eventReason}' not implemented!");
                throw new NotSupportedException($"Config change type '{eventReason}' not implemented!");
        }
    }

    /// <summary>
    /// Rebuild order: fetch components, rebuild the tree, recompute visibility and subscriptions,
    /// then reset the slots and re-apply the stored mapping against the new map. With no stored
    /// mapping, the null path resets the slots and stores an empty result.
    /// </summary>
    private async Task HandleConfigurationChangedAsync()
    {
        Logger.Default().Info($"[{nameof(OpcConnectionNode)}.{nameof(HandleConfigurationChangedAsync)}]");

        var components = await GetComponentsAsync().ConfigureAwait(false);

        var statusValueDescriptors = GetStatusValueDescriptors();

        GenerateOpcNodeTree(components, statusValueDescriptors);

        UpdateNodeVisibilities();

        // Re-apply static node mapping configuration (if applied previously)
        ResetStaticOpcNodes();
        await ApplyMappingConfigurationAsync(_staticNodesConfiguration);
    }

    /// <summary>
    /// Walks the Components subtree and then this node's direct children. The recursion stops at
    /// any node whose Tag is not OpcNodeMetaInfo, which is why the Components subtree is started
    /// from its own children here.
    /// </summary>
    private void UpdateNodeVisibilities()
    {
        // Update components subtree
        foreach (var node in ComponentRootNode.Children(_opcContext))
        {
            UpdateNodeVisibilitiesRecursive(node);
        }
        foreach (var node in Children(_opcContext))
        {
            UpdateNodeVisibilitiesRecursive(node);
        }

        // Apply changes
        ApplyChanges(_opcContext, true);

        // Subscriptions depend on the IsVisible flags, so they are refreshed only after the
        // visibility pass above.
        UpdateValueSubscriptions();
    }

    /// <summary>
    /// A node is visible when it is permitted (not forced invisible and allowed by the connection)
    /// and is either not Mock or has a visible child. Example: a permitted Mock parent P has a
    /// permitted non-Mock child C1 and a non-permitted child C2. C1 is visible and C2 is not, so P
    /// is visible. If P itself is not permitted, both children are forced invisible.
    /// </summary>
    private bool UpdateNodeVisibilitiesRecursive(IOpcNode node, bool doForceInvisible = false)
    {
        if (node.Tag is not OpcNodeMetaInfo metaInfo)
        {
            return false;
        }

        var permitted = !doForceInvisible && _connection.IsValueVisible(metaInfo.ValueDescriptor);
        var hasOneOrMorePermittedChildren = false;
        var isNotMock = metaInfo.ValueDescriptor.ValueCategory != ValueCategory.Mock;

        foreach (var child in node.Children(_opcContext))
        {
            // Children are always visited, even under a non-permitted node, so the whole subtree
            // gets its IsVisible flag and out-of-service status.
            var isChildPermitted = UpdateNodeVisibilitiesRecursive(child, !permitted);
            if (isChildPermitted)
            {
                hasOneOrMorePermittedChildren = true;
            }
        }

        var isVisible = permitted && (hasOneOrMorePermittedChildren || isNotMock);
        metaInfo.IsVisible = isVisible;

        if (node is OpcVariableNode variableNode)
        {
            // NOTE: Forced to be invisible (by a non-permitted parent) is the same state as invisible (by insufficient user permissions)!
            if (isVisible)
            {
                var hasValue = variableNode.Value != null;
                // This status is only provisional. Good is set by UpdateOpcNodeValue once an
                // actual value is written.
                variableNode.Status.Update(hasValue ? OpcStatusCode.UncertainLastUsableValue : OpcStatusCode.BadWaitingForInitialData);
            }
            else
            {
                variableNode.Value = null;
                variableNode.Status.Update(OpcStatusCode.BadOutOfService);
            }
        }

        return isVisible;
    }

    /// <summary>
    /// For each map entry, it takes the first visible node's descriptor and yields that ID plus its
    /// ReferencedValueIds. Entries without a visible node add nothing. Example: entry A has a
    /// visible node referencing B, and entry C has only hidden nodes; the result is A and B.
    /// </summary>
    private void UpdateValueSubscriptions()
    {
        List<string> ids;

        lock (_nodesMapLock)
        {
            ids = _nodesMap.SelectMany(x =>
                {
                    // Get value ID. If node should not be shown, don't subscribe to the requested value.
                    foreach (var opcNode in x.Value)
                    {
                        if (opcNode.Tag is OpcNodeMetaInfo metaInfo && metaInfo.IsVisible)
                        {
                            var valueDescriptor = metaInfo.ValueDescriptor;
                            return valueDescriptor == null ? Enumerable.Empty<string>() : valueDescriptor.Id.Yield().Concat(valueDescriptor.ReferencedValueIds);
                        }
                    }

                    return Enumerable.Empty<string>();
                })
                .Distinct()
                .ToList();
        }

        // The ID list is built under the map lock, but the data service is called after the lock
        // is released.
        var valueDataService = _connection.DataService;
        valueDataService.UnregisterObserver(this);
        valueDataService.Register(this);
        valueDataService.UpdateSubscriptionAdd(this, ids);
    }

    /// <summary>
    /// Checks run in a fixed order: teardown, null node, hidden node, missing descriptor, invalid
    /// value, stale timestamp. Only then is the value converted by descriptor type. A hidden node
    /// is left untouched so it keeps the out-of-service state set by the visibility pass.
    /// </summary>
    private void UpdateOpcNodeValue(OpcVariableNode opcNode, [NotNull] IValue value)
    {
        if (_isDeinitialized)
        {
            return;
        }

        if (opcNode == null)
        {
            Logger.Default().Error("[UpdateOpcNodeValue] Node was null.");
            return;
        }

        // Direct cast, so a node whose Tag is of another type throws InvalidCastException here.
        var metaInfo = (OpcNodeMetaInfo)opcNode.Tag;
        if (!metaInfo.IsVisible)
        {
            return;
        }

        // Check if we are supposed to update the value
        var doForceFloat = metaInfo.DoForceFloat;

        var valueDescriptor = metaInfo.ValueDescriptor;

        // Update status & value
        if (valueDescriptor == null)
        {
            opcNode.Value = null;
            opcNode.Status.Update(OpcStatusCode.BadOutOfService);
            return;
        }

        if (value == null || !value.IsValid)
        {
            opcNode.Value = null;
            opcNode.Status.Update(OpcStatusCode.BadNoData);
            return;
        }

        // Compare time stamps to ignore values received from background update
        var doUpdate = opcNode.Timestamp == null || opcNode.Timestamp <= value.Timestamp;
        if (!doUpdate)
        {
            return;
        }

        OpcStatusCode status;

        // DoForceFloat overrides the descriptor-type dispatch below. Any value convertible to a
        // number is published as Float, whatever its descriptor type.
        if (doUpdate && doForceFloat)
        {
            if (_valueConversionUtil.TryConvertToNumericValue(ref value, out var numericValue))
            {
                opcNode.Value = Convert.ToSingle(numericValue);
                opcNode.DataType = OpcDataType.Float;
                status = OpcStatusCode.Good;
            }
            else
            {
                opcNode.Value = null;
                status = OpcStatusCode.BadInternalError;
                Logger.Default().Error($"[{nameof(OpcConnectionNode)}.{nameof(UpdateOpcNodeValue)}] Could not update OPC node ({opcNode.Id}) because value ({value}) is not float compatible.");
            }
        }
        else
        {
            // Several descriptor types share one setter. For example, analog output and
            // time-seconds values go through SetIntValue, and Mock shares SetDigitalValue with
            // Digital.
            switch (valueDescriptor.DescriptorType)
            {
                case DescriptorType.FloatDescriptor:
                    status = SetFloatValue(opcNode, value);
                    break;
                case DescriptorType.IntDescriptor:
                case DescriptorType.AnalogOutputDataDescriptor:
                case DescriptorType.TimeSecondsDescriptor:
                    status = SetIntValue(opcNode, value);
                    break;
                case DescriptorType.StringDescriptor:
                case DescriptorType.ResultEnumDescriptor:
                case DescriptorType.ConstListDescriptor:
                    status = SetStringValue(opcNode, valueDescriptor, value);
                    break;
                case DescriptorType.BoolDescriptor:
                    status = SetBooleanValue(opcNode, value);
                    break;
                case DescriptorType.DigitalDescriptor:
                case DescriptorType.MockDescriptor:
                    status = SetDigitalValue(opcNode, value);
                    break;
                case DescriptorType.ModuleConfigurationDescriptor:
                    status = SetModuleConfigurationValue(opcNode, value);
                    break;
                case DescriptorType.TimeScheduleDescriptor:
                    status = SetTimeScheduleValue(opcNode, valueDescriptor, value, metaInfo as OpcNodeMetaInfoTimeSchedule);
                    break;
                case DescriptorType.PointOfTimeDescriptor:
                    status = SetPointOfTimeValue(opcNode, value);
                    break;
                case DescriptorType.DateTimeDescriptor:
                    status = SetDateTimeValue(opcNode, value);
                    break;
                default:
                    Logger.Default().Error($"[{nameof(OpcConnectionNode)}.{nameof(UpdateOpcNodeValue)}] Descriptor type '{valueDescriptor.DescriptorType}' not supported!");
                    opcNode.Value = null;
                    status = OpcStatusCode.BadInternalError;
                    break;
            }
        }

        // The status is applied before the timestamp is stored. Only Good writes advance the node
        // timestamp, so any other status leaves the timestamp check unchanged for the next value.
        opcNode.Status.Update(status);

        if (status == OpcStatusCode.Good)
        {
            opcNode.Timestamp = value.Timestamp;
        }
        else if (status == OpcStatusCode.BadInternalError)
        {
            Logger.Default().Error($"[{nameof(OpcConnectionNode)}.{nameof(UpdateOpcNodeValue)}] Could not update OPC node ({opcNode.Id}) with value ({value}).");
            opcNode.Value = null;
        }
    }

    /// <summary>
    /// TryConvertToNumericValue takes the value by ref and may replace it, so the FloatType100th
    /// check looks at the converted value. FloatType100th values are published as single Float; all
    /// others are published as Double.
    /// </summary>
    private OpcStatusCode SetFloatValue(OpcVariableNode opcNode, IValue value)
    {
        if (_valueConversionUtil.TryConvertToNumericValue(ref value, out var numericValue))
        {
            if (value is FloatValue floatValue && floatValue.FloatType == FloatType.FloatType100th)
            {
                opcNode.Value = Convert.ToSingle(numericValue);
                opcNode.DataType = OpcDataType.Float;
            }
            else
            {
                opcNode.Value = numericValue;
                opcNode.DataType = OpcDataType.Double;
            }

            return OpcStatusCode.Good;
        }

        return OpcStatusCode.BadInternalError;
    }

    /// <summary>
    /// Maps integer widths to OPC types. Signed 16-bit becomes Int32 and signed 32-bit becomes
    /// Int64. Unsigned 16-bit becomes UInt32 and unsigned 32-bit becomes UInt64, with the value
    /// widened through Convert. Floats are converted to Integer with a warning, booleans become 1
    /// or 0, and any other value type gives BadInternalError.
    /// </summary>
    private OpcStatusCode SetIntValue(OpcVariableNode opcNode, IValue value)
    {
        switch (value)
        {
            case IntValue intValue:
                opcNode.Value = intValue.Type switch
                {
                    IntType.IntType16Bit => Convert.ToInt32(intValue.Value),
                    IntType.IntType32Bit => intValue.Value,
                    _ => intValue.Value
                };
                opcNode.DataType = intValue.Type switch
                {
                    IntType.IntType16Bit => OpcDataType.Int32,
                    IntType.IntType32Bit => OpcDataType.Int64,
                    _ => OpcDataType.Integer
                };
                return OpcStatusCode.Good;
            case UnsignedIntValue uIntValue:
                opcNode.Value = uIntValue.Type switch
                {
                    UIntType.UIntType16Bit => Convert.ToUInt32(uIntValue.Value),
                    UIntType.UIntType32Bit => Convert.ToUInt64(uIntValue.Value),
                    _ => uIntValue.Value
                };
                opcNode.DataType = uIntValue.Type switch
                {
                    UIntType.UIntType16Bit => OpcDataType.UInt32,
                    UIntType.UIntType32Bit => OpcDataType.UInt64,
                    _ => OpcDataType.UInteger
                };
                return OpcStatusCode.Good;

            case AnalogOutputValue analogOutputValue:
                opcNode.Value = analogOutputValue.Value;
                opcNode.DataType = OpcDataType.Integer;
                return OpcStatusCode.Good;

            case ManualFloatValue manualFloatValue:
                Logger.Default().Warn("Unexpected OPC node type (int, " + value.GetType().Name + "). Conversion to int.");
                // In Manual mode the manual value is published; otherwise the regular value. For a
                // floating-point value, Convert.ToInt32 rounds to the nearest integer with ties to
                // even, so 2.5 becomes 2.
                opcNode.Value = Convert.ToInt32(manualFloatValue.Mode == ValueMode.Manual ? manualFloatValue.ManualValue : manualFloatValue.Value);
                opcNode.DataType = OpcDataType.Integer;
                return OpcStatusCode.Good;
            case FloatValue floatValue:
                Logger.Default().Warn("Unexpected OPC node type (int, " + value.GetType().Name + "). Conversion to int.");
                opcNode.Value = Convert.ToInt32(floatValue.Value);
                opcNode.DataType = OpcDataType.Integer;
                return OpcStatusCode.Good;
            case BooleanValue booleanValue:
                opcNode.Value = booleanValue.Value ? 1 : 0;
                opcNode.DataType = OpcDataType.Integer;
                return OpcStatusCode.Good;
        }

        return OpcStatusCode.BadInternalError;
    }

    /// <summary>
    /// Conversion goes through the descriptor and cache key, so enum and constant-list values come
    /// out as their text.
    /// </summary>
    private OpcStatusCode SetStringValue(OpcVariableNode opcNode, IValueDescriptor valueDescriptor, IValue value)
    {
        var stringValue = _valueConversionUtil.ToString(new ValueAndDescriptor(valueDescriptor, _cacheKey, value));
        // When the conversion yields the literal "---", the node keeps its previous value and
        // reports UncertainLastUsableValue.
        if (stringValue == "---")
        {
            return OpcStatusCode.UncertainLastUsableValue;
        }

        opcNode.Value = stringValue;
        opcNode.DataType = OpcDataType.String;
        return OpcStatusCode.Good;
    }

    /// <summary>
    /// Every accepted input is published as a Digital extension object pairing a state with a mode.
    /// DigitalValue carries its own mode, mapped to the plugin's ValueMode. ManualOperationValue is
    /// always Manual, and a plain BooleanValue gets Unknown.
    /// </summary>
    private OpcStatusCode SetDigitalValue(OpcVariableNode opcNode, IValue value)
    {
        switch (value)
        {
            case DigitalValue digitalValue:
                var valueMode = digitalValue.Value.Item2 switch
                {
                    ValueMode.Automatic => DataTypes.ValueMode.Automatic,
                    ValueMode.Manual => DataTypes.ValueMode.Manual,
                    _ => DataTypes.ValueMode.Unknown
                };
                opcNode.Value = new Digital(digitalValue.Value.Item1, valueMode);
                opcNode.DataType = OpcDataType.ExtensionObject;
                return OpcStatusCode.Good;
            case ManualOperationValue manualOperationValue:
                opcNode.Value = new Digital(manualOperationValue.Value, DataTypes.ValueMode.Manual);
                opcNode.DataType = OpcDataType.ExtensionObject;
                return OpcStatusCode.Good;
            case BooleanValue booleanValue:
                opcNode.Value = new Digital(booleanValue.Value, DataTypes.ValueMode.Unknown);
                opcNode.DataType = OpcDataType.ExtensionObject;
                return OpcStatusCode.Good;
        }

        return OpcStatusCode.BadInternalError;
    }

    /// <summary>
    /// The converter takes the value by ref and may replace it. Any value it cannot read as a
    /// boolean gives BadInternalError.
    /// </summary>
    private OpcStatusCode SetBooleanValue(OpcVariableNode opcNode, IValue value)
    {
        if (_valueConversionUtil.TryConvertToBooleanValue(ref value, out var boolValue))
        {
            opcNode.Value = boolValue;
            opcNode.DataType = OpcDataType.Boolean;
            return OpcStatusCode.Good;
        }

        return OpcStatusCode.BadInternalError;
    }

    /// <summary>
    /// Only a ModuleConfigurationValue is accepted. Its module and port are copied into a
    /// ModuleConfiguration extension object.
    /// </summary>
    private OpcStatusCode SetModuleConfigurationValue(OpcVariableNode opcNode, IValue value)
    {
        if (value is ModuleConfigurationValue mcValue)
        {
            opcNode.Value = new ModuleConfiguration(mcValue.Value.Module, mcValue.Value.Port);
            opcNode.DataType = OpcDataType.ExtensionObject;
            return OpcStatusCode.Good;
        }

        return OpcStatusCode.BadInternalError;
    }

    /// <summary>
    /// Each node shows one day of a schedule, selected by TargetDay in the time-schedule meta info.
    /// The meta info, descriptor and value types are validated first. The matching frames for that
    /// day are then published as a DayTimeSchedule.
    /// </summary>
    private OpcStatusCode SetTimeScheduleValue(OpcVariableNode opcNode, IValueDescriptor valueDescriptor, IValue value, OpcNodeMetaInfoTimeSchedule timeScheduleMetaInfo)
    {
        if (timeScheduleMetaInfo == null)
        {
            Logger.Default().Fatal($"[{nameof(OpcConnectionNode)}.{nameof(SetTimeScheduleValue)}] Cannot update time schedule. Invalid meta info!");
            return OpcStatusCode.BadInternalError;
        }

        if (valueDescriptor is not TimeScheduleValueDescriptor)
        {
            Logger.Default().Fatal($"[{nameof(OpcConnectionNode)}.{nameof(SetTimeScheduleValue)}] Cannot update time schedule. Invalid descriptor ({valueDescriptor?.GetType().Name})!");
            return OpcStatusCode.BadInternalError;
        }

        if (value is not TimeScheduleValue timeScheduleValue)
        {
            return OpcStatusCode.BadInternalError;
        }

        var day = timeScheduleMetaInfo.TargetDay;

        // NOTE: DUPLICATED LOGIC (legacy and registry based time schedules)
        if (valueDescriptor is TimeScheduleValueDescriptorLegacy tsValueDescriptorLocal)
        {
            // Assert it's actually the requested value
            var matchingTimeWindow = tsValueDescriptorLocal.TimeWindows.FirstOrDefault(x => x.Day == day);
            // Each legacy day is a separate value, so the window for TargetDay must carry the
            // incoming value's ID. A missing window gives null, which fails this check for any
            // non-null value ID.
            if (matchingTimeWindow?.WindowId != value.Id)
            {
                Logger.Default().Fatal($"[{nameof(OpcConnectionNode)}.{nameof(SetTimeScheduleValue)}] Received value of another time schedule day for OPC node!");
                return OpcStatusCode.BadInternalError;
            }

            // Grab only the enabled frame entries
            var frames = timeScheduleValue.Value.Cast<TimeFrameLegacy>().Where(x => x.IsEnabled).Select(x => new TimeScheduleFrame(x.StartTotalMinutes, x.EndTotalMinutes)).ToArray();
            opcNode.Value = new DayTimeSchedule(frames);
            opcNode.DataType = OpcDataType.ExtensionObject;
        }
        else
        {
            // Keeps the frames that affect TargetDay. Each one is converted to that day's from and
            // to minutes through GetFrameForDay.
            var frames = timeScheduleValue.Value.Cast<TimeFrame>().Where(x => x.DoesAffectDay(day)).Select(x =>
            {
                var (fromMinutes, toMinutes) = x.GetFrameForDay(day);
                return new TimeScheduleFrame(fromMinutes, toMinutes);
            }).ToArray();

            opcNode.Value = new DayTimeSchedule(frames);
            opcNode.DataType = OpcDataType.ExtensionObject;
        }

        return OpcStatusCode.Good;
    }

    /// <summary>
    /// Integer inputs must lie within 0 to 1440 minutes. For example, IntValue 90 becomes
    /// FromTotalMinutes(90), while -5 or 1500 falls through, clears the value and returns
    /// BadInternalError. Unsigned values need only the upper bound check.
    /// </summary>
    private OpcStatusCode SetPointOfTimeValue(OpcVariableNode opcNode, IValue value)
    {
        if (value is PointOfTimeValue pottValue)
        {
            opcNode.Value = PointOfTime.FromTotalMinutes(pottValue.Value);
            opcNode.DataType = OpcDataType.ExtensionObject;
            return OpcStatusCode.Good;
        }

        if (value is IntValue intValue && intValue.Value is >= 0 and <= TOTAL_MINUTES_IN_DAY)
        {
            opcNode.Value = PointOfTime.FromTotalMinutes((int)intValue.Value);
            opcNode.DataType = OpcDataType.ExtensionObject;
            return OpcStatusCode.Good;
        }

        if (value is UnsignedIntValue uintValue && uintValue.Value <= TOTAL_MINUTES_IN_DAY)
        {
            opcNode.Value = PointOfTime.FromTotalMinutes((int)uintValue.Value);
            opcNode.DataType = OpcDataType.ExtensionObject;
            return OpcStatusCode.Good;
        }

        opcNode.Value = null;
        return OpcStatusCode.BadInternalError;
    }

    private OpcStatusCode SetDateTimeValue(OpcVariableNode opcNode, IValue value)
    {
        if (value is DateTimeValue dateTimeValue)
        {
            // UtcDateTime converts the offset value to UTC, so 12:00 at +02:00 is published as
            // 10:00.
            opcNode.Value = dateTimeValue.Value.UtcDateTime; // Send as UTC
            opcNode.DataType = OpcDataType.DateTime;
            return OpcStatusCode.Good;
        }

        return OpcStatusCode.BadInternalError;
    }

    /// <summary>
    /// Hidden map nodes are cleared and set out of service. Other map nodes get hasValueStatus or
    /// hasNoValueStatus depending on whether they hold a value. Static slots with a null descriptor
    /// are set out of service, and the rest follow the same value rule. All changes are applied in
    /// one call at the end.
    /// </summary>
    private void UpdateAllNodesStatus(OpcStatusCode hasValueStatus, OpcStatusCode hasNoValueStatus)
    {
        lock (_nodesMapLock)
        {
            foreach (var node in _nodesMap.SelectMany(x => x.Value))
            {
                if (node.Tag is OpcNodeMetaInfo metaInfo && !metaInfo.IsVisible)
                {
                    node.Value = null;
                    node.Status.Update(OpcStatusCode.BadOutOfService);
                    continue;
                }

                if (node.Value == null)
                {
                    node.Status.Update(hasNoValueStatus);
                }
                else
                {
                    node.Status.Update(hasValueStatus);
                }
            }
        }

        lock (_staticNodesRootLock)
        {
            foreach (var opcNodeInfo in _staticNodesRoot.Children())
            {
                if (opcNodeInfo is not OpcVariableNode node)
                {
                    continue;
                }

                if (node.Tag is OpcNodeMetaInfo metaInfo && metaInfo.ValueDescriptor == null)
                {
                    node.Status.Update(OpcStatusCode.BadOutOfService);
                    continue;
                }

                // Value is updated async via external control, status here just represents the successful value choice
                node.Status.Update(node.Value == null ? hasNoValueStatus : hasValueStatus);
            }
        }

        ApplyChanges(_opcContext, true);
    }

    /// <summary>
    /// Used by Deinitialize. It clears the value of every mapped node and every static slot, sets
    /// them out of service, and applies the changes once.
    /// </summary>
    private void ClearAllValues()
    {
        lock (_nodesMapLock)
        {
            foreach (var node in _nodesMap.SelectMany(x => x.Value))
            {
                node.Value = null;
                node.Status.Update(OpcStatusCode.BadOutOfService);
            }
        }

        lock (_staticNodesRootLock)
        {
            foreach (var opcNodeInfo in _staticNodesRoot.Children())
            {
                if (opcNodeInfo is not OpcVariableNode node)
                {
                    continue;
                }

                node.Value = null;
                node.Status.Update(OpcStatusCode.BadOutOfService);
            }
        }

        ApplyChanges(_opcContext, true);
    }

    /// <summary>
    /// Adds or removes the single error log handler on the connection.
    /// </summary>
    private void SubscribeErrorLogs(bool doSubscribe)
    {
        if (doSubscribe)
        {
            _connection.OnErrorLogReceived += ConnectionOnErrorLogReceived;
        }
        else
        {
            _connection.OnErrorLogReceived -= ConnectionOnErrorLogReceived;
        }
    }

    private void ConnectionOnErrorLogReceived(object sender, NewErrorLogEventArgs newErrorLogEventArgs)
    {
        // A null argument or null entry reaches ReportErrorLogEvent as null and is ignored there.
        ReportErrorLogEvent(newErrorLogEventArgs?.Entry);
    }

    /// <summary>
    /// Synchronized locks on this instance. That serializes the initial replay and live events,
    /// which matters because the one event node's properties are overwritten for each entry before
    /// it is reported.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void ReportErrorLogEvent(ErrorLogEntry errorLogEntry)
    {
        if (errorLogEntry == null)
        {
            return;
        }

        ErrorLogReceivedEventNode.UpdateProperties(errorLogEntry);
        ErrorLogReceivedEventNode.ReportEventFrom(_opcContext, this);
        OnErrorLogReportedLocally?.Invoke(ErrorLogReceivedEventNode);
    }

    /// <summary>
    /// Creates the fixed set of static slots under this node. The root is published under its lock
    /// so readers on other threads see a complete reference.
    /// </summary>
    private void SetupStaticOpcNodes()
    {
        var factory = new OpcNodeFactory(_languageFileResolver, _cacheKey, _valueConversionUtil);
        const string idFormat = STATIC_NODES_ID_FORMAT;
        const string displayName = STATIC_NODES_DISPLAY_NAME;

        var staticNodesRoot = factory.CreateStaticNodes(idFormat, displayName, MAX_NUMBER_OF_STATIC_NODES, this);
        lock (_staticNodesRootLock)
        {
            _staticNodesRoot = staticNodesRoot;
        }

        ApplyChanges(_opcContext, true);
    }

    /// <summary>
    /// Removes the static slots from the map, snapshots them under the root lock, resets each one
    /// outside the lock, and then applies the whole static subtree once.
    /// </summary>
    private void ResetStaticOpcNodes()
    {
        // Clear all static nodes from nodes map.
        RemoveStaticNodesFromNodesMap();

        OpcStaticMappedValueNode[] nodes;
        IOpcNode root;

        lock (_staticNodesRootLock)
        {
            nodes = _staticNodesRoot.Children().Cast<OpcStaticMappedValueNode>().ToArray();
            root = _staticNodesRoot;
        }

        foreach (var node in nodes)
        {
            node.Reset();
        }

        root.ApplyChanges(_opcContext, true);
    }

    /// <summary>
    /// Walks each list backwards so RemoveAt does not shift entries that have not been checked yet.
    /// Lists left empty stay in the map.
    /// </summary>
    private void RemoveStaticNodesFromNodesMap()
    {
        lock (_nodesMapLock)
        {
            foreach (var list in _nodesMap.Values)
            {
                for (var i = list.Count - 1; i >= 0; --i)
                {
                    if (list[i] is OpcStaticMappedValueNode)
                    {
                        list.RemoveAt(i);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Example with configs (1,"A"), (1,"B"), (31,"C") and (2,""). The blank entry is Invalid. The
    /// second position 1 is DuplicatePosition. Position 31 is Invalid when no slot has that
    /// position. (1,"A") is Applied if the map holds a compatible node for A, otherwise NotFound
    /// with the slot reset. Every untaken slot is reset.
    /// </summary>
    private StaticNodeConfigurationResult ApplyStaticNodesConfiguration(StaticNodesConfiguration configuration)
    {
        if (configuration == null)
        {
            throw new ArgumentNullException(nameof(configuration));
        }

        // Setup result
        var result = new StaticNodeConfigurationResult();

        // Clear all static nodes from nodes map, to re-add them below.
        RemoveStaticNodesFromNodesMap();

        // Get list of config
        var configList = configuration.GetNodesConfigurations().ToList();

        // Ignore invalid configurations
        for (int i = configList.Count - 1; i >= 0; --i)
        {
            var staticNodeConfig = configList[i];
            if (string.IsNullOrWhiteSpace(staticNodeConfig.AssignedValueId))
            {
                result.AddStaticConfigEntry(staticNodeConfig, StaticNodeConfigurationResult.ConfigStatus.Invalid);
                configList.RemoveAt(i);
            }
        }

        // End here, if configuration contains only invalid configurations.
        if (configList.Count == 0)
        {
            // When every entry is invalid, all slots are reset and StaticNodesUpdated is not
            // reported.
            ResetStaticOpcNodes();
            return result;
        }

        // Get list of available static nodes
        Dictionary<int, OpcStaticMappedValueNode> staticNodesMap;
        lock (_staticNodesRootLock)
        {
            // ToDictionary throws if two slots share a Position.
            staticNodesMap = _staticNodesRoot.Children().Cast<OpcStaticMappedValueNode>().ToDictionary(x => x.Position, x => x);
        }

        // Mark taken static slots
        var takenSlots = new HashSet<int>();
        for (var i = 0; i < configList.Count; ++i)
        {
            var staticNodeConfig = configList[i];

            // Check if static node position/slot was already taken by previous configuration
            if (takenSlots.Contains(staticNodeConfig.AssignedPosition))
            {
                result.AddStaticConfigEntry(staticNodeConfig, StaticNodeConfigurationResult.ConfigStatus.DuplicatePosition);
                continue;
            }

            // The position is marked taken before the lookups below. A later entry with the same
            // position is therefore rejected even when this entry fails.
            takenSlots.Add(staticNodeConfig.AssignedPosition);

            // Get static node by position/slot
            if (!staticNodesMap.TryGetValue(staticNodeConfig.AssignedPosition, out OpcStaticMappedValueNode staticNode))
            {
                Logger.Default().Error($"[{nameof(OpcConnectionNode)}.{nameof(ApplyStaticNodesConfiguration)}] No matching static node found for the given position: {staticNodeConfig.AssignedPosition}");
                result.AddStaticConfigEntry(staticNodeConfig, StaticNodeConfigurationResult.ConfigStatus.Invalid);
                continue;
            }

            OpcVariableNode boilerOpcNode = null;

            lock (_nodesMapLock)
            {
                if (_nodesMap.TryGetValue(staticNodeConfig.AssignedValueId, out var list))
                {
                    // Select first matching data type
                    boilerOpcNode = list?.FirstOrDefault(x => StaticNodesConfiguration.IsCompatible((x.Tag as OpcNodeMetaInfo)?.ValueDescriptor));
                }
            }

            if (boilerOpcNode == null)
            {
                Logger.Default().Warn($"[{nameof(OpcConnectionNode)}.{nameof(ApplyStaticNodesConfiguration)}] No matching node found for the given value ID: {staticNodeConfig.AssignedValueId}");
                staticNode.Reset();
                result.AddStaticConfigEntry(staticNodeConfig, StaticNodeConfigurationResult.ConfigStatus.NotFound);
                continue;
            }

            // Setup the static opc node
            staticNode.ApplyAssignment(staticNodeConfig, boilerOpcNode);
            result.AddStaticConfigEntry(staticNodeConfig, StaticNodeConfigurationResult.ConfigStatus.Applied);

            // Re-register new static node in node map
            lock (_nodesMapLock)
            {
                // The slot is added only to an existing list for its ValueId. OnValuesReceived
                // then updates it together with the source node.
                if (_nodesMap.TryGetValue(staticNode.ValueId, out var list))
                {
                    // ValueId of static node is value ID of reference value node!
                    list.Add(staticNode);
                }
            }
        }

        // Clear all unused static slots
        for (var i = 1; i <= MAX_NUMBER_OF_STATIC_NODES; ++i)
        {
            // Resets slots 1 through 30 that no entry took. A slot taken by a NotFound entry was
            // already reset in the loop above.
            if (takenSlots.Contains(i))
            {
                continue;
            }

            if (staticNodesMap.TryGetValue(i, out var staticNode))
            {
                staticNode.Reset();
            }
        }

        // Update entire static node subtree
        lock (_staticNodesRootLock)
        {
            _staticNodesRoot.ApplyChanges(_opcContext, true);
        }

        // Reported on every path that reaches here, including when no entry ended up Applied.
        _reportDelegate?.Invoke(this, MachineEventCode.StaticNodesUpdated);
        return result;
    }

    #endregion

    #region Implementation of IValueObserver

    /// <summary>
    /// Each update is written to every node listed under its ID, all under the map lock. IDs
    /// without map entries are ignored. Changes are applied once after the whole batch.
    /// </summary>
    public void OnValuesReceived(object sender, ValueChangedEventArgs args)
    {
        if (_isDeinitialized)
        {
            return;
        }

        lock (_nodesMapLock)
        {
            for (int i = 0; i < args.ValueUpdates.Count; ++i)
            {
                var newValue = args.ValueUpdates[i];

                if (_nodesMap.TryGetValue(newValue.Id, out var opcNodes))
                {
                    for (int j = 0; j < opcNodes.Count; ++j)
                    {
                        var opcNode = opcNodes[j];
                        UpdateOpcNodeValue(opcNode, newValue);
                    }
                }
            }
        }

        ApplyChanges(_opcContext, true);
    }

    /// <summary>
    /// Maps the connection status to two codes, one for nodes holding a value and one for empty
    /// nodes. For example, Disconnected gives UncertainNoCommunicationLastUsableValue and
    /// BadNoCommunication, while Connected gives Good and BadWaitingForInitialData. Hidden nodes
    /// stay out of service either way.
    /// </summary>
    public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs e)
    {
        var valueStatusCode = e.Status switch
        {
            ConnectionStatus.Connecting => OpcStatusCode.UncertainNoCommunicationLastUsableValue,
            ConnectionStatus.Connected => OpcStatusCode.Good,
            ConnectionStatus.Disconnected => OpcStatusCode.UncertainNoCommunicationLastUsableValue,
            ConnectionStatus.ConnectedUnstable => OpcStatusCode.UncertainLastUsableValue,
            _ => OpcStatusCode.Uncertain
        };

        var noValueStatusCode = e.Status switch
        {
            ConnectionStatus.Connecting => OpcStatusCode.BadNoCommunication,
            ConnectionStatus.Disconnected => OpcStatusCode.BadNoCommunication,
            ConnectionStatus.ConnectedUnstable => OpcStatusCode.BadNoCommunication,
            ConnectionStatus.Connected => OpcStatusCode.BadWaitingForInitialData,
            _ => OpcStatusCode.Uncertain
        };

        UpdateAllNodesStatus(valueStatusCode, noValueStatusCode);
    }

    #endregion

    /// <summary>
    /// Callback signature used by InitializeAsync's caller to receive machine events raised by this
    /// node, such as StaticNodesUpdated.
    /// </summary>
    public delegate void ReportMachineEvent(OpcConnectionNode sender, MachineEventCode eventCode);
}
