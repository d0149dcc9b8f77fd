using System;
using Facility.Db.Client.Api;

namespace Facility.Db.Client.Queue;

/// <summary>
/// Raised by <see cref="IRequestQueue.OnStateChanged"/>.
/// </summary>
public class RequestQueueStateChangedEventArgs : EventArgs
{
    public RequestQueueStateChangedEventArgs(RequestQueueState state)
    {
        State = state;
    }

    public RequestQueueState State { get; }
}

/// <summary>
/// Raised by <see cref="IRequestQueue.OnRequestQueueChanged"/>; read the queue again with
/// <see cref="IRequestQueue.GetCurrentQueue"/>.
/// </summary>
public class RequestQueueChangedEventArgs : EventArgs
{
}

/// <summary>
/// Raised by <see cref="IRequestQueue.OnRequestProcessed"/> with the response, or the exception that ended the request.
/// </summary>
public class RequestProcessedEventArgs : EventArgs
{
    public RequestProcessedEventArgs(SerializedRequest request, FdbApiResponse? response, Exception? exception)
    {
        Request = request;
        Response = response;
        Exception = exception;
    }

    public SerializedRequest Request { get; }

    public FdbApiResponse? Response { get; }

    public Exception? Exception { get; }
}
