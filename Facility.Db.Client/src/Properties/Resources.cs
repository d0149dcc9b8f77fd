namespace Facility.Db.Client.Properties;

/// <summary>
/// Credentials of the obsolete OAuth2 backends. The ids are not part of the sources and stay placeholders. The client
/// secrets are not built into the assembly: they are read when used from the environment variables
/// FDB_CLIENT_SECRET_PRODUCTION and FDB_CLIENT_SECRET_STAGING (empty when not set).
/// </summary>
internal static class Resources
{
    internal const string ClientIdProduction = "CLIENT_ID_PRODUCTION_PLACEHOLDER";
    internal static string ClientSecProd => Environment.GetEnvironmentVariable("FDB_CLIENT_SECRET_PRODUCTION") ?? string.Empty;
    internal const string TenantId = "TENANT_ID_PLACEHOLDER";
    internal const string ClientIdStaging = "CLIENT_ID_STAGING_PLACEHOLDER";
    internal static string ClientSecStaging => Environment.GetEnvironmentVariable("FDB_CLIENT_SECRET_STAGING") ?? string.Empty;
}
