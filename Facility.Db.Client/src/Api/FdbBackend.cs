using System;

namespace Facility.Db.Client.Api;

/// <summary>
/// Represents a backend environment that holds a <see cref="Name"/> and a <see cref="BaseUrl"/>.
/// </summary>
/// <param name="Name">A name for the backend.</param>
/// <param name="BaseUrl">A base URL for the backend.</param>
public record struct FdbBackend(string Name, string BaseUrl)
{
    /// <summary>
    /// The default backend (currently <see cref="Production"/>).
    /// </summary>
    public static FdbBackend Default => Production;

    /// <summary>
    /// The new production environment.
    /// </summary>
    public static FdbBackend Production => new("PRODUCTION", "https://fdb-api-v2.example");

    /// <summary>
    /// The staging environment.
    /// </summary>
    public static FdbBackend Staging => new("STAGING", "https://fdb-api-v2-staging.example");

    /// <summary>
    /// The default (obsolete) backend, which uses the obsolete authentication and will be removed in the future.
    /// </summary>
    [Obsolete("This backend uses the obsolete authentication and will be removed in the future.")]
    public static FdbBackend DefaultObsolete => ProductionObsolete;

    /// <summary>
    /// The (obsolete) production environment, which uses the obsolete authentication and will be removed in the future.
    /// </summary>
    [Obsolete("This backend uses the obsolete authentication and will be removed in the future.")]
    public static FdbBackend ProductionObsolete => new("PRODUCTION OBSOLETE", "https://fdb-api.example");

    /// <summary>
    /// The (obsolete) staging environment, which uses the obsolete authentication and will be removed in the future.
    /// </summary>
    [Obsolete("This backend uses the obsolete authentication and will be removed in the future.")]
    public static FdbBackend StagingObsolete => new("STAGING OBSOLETE", "https://fdb-api-staging.example");
}
