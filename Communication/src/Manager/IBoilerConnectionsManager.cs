using Communication.Common.Client;
using Communication.Connection;

namespace Communication.Manager;

/// <summary>
/// Opens, lists and closes the boiler connections of the application, one per controller.
/// </summary>
public interface IBoilerConnectionsManager : IAsyncDisposable
{
    /// <summary>Raised after a connection was added to or removed from <see cref="AvailableConnections"/>.</summary>
    event Action? AvailableConnectionsChanged;

    /// <summary>Snapshot of the open connections by connection id.</summary>
    IReadOnlyDictionary<string, IBoilerConnection> AvailableConnections { get; }

    /// <summary>
    /// Connects to the controller the arguments name, loads its language file into the handler and
    /// lists the connection; the connection is null unless the result code is Success.
    /// </summary>
    Task<(ConnectResultCode ResultCode, IBoilerConnection? Connection)> OpenConnectionAsync(
        ConnectArguments arguments,
        ILanguageFileHandler languageFileHandler,
        CancellationToken cancellationToken,
        EventHandler<ConnectProgressEventArgs>? progressEventHandler);

    /// <summary>The open connection with this id, or null.</summary>
    IBoilerConnection? GetConnection(string connectionId);

    /// <summary>
    /// Removes the connection from the list, then closes and disposes it; false when the id is not
    /// listed.
    /// </summary>
    Task<bool> CloseConnectionAsync(string connectionId, bool doBlockingConnectionDisposal);
}
