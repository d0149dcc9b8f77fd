/*
 * Turns calls of the database API into serialized requests on a request queue, then waits for the
 * queue to report the matching result. Each public action builds a request with CreateRequest,
 * adds JSON parameters and a display message, and passes it to EnqueueRequestAsync. That method
 * ends the wait on whichever comes first: the queue's processed event for the same request id, the
 * caller's cancellation (which also dequeues the request), the instance-wide abandon token set by
 * AbandonRequests, or a failed connectivity check while the queue reports no internet.
 * GetVersionsAsync and GetContentExistsAsync throw NotSupportedException.
 */
using ZENROVEX.MVVM.Command;
using Communication.Common.Data.Text;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Common.Util;
using Logging;

#nullable enable

namespace Facility.Db.Client.Queue;

public class RequestQueueHelper : Api.IFdbApi, IDisposable
{
    #region Fields

    /// <summary>
    /// Resolved from the default SimpleIoc container when the object is created;
    /// EnqueueRequestAsync subscribes to and enqueues on this instance.
    /// </summary>
    private readonly IRequestQueue _requestQueue = GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.GetInstance<IRequestQueue>();
    /// <summary>
    /// Used by CreateRequest to get the client certificate and legacy client info for every
    /// request.
    /// </summary>
    private readonly string _connectionId;

    private readonly CancellationTokenSource _abandonCts = new();
    /// <summary>
    /// Cached at construction because reading Token from a disposed source throws
    /// ObjectDisposedException, while the cached token stays readable after Dispose.
    /// </summary>
    private readonly CancellationToken _abandonCancellationToken;

    private bool _isDisposed = false;
    #endregion Fields

    #region Constructor

    public RequestQueueHelper(string connectionId)
    {
        _connectionId = connectionId;
        _abandonCancellationToken = _abandonCts.Token;
    }

    #endregion Constructor

    #region Methods

    /// <summary>
    /// Cancelling the source fails every wait registered on the token with
    /// RequestAbandonedException, and later calls throw it right after enqueueing. After Dispose
    /// this does nothing, because cancelling a disposed source would throw.
    /// </summary>
    public void AbandonRequests()
    {
        if (_isDisposed)
        {
            return;
        }
        _abandonCts.Cancel();
    }

