/*
 * Runs each connection job over the legacy TCP protocol against a local controller server. xUnit
 * builds a new class instance per test, so every test starts with a fresh server, a fresh manager
 * and one connection opened in InitializeAsync. Helpers read the component tree to pick a live
 * value and an int parameter, then tests read, write, subscribe and close through that connection.
 * Tests that try a second open assert that the manager still lists only the first connection.
 */
using System.Collections.Concurrent;
using System.Net;
using Common;
using Communication.Common.Api;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Common.Values.Service;
using Communication.Connection;
using Communication.Manager;
using LegacyController;
using Xunit;

namespace Communication.Tests;

/// <summary>
/// The connection jobs over the legacy protocol (TCP) as the app runs them through
/// <see cref="BoilerConnectionsManager"/>, against the legacy controller stand-in on 127.0.0.1.
/// </summary>
public class LegacyConnectionTests : IAsyncLifetime
{
    /// <summary>
    /// Caps each single wait in Observer.WaitFor. The wait runs until a value matches or no value
    /// arrives for 20 seconds.
    /// </summary>
    private static readonly TimeSpan WAIT = TimeSpan.FromSeconds(20);

    private readonly LegacyControllerServer _controller = new();
    private readonly BoilerConnectionsManager _manager = new();
    /// <summary>
    /// Collects the language texts the manager hands over while a connection opens, keyed by cache
    /// key.
    /// </summary>
    private readonly LanguageFiles _texts = new();
    private IBoilerConnection _connection;
    private int _port;

    /// <summary>
    /// Start returns the port the server listens on, and later tests reuse that port to reach the
    /// same controller again.
    /// </summary>
    public async Task InitializeAsync()
    {
        _port = _controller.Start();
        var (code, connection) = await OpenAsync(_port);
        Assert.Equal(ConnectResultCode.Success, code);
        _connection = connection;
    }

    public async Task DisposeAsync()
    {
        // The manager is disposed first, so its open connection is closed while the server is
        // still running. The server is disposed after that.
        await _manager.DisposeAsync();
        _controller.Dispose();
    }

    /// <summary>
    /// Every open goes to loopback as an LTC3200 in English and only validates the controller's
    /// time. Only the port, the token and the progress callback differ between calls.
    /// </summary>
    private Task<(ConnectResultCode ResultCode, IBoilerConnection? Connection)> OpenAsync(int port, CancellationToken cancellationToken = default,
        EventHandler<ConnectProgressEventArgs>? progress = null)
        => _manager.OpenConnectionAsync(
            new IpEndPointConnectArguments(new IPEndPoint(IPAddress.Loopback, port), null, true, BoilerControllerType.LTC3200, true,
                Language.English, ConnectArguments.TimeSyncOption.JustValidate, TimeSpan.FromMilliseconds(200), null),
            _texts, cancellationToken, progress);

    /// <summary>
    /// Takes the first descriptor of category CurrentValue, which is the value that live
    /// subscriptions watch.
    /// </summary>
    private static IValueDescriptor LiveValue(IReadOnlyList<IValueDescriptor> descriptors)
        => descriptors.First(x => x.ValueCategory == ValueCategory.CurrentValue);

    /// <summary>
    /// Takes the first int parameter. SetValue tests need IntValue, so other descriptor types are
    /// skipped.
    /// </summary>
    private static IntValueDescriptor Parameter(IReadOnlyList<IValueDescriptor> descriptors)
        => descriptors.OfType<IntValueDescriptor>().First(x => x.ValueCategory == ValueCategory.Parameter);

    private async Task<IReadOnlyList<IValueDescriptor>> DescriptorsAsync()
    {
        var response = await _connection.GetComponentsAsync(new GetComponentsRequest());
        Assert.True(response.WasSuccessful);
        // Component values form nested groups. Flatten opens them into one list, and null entries
        // are dropped so the category filters do not fail on them.
        return response.Components.SelectMany(x => x.Values.Flatten()).Where(x => x != null).ToList();
    }

    private async Task<IValue> ReadAsync(string valueId)
    {
        var response = await _connection.GetValuesAsync(new GetValuesRequest(valueId));
        Assert.True(response.WasSuccessful);
        // Assert.Single fails unless exactly one value comes back, and it returns that value.
        return Assert.Single(response.Values);
    }

