/*
 * Fans the three size-limit notifications out to every registered handler in the order they were
 * added. One lock covers both the notifications and the list changes, so adding or removing a
 * handler waits until a notification round is over. The decorators add themselves when built and
 * remove themselves on Dispose.
 */
using Common.Data;
using System;
using System.Collections.Generic;

namespace Trend.Db.Dao.Decorator
{
    internal sealed class SizeLimitReachedHandlerCollection : ISizeLimitReachedHandler
    {
        private readonly List<ISizeLimitReachedHandler> _handlers = new List<ISizeLimitReachedHandler>(3);
        private readonly object _handlersLock = new object();


        public void AddHandler(ISizeLimitReachedHandler handler)
        {
            // Adding null throws, but the same handler may be added twice and is then notified
            // twice.
            if (handler == null) { throw new ArgumentNullException(nameof(handler)); }

            lock (_handlersLock)
            {
                _handlers.Add(handler);
            }
        }

        public bool RemoveHandler(ISizeLimitReachedHandler handler)
        {
            // Removing null or an unknown handler returns false; a handler added twice loses only
            // one of its entries per call.
            if (handler == null) { return false; }

            lock (_handlersLock)
            {
                return _handlers.Remove(handler);
            }
        }

        public void OnTrendDaoSizeLimitReachedEnter()
        {
            lock (_handlersLock)
            {
                for (int i = 0; i < _handlers.Count; i++)
                {
                    _handlers[i].OnTrendDaoSizeLimitReachedEnter();
                }
            }
        }

        public void OnTrendDaoSizeLimitReached(TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction)
        {
            lock (_handlersLock)
            {
                for (int i = 0; i < _handlers.Count; i++)
                {
                    _handlers[i].OnTrendDaoSizeLimitReached(availableRange, instance, freeSpaceAction);
                }
            }
        }

        public void OnTrendDaoSizeLimitReachedExit()
        {
            lock (_handlersLock)
            {
                for (int i = 0; i < _handlers.Count; i++)
                {
                    _handlers[i].OnTrendDaoSizeLimitReachedExit();
                }
            }
        }

    }
}
