using System;
using System.Security.Cryptography.X509Certificates;
using GalaSoft.MvvmLight.Ioc;

namespace Facility.Db.Client.Api;

/// <summary>
/// The credentials of a connection's login licence. The app registers its implementation in
/// <see cref="SimpleIoc.Default"/>; without one no request carries a client certificate.
/// </summary>
public interface IFdbLicenseCredentials
{
    /// <summary>A new certificate with its private key, or null when the licence has none.</summary>
    X509Certificate2? GetClientCertificateForLoginLicense(string id);

    /// <summary>The licence user as the mail endpoints expect it, or null.</summary>
    LegacyClientInfo? GetLegacyClientInfoForLoginLicense(string id);

    /// <summary>The address the service mails its answers to, or null.</summary>
    string? GetLegacyResponseEmailAddress(string id);
}

/// <summary>
/// Creates <see cref="FdbApiClient"/>s for <see cref="Backend"/> and reads the licence credentials of a connection.
/// </summary>
public static class FdbApiClientFactory
{
    /// <summary>
    /// The backend all clients use: <see cref="FdbBackend.Default"/>, or the base URL in the environment variable
    /// FDB_API_BASE_URL when it is set (to run against a local stand-in).
    /// </summary>
    public static FdbBackend Backend { get; set; } = Environment.GetEnvironmentVariable("FDB_API_BASE_URL") is { Length: > 0 } url
        ? new FdbBackend("CUSTOM", url)
        : FdbBackend.Default;

    public static X509Certificate2? GetClientAuthWithLicense(string connectionId, out LegacyClientInfo? legacyClientInfo)
    {
        IFdbLicenseCredentials? credentials = GetCredentials();
        legacyClientInfo = credentials?.GetLegacyClientInfoForLoginLicense(connectionId);
        return credentials?.GetClientCertificateForLoginLicense(connectionId);
    }

    public static string? GetLegacyResponseEmailAddress(string connectionId)
    {
        return GetCredentials()?.GetLegacyResponseEmailAddress(connectionId);
    }

    /// <summary>
    /// A client for <see cref="Backend"/>; the caller keeps ownership of the certificate.
    /// </summary>
    internal static IFdbApiClient CreateFdbApiClient(X509Certificate2 clientCertificate, LegacyClientInfo legacyClientInfo)
    {
        return new FdbApiClient(clientCertificate, Backend, false, legacyClientInfo);
    }

    private static IFdbLicenseCredentials? GetCredentials()
    {
        return SimpleIoc.Default.IsRegistered<IFdbLicenseCredentials>() ? SimpleIoc.Default.GetInstance<IFdbLicenseCredentials>() : null;
    }
}

/// <summary>
/// Maps a file extension to its <see cref="ContentType"/>.
/// </summary>
public static class ContentTypeExtensions
{
    /// <exception cref="NotSupportedException">No content type has this extension.</exception>
    public static ContentType FromFileExtension(this string extension)
    {
        return extension?.ToLowerInvariant() switch
        {
            ".ibnz" => ContentType.IbnZipArchive,
            _ => throw new NotSupportedException($"No content type for the file extension '{extension}'."),
        };
    }
}
