namespace Facility.Db.Client.Properties;

/// <summary>
/// Credentials of the obsolete OAuth2 backends. The values are not part of the sources and stay placeholders.
/// </summary>
internal static class Resources
{
    internal const string ClientIdProduction = "CLIENT_ID_PRODUCTION_PLACEHOLDER";
    internal const string ClientSecProd = "CLIENT_SECRET_PRODUCTION_PLACEHOLDER";
    internal const string TenantId = "TENANT_ID_PLACEHOLDER";
    internal const string ClientIdStaging = "CLIENT_ID_STAGING_PLACEHOLDER";
    internal const string ClientSecStaging = "CLIENT_SECRET_STAGING_PLACEHOLDER";
}
