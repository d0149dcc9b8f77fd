/*
 * Builds trend DAOs for two uses. Live data gets a fresh file with a byte size limit. The caller's
 * handler is registered in a collection that the dao and both decorators share, and the dao is
 * wrapped in a periodic-dispose decorator inside a synchronized-access decorator. Import opens the
 * file in the caller's mode without a size limit or handler, and wraps it only in the
 * periodic-dispose decorator with an empty collection. If Initialize throws, the dao is disposed
 * with DeleteOnDispose set and the exception is rethrown.
 */
using System;
using Common.Util;
using Trend.Db.Dao.Core;
using Trend.Db.Dao.Decorator;

namespace Trend.Db.Dao
{
    public static class TrendDaoFactory
    {
        /// <summary>
        /// 240 minutes (four hours), passed as the dispose interval to every decorator this factory
        /// builds.
        /// </summary>
        private const int DEFAULT_DISPOSE_INTERVAL_MINUTES = 240;
        /// <summary>
        /// Two-minute due time handed to the decorator alongside the interval.
        /// </summary>
        private const int SIZE_LIMIT_HANDLING_DISPOSE_DUE_TIME_MINUTES = 2;

        public static ITrendDao CreateForLiveData(LiteDbConnectionString connectionString, long maxSizeInMb, ISizeLimitReachedHandler sizeLimitReachedHandler)
        {
            _ = connectionString ?? throw new ArgumentNullException(nameof(connectionString));

            var dao = new TrendDao(false);
            var sizeLimitReachedHandlerCollection = new SizeLimitReachedHandlerCollection();
            sizeLimitReachedHandlerCollection.AddHandler(sizeLimitReachedHandler);
            try
            {
                // The size limit is given in MB and converted to bytes, e.g. 100 MB becomes
                // 104857600. Live data always starts a new file and builds its indexes.
                dao.Initialize(connectionString, DbFileMode.CreateNew, createIndex: true, maxSizeInMb * 1024 * 1024, sizeLimitReachedHandlerCollection);
            }
            catch
            {
                // Undo the registration so the failed dao leaves no handler behind in the
                // collection.
                sizeLimitReachedHandlerCollection.RemoveHandler(sizeLimitReachedHandler);
                dao.DeleteOnDispose = true;
                dao.Dispose();
                throw;
            }

            return new SynchronizedAccessDecorator(new PeriodicDisposeDecorator(dao, sizeLimitReachedHandlerCollection, TimeSpan.FromMinutes(DEFAULT_DISPOSE_INTERVAL_MINUTES), TimeSpan.FromMinutes(SIZE_LIMIT_HANDLING_DISPOSE_DUE_TIME_MINUTES)), sizeLimitReachedHandlerCollection);
        }

        public static ITrendDao CreateForImport(LiteDbConnectionString connectionString, DbFileMode fileMode)
        {
            _ = connectionString ?? throw new ArgumentNullException(nameof(connectionString));

            var dao = new TrendDao(true);
            try
            {
                dao.Initialize(connectionString, fileMode, createIndex: true, maxSizeInBytes: -1, sizeLimitReachedHandler: null);
            }
            catch
            {
                dao.DeleteOnDispose = true;
                dao.Dispose();
                throw;
            }
         
            // The decorator still takes a collection, so an empty one is created; nothing is added
            // to it here.
            var sizeLimitReachedHandlerCollection = new SizeLimitReachedHandlerCollection();
            return new PeriodicDisposeDecorator(dao, sizeLimitReachedHandlerCollection, TimeSpan.FromMinutes(DEFAULT_DISPOSE_INTERVAL_MINUTES), TimeSpan.FromMinutes(SIZE_LIMIT_HANDLING_DISPOSE_DUE_TIME_MINUTES));
        }
    }
}
