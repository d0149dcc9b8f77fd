/*
 * Opens a live source through the shared data source manager to a local controller server and
 * checks that it works. The test picks a current value from the source's components and subscribes
 * an observer to it. It waits for a valid update, then closes the source. Dispose stops the
 * controller.
 */
using System.Collections.Concurrent;
using System.Net;
using Common;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Components;
using LegacyController;
using Xunit;

namespace Visualization.App.Tests;

/// <summary>
/// A live source opened through the data source manager to the legacy controller stand-in on 127.0.0.1.
/// </summary>
public class LiveSourceTests : IDisposable
{
    private readonly LegacyControllerServer _controller = new();

    public void Dispose() => _controller.Dispose();

    /// <summary>
    /// Shared with ErrorLogsTests; credentials default to null.
    /// </summary>
    internal static ConnectArguments Arguments(int port, LoginCredentials? credentials = null) =>
        new IpEndPointConnectArguments(new IPEndPoint(IPAddress.Loopback, port), credentials, true, BoilerControllerType.LTC3200, false,
            Language.English, ConnectArguments.TimeSyncOption.JustValidate, TimeSpan.FromMilliseconds(200), null);

    [Fact]
    public async Task OpenConnectionAsync_ShowsTheControllersComponentsAndValues()
    {
        var manager = AppServices.Get<IDataSourceManager>();
        var components = AppServices.Get<IComponentsModel>();
        var result = await manager.OpenConnectionAsync(Arguments(_controller.Start()), AppServices.Get<ILanguageManager>(), null);
        Assert.True(result.WasSuccessful, result.ResultCode.ToString());
        result.NotifyConnectionTabAdded();
        string sourceId = result.DataSourceInfo.SourceId;
        var observer = new Observer();
        try
        {
            Assert.Contains(manager.GetLiveDataSourceInfos(), x => x.SourceId == sourceId);
            // Flattens every component's values and takes the first current value. The
            // null-conditional skips null entries in the flattened list.
            var currentValue = (await components.GetComponentsAsync(sourceId))
                .SelectMany(x => x.Values.Flatten())
                .First(x => x?.ValueCategory == ValueCategory.CurrentValue);

            // The observer is registered before it subscribes to the value id.
            components.RegisterForValueChanges(sourceId, observer);
            components.UpdateValueSubscriptionAdd(sourceId, observer, new[] { currentValue.Id });

            // Passes once an update for that id arrives marked valid.
            Assert.True(await AppServices.WaitUntilAsync(() => observer.Values.Any(x => x.Id == currentValue.Id && x.IsValid)));
        }
        finally
        {
            // Unregisters before closing so the observer isn't left on the shared components
            // model.
            components.UnregisterFromValueChanges(sourceId, observer);
            Assert.True((await manager.CloseDataSourceAsync(sourceId, true, true)).WasSuccessful);
        }

        // The manager is shared across facts, so this holds only if no other fact leaves a live
        // source open.
        Assert.Empty(manager.GetLiveDataSourceInfos());
    }

    private sealed class Observer : IValueObserver
    {
        /// <summary>
        /// Thread-safe because updates are enqueued in the callback while the test polls from
        /// another context.
        /// </summary>
        public ConcurrentQueue<IValue> Values { get; } = new();

        public void OnValuesReceived(object sender, ValueChangedEventArgs args)
        {
            foreach (var value in args.ValueUpdates)
            {
                Values.Enqueue(value);
            }
        }

        public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
        }
    }
}
