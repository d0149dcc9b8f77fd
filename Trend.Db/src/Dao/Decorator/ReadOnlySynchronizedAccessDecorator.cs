/*
 * Serializes the read operations of a wrapped trend DAO through one monitor lock, except while a
 * size-limit notification is in progress. Between the enter and exit calls the flag is false, and
 * every call goes straight to the wrapped object without locking. The properties never lock. The
 * instance registers itself with the shared handler collection when built, and on Dispose it
 * removes itself before disposing the wrapped DAO.
 */
using Common.Data;
using System;
using System.Collections.Generic;
using Trend.Db.Poco;

namespace Trend.Db.Dao.Decorator
{
    internal class ReadOnlySynchronizedAccessDecorator : IReadOnlyTrendDao, ISizeLimitReachedHandler
    {
        private readonly SizeLimitReachedHandlerCollection _sizeHandlerCollection;
        private readonly IReadOnlyTrendDao _dao;
        private bool _isDisposed;
        /// <summary>
        /// The writing subclass shares this lock, so reads and writes exclude one another while
        /// synchronization is on.
        /// </summary>
        protected readonly object LockObject;
        /// <summary>
        /// The size-limit enter and exit notifications flip this flag. Methods read it on each
        /// call, so a call that started under the lock finishes under it even if the flag changes
        /// meanwhile.
        /// </summary>
        protected bool DoSynchronize;

        public ReadOnlySynchronizedAccessDecorator(IReadOnlyTrendDao dao, SizeLimitReachedHandlerCollection sizeHandlerCollection)
        {
            DoSynchronize = true;
            _dao = dao ?? throw new ArgumentNullException(nameof(dao));
            LockObject = new object();
            _sizeHandlerCollection = sizeHandlerCollection ?? throw new ArgumentNullException(nameof(sizeHandlerCollection));
            _sizeHandlerCollection.AddHandler(this);
        }

        public long StartTimestamp
        {
            get { return _dao.StartTimestamp; }
        }

        public long EndTimestamp
        {
            get { return _dao.EndTimestamp; }
        }

        public bool DeleteOnDispose
        {
            get
            {
                return _dao.DeleteOnDispose;
            }
            set
            {
                _dao.DeleteOnDispose = value;
            }
        }

        public string DatabaseFile
        {
            get { return _dao.DatabaseFile; }
        }

        public IEnumerable<TrendErrorEntry> GetErrorEntries(long startTimestamp, long endTimestamp)
        {
            // Because this is an iterator, the check runs when enumeration starts, not when the
            // method is called. With the flag on, the lock is held until the sequence is exhausted
            // or the enumerator is disposed. A monitor belongs to a thread, so the same thread
            // must finish or dispose the enumerator.
            if (DoSynchronize)
            {
                lock (LockObject)
                {
                    foreach (TrendErrorEntry error in _dao.GetErrorEntries(startTimestamp, endTimestamp))
                    {
                        yield return error;
                    }
                }
            }
            else
            {
                foreach (TrendErrorEntry error in _dao.GetErrorEntries(startTimestamp, endTimestamp))
                {
                    yield return error;
                }
            }
        }

        public IEnumerable<TrendConnectionEvent> GetConnectionEvents(long startTimestamp, long endTimestamp)
        {
            if (DoSynchronize)
            {
                lock (LockObject)
                {
                    foreach (TrendConnectionEvent eventEntry in _dao.GetConnectionEvents(startTimestamp, endTimestamp))
                    {
                        yield return eventEntry;
                    }
                }
            }
            else
            {
                foreach (TrendConnectionEvent eventEntry in _dao.GetConnectionEvents(startTimestamp, endTimestamp))
                {
                    yield return eventEntry;
                }
            }
        }

        public TrendDataBlock GetTrendData(long startTimestamp, long endTimestamp, bool includeBefore, bool includeAfter, IReadOnlyList<string> valueIds)
        {
            if (DoSynchronize)
            {
                lock (LockObject)
                {
                    return _dao.GetTrendData(startTimestamp, endTimestamp, includeBefore, includeAfter, valueIds);
                }
            }
            else
            {
                return _dao.GetTrendData(startTimestamp, endTimestamp, includeBefore, includeAfter, valueIds);
            }
        }

        public void Dispose()
        {
            // Repeated calls are ignored, so the wrapped DAO is disposed only once.
            if (_isDisposed) { return; }
            _isDisposed = true;

            _sizeHandlerCollection.RemoveHandler(this);
            _dao.Dispose();
        }

        public void OnTrendDaoSizeLimitReachedEnter()
        {
            DoSynchronize = false;
        }

        public void OnTrendDaoSizeLimitReachedExit()
        {
            DoSynchronize = true;
        }

        public void OnTrendDaoSizeLimitReached(TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction)
        {
            // just needed by ITrendDao -> no handling 
        }
    }
}
