/*
 * Builds on-disk cache paths for connections and creates the base directory on demand. Every path
 * starts under the machine-wide common application data folder. A cache key picks a temporary
 * subfolder when it is imported and a connection subfolder otherwise, with its id string as the
 * leaf. The language overload nests a localized folder beneath that path. EnsureCacheDirectory
 * resolves the same base path and reports whether the directory exists afterwards.
 */
using Communication.Common.Data;
using Logging;
using System;
using System.IO;
namespace Communication.Common.Caching
{
    public static class CacheDirectoryUtil
    {
        private const string PROGRAM_DATA_APP_FOLDER_NAME = "Belsavia\\Visualization";
        private const string LOCAL_APPLICATION_DATA_FOLDER_NAME = "Alribex";
        internal const string LANGUAGE_SPECIFIC_CACHE_DIR = "Localized";
        public const string CONNECTION_CACHE_DIR = "Conn";
        public const string TEMP_DIR = "~Tmp";
        /// <summary>
        /// Cache root under the machine-wide application data folder, e.g.
        /// C:\ProgramData\Belsavia\Visualization on Windows.
        /// </summary>
        public static string CacheRootDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Belsavia\Visualization");
        public static string AppDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Alribex");
        /// <summary>
        /// For a key whose id string is abc, an imported cache resolves to &lt;root&gt;\~Tmp\abc
        /// and any other key to &lt;root&gt;\Conn\abc.
        /// </summary>
        public static string GetCacheDirectory(CacheKey cacheKey)
        {
            if (cacheKey.IsImportedCache)
            {
                return Path.Combine(CacheDirectoryUtil.CacheRootDir, @"~Tmp", cacheKey.GetIdString());
            }
            var idString = cacheKey.GetIdString();
            return Path.Combine(CacheDirectoryUtil.CacheRootDir, @"Conn", idString);
        }
        /// <summary>
        /// Each language gets its own folder below the key's directory, e.g.
        /// &lt;root&gt;\Conn\abc\Localized\&lt;language code&gt;.
        /// </summary>
        public static string GetCacheDirectory(CacheKey cacheKey, Language language)
        {
            var cacheDirectory = GetCacheDirectory(cacheKey);
            var languageCode = LanguageExtensionMethods.ToLanguageCode(language);
            return Path.Combine(cacheDirectory, "Localized", languageCode);
        }
        public static bool EnsureCacheDirectory(CacheKey cacheKey)
        {
            try
            {
                var cacheDirectory = CacheDirectoryUtil.GetCacheDirectory(cacheKey);
                if (Directory.Exists(cacheDirectory))
                {
                    return true;
                }

                Logger.Default().Debug("[CacheDirectoryUtil.EnsureCacheDirectory] Trying to create directory: " + cacheDirectory);
                // If the permission-aware creation reports failure, a plain
                // Directory.CreateDirectory is tried, and a final existence check decides the
                // result.
                if (DirectoryUtil.TryCreateDirectoryWithPermissions(cacheDirectory, out var exists))
                {
                    return true;
                }
                Directory.CreateDirectory(cacheDirectory);
                return Directory.Exists(cacheDirectory);
            }
            catch (Exception ex)
            {
                // Any exception from resolving or creating the path is logged and returned as
                // false rather than thrown.
                Logger.Default().Error("[CacheDirectoryUtil.EnsureCacheDirectory] Failed to create directory.", ex);
            }
            return false;
        }
    }
}
