/*
 * Keeps a registry of open boiler connections, keyed by a GUID string generated for each open
 * attempt. Opening builds a per-connection logger and, for the LTC3200 and SPS4000 controller
 * types, a serial or Ethernet adapter. It then picks an API client by controller type, connects,
 * rejects a connection whose cache key is already registered, and loads the language file if the
 * handler asks for it. Only after all of that succeeds is the connection added to the shared
 * concurrent dictionary and AvailableConnectionsChanged raised. Any other outcome tears down
 * whatever was built, mostly in background tasks; closing removes the entry, notifies listeners
 * and then closes and disposes the connection, awaited or fire-and-forget.
 */
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Connection;
using Communication.Legacy.Client;
using Communication.Medium;
using Communication.REST.Client;
using System.Collections.Concurrent;
using System.IO.Ports;
using Common;
using Common.Util;
using System.Threading;

namespace Communication.Manager;

public sealed class BoilerConnectionsManager : IBoilerConnectionsManager
{
    /// <summary>
    /// Keyed by the GUID assigned in OpenConnectionAsync; an entry is added only at the very end of
    /// a fully successful open and removed by CloseConnectionAsync or by the failed-open cleanup.
    /// </summary>
    private readonly ConcurrentDictionary<string, IBoilerConnection> _connectionsMap = new ConcurrentDictionary<string, IBoilerConnection>();
    /// <summary>
    /// Set by the first DisposeAsync call so later calls return without closing anything again.
    /// </summary>
    private bool _isDisposed = false;

    /// <inheritdoc cref="IAsyncDisposable.DisposeAsync()"/>
    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
        { return; }
        _isDisposed = true;

