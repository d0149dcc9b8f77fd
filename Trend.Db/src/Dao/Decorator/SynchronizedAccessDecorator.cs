/*
 * Adds the write operations of the trend DAO to the synchronized read wrapper. It uses the same
 * lock and the same flag, so reads and writes take turns except during size-limit handling, when
 * calls pass through unlocked. Value entries go through a reusable list: it is filled from the
 * caller's sequence, handed to the wrapped DAO under the lock, then cleared. Its capacity is
 * halved after ten calls in a row have used at most half of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Trend.Db.Poco;

namespace Trend.Db.Dao.Decorator
{
    internal sealed class SynchronizedAccessDecorator : ReadOnlySynchronizedAccessDecorator, ITrendDao
    {
        private readonly ITrendDao _dao;
        /// <summary>
        /// This is the starting capacity of the reusable list, and also the entry count a call must
        /// exceed before it counts towards shrinking.
        /// </summary>
        private const int INSERT_CACHE_MIN_CAPACITY = 10;
        /// <summary>
        /// This is the number of consecutive qualifying calls needed before the list's capacity is
        /// halved.
        /// </summary>
        private const int SHRINK_AFTER = 10;
        private readonly List<TrendValuesEntry> _insertCache;
        private readonly object _insertCacheLock;

        private int _shrinkCounter;

        public SynchronizedAccessDecorator(ITrendDao dao, SizeLimitReachedHandlerCollection sizeHandlerCollection): base(dao, sizeHandlerCollection)
        {
            _dao = dao ?? throw new ArgumentNullException(nameof(dao));
            _insertCache = new List<TrendValuesEntry>(INSERT_CACHE_MIN_CAPACITY);
            _insertCacheLock = new Object();
        }

        public void EnsureIndex()
        {
            if (DoSynchronize)
            {
                lock (LockObject)
                {
                    _dao.EnsureIndex();
                }
            }
            else
            {
                _dao.EnsureIndex();
            }
        }

        public bool UpdateSizeLimit(long sizeInMb)
        {
            if (DoSynchronize)
            {
                lock(LockObject)
                {
                    return _dao.UpdateSizeLimit(sizeInMb);
                }
            }
            else
            {
                return _dao.UpdateSizeLimit(sizeInMb);
            }
        }

        public void EnsureIdMapping(IEnumerable<string> ids)
        {
            if (DoSynchronize)
            {
                // The caller's sequence is copied before the lock is taken, so a lazy or slow
                // source is enumerated without blocking other calls; null stays null.
                List<string> idsList = ids?.ToList();
                lock (LockObject)
                {
                    _dao.EnsureIdMapping(idsList);
                }
            }
            else
            {
                _dao.EnsureIdMapping(ids);
            }
        }

        public void AddBoilerErrorEntry(TrendErrorEntry errorEntry)
        {
            if (DoSynchronize)
            {
                lock(LockObject)
                {
                    _dao.AddBoilerErrorEntry(errorEntry);
                }
            }
            else
            {
                _dao.AddBoilerErrorEntry(errorEntry);
            }
        }

        public void AddConnectionEventEntry(TrendConnectionEvent eventEntry)
        {
            if (DoSynchronize)
            {
                lock (LockObject)
                {
                    _dao.AddConnectionEventEntry(eventEntry);
                }
            }
            else
            {
                _dao.AddConnectionEventEntry(eventEntry);
            }
        }


        public void AddValueEntries(IEnumerable<TrendValuesEntry> entries)
        {
            if (!DoSynchronize)
            {
                _dao.AddValueEntries(entries);
                return;
            }

            // This lock is taken before the main lock, and this is the only path that takes both;
            // keeping that order avoids a lock-order deadlock. It also stops concurrent callers
            // from filling the shared list at the same time.
            lock (_insertCacheLock) // no need to concatenate insert commands
            {
                _insertCache.Clear();
                if (entries != null) { _insertCache.AddRange(entries); }

                lock (LockObject)
                {
                    // The wrapped DAO receives the shared list itself, which is cleared right
                    // after this call returns, so the DAO must not keep the reference.
                    _dao.AddValueEntries(_insertCache);
                }
                int count = _insertCache.Count;
                int cap = _insertCache.Capacity;
                _insertCache.Clear();

                // only shrink when necessary / not too often (not on every call)

                // check if small enough and after some consecutive uses
                if (count > INSERT_CACHE_MIN_CAPACITY && count <= (cap * 0.5))
                {
                    _shrinkCounter++;
                    if (_shrinkCounter >= SHRINK_AFTER)
                    {
                        _shrinkCounter = 0;
                        // shrink to half but add 0.5 before cutting int off -> like cutting off 0.5 with .Net (1.4 = 1, 1.5 = 2, 1.9 = 2)
                        _insertCache.Capacity = (int) ((cap * 0.5) + 0.5);
                    }
                }
                else
                {
                    _shrinkCounter = 0;
                }
            }
        }


        public void FlushCache()
        {
            if (DoSynchronize)
            {
                lock (LockObject)
                {
                    _dao.FlushCache();
                }
            }
            else
            {
                _dao.FlushCache();
            }
        }

        public void BulkImportEntries(IEnumerable<TrendValuesEntry> entries, bool last = false)
        {
            if (DoSynchronize)
            {
                lock (LockObject)
                {
                    _dao.BulkImportEntries(entries, last);
                }
            }
            else
            {
                _dao.BulkImportEntries(entries, last);
            }
        }

        public void UpdateEndTimeStampIfNewer(DateTime timestamp)
        {
            if (DoSynchronize)
            {
                lock (LockObject)
                {
                    _dao.UpdateEndTimeStampIfNewer(timestamp);
                }
            }
            else
            {
                _dao.UpdateEndTimeStampIfNewer(timestamp);
            }
        }
    }
}
