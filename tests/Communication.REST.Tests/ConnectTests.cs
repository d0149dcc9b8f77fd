/*
 * Runs a RestApiClient connect against a local REST controller stub, then drops the controller's
 * WebSockets and expects the client to reconnect on its own. Each test instance gets its own
 * controller and temporary folder, and the pairing database is pointed into that folder before the
 * controller starts. Status events from the client arrive on other threads, so they are queued
 * into a BlockingCollection and consumed in order by WaitFor. The controller is disposed before
 * the folder is deleted.
 */
using System.Collections.Concurrent;
using System.Net;
using Common;
using Common.Localization;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.REST.Client;
using Communication.REST.Pairing;
using GalaSoft.MvvmLight.Ioc;
using Stubs.RestController;
using Xunit;

namespace Communication.REST.Tests;

/// <summary>
/// The connect state machine of <see cref="RestApiClient"/> against the REST controller stand-in.
/// </summary>
public class ConnectTests : IAsyncLifetime
{
    /// <summary>
    /// Caps each single TryTake in WaitFor, so a wait fails after 30 seconds with no status at all,
    /// not after 30 seconds in total.
    /// </summary>
    private static readonly TimeSpan WAIT = TimeSpan.FromSeconds(30);

    private readonly RestControllerStub _controller = new();
    /// <summary>
    /// Runs in the field initializer, so each test instance gets its own uniquely named temporary
    /// folder, which DisposeAsync deletes recursively.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("rest-connect-tests").FullName;

    public async Task InitializeAsync()
    {
        // This is a static setting, so it is changed here before the controller starts and before
        // any client pairs.
        PairingInfoDao.DatabaseFile = Path.Combine(_directory, "pairing.db");
        // SimpleIoc.Default is shared by the whole process, and this guard keeps later test
        // instances from registering the texts a second time.
        if (!SimpleIoc.Default.IsRegistered<ILocalizedTexts>())
        {
            SimpleIoc.Default.Register<ILocalizedTexts>(() => new Texts());
        }

        await _controller.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _controller.DisposeAsync();
        Directory.Delete(_directory, true);
    }

    // The connect decrypts the controllers' default API key (Konstanten.DefaultApiKey) and the pairing
    // client id (AUTHENTICATOR_ID); both are hidden and stand as placeholders here, so the connect
    // stops there. With those two steps given a value the test passes against the stand-in.
    [Fact(Skip = "Needs the hidden default API key and authenticator id (placeholders in this build).")]
    public async Task ConnectAsync_ReachesConnected_AndReconnectsWhenTheWebSocketDrops()
    {
        using var client = new RestApiClient(null);
        var statuses = new BlockingCollection<ConnectionStatus>();
        // The handler only queues the status, so the test thread can block on the collection
        // without missing events raised during the connect.
        client.OnConnectionStatusChanged += (_, e) => statuses.Add(e.Status);
        ConnectArguments arguments = new IpEndPointConnectArgumentsBuilder(BoilerControllerType.Unknown, Language.English, new IPEndPoint(IPAddress.Loopback, _controller.Port))
            .SetDoIgnoreInvalidCredentials(true)
            .Build();

        ConnectResultCode result = await client.ConnectAsync(arguments, CancellationToken.None);

        Assert.Equal(ConnectResultCode.Success, result);
        Assert.True(WaitFor(statuses, ConnectionStatus.Connected));
        // Exactly one API key has been issued after the first connect.
        Assert.Single(_controller.ApiKeys);

        _controller.DropWebSockets();

        Assert.True(WaitFor(statuses, ConnectionStatus.Connecting));
        Assert.True(WaitFor(statuses, ConnectionStatus.Connected));
        // The key count is still one after the reconnect, so the reconnect must not have paired
        // again.
        Assert.Single(_controller.ApiKeys);

        await client.CloseAsync();
    }

    /// <summary>
    /// Discards statuses until the expected one appears. For example, with Connecting and Connected
    /// queued, waiting for Connected consumes both and returns true. It returns false once no
    /// status arrives within WAIT.
    /// </summary>
    private static bool WaitFor(BlockingCollection<ConnectionStatus> statuses, ConnectionStatus expected)
    {
        while (statuses.TryTake(out ConnectionStatus status, WAIT))
        {
            if (status == expected)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Fixed texts, just enough to satisfy the ILocalizedTexts registration.
    /// </summary>
    private sealed class Texts : ILocalizedTexts
    {
        public string APP_TITLE => "Tests";

        public string TXT_UNKNOWN => "?";

        public string TXT_MODULE_CONFIG_PUMP_HKP0 => "";

        public string TXT_MODULE_CONFIG_PUMP_1 => "";

        public string TXT_MODULE_CONFIG_SENSOR_1 => "";

        public string TXT_MODULE_CONFIG_SENSOR_2 => "";

        public string TXT_MODULE_CONFIG_SENSOR_3 => "";
    }
}