    [Fact]
    public void OpenConnectionAsync_ListsTheConnectionAndHandsOverItsTexts()
    {
        // The opened connection is listed by its id and returned by GetConnection as the same
        // instance.
        Assert.Same(_connection, _manager.AvailableConnections[_connection.ConnectionId]);
        Assert.Same(_connection, _manager.GetConnection(_connection.ConnectionId));
        Assert.Equal(BoilerControllerType.LTC3200, _connection.ConnectionInfo.ControllerType);
        // OpenConnectionAsync delivered a non-empty text set under this connection's cache key.
        Assert.NotEmpty(_texts.Received[_connection.CacheKey]);
    }

    [Fact]
    public async Task GetComponentsAsync_ReturnsTheControllersValues()
    {
        var descriptors = await DescriptorsAsync();

        Assert.NotNull(LiveValue(descriptors));
        Assert.NotNull(Parameter(descriptors));
    }

    [Fact]
    public async Task GetValuesAsync_ReadsSeveralValues()
    {
        var descriptors = await DescriptorsAsync();
        // Asks for two ids of different categories in one request. The order of the response must
        // match the order of the ids.
        var ids = new[] { LiveValue(descriptors).Id, Parameter(descriptors).Id };

        var response = await _connection.GetValuesAsync(new GetValuesRequest(ids));

        Assert.True(response.WasSuccessful);
        Assert.Equal(ids, response.Values.Select(x => x.Id));
        Assert.All(response.Values, x => Assert.True(x.IsValid));
    }

    [Fact]
    public async Task SetValueAsync_WritesAValueThatReadsBack()
    {
        var parameter = Parameter(await DescriptorsAsync());
        var current = (IntValue)await ReadAsync(parameter.Id);
        // Chooses a value one step away that stays inside the static minimum. With a minimum of 0,
        // a current value of 0 gives 1 and a current value of 5 gives 4. With no static minimum,
        // it always steps down by one.
        var changed = parameter.TryGetStaticNumericMinValue(out var min) && current.Value <= min ? current.Value + 1 : current.Value - 1;

        var response = await _connection.SetValueAsync(new SetValueRequest(new IntValue(parameter.Id, DateTime.Now, changed, true)));

        Assert.True(response.WasSuccessful);
        Assert.Equal(changed, ((IntValue)await ReadAsync(parameter.Id)).Value);
    }

    [Fact]
    public async Task SetValueAsync_WhileLiveValuesAreRead_WritesValuesThatReadBack()
    {
        var descriptors = await DescriptorsAsync();
        var parameter = Parameter(descriptors);
        var observer = new Observer();
        // A 1 ms interval keeps live reads running all the time, so the writes below go out while
        // polling is still busy.
        _connection.DataService.RequestInterval = TimeSpan.FromMilliseconds(1);
        _connection.DataService.Register(observer);
        _connection.DataService.UpdateSubscriptionAdd(observer, new[] { LiveValue(descriptors).Id });
        // Writing starts only after live reading has delivered a valid value.
        Assert.True(observer.WaitFor(x => x.IsValid));
        var current = ((IntValue)await ReadAsync(parameter.Id)).Value;
        var other = parameter.TryGetStaticNumericMinValue(out var min) && current <= min ? current + 1 : current - 1;

        // Alternates between the two values four times. Every write must read back even while
        // polling interleaves on the same connection.
        foreach (var changed in new[] { other, current, other, current })
        {
            var response = await _connection.SetValueAsync(new SetValueRequest(new IntValue(parameter.Id, DateTime.Now, changed, true)));

            Assert.True(response.WasSuccessful);
            Assert.Equal(changed, ((IntValue)await ReadAsync(parameter.Id)).Value);
        }
    }

    [Fact]
    public async Task ErrorLog_IsReadAndAnErrorAcknowledged()
    {
        var logs = await _connection.GetErrorLogsAsync(new GetErrorLogsRequest());
        Assert.True(logs.WasSuccessful);
        // The controller serves exactly one error log entry, and its key is then acknowledged.
        var entry = Assert.Single(logs.ErrorLogs);
        Assert.True(_connection.IsFeatureSupported(IBoilerApi.ApiFeature.ErrorAcknowledge));

        var response = await _connection.AcknowledgeErrorAsync(new AcknowledgeErrorRequest(entry.Error.Key));

        Assert.True(response.WasSuccessful);
        Assert.True(response.Acknowledged);
    }

