/*
 * Tests an OpcConnectionNode built over a real connection to a local controller server.
 * InitializeAsync starts the controller, opens a loopback connection through
 * BoilerConnectionsManager, then builds the node under the node manager's root, initialises it and
 * registers it. DisposeAsync tears these down again. xUnit creates a new class instance for every
 * fact, so each fact gets its own controller, connection and node tree. The facts find nodes by
 * walking descendants, and they poll with WaitForAsync for values and statuses that the connection
 * delivers asynchronously.
 */
using System.ComponentModel;
using System.Net;
using Common;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Connection;
using Communication.Manager;
using LegacyController;
using Opc.UaFx;
using Plugin.OPC.Server.Configuration;
using Plugin.OPC.Server.DataTypes;
using Plugin.OPC.Server.Manager;
using Plugin.OPC.Server.Nodes;
using Plugin.OPC.Server.Util;
using Xunit;

namespace Plugin.OPC.Server.Tests;

/// <summary>
/// The plug-in's jobs behind the SDK licence check (the stand-in SDK never passes it): a connection opened
/// through <see cref="BoilerConnectionsManager"/> to the legacy controller stand-in on 127.0.0.1, published
/// in the "Machines" tree of the plug-in's node manager as AddConnectionAsync does.
/// </summary>
public class OpcConnectionNodeTests : IAsyncLifetime
{
    /// <summary>
    /// Upper bound for every WaitForAsync poll: a condition still false after 20 s fails the
    /// assertion instead of hanging the run.
    /// </summary>
    private static readonly TimeSpan WAIT = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Start returns the port the controller listens on.
    /// </summary>
    private readonly LegacyControllerServer _controller = new();
    private readonly BoilerConnectionsManager _manager = new();
    /// <summary>
    /// One instance is both the language file handler given to OpenConnectionAsync and the text
    /// resolver given to the node, so the node resolves texts the connection received.
    /// </summary>
    private readonly Texts _texts = new();
    /// <summary>
    /// The root is named "Machines", which is why node ids asserted below begin with "Machines/".
    /// </summary>
    private readonly NodeManager _nodeManager = new("Machines");
    private IBoilerConnection _connection;
    private OpcConnectionNode _node;

    public async Task InitializeAsync()
    {
        // The connection below targets loopback at this port.
        var port = _controller.Start();
        var (code, connection) = await _manager.OpenConnectionAsync(
            new IpEndPointConnectArguments(new IPEndPoint(IPAddress.Loopback, port), null, true, BoilerControllerType.LTC3200, true,
                Language.English, ConnectArguments.TimeSyncOption.JustValidate, TimeSpan.FromMilliseconds(200), null),
            _texts, CancellationToken.None, null);
        // Any other result code aborts initialisation, so every fact in the class fails at setup.
        Assert.Equal(ConnectResultCode.Success, code);
        _connection = connection;
        _connection.SetInitialConnectProcedureFinished();

        // The name from OpcPathUtil becomes the path segment after "Machines/" in the value node
        // ids asserted below.
        _node = new OpcConnectionNode(_nodeManager.GetRootNode(), _connection, OpcPathUtil.GetConnectionNodeName(_connection), _texts,
            new Conversion(), _nodeManager.SystemContext, _nodeManager);
        // The component tree is built before AddConnectionNode registers the node, so registration
        // never sees a node without children.
        await _node.InitializeAsync(null);
        _nodeManager.AddConnectionNode(_node);
    }

    public async Task DisposeAsync()
    {
        // The connection manager is disposed before the controller it is connected to, and the
        // node manager last.
        await _manager.DisposeAsync();
        _controller.Dispose();
        _nodeManager.Dispose();
    }

    /// <summary>
    /// Depth-first pre-order walk: Prepend yields each child before its own subtree. For root→A→B
    /// and root→C it yields A, B, C.
    /// </summary>
    private static IEnumerable<IOpcNode> Descendants(IOpcNode node) => node.Children().SelectMany(x => Descendants(x).Prepend(x));

    /// <summary>
    /// Searches only below ComponentRootNode. Single throws if no node, or more than one node, has
    /// the display name.
    /// </summary>
    private OpcVariableNode ValueNode(string displayName)
        => Descendants(_node.ComponentRootNode).OfType<OpcVariableNode>().Single(x => x.DisplayName == displayName);

    /// <summary>
    /// Searches the whole connection node. Single throws if no slot, or more than one slot, has the
    /// position.
    /// </summary>
    private OpcStaticMappedValueNode Slot(int position)
        => Descendants(_node).OfType<OpcStaticMappedValueNode>().Single(x => x.Position == position);

    /// <summary>
    /// The condition is checked before any delay, so an already-true condition returns at once.
    /// After that it polls every 50 ms.
    /// </summary>
    private static async Task<bool> WaitForAsync(Func<bool> condition)
    {
        var end = DateTime.UtcNow + WAIT;
        while (!condition())
        {
            // The deadline is only tested after a failed check. Returning false lets the caller's
            // Assert.True report the timeout.
            if (DateTime.UtcNow > end)
            {
                return false;
            }

            await Task.Delay(50);
        }

        return true;
    }

    [Fact]
    public void AddingTheConnection_BuildsItsComponentTreeUnderMachines()
    {
        // Exactly one connection node is registered, and it is also the only child of the root.
        Assert.Same(_node, Assert.Single(_nodeManager.GetConnectionNodes()));
        Assert.Same(_node, Assert.Single(_nodeManager.GetRootNode().Children()));
        Assert.Equal("Components", _node.ComponentRootNode.Name.Value);

        var temperature = ValueNode("Boiler temperature");
        // A namespace-2 string id built from the path. The display name "Boiler temperature"
        // appears as "Boilertemperature", without the space.
        Assert.Equal("ns=2;s=Machines/" + _node.Name.Value + "/Components/Boiler/Boilertemperature", temperature.Id.ToString());
        Assert.IsType<OpcNodeMetaInfo>(temperature.Tag);
        // All 30 static mapped value slots exist before any mapping is applied.
        Assert.Equal(30, Descendants(_node).OfType<OpcStaticMappedValueNode>().Count());
    }

