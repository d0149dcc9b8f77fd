namespace Facility.Db.Client.Api;

/// <summary>
/// OAuth2 client-credentials of the obsolete backends.
/// </summary>
public record FdbAuthentication(string ClientId, string ClientSecret, string TenantId, string Scope);
