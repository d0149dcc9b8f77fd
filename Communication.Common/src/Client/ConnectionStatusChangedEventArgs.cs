/*
 * Carries a connection status change with a health value and an optional connection ID, and
 * formats them for logging.
 */
using System;

namespace Communication.Common.Client;

public class ConnectionStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Leaves ConnectionId null; code in the same assembly can set it later through the internal
    /// setter.
    /// </summary>
    public ConnectionStatusChangedEventArgs(ConnectionStatus status, double health)
    {
        Status = status;
        Health = health;
    }

    public ConnectionStatusChangedEventArgs(ConnectionStatus status, double health, string connectionId)
    {
        Status = status;
        Health = health;
        ConnectionId = connectionId;
    }

    public ConnectionStatus Status { get; }
    public double Health { get; }
    public string? ConnectionId { get; internal set; }

    public override string ToString()
    {
        return $"{{{nameof(ConnectionStatusChangedEventArgs)}: Status={Status}, Health={Health}, Id={ConnectionId}}}";
    }
}