    [Fact]
    public async Task ControllerValue_ReachesItsNodeAsGood_AndALostConnectionMarksItUncertain()
    {
        var temperature = ValueNode("Boiler temperature");

        // Equals(object, object) on a boxed value needs a boxed long 65; a boxed int 65 would not
        // match.
        Assert.True(await WaitForAsync(() => Equals(temperature.Value, 65L) && temperature.Status.Code == OpcStatusCode.Good));

        // Stopping the controller breaks the connection while the node stays registered.
        _controller.Dispose();

        Assert.True(await WaitForAsync(() => temperature.Status.Code == OpcStatusCode.UncertainNoCommunicationLastUsableValue));
        // The last usable value is kept alongside the uncertain status.
        Assert.Equal(65L, temperature.Value);
    }

    [Fact]
    public async Task ConfigurationCodesChangedOnTheController_ReloadTheNodeVisibilities_AndNothingThrowsIntoTheClient()
    {
        var temperature = ValueNode("Boiler temperature");
        // Waiting for Good first ensures the initial load is finished before the configuration
        // changes.
        Assert.True(await WaitForAsync(() => temperature.Status.Code == OpcStatusCode.Good));
        // Subscribed after the node: the client calls it only when the node's handler did not throw.
        var reasons = new System.Collections.Concurrent.ConcurrentQueue<EventReason>();
        // The handler only enqueues; the assertions read the queue after polling.
        _connection.OnConfigurationChanged += (_, e) => reasons.Enqueue(e.Reason);

        _controller.ChangeConfigurationCode(0, 0x0002_0000);

        // Waits for both the out-of-service status and at least one client event.
        Assert.True(await WaitForAsync(() => temperature.Status.Code == OpcStatusCode.BadOutOfService && !reasons.IsEmpty));
        // Single also fails if the event was raised more than once.
        Assert.Equal(EventReason.ConfigurationCodesChanged, Assert.Single(reasons));
        Assert.False(((OpcNodeMetaInfo)temperature.Tag).IsVisible);
    }

    [Fact]
    public void ErrorLogEntries_AreReportedAsEvents()
    {
        // No polling here: the error log event must already have been reported by the time
        // InitializeAsync returns.
        var reported = Assert.Single(_nodeManager.ReportedEvents);

        Assert.Equal("ErrorLogReceived", reported.EventName);
        Assert.Equal(_node.Id, reported.SourceNodeId);
        Assert.Equal("Flame failure", reported.Message);
        // The direct cast throws if the "Error" property holds any other type.
        Assert.Equal(101, ((Error)reported.Properties["Error"]).ErrorId);
    }

    [Fact]
    public async Task StaticMapping_MapsAValue_AndReportsABadEntryAsNotFound()
    {
        var operationMode = ValueNode("Operation mode");
        // The descriptor id comes from the node's own metadata, so this entry names a value the
        // connection really has.
        var valueId = ((OpcNodeMetaInfo)operationMode.Tag).ValueDescriptor.Id;
        var mapped = new StaticNodeConfigurationEntry(1, valueId, 0, 2);
        // Position 2 points at an id no value has, so this entry is expected to end up NotFound.
        var unknown = new StaticNodeConfigurationEntry(2, "no-such-value", 0, 10);
        var configuration = new StaticNodesConfiguration();
        configuration.AddNodeConfiguration(mapped);
        configuration.AddNodeConfiguration(unknown);

        var result = await _node.ApplyMappingConfigurationAsync(configuration);

        // The returned result and LastStaticNodeConfigurationResult are both checked, so the node
        // must store the result it returns.
        Assert.Equal(mapped, Assert.Single(result.GetStaticConfigEntries(StaticNodeConfigurationResult.ConfigStatus.Applied)));
        Assert.Equal(unknown, Assert.Single(_node.LastStaticNodeConfigurationResult.GetStaticConfigEntries(StaticNodeConfigurationResult.ConfigStatus.NotFound)));
        var slot = Slot(1);
        // The slot at position 1 takes the display name and value of the mapped value node.
        Assert.Equal("Operation mode", slot.DisplayName);
        Assert.Equal(1f, slot.Value);
        Assert.Equal(OpcStatusCode.Good, slot.Status.Code);
        // The unresolved entry leaves its slot without an assigned value.
        Assert.False(Slot(2).HasAssignedValue);
    }

    [Fact]
    public void RemovingTheConnection_RemovesItsNodes()
    {
        var temperature = ValueNode("Boiler temperature");

        // The node is deinitialised before it is removed from the manager.
        _node.Deinitialize();
        _nodeManager.RemoveConnectionNode(_node);

        Assert.Empty(_nodeManager.GetConnectionNodes());
        Assert.Empty(_nodeManager.GetRootNode().Children());
        // The value node captured earlier is detached from the tree and left BadOutOfService.
        Assert.Null(temperature.Parent);
        Assert.Equal(OpcStatusCode.BadOutOfService, temperature.Status.Code);
    }

    [Fact]
    public void ConstructingThePlugin_FailsTheSdkLicenceCheck()
    {
        // 4840 is the registered OPC UA port.
        var settings = new OpcServerSettings { AddressSettings = new OpcServerAddressSettings { ServerPort = 4840 } };

        // Assert.Throws requires exactly LicenseException, not a derived type.
        Assert.Throws<LicenseException>(() => new OpcServerPlugin(null, settings));
    }
}
