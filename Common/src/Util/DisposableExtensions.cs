using log4net;

namespace Common.Util;

/// <summary>
/// Dispose and cancel without throwing: a failure is logged (with the caller's source and cause) and swallowed.
/// </summary>
public static class DisposableExtensions
{
    public static void SafeDispose(this IDisposable disposable, string source = null, string cause = null, ILog logger = null)
    {
        try
        {
            disposable?.Dispose();
        }
        catch (Exception e)
        {
            (logger ?? Logging.Logger.Default()).Warn($"Dispose of {disposable?.GetType().Name} failed (source: {source}, cause: {cause})", e);
        }
    }

    public static void SafeCancel(this CancellationTokenSource cancellationTokenSource, string source = null)
    {
        try
        {
            cancellationTokenSource?.Cancel();
        }
        catch (Exception e)
        {
            Logging.Logger.Default().Warn($"Cancel failed (source: {source})", e);
        }
    }
}
