using System;

namespace Facility.Db.Client.Queue;

/// <summary>
/// Ends the wait for a queued request after <see cref="RequestQueueHelper.AbandonRequests"/>; the request itself stays
/// in the queue.
/// </summary>
public class RequestAbandonedException : Exception
{
    public RequestAbandonedException()
        : base("The request has been abandoned.")
    {
    }

    public static void ThrowIfRequested(bool isRequested)
    {
        if (isRequested)
        {
            throw new RequestAbandonedException();
        }
    }
}
