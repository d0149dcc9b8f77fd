/*
 * Callers add and remove stored requests through Enqueue and Dequeue, while one background loop,
 * started by StartProcessing, takes the next request, sends it through an FDB API client and
 * writes back its status. Every read-then-write on the store runs inside WithMutex, and each
 * change to the store raises OnRequestQueueChanged so views can reload. The loop sleeps on a
 * one-slot semaphore: WakeUp cuts the sleep short, a timeout lets it look again for work, and
 * cancelling the dispose token ends it. StopAsync only stops new requests being taken; Dispose is
 * what stops the loop and releases the store and the mutex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Common.Util;
using Facility.Db.Client.Api;
using Logging;

namespace Facility.Db.Client.Queue;

/// <summary>
/// The persistent <see cref="IRequestQueue"/>: requests are kept in a LiteDB file (shared between processes) and sent
/// one at a time, oldest first, by a processing task. A request ends Completed when the service answers with success,
/// otherwise Failed; it is not retried then. A network failure puts it back to Pending and the queue into
/// <see cref="RequestQueueState.NoInternet"/> until the next try, after
/// <see cref="RequestQueueDefs.WAKEUP_FROM_SLEEP_AFTER_SEC"/> or when woken by Enqueue/StartProcessing. A request left
/// InProgress (a process that ended while sending it) is tried again after
/// <see cref="RequestQueueDefs.RETRY_STALLED_PENDING_REQUEST_AFTER_SEC"/>. A named mutex guards each change of a
/// request's status, so two processes never take the same request.
/// </summary>
public sealed class RequestQueue : IRequestQueue
{
    private readonly log4net.ILog _logger = Logger.Default();
    private readonly IRequestsRepository _repository;
    private readonly CreateFdbApiClientDelegate _createFdbApiClient = FdbApiClientFactory.CreateFdbApiClient;
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// Holds at most one pending wake-up: several WakeUp calls before the loop waits collapse into
    /// one, and the extra Release calls throw SemaphoreFullException, which WakeUp swallows.
    /// </summary>
    private readonly SemaphoreSlim _wakeUp = new(0, 1);
    private readonly object _lock = new();

    private Task? _processingTask;
    /// <summary>
    /// Starts completed so StopAsync(true) returns at once when no request has been sent;
    /// afterwards it holds the latest request's task, finished or running.
    /// </summary>
    private Task _currentRequestTask = Task.CompletedTask;
    private volatile bool _isEnabled;
    private volatile RequestQueueState _state = RequestQueueState.Idle;
    private bool _isDisposed;

    public RequestQueue(LiteDbConnectionString connectionString)
    {
        // The name comes from the lowercased full path of the database file, so every queue over
        // the same file shares one mutex, whichever process opens it and however the path is cased
        // or written; 16 hash bytes give 32 hex characters.
        byte[] fileHash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(connectionString.FileName!).ToLowerInvariant()));
        _mutex = new Mutex(false, "Global\\FdbRequestQueue." + Convert.ToHexString(fileHash, 0, 16));
        _repository = new LiteDbRequestsRepository(connectionString);
    }

    public event EventHandler<RequestQueueStateChangedEventArgs> OnStateChanged;

    public event EventHandler<RequestQueueChangedEventArgs> OnRequestQueueChanged;

    public event EventHandler<RequestProcessedEventArgs> OnRequestProcessed;

    public bool IsEnabled => _isEnabled;

    public RequestQueueState State => _state;

    public List<SerializedRequest> GetCurrentQueue()
    {
        return _repository.GetAll().ToList();
    }

    public void Enqueue(SerializedRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The id comes from the store's insert, and the parameters are kept in its file storage
        // under that id.
        request.Id = WithMutex(() => _repository.Add(request));
        OnRequestQueueChanged?.Invoke(this, new RequestQueueChangedEventArgs());
        WakeUp();
    }

    public void Dequeue(SerializedRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        bool isChanged = WithMutex(() =>
        {
            // With id 0 the request is looked up by hash code, and the first stored request with
            // that hash wins.
            SerializedRequest? stored = request.Id != 0
                ? _repository.GetById(request.Id)
                : _repository.GetAll().FirstOrDefault(x => x.HashCode == request.HashCode);
            // A Pending request is removed with its parameters; a Completed or Failed one is kept
            // as Cancelled for DeleteCompletedItems; an InProgress, Cancelled or missing one is
            // left alone and no event is raised.
            switch (stored?.Status)
            {
                case FdbRequestStatus.Pending:
                    return _repository.Delete(stored.Id);
                case FdbRequestStatus.Completed:
                case FdbRequestStatus.Failed:
                    stored.Status = FdbRequestStatus.Cancelled;
                    return _repository.Update(stored);
                default:
                    return false;
            }
        });

        if (isChanged)
        {
            OnRequestQueueChanged?.Invoke(this, new RequestQueueChangedEventArgs());
        }
    }

    public void StartProcessing()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
            _isEnabled = true;
            // At most one processing task is ever started; after StopAsync it keeps looping idle,
            // so starting again only sets the flag and wakes it.
            _processingTask ??= Task.Run(ProcessQueueAsync);
        }

        WakeUp();
    }

    /// <summary>
    /// Does not cancel a request being sent: it stops new ones being taken and wakes the loop so it
    /// turns Idle; with waitUntilFinished it also awaits the latest request's task.
    /// </summary>
    public async Task StopAsync(bool waitUntilFinished)
    {
        _isEnabled = false;
        WakeUp();
        if (waitUntilFinished)
        {
            await _currentRequestTask.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// int.MaxValue means no age limit. With thresholdDays 7, a Completed request last tried 8 days
    /// ago is deleted and one tried exactly 7 days ago is not; Failed, Pending and InProgress
    /// requests are never deleted here.
    /// </summary>
    public void DeleteCompletedItems(int thresholdDays = int.MaxValue)
    {
        DateTimeOffset now = DateTimeOffset.Now;
        int deletedCount = WithMutex(() => _repository.GetAll()
                                                      .Where(x => x.Status is FdbRequestStatus.Completed or FdbRequestStatus.Cancelled
                                                                  && (thresholdDays == int.MaxValue || (now - x.LastTryTimestamp).TotalDays > thresholdDays))
                                                      .ToList()
                                                      .Count(x => _repository.Delete(x.Id)));
        if (deletedCount != 0)
        {
            OnRequestQueueChanged?.Invoke(this, new RequestQueueChangedEventArgs());
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
        }

        _isEnabled = false;
        // Cancelling ends the loop's wait and reaches the request being sent; the store and mutex
        // are disposed only after the task has ended, so the loop never uses them disposed.
        _disposeCts.Cancel();
        try
        {
            _processingTask?.Wait();
        }
        catch (Exception e)
        {
            _logger.Warn("[RequestQueue.Dispose] The processing task failed.", e);
        }

        _repository.SafeDispose();
        _mutex.SafeDispose();
        _wakeUp.SafeDispose();
        _disposeCts.SafeDispose();
    }

    private async Task ProcessQueueAsync()
    {
        CancellationToken token = _disposeCts.Token;
        while (!token.IsCancellationRequested)
        {
            TimeSpan sleep = Timeout.InfiniteTimeSpan;
            try
            {
                SerializedRequest? request = _isEnabled ? TakeNextRequest() : null;
                if (request != null)
                {
                    SetState(RequestQueueState.Processing);
                    Task<bool> requestTask = ProcessRequestAsync(request, token);
                    _currentRequestTask = requestTask;
                    // After a request that ended Completed or Failed, or went back to Pending
                    // because of disposal, the loop takes the next one at once without waiting.
                    if (!await requestTask.ConfigureAwait(false))
                    {
                        continue;
                    }

                    // Only a network failure gets here; the loop then waits before the next try.
                    SetState(RequestQueueState.NoInternet);
                }
                else
                {
                    SetState(RequestQueueState.Idle);
                }

                if (_isEnabled)
                {
                    // The timed wait lets an enabled queue find requests that become due without a
                    // wake-up, such as stalled InProgress ones or ones added by another process.
                    sleep = TimeSpan.FromSeconds(RequestQueueDefs.WAKEUP_FROM_SLEEP_AFTER_SEC);
                }
            }
            catch (Exception e)
            {
                _logger.Error("[RequestQueue.ProcessQueueAsync] Processing failed.", e);
                // An error such as a mutex timeout is logged and tried again after the same wait,
                // so it never ends the loop.
                sleep = TimeSpan.FromSeconds(RequestQueueDefs.WAKEUP_FROM_SLEEP_AFTER_SEC);
            }

            try
            {
                await _wakeUp.WaitAsync(sleep, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Takes the oldest Pending (or stalled InProgress) request and marks it InProgress.
    /// </summary>
    private SerializedRequest? TakeNextRequest()
    {
        SerializedRequest? request = WithMutex(() =>
        {
            DateTimeOffset now = DateTimeOffset.Now;
            // A Pending request enqueued earlier beats a stalled InProgress one enqueued later;
            // MinBy gives null when nothing qualifies.
            SerializedRequest? next = _repository.GetAll()
                                                 .Where(x => x.Status == FdbRequestStatus.Pending
                                                             || (x.Status == FdbRequestStatus.InProgress
                                                                 && (now - x.LastTryTimestamp).TotalSeconds >= RequestQueueDefs.RETRY_STALLED_PENDING_REQUEST_AFTER_SEC))
                                                 .MinBy(x => x.EnqueuedTimestamp);
            if (next != null)
            {
                // GetAll leaves the parameters out, so the chosen request is read again with them
                // before it is sent.
                next = _repository.GetById(next.Id);
                next.Status = FdbRequestStatus.InProgress;
                // Choosing and marking happen under one mutex hold, so no other queue can take the
                // request in between; the new timestamp restarts its stall timer.
                next.LastTryTimestamp = now;
                _repository.Update(next);
            }

            return next;
        });

        if (request != null)
        {
            OnRequestQueueChanged?.Invoke(this, new RequestQueueChangedEventArgs());
        }

        return request;
    }

    /// <summary>
    /// Sends the request and stores its outcome; returns true when it failed for want of a network.
    /// </summary>
    private async Task<bool> ProcessRequestAsync(SerializedRequest request, CancellationToken token)
    {
        FdbApiResponse? response = null;
        Exception? exception = null;
        try
        {
            response = await SendAsync(request, token).ConfigureAwait(false);
        }
        catch (Exception e) when (token.IsCancellationRequested || e.IsNetworkException())
        {
            // Cancellation by Dispose or a network failure puts the request back to Pending
            // without raising OnRequestProcessed; true, meaning wait before the next try, is
            // returned only in the network case.
            _logger.Warn($"[RequestQueue.ProcessRequestAsync] Request {request.Id} ({request.RequestType}) stays pending: {e.Message}");
            UpdateStatus(request, FdbRequestStatus.Pending);
            return !token.IsCancellationRequested;
        }
        catch (Exception e)
        {
            _logger.Error($"[RequestQueue.ProcessRequestAsync] Request {request.Id} ({request.RequestType}) failed.", e);
            // Any other exception, an unknown request type or unreadable parameters among them,
            // ends the request Failed and is passed on in OnRequestProcessed with a null response.
            exception = e;
        }

        // A response with a non-2xx status also ends Failed, and a Failed request is not taken
        // again.
        UpdateStatus(request, response?.IsSuccess == true ? FdbRequestStatus.Completed : FdbRequestStatus.Failed);
        OnRequestProcessed?.Invoke(this, new RequestProcessedEventArgs(request, response, exception));
        return false;
    }

    private async Task<FdbApiResponse> SendAsync(SerializedRequest request, CancellationToken token)
    {
        using X509Certificate2? certificate = request.ClientCertificatePfx == null
            ? null
            : X509CertificateLoader.LoadPkcs12(request.ClientCertificatePfx, null);
        using IFdbApiClient client = _createFdbApiClient(certificate!, request.LegacyClientInfo!);

        // The certificate is rebuilt from the stored PFX with no password, and both it and the
        // client are disposed when the call returns.
        switch (request.RequestType)
        {
            case FdbRequestType.PutContent:
                var content = JsonSerializer.Deserialize<PutContentParameters>(request.RequestParameters)!;
                return await client.PutContentAsync(content.Filename, content.FileContent, content.MetaData, content.ContentType,
                                                    checkForDuplicates: true, token).ConfigureAwait(false);
            case FdbRequestType.PutLegacyErrorLogs:
                var logs = JsonSerializer.Deserialize<PutLegacyContentParameters>(request.RequestParameters)!;
                return await client.PutLegacyErrorLogsAsync(logs.Filename, logs.FileContent, token).ConfigureAwait(false);
            case FdbRequestType.PutLegacyIbn:
                var ibn = JsonSerializer.Deserialize<PutLegacyContentParameters>(request.RequestParameters)!;
                return await client.PutLegacyIbnAsync(ibn.Filename, ibn.FileContent, token).ConfigureAwait(false);
            case FdbRequestType.RequestLastLegacyIbn:
                var last = JsonSerializer.Deserialize<RequestLastIbnParameters>(request.RequestParameters)!;
                return await client.RequestLastLegacyIbnAsync(last.CustomerId, last.FacilityId, token).ConfigureAwait(false);
            default:
                throw new NotSupportedException($"Request type '{request.RequestType}' is not supported.");
        }
    }

    private void UpdateStatus(SerializedRequest request, FdbRequestStatus status)
    {
        request.Status = status;
        // Update writes the status and timestamps but not the parameters, which the store keeps in
        // its file storage.
        WithMutex(() => _repository.Update(request));
        OnRequestQueueChanged?.Invoke(this, new RequestQueueChangedEventArgs());
    }

    private void SetState(RequestQueueState state)
    {
        // Events fire only on a real change; the state is set only from the processing loop.
        if (_state == state)
        {
            return;
        }

        _state = state;
        OnStateChanged?.Invoke(this, new RequestQueueStateChangedEventArgs(state));
    }

    private void WakeUp()
    {
        try
        {
            _wakeUp.Release();
        }
        catch (Exception e) when (e is SemaphoreFullException or ObjectDisposedException)
        {
            // Already awake, or disposed.
        }
    }

    private T WithMutex<T>(Func<T> action)
    {
        try
        {
            // A TimeoutException reaches the caller: Enqueue, Dequeue and DeleteCompletedItems
            // throw it, and the loop logs it and waits.
            if (!_mutex.WaitOne(RequestQueueDefs.MUTEX_WAIT_MS))
            {
                throw new TimeoutException("The request queue is locked by another process.");
            }
        }
        catch (AbandonedMutexException)
        {
            // The other process ended while holding it; the mutex is ours now.
        }

        try
        {
            // The action runs synchronously on the thread that took the mutex, which Mutex
            // requires for ReleaseMutex.
            return action();
        }
        finally
        {
            _mutex.ReleaseMutex();
        }
    }
}
