using System.Net;
using Common;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Manager;
using Stubs.RestController;
using Xunit;

namespace Communication.Tests;

/// <summary>
/// Opening REST connections through <see cref="BoilerConnectionsManager"/>, against the REST controller
/// stand-in. The connect decrypts the controllers' hidden default API key and pairing client id, which
/// stand as placeholders in this build, so no REST connection opens and the jobs on an open connection
/// (<see cref="LegacyConnectionTests"/>) run for the legacy protocol only.
/// </summary>
public class RestConnectionTests : IAsyncLifetime
{
    private readonly BoilerConnectionsManager _manager = new();
    private readonly RestControllerStub _controller = new();

    public Task InitializeAsync() => _controller.StartAsync();

    public async Task DisposeAsync()
    {
        await _manager.DisposeAsync();
        await _controller.DisposeAsync();
    }

    [Fact]
    public async Task OpenConnectionAsync_CancelledWhileConnecting_IsCancelled()
    {
        using var cancellation = new CancellationTokenSource();
        var arguments = new IpEndPointConnectArguments(new IPEndPoint(IPAddress.Loopback, _controller.Port), null, true, BoilerControllerType.LTC5000,
            true, Language.English, ConnectArguments.TimeSyncOption.JustValidate, TimeSpan.FromMilliseconds(200), null);

        var (code, connection) = await _manager.OpenConnectionAsync(arguments, new LanguageFiles(), cancellation.Token, (_, _) => cancellation.Cancel());

        Assert.Equal(ConnectResultCode.ConnectionEstablishmentCancelled, code);
        Assert.Null(connection);
        Assert.Empty(_manager.AvailableConnections);
    }
}
