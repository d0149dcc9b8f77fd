namespace Common.Concurrency;

/// <summary>
/// Takes a lock of a <see cref="ReaderWriterLockSlim"/> for a <c>using</c> block: disposing the result releases it.
/// </summary>
public static class ReaderWriterLockSlimExtensions
{
    public static IDisposable EnterReadLockDisposable(this ReaderWriterLockSlim rwLock)
    {
        rwLock.EnterReadLock();
        return new LockRelease(rwLock.ExitReadLock);
    }

    public static IDisposable EnterWriteLockDisposable(this ReaderWriterLockSlim rwLock)
    {
        rwLock.EnterWriteLock();
        return new LockRelease(rwLock.ExitWriteLock);
    }

    /// <summary>
    /// Releases once, however often it is disposed.
    /// </summary>
    private sealed class LockRelease : IDisposable
    {
        private Action _exit;

        public LockRelease(Action exit)
        {
            _exit = exit;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _exit, null)?.Invoke();
        }
    }
}
