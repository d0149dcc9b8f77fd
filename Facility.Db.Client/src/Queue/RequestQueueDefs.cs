/*
 * Timing constants: one mutex wait in milliseconds, two intervals in seconds.
 */
namespace Facility.Db.Client.Queue;

internal static class RequestQueueDefs
{
    internal const int MUTEX_WAIT_MS = 30_000;
    internal const int RETRY_STALLED_PENDING_REQUEST_AFTER_SEC = 300; // 5 min
    internal const int WAKEUP_FROM_SLEEP_AFTER_SEC = 60;
}