        // Keys are copied with ToList before the closes start removing entries; passing false
        // means this waits only until each connection is removed and its close is scheduled, not
        // until the close completes.
        await Task.WhenAll(
            _connectionsMap.Keys.ToList().Select(connectionId => CloseConnectionAsync(connectionId, false))
        ).ConfigureAwait(false);
    }

    /// <inheritdoc cref="IBoilerConnectionsManager.AvailableConnectionsChanged" />
    public event Action? AvailableConnectionsChanged;

    /// <inheritdoc cref="IBoilerConnectionsManager.AvailableConnections" />
    public IReadOnlyDictionary<string, IBoilerConnection> AvailableConnections
        => _connectionsMap.ToDictionary(x => x.Key, x => x.Value);

    /// <inheritdoc cref="IBoilerConnectionsManager.OpenConnectionAsync" />
    public async Task<(ConnectResultCode ResultCode, IBoilerConnection? Connection)> OpenConnectionAsync(
        ConnectArguments arguments,
        ILanguageFileHandler languageFileHandler,
        CancellationToken cancellationToken,
        EventHandler<ConnectProgressEventArgs>? progressEventHandler
    )
    {
        // A token already cancelled returns before any logger, adapter or client is created.
        if (cancellationToken.IsCancellationRequested)
        {
            return (ConnectResultCode.ConnectionEstablishmentCancelled, null);
        }

        // A null argument object is reported as FailedUnknown instead of throwing.
        if (arguments == null)
        {
            Logging.Logger.Default().Fatal("Connect arguments were null!");
            return (ConnectResultCode.FailedUnknown, null);
        }

        // A fresh ID per attempt; it is written into the arguments object, which is later passed
        // to ConnectAsync, and it becomes the dictionary key on success.
        var connId = Guid.NewGuid().ToString();
        arguments.ConnectionId = connId;

        // Stays null for controller types the switch does not handle, such as LTC5000, whose
        // client needs no medium.
        ICommunicationAdapter? adapter = null;
        var connectionLogger = CreateLogger(arguments);

        // Only the legacy controller types get a communication adapter.
        switch (arguments.ControllerType)
        {
            case BoilerControllerType.LTC3200:
            case BoilerControllerType.SPS4000:
            {
                // Argument subtypes that are not serial, IP end point or hostname throw inside
                // InitializeCommunicationAdapter and end up here as FailedWhileConnecting.
                try
                { adapter = InitializeCommunicationAdapter(arguments, connectionLogger); }
                catch (Exception e)
                {
                    adapter.SafeDispose();
                    connectionLogger.Error($"Failed to initialize adapter for new connection: {e.Message}");
                    return (ConnectResultCode.FailedWhileConnecting, null);
                }

                break;
            }
        }

        // Called outside any try block, so the NotSupportedException for an unsupported controller
        // type leaves this method instead of becoming a result code.
        var apiClient = InitializeApiClient(arguments.ControllerType, adapter, connectionLogger);
        IBoilerConnection? connection = null;
        ConnectResultCode resultCode;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            (resultCode, connection) = await OpenConnectionAsync(
                                           apiClient,
                                           connId,
                                           arguments,
                                           languageFileHandler,
                                           connectionLogger,
                                           progressEventHandler,
                                           cancellationToken).ConfigureAwait(true);

            // Checked again after the inner call: a cancellation that arrives after the inner
            // method already registered the connection turns the result into
            // ConnectionEstablishmentCancelled, and the steps below then remove and close that
            // connection.
            cancellationToken.ThrowIfCancellationRequested();
            // Keeps the rule that Success always comes with a connection; the generic catch turns
            // a violation into FailedUnknown.
            if ((resultCode == ConnectResultCode.Success) && (connection == null))
            {
                throw new Exception("Connection was null, although the result code success was returned!");
            }
        }
        catch (TaskCanceledException)
        { resultCode = ConnectResultCode.ConnectionEstablishmentCancelled; }
        catch (OperationCanceledException)
        { resultCode = ConnectResultCode.ConnectionEstablishmentCancelled; }
        catch (Exception e)
        {
            connectionLogger.Error("Establishing connection failed", e);
            resultCode = ConnectResultCode.FailedUnknown;
        }

        // Success is the only path that returns a connection; every other code returns null.
        if (resultCode == ConnectResultCode.Success)
        {
            return (resultCode, connection);
        }

        // Needed for the late-cancellation case above, where the connection was already added to
        // the map before the result was overridden.
        if (_connectionsMap.ContainsKey(connId))
        {
            _connectionsMap.TryRemove(connId, out var removedConnection);
        }

        // If a connection object exists, it is closed and disposed without blocking. Otherwise the
        // client and adapter are closed and disposed directly in a background task.
        if (connection != null)
        {
            try
            { await CloseAndDisposeConnectionAsync(connection, doBlockingConnectionDisposal: false).ConfigureAwait(false); }
            catch (Exception e)
            { connectionLogger.Warn($"Connection establishment failed. Cleanup of connection throw an exception", e); }
        }
        else
        {
            // Fire-and-forget, so the caller gets the failure code without waiting for the close;
            // exceptions are logged inside the task and not rethrown.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (apiClient != null)
                    { await apiClient.CloseAsync().ConfigureAwait(false); }
                }
                catch (Exception e)
                { connectionLogger.Warn($"Connection establishment failed. Closing of API client throw an exception", e); }

                (apiClient as IDisposable)?.SafeDispose("Connection establishment failed. Cleanup of api client throw an exception");
                adapter?.SafeDispose("Connection establishment failed. Cleanup of adapter throw an exception");

                return;
            });
        }

        return (resultCode, null);
    }

    /// <inheritdoc cref="IBoilerConnectionsManager.GetConnection" />
    public IBoilerConnection? GetConnection(string connectionId)
    {
        // A null or empty ID yields null here, whereas CloseConnectionAsync rejects it with an
        // exception.
        if (string.IsNullOrEmpty(connectionId))
        { return null; }

        if (!_connectionsMap.TryGetValue(connectionId, out var connection))
        { return null; }

        return connection;
    }

    /// <inheritdoc cref="IBoilerConnectionsManager.CloseConnectionAsync" />
    public Task<bool> CloseConnectionAsync(string connectionId, bool doBlockingConnectionDisposal)
    {
        // The whole body runs inside Task.Run, so an invalid ID surfaces as a faulted task
        // carrying ArgumentException rather than a synchronous throw.
        return Task.Run(async () =>
        {
            if (string.IsNullOrEmpty(connectionId))
            { throw new ArgumentException("Pass a valid connection ID!", nameof(connectionId)); }

            if (!_connectionsMap.ContainsKey(connectionId))
            {
                Logging.Logger.Default().Warn("Tried to remove connection that did not exist!");
                return false;
            }

            // If another caller removes the same ID between the check and this call,
            // removedConnection is null. The event still fires and CloseAndDisposeConnectionAsync
            // returns true for null.
            if (!_connectionsMap.TryRemove(connectionId, out var removedConnection))
            { Logging.Logger.Default().Error("Failed to remove connection from internal dictionary"); }

            // Listener exceptions are logged so they cannot stop the close that follows.
            try
            { AvailableConnectionsChanged?.Invoke(); }
            catch (Exception e)
            { Logging.Logger.Default().Error($"AvailableConnectionsChanged: {e.Message}", e); }

            // CloseAndDisposeConnectionAsync returns true on every path, so this method reports
            // false only for an ID that was not registered.
            return await CloseAndDisposeConnectionAsync(removedConnection, doBlockingConnectionDisposal).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Serial uses 57600 baud, 8 data bits, no parity and one stop bit; both serial and Ethernet
    /// get a 2000 ms timeout. Ethernet accepts either an IP end point or a hostname and port, and
    /// the logger is assigned only when one is given.
    /// </summary>
    private static ICommunicationAdapter InitializeCommunicationAdapter(
        ConnectArguments arguments,
        log4net.ILog? logger)
    {
        if (arguments == null)
        {
            throw new ArgumentNullException(nameof(arguments));
        }

        ICommunicationAdapter communicationAdapter;

        if (arguments is SerialConnectArguments serialArgs)
        {
            communicationAdapter = new SerialPortAdapter(
                serialArgs.PortName,
                baudRate: 57600,
                bits: 8,
                parity: Parity.None,
                stopBits: StopBits.One,
                readTimeout: TimeSpan.FromMilliseconds(2000)
            );
        }
        else if (arguments is IpEndPointConnectArguments ipEpArgs)
        {
            communicationAdapter = new EthernetAdapter(ipEpArgs.IpEndPoint.Address, ipEpArgs.IpEndPoint.Port, TimeSpan.FromMilliseconds(2000));
        }
        else if (arguments is HostnameEndPointConnectArguments hostnameEpArgs)
        {
            communicationAdapter = new EthernetAdapter(hostnameEpArgs.Hostname, hostnameEpArgs.Port, TimeSpan.FromMilliseconds(2000));
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(arguments), "Provided connect arguments type is not implemented!");
        }

        if (logger != null)
        {
            communicationAdapter.Logger = logger;
        }

        return communicationAdapter;
    }

    /// <summary>
    /// Returns the connection object even on failure, so the public overload can remove and dispose
    /// it. The catch blocks keep any specific failure code already set and replace only a stale
    /// Success.
    /// </summary>
    private async Task<(ConnectResultCode ConnectResult, IBoilerConnection? Connection)> OpenConnectionAsync(
        IApiClient? apiClient,
        string connectionId,
        ConnectArguments arguments,
        ILanguageFileHandler? languageFileHandler,
        log4net.ILog? connectionLogger,
        EventHandler<ConnectProgressEventArgs>? progressEventHandler,
        CancellationToken cancellationToken)
    {
        IBoilerConnection? connection = null;
        // Starts as FailedUnknown, so an exception before ConnectAsync assigns anything leaves
        // that code.
        ConnectResultCode connectResult = ConnectResultCode.FailedUnknown;

        try
        {
            if (apiClient == null)
            {
                connectionLogger.Fatal("API client was null. Cannot establish connection!");
                return (ConnectResultCode.FailedUnknown, null);
            }

            if (languageFileHandler == null)
            {
                connectionLogger.Fatal("A language file handler instance has to be provided during the connection process!");
                return (ConnectResultCode.FailedUnknown, null);
            }

            var connectionString = arguments.ToConnectionString();
            cancellationToken.ThrowIfCancellationRequested();

            // Created before connecting so a failed or duplicate result still has an object for
            // the caller to clean up.
            connection = new BoilerConnection(apiClient, connectionId, connectionString, arguments.InitialRefreshInterval, connectionLogger);

            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Hands over a snapshot of the cache keys of every currently registered connection
                // inside the arguments passed to the client.
                arguments.BlockedCacheKeys = _connectionsMap.Values.Select(x => x.CacheKey).ToList();
                connectResult = await apiClient.ConnectAsync(arguments, cancellationToken, progressEventHandler).ConfigureAwait(true);
            }
            catch (Exception e)
            {
                connectionLogger.Error("Failed to establish connection.", e);
                throw;
            }

            if (connectResult != ConnectResultCode.Success)
            {
                return (connectResult, connection);
            }

            // A new connection whose cache key matches a registered one is reported as Duplicate
            // and returned for disposal; the existing connection stays registered.
            if (_connectionsMap.Any(x => x.Value.CacheKey.Equals(connection.CacheKey)))
            {
                // Cache key already exists and will be removed by closing the respective connection.
                // Signalize to the user, that a connection with the same data already exists by
                // returning the appropriate result code.
                connectResult = ConnectResultCode.Duplicate;
                return (connectResult, connection);
            }

            cancellationToken.ThrowIfCancellationRequested();
            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.ReadLanguageFile));
            // Example: the file is needed but the fetch fails, so the code becomes
            // FailedDuringInitialSetup. The throw below then reaches the generic catch, which
            // keeps that code because it is not Success.
            if (!await LoadLanguageFileIfRequired(languageFileHandler, connection, arguments.Language).ConfigureAwait(true))
            {
                connectResult = ConnectResultCode.FailedDuringInitialSetup;
            }

            if (connectResult != ConnectResultCode.Success)
            {
                throw new Exception("Loading the language file failed!");
            }

            cancellationToken.ThrowIfCancellationRequested();
            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.FinishConnectProcess));
            // A failed TryAdd throws while the code is still Success, so the catch turns it into
            // FailedUnknown.
            if (!_connectionsMap.TryAdd(connectionId, connection))
            {
                throw new ArgumentException("A connection with the same ID already exists!");
            }

            // The event fires only after the connection is in the map, so listeners reading
            // AvailableConnections see it.
            try
            { AvailableConnectionsChanged?.Invoke(); }
            catch (Exception e)
            { connectionLogger.Error($"AvailableConnectionsChanged: {e.Message}", e); }
        }
        catch (TaskCanceledException)
        { connectResult = ConnectResultCode.ConnectionEstablishmentCancelled; }
        catch (OperationCanceledException)
        { connectResult = ConnectResultCode.ConnectionEstablishmentCancelled; }
        catch (Exception e)
        {
            connectionLogger.Error("An unexpected exception was thrown during connection establishment.", e);
            // Only Success is overwritten here; codes such as FailedDuringInitialSetup set before
            // the throw are kept.
            if (connectResult == ConnectResultCode.Success)
            {
                connectResult = ConnectResultCode.FailedUnknown;
            }
        }

        return (connectResult, connection);
    }

    /// <summary>
    /// The legacy types require the medium built earlier, LTC5000 uses a REST client without one,
    /// and any other type throws NotSupportedException.
    /// </summary>
    private static IApiClient InitializeApiClient(BoilerControllerType type, ICommunicationAdapter? medium, log4net.ILog? connectionLogger)
    {
        IApiClient apiClient;
        if ((type == BoilerControllerType.LTC3200) || (type == BoilerControllerType.SPS4000))
        {
            if (medium == null)
            {
                throw new ArgumentNullException(nameof(medium), "Legacy connections require a communication medium (serial, ethernet)!");
            }

            apiClient = new ApiClient(medium, type, connectionLogger);
        }
        else if ((type == BoilerControllerType.LTC5000))
        {
            apiClient = new RestApiClient(connectionLogger);
        }
        else
        {
            throw new NotSupportedException($"This controller type ({type}) is not supported yet.");
        }

        return apiClient;
    }

    /// <summary>
    /// Returns true without any request when the handler says no file is needed for this cache key
    /// and language. Otherwise it fetches the texts through the connection and returns false on an
    /// unsuccessful response, or else whatever the handler reports after receiving them.
    /// </summary>
    private static async Task<bool> LoadLanguageFileIfRequired(
        ILanguageFileHandler handler,
        IBoilerConnection connection,
        Language language)
    {
        var cachekey = connection.CacheKey;
        if (!handler.ShouldLoadLanguageFile(cachekey, language))
        {
            return true;
        }

        var getFileResponse =
            await connection.GetLanguageFilesAsync(new Common.Api.Requests.Lang.GetLanguageFileRequest(language))
                            .ConfigureAwait(true);

        if (!getFileResponse.WasSuccessful)
        {
            Logging.Logger.Default().Error("Failed to load language file during connection establishment.");
            return false;
        }

        // The texts are passed to the handler as returned, even when null.
        IReadOnlyDictionary<TextId, string>? texts = getFileResponse.Texts;
        var res = handler.OnLanguageFileReceived(cachekey, language, texts);
        if (!res)
        {
            Logging.Logger.Default().Error("Failed to set language file during connection establishment.");
        }

        return res;
    }

    /// <summary>
    /// A null connection counts as success. In blocking mode the close and dispose are awaited
    /// before returning true; otherwise they are scheduled in a separate task and true is returned
    /// at once.
    /// </summary>
    private static Task<bool> CloseAndDisposeConnectionAsync(IBoilerConnection? connection, bool doBlockingConnectionDisposal)
    {
        return Task.Run(async () =>
        {
            if (connection == null)
            {
                return true;
            }

            var disposeAction = new Action(() =>
            {
                try
                { connection.Dispose(); }
                catch (Exception e)
                { Logging.Logger.Default().Error($"An error occurred while trying to dispose the connection", e); }
            });

            if (doBlockingConnectionDisposal)
            {
                // When the connection does not implement IBoilerConnectionInternal, the cast
                // yields null: CloseConnectionSafeAsync only logs a warning, and the dispose still
                // runs.
                await CloseConnectionSafeAsync(connection as IBoilerConnectionInternal).ConfigureAwait(false);
                disposeAction();
            }
            else
            {
                _ = Task.Run(async () =>
                {
                    await CloseConnectionSafeAsync(connection as IBoilerConnectionInternal).ConfigureAwait(false);
                    disposeAction();
                });
            }

            return true;
        });
    }

    /// <summary>
    /// Close errors are logged and swallowed so that the dispose step after it always runs.
    /// </summary>
    private static async Task CloseConnectionSafeAsync(IBoilerConnectionInternal? connection)
    {
        if (connection == null)
        {
            Logging.Logger.Default().Warn("[CloseConnectionSafeAsync] Argument null");
            return;
        }

        try
        { await connection.CloseConnectionAsync().ConfigureAwait(false); }
        catch (Exception e)
        { Logging.Logger.Default().Error($"An error occurred while trying to close the connection", e); }
    }

    /// <summary>
    /// Produces a logger named after the controller and the connection string, joined by "|", for
    /// example "SPS4000|" followed by that string.
    /// </summary>
    private static log4net.ILog CreateLogger(ConnectArguments arguments)
    {
        var controllerName = arguments.ControllerType switch
        {
            BoilerControllerType.LTC3200 => "LTC3200",
            BoilerControllerType.SPS4000 => "SPS4000",
            BoilerControllerType.LTC5000 => "LTC5000",
            BoilerControllerType.DEVSTUB => "DEVSTUB",
            _ => arguments.ControllerType.ToString(),
        };

        var connString = arguments.ToConnectionString();
        return Logging.Logger.UseCase($"{controllerName}|{connString}", false);
    }
}
