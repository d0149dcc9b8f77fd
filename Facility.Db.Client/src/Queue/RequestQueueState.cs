namespace Facility.Db.Client.Queue;

/// <summary>
/// Possible states of a <see cref="RequestQueue"/>.
/// </summary>
public enum RequestQueueState
{
    /// <summary>
    /// No items in the queue or <see cref="RequestQueue.StopAsync(bool)"/> has been called.
    /// </summary>
    Idle,

    /// <summary>
    /// Currently processing a <see cref="SerializedRequest"/> (not necessarily sending it at the server).
    /// </summary>
    Processing,

    /// <summary>
    /// Internet (currently) unreachable; processing restarts automatically when internet connection is established again.
    /// </summary>
    NoInternet,
}
