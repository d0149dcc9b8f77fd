/*
 * Finds the new connection cache key for an old-format cache directory by matching its controller
 * software version and boiler ID against the stored connection history entries. The entries are
 * read through the IConnectionEntriesModel resolved from SimpleIoc, so a caller must have
 * registered one, as ApplicationCacheMigration.Migrate does. Once EnableCachingForMigration is
 * called, the first non-empty list of valid entries is kept in static state and reused; nothing in
 * this class turns caching off again.
 */
namespace Visualization.App.Migration
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Linq;
    using global::Common;
    using global::GalaSoft.MvvmLight.Ioc;
    using global::Logging;
    using global::Visualization.App.Model.Connections;
    using global::Visualization.App.Model.Connections.Dao;
    using ConnectionCacheKey = global::Communication.Common.Caching.CacheKey;
    using Version = global::Communication.Common.Data.Version;

    /// <summary>
    /// A helper static class for migration of <see cref="CacheKey"/> items
    /// from older (invalid) or manually modified configurations.
    /// </summary>
    internal static class CacheKeyMigrationHelper
    {
        private static bool _isMigrationCachingEnabled;
        private static IReadOnlyList<ConnectionEntry> _cachedValidHistoryEntries;

        public static bool TryGetCacheKeyForLegacy(long boilerId, Version controllerSoftwareVersion, out ConnectionCacheKey result)
        {
            if (boilerId < 0 ||
                controllerSoftwareVersion == null || controllerSoftwareVersion == Version.ZeroVersion)
            {
                result = default;
                return false;
            }

            var validHistoryEntries = GetAndUpdateValidHistoryEntries();
            foreach (var entry in validHistoryEntries)
            {
                var cacheKey = entry.CacheKey;
                if (cacheKey.VersionMajor == controllerSoftwareVersion.Major &&
                    cacheKey.VersionMinor == controllerSoftwareVersion.Minor &&
                    cacheKey.VersionBuild == controllerSoftwareVersion.Build &&
                    cacheKey.VersionRevision == controllerSoftwareVersion.Revision &&
                    cacheKey.BoilerNumber == boilerId)
                {
                    var newCacheKey = CacheKey.ToConnectionCacheKey(cacheKey);
                    if (newCacheKey != null)
                    {
                        result = newCacheKey.Value;
                        return true;
                    }
                }
            }

            result = default;
            return false;
        }

        /// <summary>
        /// Accepts IDs shaped 'src_&lt;boiler ID&gt;_&lt;version&gt;' with exactly three
        /// underscore-separated parts. A non-numeric boiler ID, a null result from Version.Parse,
        /// or any extra underscore makes it fail before the lookup.
        /// </summary>
        public static bool TryGetCacheKeyForLegacyFromTrendSourceId(string trendSourceId, out ConnectionCacheKey result)
        {
            if (trendSourceId == null || !trendSourceId.StartsWith("src_", StringComparison.Ordinal))
            {
                result = default;
                return false;
            }

            var splits = trendSourceId.Split('_');
            if (splits.Length != 3)
            {
                result = default;
                return false;
            }

            if (!long.TryParse(splits[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var boilerId))
            {
                result = default;
                return false;
            }

            var cacheKeyVersion = Version.Parse(splits[2]);
            if (cacheKeyVersion == null)
            {
                result = default;
                return false;
            }

            return TryGetCacheKeyForLegacy(boilerId, cacheKeyVersion, out result);
        }

        /// <summary>
        /// Gets all valid history entries directly from persistence.
        /// </summary>
        /// <remarks>
        /// Result will be cached for subsequent calls during migration.
        /// Migration caching must be covered by appropriate <see cref="EnableCachingForMigration"/> method call.
        /// </remarks>
        private static IReadOnlyList<ConnectionEntry> GetAndUpdateValidHistoryEntries()
        {
            // The cached list is returned only when caching is enabled and a list has been stored.
            if (_isMigrationCachingEnabled &&
                _cachedValidHistoryEntries != null)
            {
                return _cachedValidHistoryEntries;
            }

            var allEntries = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>()
                .GetHistoryEntries()
                .OrderByDescending(x => x.LastUsed)
                .ToList();

            var validEntries = new List<ConnectionEntry>();
            var invalidCacheKey = new CacheKey();
            foreach (var entry in allEntries)
            {
                var cacheKey = entry.CacheKey;
                // Keeps entries whose key is set, differs from a default key and agrees with the
                // entry's controller type, and whose type is Valberel or Legacy.
                if (cacheKey == null ||
                    cacheKey == invalidCacheKey ||
                    entry.BoilerControllerType != cacheKey.ControllerType)
                {
                    continue;
                }

                // skip unknown types
                if ((entry.BoilerControllerType != BoilerControllerType.Valberel &&
                     entry.BoilerControllerType != BoilerControllerType.Legacy))
                {
                    continue;
                }

                validEntries.Add(entry);
            }

            // Casting to a list is mandatory, if left as IEnumerable<T> (which the result of the LINQ query is),
            // subsequent calls of GetHistoryEntries may change the sequences to be iterated as this is a lazy evaluated operation.
            if (_isMigrationCachingEnabled &&
                validEntries.Count > 0)
            {
                // An empty result is never cached, so later calls read persistence again until
                // entries exist.
                _cachedValidHistoryEntries = validEntries;
            }

            return validEntries;
        }

        /// <summary>
        /// Called by ApplicationCacheMigration after the directories have been moved; plan lookups
        /// made before that point always read persistence.
        /// </summary>
        internal static void EnableCachingForMigration()
        {
            Logger.Default().Info($"[{nameof(CacheKeyMigrationHelper)}.{nameof(CacheKeyMigrationHelper.EnableCachingForMigration)}]");
            _isMigrationCachingEnabled = true;
        }
    }
}
