using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using Communication.Common.Values;

namespace Communication.Connection;

/// <summary>
/// Snapshot of the changing state of one connection: user, permission, status values, link and forcing.
/// </summary>
public sealed class StatusInfo
{
    public User CurrentUser { get; init; }

    public Permission CurrentPermission { get; init; }

    public IValueDescriptor BoilerPlantStatusValue { get; init; }

    public IValueDescriptor BoilerStatusValue { get; init; }

    public ConnectionStatus CurrentConnectionStatus { get; init; }

    public bool IsForcingEnabled { get; init; }
}
