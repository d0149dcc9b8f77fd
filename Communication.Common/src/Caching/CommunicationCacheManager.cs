using Common.Exceptions;
using System.Runtime.Caching;
using Communication.Common.Data;
using log4net;
using Logging;

namespace Communication.Common.Caching
{
    /// <summary>
    /// The cache of one controller connection in one language: its files live in the language
    /// folder of the connection's cache directory.
    /// </summary>
    public class CommunicationCacheManager : CacheManager
    {
        /// <summary>
        /// The sub folder of a connection's cache directory that holds its trend configurations.
        /// </summary>
        private const string TREND_CONFIGURATION_DIR = "Trend";

        /// <summary>
        /// The file of a connection's cache directory that holds its system schema.
        /// </summary>
        private const string SCHEMA_FILE_NAME = "Schema.csch";

        public CommunicationCacheManager(CacheKey cacheKey, Language language, ILog logger)
            : base($"{cacheKey.GetIdString()}_{language.ToLanguageCode()}", new CacheItemPolicy(),
                CacheDirectoryUtil.GetCacheDirectory(cacheKey, language), logger)
        {
        }

        /// <summary>
        /// Deletes the chosen parts of a connection's cache directory: the controller data (all
        /// but the trend configurations and the schema), the trend configurations, the schema. The
        /// directory itself goes once it is empty.
        /// </summary>
        /// <exception cref="CacheDeletionException">Something could not be deleted.</exception>
        public static void DeleteDirectory(CacheKey cacheKey, bool boilerData, bool trendConfiguration, bool schema)
        {
            var directory = CacheDirectoryUtil.GetCacheDirectory(cacheKey);
            if (!Directory.Exists(directory))
            {
                return;
            }

            try
            {
                var trendDirectory = Path.Combine(directory, TREND_CONFIGURATION_DIR);
                var schemaFile = Path.Combine(directory, SCHEMA_FILE_NAME);
                if (boilerData)
                {
                    foreach (var subDirectory in Directory.GetDirectories(directory).Where(x => x != trendDirectory))
                    {
                        Directory.Delete(subDirectory, true);
                    }

                    foreach (var file in Directory.GetFiles(directory).Where(x => x != schemaFile))
                    {
                        File.Delete(file);
                    }
                }

                if (trendConfiguration && Directory.Exists(trendDirectory))
                {
                    Directory.Delete(trendDirectory, true);
                }

                if (schema)
                {
                    File.Delete(schemaFile);
                }

                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch (Exception e)
            {
                Logger.Default().Error($"[{nameof(CommunicationCacheManager)}] Failed to delete the cache directory '{directory}'.", e);
                throw new CacheDeletionException(directory, e);
            }
        }
    }
}
