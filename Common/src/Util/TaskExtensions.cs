namespace Common.Util;

public class TaskExtensions
{
    /// <summary>
    /// Completes normally on cancellation, so callers must check the token themselves.
    /// </summary>
    public static async Task SafeDelay(int millisecondsDelay, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(millisecondsDelay, cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            /* Ignore since it occurs when the token is used for the delay. */
        }
    }
}
