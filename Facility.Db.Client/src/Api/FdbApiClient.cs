using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using Common.Exceptions;
using Common.Util;
using Facility.Db.Client.Util;

namespace Facility.Db.Client.Api;

/// <summary>
/// Client for the FDB API.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("NSwag", "14.6.1.0 (NJsonSchema v11.5.1.0 (Newtonsoft.Json v13.0.0.0))")]
internal partial class FdbApiClient : IFdbApiClient, IFdbApi, IDisposable
{
    private readonly log4net.ILog _logger = Logging.Logger.Default();

    private readonly FdbBackend _backend;

    private System.Security.Cryptography.X509Certificates.X509Certificate2? _clientCertificate;
    private readonly bool _useClientCertificate;
    private readonly bool _disposeClientCertificate;

    private string? _bearerToken;
    private readonly LegacyClientInfo? _legacyClientInfo;

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="FdbApiClient"/> class that uses a client certificate.
    /// </summary>
    /// <param name="clientCertificate">The client certificate to use for authentication.</param>
    /// <param name="disposeClientCertificate">Whether to dispose the client certificate.</param>
    public FdbApiClient(
        System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate,
        bool disposeClientCertificate = false)
        : this(clientCertificate, FdbBackend.Default, disposeClientCertificate)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FdbApiClient"/> class that uses a client certificate.
    /// </summary>
    /// <param name="clientCertificate">The client certificate to use for authentication.</param>
    /// <param name="backend">The backend to use in this particular client.</param>
    /// <param name="disposeClientCertificate">Whether to dispose the client certificate.</param>
    /// <param name="legacyClientInfo">The client information the mail endpoints send along.</param>
    public FdbApiClient(
        System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate,
        FdbBackend backend,
        bool disposeClientCertificate = false, LegacyClientInfo? legacyClientInfo = null) : this(backend.BaseUrl, CreateHttpClient(clientCertificate))
    {
        ArgumentNullException.ThrowIfNull(clientCertificate);

        _legacyClientInfo = legacyClientInfo;
        _clientCertificate = clientCertificate;
        _useClientCertificate = true;
        _disposeClientCertificate = disposeClientCertificate;
        _backend = backend;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FdbApiClient"/> class that uses a client information.
    /// </summary>
    /// <param name="clientInfo">The client information used for authentication.</param>
    [Obsolete("Will be removed in the future.")]
    public FdbApiClient(LegacyClientInfo clientInfo) : this(clientInfo, FdbBackend.DefaultObsolete)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FdbApiClient"/> class that uses a client information.
    /// </summary>
    /// <param name="clientInfo">The client information used for authentication.</param>
    /// <param name="backend">The backend to use in this particular client.</param>
    [Obsolete("Will be removed in the future.")]
    public FdbApiClient(LegacyClientInfo clientInfo, FdbBackend backend) : this(backend.BaseUrl, CreateHttpClient(null))
    {
        ArgumentNullException.ThrowIfNull(clientInfo);

        _legacyClientInfo = clientInfo;
        _useClientCertificate = false;
        _backend = backend;
    }

    #endregion Constructors

    /// <inheritdoc />
    public Task AuthenticateAsync(CancellationToken cancellation)
    {
        if (_backend == FdbBackend.ProductionObsolete)
        {
            var auth = new FdbAuthentication(
                Properties.Resources.ClientIdProduction,
                Properties.Resources.ClientSecProd,
                Properties.Resources.TenantId,
                Properties.Resources.ClientIdProduction + "/.default");

            return AuthenticateAsync(auth, cancellation);
        }

        if (_backend == FdbBackend.StagingObsolete)
        {
            var auth = new FdbAuthentication(
                Properties.Resources.ClientIdStaging,
                Properties.Resources.ClientSecStaging,
                Properties.Resources.TenantId,
                Properties.Resources.ClientIdStaging + "/.default");

            return AuthenticateAsync(auth, cancellation);
        }

        if (_useClientCertificate)
        {
            // No authentication needed for client certificate authentication
            return Task.CompletedTask;
        }

        throw new NotSupportedException(
            $"Unknown backend '{_backend.Name}'. Please provide the authentication details for this backend!");
    }

    /// <inheritdoc />
    public async Task AuthenticateAsync(FdbAuthentication authentication, CancellationToken cancellation)
    {
        try
        {
            string? bearerToken = await GetBearerTokenAsync(authentication, cancellation).ConfigureAwait(false);
            _bearerToken = bearerToken;

            if (string.IsNullOrEmpty(_bearerToken))
            {
                throw new FdbApiException("Received an empty bearer token!", 200, null, null, null);
            }
        }
        catch (Exception ex)
        {
            _logger?.Error("Failed to authenticate on the FDB API: " + ex.Message);
            _bearerToken = null;
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<FdbApiAssemblyVersionsResponse> GetVersionsAsync(CancellationToken cancellation)
    {
        try
        {
            AssemblyVersionsContent result = await VersionAsync(cancellation).ConfigureAwait(false);
            return new FdbApiAssemblyVersionsResponse(result);
        }
        catch (FdbApiException apiException)
        {
            return new FdbApiAssemblyVersionsResponse(apiException);
        }
    }

    /// <inheritdoc />
    public async Task<FdbApiExistsResponse> GetContentExistsAsync(
        string facilityId,
        ContentType contentType,
        string contentId,
        CancellationToken cancellation = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(facilityId);
        ArgumentException.ThrowIfNullOrEmpty(contentId);

        ContentTypeEnum typeEnum = contentType switch
        {
            ContentType.IbnZipArchive => ContentTypeEnum._0,
            ContentType.RecordData => ContentTypeEnum._1,
            ContentType.LogData => ContentTypeEnum._2,
            _ => throw new ArgumentOutOfRangeException(nameof(contentType), $"Unsupported content type: {contentType}")
        };

        try
        {
            bool exists = await ContentExistsAsync(facilityId, typeEnum, contentId, "1", cancellation)
                .ConfigureAwait(false);
            return new FdbApiExistsResponse(exists);
        }
        catch (FdbApiException apiException)
        {
            return new FdbApiExistsResponse(apiException);
        }
    }

    /// <inheritdoc />
    public async Task<FdbApiUploadResponse> PutContentAsync(
        string filePath,
        ContentType contentType,
        bool checkForDuplicates,
        CancellationToken cancellation = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        ThrowIfNotSupported(contentType);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"The file '{filePath}' does not exist.", filePath);
        }

        FileInfo fileInfo = new(filePath);
        FileSizeLimitExceededException.ThrowIfExceedsLimit(fileInfo.Length, 52428800L, filePath);

        byte[] fileBytes = await File.ReadAllBytesAsync(filePath, cancellation).ConfigureAwait(false);
        Guid contentId = ContentUuidGenerator.CreateContentUuid(fileBytes);
        string contentIdString = contentId.ToString();

        await using MemoryStream ms = new(fileBytes, writable: false);

        MetaData? metaData;

        try
        {
            metaData = IbnzMetadataUtil.ExtractMetaDataFromIbnz(ms, contentIdString, fileInfo);
            _ = metaData?.FacilityInfo?.FacilityId;
        }
        catch (Exception ex)
        {
            _logger.Warn("[FdbApiClient.PutContentAsync] Failed to extract meta-data.", ex);
            return new FdbApiUploadResponse(
                default(System.Net.HttpStatusCode),
                UploadResultCode.InvalidFile,
                "Failed to extract the meta-data.",
                ex);
        }

        return await PutContentAsync(filePath, fileBytes, metaData!, contentType, checkForDuplicates, cancellation);
    }

    /// <inheritdoc />
    public async Task<FdbApiUploadResponse> PutContentAsync(
        string filePath,
        byte[] content,
        MetaData metaData,
        ContentType contentType,
        bool checkForDuplicates,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(metaData);
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        ArgumentNullException.ThrowIfNull(content);

        ThrowIfNotSupported(contentType);
        FileSizeLimitExceededException.ThrowIfExceedsLimit(content.Length, 52428800L, filePath);

        string? facilityId = metaData.FacilityInfo?.FacilityId;
        if (string.IsNullOrEmpty(facilityId))
        {
            throw new System.Data.DataException(
                "The facility ID is missing in the meta-data of the file '" + filePath +
                "'. Please ensure that the file contains valid meta-data.");
        }

        string contentId = metaData.ContentId;

        if (checkForDuplicates)
        {
            FdbApiExistsResponse exists =
                await GetContentExistsAsync(facilityId, contentType, contentId, cancellation).ConfigureAwait(false);
            if (!exists.IsSuccess)
            {
                return new FdbApiUploadResponse(exists.StatusCode, exists.Message, exists.Exception);
            }

            if (exists.Exists)
            {
                _logger.Warn(
                    $"Content with ID '{contentId}' already exists in the facility database for facility ID " +
                    $"'{facilityId}' and content type '{contentType}'.");
                return new FdbApiUploadResponse(UploadResultCode.AlreadyExists);
            }
        }

        string encodedContent = Convert.ToBase64String(content);
        BodyContent body = new(encodedContent, metaData);

        try
        {
            await ContentAsync("1", body, cancellation);
        }
        catch (FdbApiException fdbApiException)
        {
            if (fdbApiException.StatusCode == 409)
            {
                _logger.Warn(
                    $"Conflict for content with ID '{contentId}' in the facility database for facility ID " +
                    $"'{facilityId}' and content type '{contentType}'.");
                return new FdbApiUploadResponse(
                    (System.Net.HttpStatusCode)fdbApiException.StatusCode, UploadResultCode.AlreadyExists,
                    null, fdbApiException);
            }

            if (fdbApiException.StatusCode == 406)
            {
                _logger.Warn(
                    $"Invalid signature for content with ID '{contentId}' in the facility database for facility ID " +
                    $"'{facilityId}' and content type '{contentType}'.");
                return new FdbApiUploadResponse(
                    (System.Net.HttpStatusCode)fdbApiException.StatusCode, UploadResultCode.InvalidSignature,
                    null, fdbApiException);
            }

            if (fdbApiException.StatusCode == 415)
            {
                _logger.Warn(
                    $"Unsupported media type for content with ID '{contentId}' in the facility database " +
                    $"for facility ID '{facilityId}' and content type '{contentType}'.");
                return new FdbApiUploadResponse(
                    (System.Net.HttpStatusCode)fdbApiException.StatusCode, UploadResultCode.UnsupportedType,
                    null, fdbApiException);
            }

            _logger.Error(
                $"Upload failed for content with ID '{contentId}' in the facility database for facility ID " +
                $"'{facilityId}' and content type '{contentType}': {fdbApiException.Message}");
            return new FdbApiUploadResponse(fdbApiException);
        }

        _logger.Info(
            $"[{nameof(FdbApiClient)}.{nameof(PutContentAsync)}] " +
            $"Upload successful content with ID '{contentId}' with facility ID '{facilityId}' " +
            $"and content type '{contentType}'.");
        return new FdbApiUploadResponse(UploadResultCode.Success);
    }

    /// <inheritdoc />
    public async Task<FdbApiUploadResponse> PutLegacyErrorLogsAsync(
        string filePath,
        CancellationToken cancellation = default)
    {
        byte[] content = await ReadFileBytesAsync(filePath, cancellation).ConfigureAwait(false);
        string filename = Path.GetFileName(filePath);

        return await PutLegacyErrorLogsAsync(filename, content, cancellation).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<FdbApiUploadResponse> PutLegacyErrorLogsAsync(
        string filename, byte[] content,
        CancellationToken cancellation = default)
    {
        AttachmentBodyContent body = BuildLegacyAttachment(filename, content, _legacyClientInfo!);

        try
        {
            await LogsAsync("1", body, cancellation);
        }
        catch (FdbApiException fdbApiException)
        {
            if (HandleCommonFdbUploadErrors(fdbApiException, out FdbApiUploadResponse? response))
            {
                return response;
            }

            _logger.Error($"Upload failed for legacy error logs '{filename}': {fdbApiException.Message}");
            return new FdbApiUploadResponse(fdbApiException);
        }

        return new FdbApiUploadResponse(UploadResultCode.Success);
    }

    /// <inheritdoc />
    public async Task<FdbApiUploadResponse> PutLegacyIbnAsync(
        string filePath,
        CancellationToken cancellation = default)
    {
        byte[] content = await ReadFileBytesAsync(filePath, cancellation).ConfigureAwait(false);
        string filename = Path.GetFileName(filePath);

        return await PutLegacyIbnAsync(filename, content, cancellation).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<FdbApiUploadResponse> PutLegacyIbnAsync(
        string filename, byte[] content,
        CancellationToken cancellation = default)
    {
        AttachmentBodyContent body = BuildLegacyAttachment(filename, content, _legacyClientInfo!);

        try
        {
            await IbnAsync("1", body, cancellation);
        }
        catch (FdbApiException fdbApiException)
        {
            if (HandleCommonFdbUploadErrors(fdbApiException, out FdbApiUploadResponse? response))
            {
                return response;
            }

            _logger.Error($"Upload failed for legacy IBN '{filename}': {fdbApiException.Message}");
            return new FdbApiUploadResponse(fdbApiException);
        }

        return new FdbApiUploadResponse(UploadResultCode.Success);
    }

    /// <inheritdoc />
    public async Task<FdbApiResponse> RequestLastLegacyIbnAsync(
        string customerId, string? facilityId = null,
        CancellationToken cancellation = default)
    {
        if (string.IsNullOrWhiteSpace(customerId))
        {
            throw new ArgumentNullException(nameof(customerId), "customerId cannot be null or empty!");
        }

        try
        {
            await IbnRequestAsync(customerId, facilityId, "1", _legacyClientInfo!, cancellation);
            return new FdbApiResponse(System.Net.HttpStatusCode.OK, null, null);
        }
        catch (FdbApiException fdbApiException)
        {
            if (HandleCommonFdbUploadErrors(fdbApiException, out FdbApiUploadResponse? response))
            {
                return response;
            }

            _logger.Error(
                $"Failed to request last IBN (customer:{customerId}, facility: {facilityId}): " +
                $"{fdbApiException.Message}");
            return new FdbApiResponse(fdbApiException);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _httpClient?.SafeDispose();
        _httpClient = null!;

        if (_disposeClientCertificate)
        {
            _clientCertificate?.SafeDispose();
        }

        _clientCertificate = null!;
    }

    private static void ThrowIfNotSupported(ContentType contentType)
    {
        if (contentType != ContentType.IbnZipArchive)
        {
            throw new NotSupportedException(
                $"The content type '{contentType}' is not supported for uploading. " +
                $"Only {ContentType.IbnZipArchive} is currently supported.");
        }
    }

    [Obsolete("This backend uses the obsolete authentication and will be removed in the future.")]
    private static async Task<string?> GetBearerTokenAsync(FdbAuthentication authentication, CancellationToken cancellation)
    {
        using HttpClient httpClient = new();
        string url = $"https://login.microsoftonline.com/{authentication.TenantId}/oauth2/v2.0/token";

        Dictionary<string, string> tokenRequestContent = new()
        {
            { "grant_type", "client_credentials" },
            { "client_id", authentication.ClientId },
            { "client_secret", authentication.ClientSecret },
            { "scope", authentication.Scope }
        };

        using FormUrlEncodedContent content = new(tokenRequestContent);
        using HttpResponseMessage response = await httpClient.PostAsync(url, content, cancellation)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        using JsonDocument jsonDoc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation)
            .ConfigureAwait(false));

        if (jsonDoc.RootElement.TryGetProperty("access_token", out JsonElement accessTokenElement))
        {
            return accessTokenElement.GetString();
        }

        throw new InvalidOperationException("Access token not found in response.");
    }

    private static HttpClient CreateHttpClient(System.Security.Cryptography.X509Certificates.X509Certificate2? clientCertificate)
    {
        HttpClient httpClient = clientCertificate != null
            ? new HttpClient(new HttpClientHandler
            {
                ClientCertificates = { clientCertificate },
                ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual
            }, true)
            : new HttpClient();

        httpClient.Timeout = IFdbApiClient.DefaultTimeout;
        return httpClient;
    }

    private void PrepareRequest(HttpRequestMessage request)
    {
        string? bearerToken = _bearerToken;

        if (!_useClientCertificate && !string.IsNullOrEmpty(bearerToken))
        {
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
        }
    }

    private static Task<byte[]> ReadFileBytesAsync(string filePath, CancellationToken cancellation)
    {
        FileInfo fileInfo = new(filePath);
        if (!fileInfo.Exists)
        {
            throw new FileNotFoundException("File not found for upload!", nameof(filePath));
        }

        FileSizeLimitExceededException.ThrowIfExceedsLimit(fileInfo.Length, 52428800L, filePath);
        return File.ReadAllBytesAsync(filePath, cancellation);
    }

    private static AttachmentBodyContent BuildLegacyAttachment(string filename, byte[] content, LegacyClientInfo clientInfo)
    {
        if (string.IsNullOrWhiteSpace(filename))
        {
            throw new ArgumentNullException(nameof(filename), "filename cannot be null or empty!");
        }

        if (content is not {Length: > 0})
        {
            throw new ArgumentNullException(nameof(content), "content cannot be null or empty!");
        }

        FileSizeLimitExceededException.ThrowIfExceedsLimit(content.LongLength, 52428800L, filename);

        // Ensure we only have the filename for the client
        filename = Path.GetFileName(filename).Trim();

        string encodedContent = Convert.ToBase64String(content);
        return new AttachmentBodyContent(encodedContent, filename, clientInfo);
    }

    private bool HandleCommonFdbUploadErrors(
        FdbApiException ex, out FdbApiUploadResponse? response)
    {
        if (ex.StatusCode == 449)
        {
            _logger.Error("Request failed due to missing legacy client information! " +
                          $"Message={ex.Message}");
            response = new FdbApiUploadResponse(
                (System.Net.HttpStatusCode)ex.StatusCode, UploadResultCode.Error,
                "Request failed due to missing legacy client information!", ex);
            return true;
        }

        if (ex.StatusCode == 550)
        {
            _logger.Error("The internal mail forwarding in the FDB API has failed! " +
                          $"Message={ex.Message}");
            response = new FdbApiUploadResponse(
                (System.Net.HttpStatusCode)ex.StatusCode, UploadResultCode.Error,
                "The internal mail forwarding in the FDB API has failed!", ex);
            return true;
        }

        response = null;
        return false;
    }

    /// <summary>
    /// Converts the object to a string.
    /// </summary>
    public override string ToString()
    {
        return $"{nameof(FdbApiClient)} - {_backend.Name} ({_backend.BaseUrl})";
    }
}