    [Fact]
    public async Task SystemDateTime_IsReadAndSet()
    {
        var before = await _connection.GetSystemDateTimeAsync(new GetSystemDateTimeRequest());
        Assert.True(before.WasSuccessful);
        // Two hours ahead, so the change is clearly visible. The one-minute range below absorbs
        // the time that passes between setting and reading.
        var target = DateTime.Now.AddHours(2);

        var set = await _connection.SetSystemDateTimeAsync(new SetSystemDateTimeRequest(target));
        var after = await _connection.GetSystemDateTimeAsync(new GetSystemDateTimeRequest());

        Assert.True(set.WasSuccessful);
        Assert.InRange(after.DateTime, target.AddMinutes(-1), target.AddMinutes(1));
    }

    [Fact]
    public async Task LiveValues_ReachARegisteredObserver()
    {
        var liveValue = LiveValue(await DescriptorsAsync());
        var observer = new Observer();
        _connection.DataService.Register(observer);

        _connection.DataService.UpdateSubscriptionAdd(observer, new[] { liveValue.Id });

        Assert.True(observer.WaitFor(x => x.Id == liveValue.Id && x.IsValid));
    }

    [Fact]
    public async Task CloseConnectionAsync_RemovesTheConnection()
    {
        var changes = 0;
        // Counts AvailableConnectionsChanged events, and exactly one is expected for a single
        // close.
        _manager.AvailableConnectionsChanged += () => changes++;

        Assert.True(await _manager.CloseConnectionAsync(_connection.ConnectionId, true));

        Assert.Empty(_manager.AvailableConnections);
        Assert.Equal(1, changes);
        // A second close of the same id finds nothing to close and returns false.
        Assert.False(await _manager.CloseConnectionAsync(_connection.ConnectionId, true));
    }

    [Fact]
    public async Task OpenConnectionAsync_ToAPortWithoutController_Fails()
    {
        // No server listens on that port, so the connect fails. The connection from
        // InitializeAsync stays the only one listed.
        var (code, connection) = await OpenAsync(FreePort());

        Assert.Equal(ConnectResultCode.FailedWhileConnecting, code);
        Assert.Null(connection);
        Assert.Single(_manager.AvailableConnections);
    }

    [Fact]
    public async Task Request_AfterTheDeviceStopped_AnswersWithAConnectionStatus()
    {
        var liveValue = LiveValue(await DescriptorsAsync());
        // Stops the controller under an open connection. The next request then ends in Timeout,
        // and the connection leaves Connected.
        _controller.Dispose();

        var response = await _connection.GetValuesAsync(new GetValuesRequest(liveValue.Id));

        Assert.Equal(ResponseState.StatusCode.Timeout, response.StatusCode);
        Assert.NotEqual(ConnectionStatus.Connected, _connection.ConnectionStatus);
    }

    [Fact]
    public async Task OpenConnectionAsync_SameControllerTwice_IsRefused()
    {
        var (code, connection) = await OpenAsync(_port);

        // The same port reaches the same controller, whose cache key is already in use, so the
        // second open is refused.
        Assert.Equal(ConnectResultCode.ConflictingCacheKey, code);
        Assert.Null(connection);
        Assert.Single(_manager.AvailableConnections);
    }

    [Fact]
    public async Task OpenConnectionAsync_CancelledWhileConnecting_IsCancelled()
    {
        using var cancellation = new CancellationTokenSource();

        // The progress callback cancels the token on the first progress report, so the
        // cancellation lands in the middle of the connect.
        var (code, connection) = await OpenAsync(_port, cancellation.Token, (_, _) => cancellation.Cancel());

        Assert.Equal(ConnectResultCode.ConnectionEstablishmentCancelled, code);
        Assert.Null(connection);
        Assert.Single(_manager.AvailableConnections);
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick an unused port. The listener is stopped
    /// again, so nothing answers on that port afterward.
    /// </summary>
    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Receives DataService callbacks on other threads and queues each updated value for WaitFor to
    /// consume in order.
    /// </summary>
    private sealed class Observer : IValueObserver
    {
        private readonly BlockingCollection<IValue> _values = new();

        public void OnValuesReceived(object sender, ValueChangedEventArgs args)
        {
            foreach (var value in args.ValueUpdates)
            {
                _values.Add(value);
            }
        }

        /// <summary>
        /// Status changes are not needed by these tests and are ignored.
        /// </summary>
        public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
        }

        public bool WaitFor(Func<IValue, bool> match)
        {
            while (_values.TryTake(out var value, WAIT))
            {
                if (match(value))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
