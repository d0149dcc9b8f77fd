/*
 * Wraps a trend DAO so that its database file is closed and reopened on a timer while calls keep
 * working. A semaphore with ten permits is the shared gate: each read takes one permit, and the
 * timer's reopen step takes all ten before touching the file. The timer is one-shot and is
 * rescheduled at the end of each callback, with the normal interval after success or two seconds
 * after the attempts run out. Size-limit notifications pause reopening from enter to exit. Dispose
 * stops the timer, waits out any reopen and access, then disposes the semaphore and the wrapped
 * DAO.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Trend.Db.Dao.Core;
using Logging;
using Common.Data;
using Trend.Db.Poco;

namespace Trend.Db.Dao.Decorator
{
    internal class ReadOnlyPeriodicDisposeDecorator: IReadOnlyTrendDao, ISizeLimitReachedHandler
    {
        /// <summary>
        /// This is the number of permits: the most calls that may run at once, and the number the
        /// reopen and dispose steps must all collect to run alone.
        /// </summary>
        private const int ALLOWED_ACCESS_MAX = 10;
        private const int REOPEN_RETIRES = 10;
        /// <summary>
        /// This is the delay before the next callback once every attempt has failed; a twentieth of
        /// it, 100 ms, is also where the retry backoff starts.
        /// </summary>
        private const int FATAL_RETRY_BACKOFF_TIME_MS = 2000;

        private readonly SizeLimitReachedHandlerCollection _sizeHandlerCollection;

        private readonly ILiteDbTrendDaoImpl _dao;
        private readonly TimeSpan _defaultReopenDefaultInterval;
        private readonly TimeSpan _sizeHandlingDueTime;
        private readonly Timer _reopenDatabaseTimer;

        protected readonly SemaphoreSlim AccessSemaphore;

        private bool _isReopenEnabled;
        private bool _isInTimerCallback;

        /// <summary>
        /// The callback holds this around each reopen, and Dispose holds it while draining the
        /// permits, so Dispose cannot start draining while a reopen is half done.
        /// </summary>
        private readonly object _callbackLock;
        private bool _isDisposed;

        public ReadOnlyPeriodicDisposeDecorator(ILiteDbTrendDaoImpl dao, SizeLimitReachedHandlerCollection sizeHandlerCollection, TimeSpan defaultInterval, TimeSpan afterSizeHandlingDueTime)
        {
            // A zero due time after size handling is allowed and means the reopen is scheduled to
            // run at once when handling exits.
            if(defaultInterval.TotalSeconds < 1.0) { throw new ArgumentOutOfRangeException(nameof(defaultInterval), "Minimum allowed interval is one second!"); }
            if(afterSizeHandlingDueTime.TotalSeconds < 0.0) { throw new ArgumentOutOfRangeException(nameof(afterSizeHandlingDueTime), "Negative values are not allowed!"); }
            _dao = dao ?? throw new ArgumentNullException(nameof(dao));
            _sizeHandlerCollection = sizeHandlerCollection ?? throw new ArgumentNullException(nameof(sizeHandlerCollection));
            // Registering here lets size-limit handling pause and resume the reopen timer; Dispose
            // removes the registration.
            _sizeHandlerCollection.AddHandler(this);

            _isReopenEnabled = true;
            _defaultReopenDefaultInterval = defaultInterval;
            _sizeHandlingDueTime = afterSizeHandlingDueTime;
            AccessSemaphore = new SemaphoreSlim(ALLOWED_ACCESS_MAX, ALLOWED_ACCESS_MAX);
            // The period is infinite, so the timer fires once; each callback reschedules it
            // through Change, which keeps callbacks from piling up when a reopen takes longer than
            // the interval.
            _reopenDatabaseTimer = new Timer(OnTimerCallback, null, _defaultReopenDefaultInterval, System.Threading.Timeout.InfiniteTimeSpan);
            _callbackLock = new object();
        }

        private void OnTimerCallback(object state)
        {
            if (_isInTimerCallback)
            {
                Logger.Default().Warn($"[{nameof(PeriodicDisposeDecorator)}.{nameof(OnTimerCallback)}] Already in callback.");
                return; 
            }
            _isInTimerCallback = true;

            bool isSuccess = false;
            try
            {
                // retry closing the database file -> if instance has exceeded timeout, it should be disposed soon anyway
                // or will be released if the operation succeeds this time, writes will then be queued for this instance by the semaphore
                int retries = 0;
                int backOffTime = FATAL_RETRY_BACKOFF_TIME_MS / 20;
                while (!isSuccess && retries < REOPEN_RETIRES)
                {
                    retries++;
                    try
                    {
                        lock (_callbackLock)
                        {
                            ReopenDatabase();
                        }
                        isSuccess = true;
                    }
                    catch (Exception exc)
                    {
                        if (retries < REOPEN_RETIRES)
                        {
                            // The backoff starts at 100 ms and grows by half before each sleep.
                            // The waits after failures one to nine are 150, 225, 337, 505, 757,
                            // 1135, 1702, 2553 and 3829 ms, because the int cast drops fractions.
                            // That is about 11.2 s in all before the tenth failure.
                            backOffTime = (int)(1.5 * backOffTime);
                            Logger.Default().Error($"[{nameof(PeriodicDisposeDecorator)}.{nameof(OnTimerCallback)}] Something went wrong while re-opening the database file. Retry in {backOffTime}ms.", exc);
                            Thread.Sleep(backOffTime);
                        }
                        else
                        {
                            Logger.Default().Fatal($"[{nameof(PeriodicDisposeDecorator)}.{nameof(OnTimerCallback)}] Cannot re-open the database file anymore.", exc);
                            // After the tenth failure the loop ends; the finally block
                            // reschedules a retry after 2000 ms unless the instance was disposed.
                            break;
                        }
                    }
                }

            }
            finally
            {
                _isInTimerCallback = false;
                if (_isDisposed)
                {
                    Logger.Default().Warn($"[{nameof(PeriodicDisposeDecorator)}.{nameof(OnTimerCallback)}] Instance was disposed during callback. Timer is not being rescheduled again.");
                }
                else
                {
                    // After the tenth failure, the next callback starts a fresh round of ten
                    // attempts with the backoff reset to 100 ms.
                    TimeSpan interval = isSuccess ? _defaultReopenDefaultInterval : TimeSpan.FromMilliseconds(FATAL_RETRY_BACKOFF_TIME_MS);
                    _reopenDatabaseTimer.Change(interval, System.Threading.Timeout.InfiniteTimeSpan);
                }
            }
        }


        private void ReopenDatabase()
        {
            // This returns without doing anything while size-limit handling is active or after
            // Dispose; the callback still counts that as success and schedules the normal
            // interval.
            if (_isDisposed || !_isReopenEnabled) { return; }

            // not acquiring ownership during management operations -> can prevent working threads from getting access for several seconds -> counterproductive
            Logger.Default().Debug($"[{nameof(PeriodicDisposeDecorator)}.{nameof(ReopenDatabase)}] Remaining: {AccessSemaphore.CurrentCount}/{ALLOWED_ACCESS_MAX}");

            int lockCount = 0;
            try
            {

                for (int i = 0; i < ALLOWED_ACCESS_MAX; i++)
                {
                    // The check is repeated before each permit, so an enter notification or a
                    // Dispose that arrives while permits are being collected stops the reopen. The
                    // finally block then hands back the permits already taken.
                    if (_isDisposed || !_isReopenEnabled) { return; }

                    AccessSemaphore.Wait(); // do not re-open the database file while any thread is using it!
                    lockCount++;
                }

                if (_isDisposed || !_isReopenEnabled) { return; }
                _dao.ReopenDatabaseFile();

                // make sure index is still set correctly
                _dao.EnsureIndex();
            }
            finally
            {
                // Permits are released only if some were taken; Dispose waits for them before the
                // semaphore is disposed.
                if (lockCount > 0)
                {
                    AccessSemaphore.Release(lockCount);
                }
            }
        }

        public long StartTimestamp
        {
            get
            {
                AccessSemaphore.Wait();
                try
                {
                    return _dao.StartTimestamp;
                }
                finally
                {
                    AccessSemaphore.Release();
                }
            }
        }

        public long EndTimestamp
        {
            get
            {
                AccessSemaphore.Wait();
                try
                {
                    return _dao.EndTimestamp;
                }
                finally
                {
                    AccessSemaphore.Release();
                }
            }
        }

        public bool DeleteOnDispose
        {
            get
            {
                AccessSemaphore.Wait();
                try
                {
                    return _dao.DeleteOnDispose;
                }
                finally
                {
                    AccessSemaphore.Release();
                }
            }
            set
            {
                AccessSemaphore.Wait();
                try
                {
                    _dao.DeleteOnDispose = value;
                }
                finally
                {
                    AccessSemaphore.Release();
                }
            }
        }

        public string DatabaseFile
        {
            get
            {
                AccessSemaphore.Wait();
                try
                {
                    return _dao.DatabaseFile;
                }
                finally
                {
                    AccessSemaphore.Release();
                }
            }
        }

        public IEnumerable<TrendErrorEntry> GetErrorEntries(long startTimestamp, long endTimestamp)
        {
            // Because this is an iterator, the body runs when enumeration starts, not when the
            // method is called. The permit is held until the sequence is fully consumed or its
            // enumerator is disposed, and a reopen waits that long. Callers must finish or dispose
            // the enumerator to give the permit back.
            AccessSemaphore.Wait();
            try
            {
                foreach (TrendErrorEntry error in _dao.GetErrorEntries(startTimestamp, endTimestamp))
                {
                    yield return error;
                }
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public IEnumerable<TrendConnectionEvent> GetConnectionEvents(long startTimestamp, long endTimestamp)
        {
            AccessSemaphore.Wait();
            try
            {
                foreach (TrendConnectionEvent eventEntry in _dao.GetConnectionEvents(startTimestamp, endTimestamp))
                {
                    yield return eventEntry;
                }
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public TrendDataBlock GetTrendData(long startTimestamp, long endTimestamp, bool includeBefore, bool includeAfter, IReadOnlyList<string> valueIds)
        {
            AccessSemaphore.Wait();
            try
            {
                return _dao.GetTrendData(startTimestamp, endTimestamp, includeBefore, includeAfter, valueIds);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void Dispose()
        {
            // A second call returns at once; the flag also makes a callback that is still running
            // skip rescheduling in its finally block.
            if (_isDisposed) { return; }
            _isDisposed = true;

            _isReopenEnabled = false;
            // Stopping the timer before disposing it keeps a new callback from being queued; it
            // does not stop a callback that is already running.
            _reopenDatabaseTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _reopenDatabaseTimer.Dispose();

            // Waits for a running reopen and for every running access before the semaphore goes.
            lock (_callbackLock)
            {
                for (int i = 0; i < ALLOWED_ACCESS_MAX; i++)
                {
                    AccessSemaphore.Wait();
                }
            }

            AccessSemaphore.Dispose();

            _sizeHandlerCollection.RemoveHandler(this);
            _dao.Dispose();
        }

        public void OnTrendDaoSizeLimitReachedEnter()
        {
            // This pauses reopening while the size limit is handled: the flag stops a reopen that
            // is still collecting permits, and the halted timer starts no new callback.
            _isReopenEnabled = false;
            _reopenDatabaseTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void OnTrendDaoSizeLimitReachedExit()
        {
            // Reopening resumes after the configured post-handling due time rather than the normal
            // interval; for example, a due time of zero reopens right away.
            _isReopenEnabled = true;
            _reopenDatabaseTimer.Change(_sizeHandlingDueTime, System.Threading.Timeout.InfiniteTimeSpan);
        }

        public void OnTrendDaoSizeLimitReached(TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction)
        {
            // just needed by ITrendDao -> no handling 
        }
    }
}
