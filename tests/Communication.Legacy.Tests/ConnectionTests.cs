/*
 * Runs an OperationHandler over an EthernetAdapter against local TCP endpoints. The first endpoint
 * is a listener that accepts but never replies, so a ping with a short limit ends in Timeout. The
 * second is LegacyControllerServer, whose dropped connections make pings fail until the handler
 * reconnects and reports Disconnected followed by Connecting.
 */
using System.Net;
using System.Net.Sockets;
using Common;
using Communication.Common.Client;
using Communication.Legacy.InternalApi;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.State;
using Communication.Medium;
using LegacyController;
using Xunit;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.Tests;

/// <summary>
/// Request time-out and the reconnect after the link dropped, over TCP on loopback.
/// </summary>
public class ConnectionTests
{
    private static Context LtcContext() => new(BoilerControllerType.Ltc3200, null) { ConnectedBoilerVersion = new Version(53, 4, 5, 14) };

    [Fact]
    public void Request_TimesOutWhenTheControllerDoesNotAnswer()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using var handler = new OperationHandler(new EthernetAdapter(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, TimeSpan.FromSeconds(2)), LtcContext());
            // The connection is accepted and held open, but nothing is ever written to it.
            using var silent = listener.AcceptTcpClient();

            var (_, error) = handler.GetResponseWithoutRequestData<PingReply>(MessageBuilderDefs.CommandId.Ping, CancellationToken.None, 200);

            Assert.Equal(ErrorCode.Timeout, error);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void DroppedLink_IsReopenedAfterTheFailedRequests()
    {
        using var server = new LegacyControllerServer();
        var port = server.Start();
        using var handler = new OperationHandler(new EthernetAdapter(IPAddress.Loopback, port, TimeSpan.FromSeconds(2)), LtcContext());
        var statuses = new List<ConnectionStatus>();
        handler.OnConnectionStatusChanged += (_, e) => statuses.Add(e.Status);
        ErrorCode Ping() => handler.GetResponseWithoutRequestData<PingReply>(MessageBuilderDefs.CommandId.Ping, CancellationToken.None, 200).Item2;
        Assert.Equal(ErrorCode.Success, Ping());

        server.DropConnections();
        var failed = 0;
        while (Ping() != ErrorCode.Success)
        {
            // Up to 19 failed pings are allowed; the twentieth failure ends the test.
            Assert.True(++failed < 20, "no reconnect");
        }

        Assert.True(failed > 0);
        Assert.Contains(ConnectionStatus.Disconnected, statuses);
        // The status right after the first Disconnected must be Connecting.
        Assert.Equal(ConnectionStatus.Connecting, statuses[statuses.IndexOf(ConnectionStatus.Disconnected) + 1]);
    }
}
