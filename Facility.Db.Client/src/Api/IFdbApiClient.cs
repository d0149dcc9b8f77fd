using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Facility.Db.Client.Api;

/// <summary>
/// An interface for communication with the facility database API.
/// </summary>
public interface IFdbApiClient : IFdbApi, IDisposable
{
    /// <summary>
    /// The default timeout for an operation is 30 seconds.
    /// </summary>
    public static TimeSpan DefaultTimeout => TimeSpan.FromSeconds(30);

    /// <summary>
    /// API version sent in the header. Subject to change at any time.
    /// </summary>
    public const string API_VERSION = "1";

    /// <summary>
    /// Maximum file size in bytes.
    /// </summary>
    public const long MAX_FILE_SIZE = 52_428_800; // 50 MiB

    /// <summary>
    /// Returned when obsolete information (<see cref="LegacyClientInfo"/>) is missing from the request.
    /// </summary>
    [Obsolete("This status code is only required for obsolete authentication methods. This will be removed in the future.")]
    public const int HTTP_STATUS_449_LEGACY_INFO_MISSING = 449;

    /// <summary>
    /// Returned when the signature of the passed file content could not be validated.
    /// </summary>
    public const int HTTP_STATUS_406_INVALID_SIGNATURE = 406;

    /// <summary>
    /// Returned when the <see cref="ContentType"/> is not supported at the server.
    /// </summary>
    public const int HTTP_STATUS_415_UNSUPPORTED_MEDIA_TYPE = 415;

    /// <summary>
    /// Returned when the server could not forward the content by mail due to internal errors.
    /// </summary>
    public const int HTTP_STATUS_550_INTERNAL_MAIL_FORWARD_ERROR = 550;

    /// <summary>
    /// Asynchronously authenticates the client using the client certificate.
    /// </summary>
    /// <param name="cancellation">The <see cref="CancellationToken"/> to cancel the operation.</param>
    [Obsolete("This method is only required for obsolete authentication methods. It is safe to call it with client certificate authentication. This will be removed in the future.")]
    Task AuthenticateAsync(CancellationToken cancellation = default);

    /// <summary>
    /// Available only for obsolete authentication methods.
    /// </summary>
    [Obsolete("This method is only required for obsolete authentication methods. It is safe to call it with client certificate authentication. Those will be removed in the future.")]
    Task AuthenticateAsync(FdbAuthentication authentication, CancellationToken cancellation = default);
}
