namespace Communication.Connection;

/// <summary>
/// The close step only the connections manager may run: stops the connection's requests and
/// closes its client, before the connection is disposed.
/// </summary>
internal interface IBoilerConnectionInternal
{
    Task CloseConnectionAsync();
}
