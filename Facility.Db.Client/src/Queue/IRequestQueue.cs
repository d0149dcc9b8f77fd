using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Facility.Db.Client.Queue;

/// <summary>
/// Processing runs on a separate task. IsEnabled only reflects calls to StartProcessing and
/// StopAsync, while State can still be Idle or NoInternet while processing is enabled, so check
/// State, not IsEnabled, to see whether work is happening. StopAsync leaves the task alive, so
/// StartProcessing can resume it later; disposing the queue also ends the task. Dequeue never
/// removes a request that is InProgress, so a dequeued request may still be processed and reported
/// through OnRequestProcessed. A request with Id 0 is matched by its HashCode instead.
/// </summary>
public interface IRequestQueue : IDisposable
{
    /// <summary>
    /// Raise the event when the <see cref="State"/> changes.
    /// </summary>
    event EventHandler<RequestQueueStateChangedEventArgs> OnStateChanged;

    /// <summary>
    /// Raises evnet when the queue is changed (e.g. a <see cref="SerializedRequest"/> is added or removed).
    /// </summary>
    event EventHandler<RequestQueueChangedEventArgs> OnRequestQueueChanged;

    /// <summary>
    /// Raise the event when a <see cref="SerializedRequest"/> has been processed.
    /// </summary>
    event EventHandler<RequestProcessedEventArgs> OnRequestProcessed;

    /// <summary>
    /// Returns <c>true</c> if the processing is enabled, i.e. if <see cref="StartProcessing"/> has been called;
    /// otherwise <c>false</c> if <see cref="StopAsync"/> has been called.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Current <see cref="RequestQueueState"/>.
    /// </summary>
    RequestQueueState State { get; }

    /// <summary>
    /// Gets all enqueued (not finished) <see cref="SerializedRequest"/>s.
    /// </summary>
    List<SerializedRequest> GetCurrentQueue();

    /// <summary>
    /// Adds the specified <see cref="SerializedRequest"/> to the queue to be processed.
    /// </summary>
    /// <param name="request">The request to be added.</param>
    void Enqueue(SerializedRequest request);

    /// <summary>
    /// <para>
    /// If not processed yet, it removes the request from the queue; otherwise it is flagged as cancelled (or removed from the queue if not processed yet).
    /// </para>
    /// <para>
    /// If <see cref="SerializedRequest.Id"/> is <c>0</c>, the corresponding <see cref="SerializedRequest"/> will be search based on <see cref="SerializedRequest.HashCode"/>.
    /// </para>
    /// <para>
    /// If <see cref="SerializedRequest.Status"/> is <see cref="FdbRequestStatus.InProgress"/>, it will not be removed because it may be too late for the processor to realize that the request was removed.
    /// </para>
    /// </summary>
    void Dequeue(SerializedRequest request);

    /// <summary>
    /// <para>
    /// Starts processing the queued requests. A separate <see cref="Task"/> is started will start processing <see cref="SerializedRequest"/>s
    /// that are in the queue and with status of pending (<see cref="FdbRequestStatus.Pending"/>).
    /// </para>
    /// <para>
    /// Each time a possibly suitable <see cref="SerializedRequest"/> is added to the queue, the processing task will be woken up. 
    /// </para>
    /// </summary>
    void StartProcessing();

    /// <summary>
    /// <para>
    /// Tells the processing task to cancel processing after finishing a currently processed <see cref="SerializedRequest"/>.
    /// This task remains active and will start processing <see cref="SerializedRequest"/>s after calling <see cref="StartProcessing"/> again.
    /// </para>
    /// <para>
    /// If the request queue is disposed afterward, the processing task will be also stopped and disposed.
    /// </para>
    /// </summary>
    Task StopAsync(bool waitUntilFinished);

    /// <summary>
    /// Deletes completed items older than the specified number of days.
    /// </summary>
    /// <param name="thresholdDays"><see cref="int.MaxValue"/> by default to delete all completed requests, i.e. without considering the age.</param>
    void DeleteCompletedItems(int thresholdDays = int.MaxValue);
}
