using System.Threading;
using System.Threading.Tasks;

namespace Facility.Db.Client.Api;

public interface IFdbApi
{
    /// <summary>
    /// Gets the versions of the API and other assemblies.
    /// </summary>
    /// <param name="cancellation">The <see cref="CancellationToken"/> to cancel the operation.</param>
    Task<FdbApiAssemblyVersionsResponse> GetVersionsAsync(CancellationToken cancellation = default);

    /// <summary>
    /// Checks whether a content (facility or record) with the specified customer and facility ID or content ID already exists.
    /// </summary>
    /// <param name="facilityId">The customer and facility ID as showed in the SCOL.</param>
    /// <param name="contentType">The <see cref="ContentType"/>.</param>
    /// <param name="contentId">The unique content ID (e.g. filename or SHA3 checksum).</param>
    /// <param name="cancellation">The <see cref="CancellationToken"/> to cancel the operation.</param>
    /// <returns><see cref="FdbApiExistsResponseV2" /> if a content exists; otherwise <see cref="FdbApiResponse"/> or <see cref="FdbApiNotExistsResponse"/>.</returns>
    Task<FdbApiExistsResponse> GetContentExistsAsync(string facilityId, ContentType contentType, string contentId, CancellationToken cancellation = default);

    /// <summary>
    /// Puts a content with the specified content type. The content type is sent in the header; the file name is irrelevant.
    /// </summary>
    /// <param name="filePath">The absolute path to the file.</param>
    /// <param name="contentType">The <see cref="ContentType"/>.</param>
    /// <param name="checkForDuplicates">Whether to check for duplicates, i.e. whether PUT should fail if the content already exists.</param>
    /// <param name="cancellation">The <see cref="CancellationToken"/> to cancel the operation.</param>
    /// <returns><see cref="FdbApiUploadResponse" /> upon success; otherwise <see cref="FdbApiResponse"/> or <see cref="FdbApiNotExistsResponse"/>.</returns>
    Task<FdbApiUploadResponse> PutContentAsync(string filePath, ContentType contentType, bool checkForDuplicates, CancellationToken cancellation = default);

    /// <summary>
    /// Puts a content with the specified content type that is not saved locally. The content type is sent in the header; the filename in the <see cref="MetaData"/>.
    /// </summary>
    /// <param name="filePath">The absolute path to a file where the content could be stored temporarily.</param>
    /// <param name="content">The content in the file.</param>
    /// <param name="metaData">The <see cref="MetaData"/> containing file name and other information.</param>
    /// <param name="contentType">The <see cref="ContentType"/>.</param>
    /// <param name="checkForDuplicates">Whether to check for duplicates, i.e. whether PUT should fail if the content already exists.</param>
    /// <param name="cancellation">The <see cref="CancellationToken"/> to cancel the operation.</param>
    /// <returns><see cref="FdbApiUploadResponse" /> upon success; otherwise <see cref="FdbApiResponse"/> or <see cref="FdbApiNotExistsResponse"/>.</returns>
    Task<FdbApiUploadResponse> PutContentAsync(string filePath, byte[] content, MetaData metaData, ContentType contentType, bool checkForDuplicates, CancellationToken cancellation = default);

    /// <summary>
    /// Puts legacy error logs (collected by the obsolete log collector service).
    /// </summary>
    /// <param name="filePath">Path to an existing error logs file.</param>
    /// <param name="cancellation">The <see cref="CancellationToken"/> to cancel the operation.</param>
    Task<FdbApiUploadResponse> PutLegacyErrorLogsAsync(string filePath, CancellationToken cancellation = default);

    /// <summary>
    /// Puts legacy error logs (collected by the obsolete log collector service) that are not saved locally.
    /// </summary>
    /// <param name="filename">The file name of the error logs.</param>
    /// <param name="content">The content (usually a zip archive).</param>
    /// <param name="cancellation">The <see cref="CancellationToken"/> to cancel the operation.</param>
    Task<FdbApiUploadResponse> PutLegacyErrorLogsAsync(string filename, byte[] content, CancellationToken cancellation = default);

    /// <summary>
    /// Puts a legacy IBN.
    /// </summary>
    /// <param name="filePath">Path to an existing IBN file.</param>
    /// <param name="cancellation">The <see cref="CancellationToken"/> to cancel the operation.</param>
    Task<FdbApiUploadResponse> PutLegacyIbnAsync(string filePath, CancellationToken cancellation = default);

    /// <summary>
    /// Puts a legacy IBN that is not saved locally.
    /// </summary>
    /// <param name="filename">The file name of the IBN.</param>
    /// <param name="content">The content (usually a zip archive).</param>
    /// <param name="cancellation">The <see cref="CancellationToken"/> to cancel the operation.</param>
    Task<FdbApiUploadResponse> PutLegacyIbnAsync(string filename, byte[] content, CancellationToken cancellation = default);

    /// <summary>
    /// Requests the last created IBN of a customer.
    /// </summary>
    /// <param name="customerId">The customer ID as showed in the SCOL.</param>
    /// <param name="facilityId">The optional facility ID as showed in the SCOL.</param>
    /// <param name="cancellation">CancellationToken to cancel the operation.</param>
    Task<FdbApiResponse> RequestLastLegacyIbnAsync(string customerId, string? facilityId = null, CancellationToken cancellation = default);
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.1.0 (NJsonSchema v11.5.1.0 (Newtonsoft.Json v13.0.0.0))")]
public enum ContentTypeEnum
{
    _0 = 0,

    _1 = 1,

    _2 = 2,
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.1.0 (NJsonSchema v11.5.1.0 (Newtonsoft.Json v13.0.0.0))")]
public enum IssuerType
{
    _0 = 0,

    _1 = 1,

    _2 = 2,

    _3 = 3,
}

/// <summary>
/// Type of a content.
/// </summary>
public enum ContentType
{
    IbnZipArchive,

    RecordData,

    LogData,
}

/// <summary>
/// The status of a request.
/// </summary>
public enum UploadResultCode
{
    /// <summary>
    /// No result available yet.
    /// </summary>
    Pending,

    /// <summary>
    /// General error.
    /// </summary>
    Error,

    /// <summary>
    /// The file was successfully uploaded.
    /// </summary>
    Success,

    /// <summary>
    /// The file (a record) already exists at the server.
    /// </summary>
    AlreadyExists,

    /// <summary>
    /// The file could not be validated with the file's signature.
    /// </summary>
    InvalidSignature,

    /// <summary>
    /// The server does not support the file (content).
    /// </summary>
    UnsupportedType,

    /// <summary>
    /// The file is invalid.
    /// </summary>
    InvalidFile,
}
