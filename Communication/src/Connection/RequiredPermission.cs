using Communication.Common.Api.Requests;

namespace Communication.Connection;

/// <summary>
/// Lowest user permission a connection requires for guarded actions.
/// </summary>
public static class RequiredPermission
{
    /// <summary>Switching forcing on needs an expert (engineer) login.</summary>
    public const Permission FORCING_ACTIVATE = Permission.Expert;
}