    /// <summary>
    /// A second call returns early. Waits still pending are not failed here; they end only through
    /// the queue or their own cancellation token.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _abandonCts.SafeDispose();
        _isDisposed = true;
    }

    #region Unsupported Methods

    public Task<Api.FdbApiAssemblyVersionsResponse> GetVersionsAsync(CancellationToken cancellation = default)
    {
        throw new NotSupportedException("This request type is not supported by this implementation!");
    }

    public Task<Api.FdbApiExistsResponse> GetContentExistsAsync(string facilityId, Api.ContentType contentType, string contentId, CancellationToken cancellation = default)
    {
        throw new NotSupportedException("This request type is not supported by this implementation!");
    }
    #endregion Unsupported Methods

    #region Supported Actions

    public async Task<Api.FdbApiUploadResponse> PutContentAsync(string filePath, Api.ContentType contentType, bool checkForDuplicates, CancellationToken cancellation = default)
    {
        // A missing file is thrown to the caller, unlike a metadata failure below, which comes
        // back as a response.
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"The file '{filePath}' does not exist.", filePath);
        }

        var fileInfo = new FileInfo(filePath);
        // The size check uses FileInfo.Length, so it runs before the file's bytes are read.
        Common.Exceptions.FileSizeLimitExceededException.ThrowIfExceedsLimit(fileInfo.Length, 52428800L, filePath);

        var fileContent = await File.ReadAllBytesAsync(filePath, cancellation).ConfigureAwait(false);
        // The UUID is derived from the file bytes and handed to the metadata extraction below.
        var contentUuid = Util.ContentUuidGenerator.CreateContentUuid(fileContent).ToString();

        // Wraps the existing array read-only rather than copying it; the await using disposes it
        // when the method returns.
        var ms = new MemoryStream(fileContent, false);
        await using var tmpStream = ms;

        Api.MetaData metaData;
        try
        {
            metaData = Util.IbnzMetadataUtil.ExtractMetaDataFromIbnz(ms, contentUuid, new FileInfo(filePath));
        }
        catch (Exception e)
        {
            Logger.Default().Warn("[RequestQueueHelper.PutContentAsync] Failed to extract meta-data.", e);
            // Returned rather than thrown: the status code is the default value 0 and the result
            // code marks the file as invalid.
            return new Api.FdbApiUploadResponse(default(HttpStatusCode), Api.UploadResultCode.InvalidFile, "Failed to extract the meta-data.", e);
        }
        return await PutContentAsync(filePath, fileContent, metaData, contentType, checkForDuplicates, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// The whole byte array goes into the JSON parameters, where System.Text.Json writes it as a
    /// Base64 string, so the queued request holds the full content.
    /// </summary>
    public async Task<Api.FdbApiUploadResponse> PutContentAsync(string filePath, byte[] content, Api.MetaData metaData, Api.ContentType contentType, bool checkForDuplicates, CancellationToken cancellation = default)
    {
        var filename = Path.GetFileName(filePath);
        var request = CreateRequest(FdbRequestType.PutContent);
        request.RequestParameters = System.Text.Json.JsonSerializer.Serialize<PutContentParameters>(new PutContentParameters
        {
            Filename = filename,
            FileContent = content,
            ContentType = contentType,
            MetaData = metaData,
        });

        request.LocalizedMessage = new ConstantTextId(filename);

        return await EnqueueRequestAsync<Api.FdbApiUploadResponse>(request, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the file name is passed on, so the directory part of the path is not sent.
    /// </summary>
    public async Task<Api.FdbApiUploadResponse> PutLegacyErrorLogsAsync(string filePath, CancellationToken cancellation = default)
    {
        var fileInfo = new FileInfo(filePath);
        if (!fileInfo.Exists)
        {
            throw new FileNotFoundException(filePath);
        }
        var fileContent = await File.ReadAllBytesAsync(filePath, cancellation);
        return await PutLegacyErrorLogsAsync(fileInfo.Name, fileContent, cancellation).ConfigureAwait(false);
    }

    public async Task<Api.FdbApiUploadResponse> PutLegacyErrorLogsAsync(string filename, byte[] content, CancellationToken cancellation = default)
    {
        var request = CreateRequest(FdbRequestType.PutLegacyErrorLogs);
        request.RequestParameters = System.Text.Json.JsonSerializer.Serialize<PutLegacyContentParameters>(new PutLegacyContentParameters
        {
            Filename = filename,
            FileContent = content,
        });
        request.LocalizedMessage = new ConstantTextId(filename);

        return await EnqueueRequestAsync<Api.FdbApiUploadResponse>(request, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Same pattern as the error-log upload: check the file exists, read all bytes, forward the
    /// name without its directory.
    /// </summary>
    public async Task<Api.FdbApiUploadResponse> PutLegacyIbnAsync(string filePath, CancellationToken cancellation = default)
    {
        var fileInfo = new FileInfo(filePath);
        if (!fileInfo.Exists)
        {
            throw new FileNotFoundException(filePath);
        }
        var fileContent = await File.ReadAllBytesAsync(filePath, cancellation);
        return await PutLegacyIbnAsync(fileInfo.Name, fileContent, cancellation).ConfigureAwait(false);
    }

    public async Task<Api.FdbApiUploadResponse> PutLegacyIbnAsync(string filename, byte[] content, CancellationToken cancellation = default)
    {
        var request = CreateRequest(FdbRequestType.PutLegacyIbn);
        request.RequestParameters = System.Text.Json.JsonSerializer.Serialize<PutLegacyContentParameters>(new PutLegacyContentParameters
        {
            Filename = filename,
            FileContent = content,
        });
        request.LocalizedMessage = new ConstantTextId(filename);

        return await EnqueueRequestAsync<Api.FdbApiUploadResponse>(request, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// The display message is built only from the ids that are present. With customer C1 and
    /// facility F2 it is [customer label, C1, newline, equipment label, F2]; with only F2 it is
    /// [equipment label, F2]; with both null or empty no message is set.
    /// </summary>
    public async Task<Api.FdbApiResponse> RequestLastLegacyIbnAsync(string customerId, string? facilityId = null, CancellationToken cancellation = default)
    {
        var request = CreateRequest(FdbRequestType.RequestLastLegacyIbn);
        request.RequestParameters = System.Text.Json.JsonSerializer.Serialize<RequestLastIbnParameters>(new RequestLastIbnParameters
        {
            CustomerId = customerId,
            FacilityId = facilityId,
        });

        var strings = new List<ITextId>();
        if (!string.IsNullOrEmpty(customerId))
        {
            strings.Add(new AppResourceTextId("TXT_GEN_HINTS_CUST_NR"));
            strings.Add(new ConstantTextId(customerId));
        }

        if (!string.IsNullOrEmpty(facilityId))
        {
            // The newline is added only when a customer part comes before it, so a facility-only
            // message does not start with a blank line.
            strings.AddIf(new ConstantTextId("\n"), strings.Count != 0);
            strings.Add(new AppResourceTextId("TXT_GEN_HINTS_EQUIPMENTNUMBER"));
            strings.Add(new ConstantTextId(facilityId));
        }

        if (strings.Count != 0)
        {
            request.LocalizedMessage = new CompositeTextId(strings);
        }

        return await EnqueueRequestAsync<Api.FdbApiResponse>(request, cancellation).ConfigureAwait(false);
    }

    #endregion Supported Actions

    /// <summary>
    /// Queues the request and waits for one outcome; a cancelled or abandoned call may still leave
    /// the request queued, as noted below.
    /// </summary>
    private async Task<TResponse> EnqueueRequestAsync<TResponse>(SerializedRequest request, CancellationToken cancellation) where TResponse : Api.FdbApiResponse
    {
        // Throwing before anything is queued means a call whose token is already cancelled never
        // reaches the queue.
        cancellation.ThrowIfCancellationRequested();

        // Continuations run asynchronously so the awaiting code does not run inline on the thread
        // raising the queue event or a cancel callback.
        var tcs = new TaskCompletionSource<TResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The event is raised for every processed request on the queue, so only the one with this
        // request's id is handled. A response wins over an exception; with neither, a generic
        // failure is set.
        void OnRequestProcessed(object? _, RequestProcessedEventArgs args)
        {
            if (args.Request.Id != request.Id)
            {
                return;
            }

            if (args.Response != null)
            {
                tcs.TrySetResult((TResponse)args.Response);
            }
            else if (args.Exception != null)
            {
                tcs.TrySetException(args.Exception);
            }
            else
            {
                tcs.TrySetException(new Exception(message: "No result!"));
            }
        }
        
        // Start as default so the finally block can dispose them even when a throw comes before
        // Register.
        CancellationTokenRegistration abandonRegistration = default;
        CancellationTokenRegistration cancellationRegistration = default;

        try
        {
            // The handler is attached before the request is queued, so a request finished at once
            // still gives its result to this wait. The request is queued before the abandon check:
            // once queued, it stays in the queue even if abandonment then throws here.
            _requestQueue.OnRequestProcessed += OnRequestProcessed;
            _requestQueue.Enqueue(request);

            RequestAbandonedException.ThrowIfRequested(_abandonCancellationToken.IsCancellationRequested);

            abandonRegistration = _abandonCancellationToken.Register(() => tcs.TrySetException(new RequestAbandonedException()));
            // Checked again after registering to catch an abandonment that lands between the first
            // check and Register.
            RequestAbandonedException.ThrowIfRequested(_abandonCancellationToken.IsCancellationRequested);

            // Registering on an already cancelled token runs this at once, removing the request
            // and cancelling the wait.
            cancellationRegistration = cancellation.Register(() =>
                                                             {
                                                                 _requestQueue.Dequeue(request);
                                                                 tcs.TrySetCanceled(cancellation);
                                                             });

            // With a 5-second timeout; if a connection is found nothing is set and the wait goes
            // on for the queue's result.
            if (_requestQueue.State == RequestQueueState.NoInternet)
            {
                Task.Run(async () =>
                    {
                        var isInternetConnection = await Common.Util.NetworkUtil.HasInternetConnectionAsync(timeoutSec: 5)
                                                                                .ConfigureAwait(false);
                        if (!isInternetConnection)
                        {
                            tcs.TrySetException(new HttpRequestException("Currently no network connection!"));
                        }
                    }).FireAndForgetSafeAsync();
            }

            // The first TrySet call from any source decides the outcome; later ones are ignored.
            return await tcs.Task;
        }
        finally
        {
            // Unsubscribing keeps the queue's event from holding this handler and its completion
            // source. Disposing the registrations waits for a callback already running to finish.
            _requestQueue.OnRequestProcessed -= OnRequestProcessed;
            await abandonRegistration.DisposeAsync().ConfigureAwait(false);
            await cancellationRegistration.DisposeAsync().ConfigureAwait(false);
        }
    }

    private SerializedRequest CreateRequest(FdbRequestType type)
    {
        // One timestamp fills both enqueue time and last-try time, so a new request starts with
        // them equal.
        var enqueueTime = DateTimeOffset.Now;

        // The certificate object is disposed when this method ends, so its content is first
        // exported to bytes that the request keeps.
        using var clientCert = Api.FdbApiClientFactory.GetClientAuthWithLicense(_connectionId, out var legacyClientInfo);
        var clientCertBytes = GetClientCertificateBytes(clientCert);

        return new SerializedRequest
        {
            RequestType = type,
            Status = FdbRequestStatus.Pending,
            EnqueuedTimestamp = enqueueTime,
            LastTryTimestamp = enqueueTime,
            ClientCertificatePfx = clientCertBytes,
            LegacyClientInfo = legacyClientInfo,
        };
    }

    /// <summary>
    /// With no certificate the request carries null; otherwise it carries the certificate exported
    /// in PFX format.
    /// </summary>
    private static byte[]? GetClientCertificateBytes(System.Security.Cryptography.X509Certificates.X509Certificate2? clientCert)
    {
        if (clientCert == null)
        {
            return null;
        }
        return clientCert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx);
    }

    #endregion Methods
}
