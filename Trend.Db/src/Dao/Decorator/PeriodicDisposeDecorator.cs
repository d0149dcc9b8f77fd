/*
 * Adds the write half of the trend DAO to the periodic reopen wrapper. Every write call takes one
 * permit of the semaphore it shares with the base class's reads, forwards to the wrapped object,
 * and returns the permit in a finally block even when the call throws. The base class's reopen
 * step runs only after it has collected all ten permits, so no write can be in flight while the
 * database file is closed and reopened. Writes that arrive during a reopen wait on the semaphore
 * until the permits come back.
 */
using System;
using System.Collections.Generic;
using Trend.Db.Dao.Core;
using Trend.Db.Poco;

namespace Trend.Db.Dao.Decorator
{
    internal sealed class PeriodicDisposeDecorator : ReadOnlyPeriodicDisposeDecorator, ITrendDao
    {
        private readonly ITrendDao _dao;

        public PeriodicDisposeDecorator(ILiteDbTrendDaoImpl dao, SizeLimitReachedHandlerCollection sizeHandlerCollection, TimeSpan defaultInterval, TimeSpan afterSizeHandlingDueTime) : base(dao, sizeHandlerCollection, defaultInterval, afterSizeHandlingDueTime)
        {
            // This is the same object the base class uses for reads, kept under its write
            // interface so both halves reach one database through one set of permits.
            _dao = dao ?? throw new ArgumentNullException(nameof(dao));
        }

        public void EnsureIndex()
        {
            // Up to ten callers can hold permits at once, so writes are not serialized against
            // each other here; only the reopen and dispose steps shut them out. After Dispose the
            // semaphore is disposed, and Wait then throws ObjectDisposedException.
            AccessSemaphore.Wait();
            try
            {
                _dao.EnsureIndex();
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public bool UpdateSizeLimit(long sizeInMb)
        {
            AccessSemaphore.Wait();
            try
            {
                return _dao.UpdateSizeLimit(sizeInMb);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void EnsureIdMapping(IEnumerable<string> ids)
        {
            AccessSemaphore.Wait();
            try
            {
                _dao.EnsureIdMapping(ids);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void AddBoilerErrorEntry(TrendErrorEntry errorEntry)
        {
            AccessSemaphore.Wait();
            try
            {
                _dao.AddBoilerErrorEntry(errorEntry);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void AddConnectionEventEntry(TrendConnectionEvent eventEntry)
        {
            AccessSemaphore.Wait();
            try
            {
                _dao.AddConnectionEventEntry(eventEntry);

            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void AddValueEntries(IEnumerable<TrendValuesEntry> entries)
        {
            AccessSemaphore.Wait();
            try
            {
                _dao.AddValueEntries(entries);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void FlushCache()
        {
            AccessSemaphore.Wait();
            try
            {
                _dao.FlushCache();
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void BulkImportEntries(IEnumerable<TrendValuesEntry> entries, bool last = false)
        {
            AccessSemaphore.Wait();
            try
            {
                _dao.BulkImportEntries(entries, last);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }

        public void UpdateEndTimeStampIfNewer(DateTime timestamp)
        {
            AccessSemaphore.Wait();
            try
            {
                _dao.UpdateEndTimeStampIfNewer(timestamp);
            }
            finally
            {
                AccessSemaphore.Release();
            }
        }
    }
}
