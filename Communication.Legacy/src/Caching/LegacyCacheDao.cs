/*
 * Stores a device's menu, parameter, value, text, component and value-descriptor lists as
 * versioned JSON cache files through a CommunicationCacheManager, and keeps a boiler configuration
 * as an XML file with an in-memory copy. The constructor deletes every top-level file in the cache
 * directory whose name is not a current versioned cache name, so raising a version constant drops
 * the old file on the next construction. Each cache kind has its own lock, so calls on different
 * kinds do not block each other, while error log entries stay in memory only. ValueReferencesCache
 * then searches loaded component trees for five customer-related string parameters.
 */
using Common;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Caching;
using Communication.Common.Caching.FileHandling;
using Communication.Common.Data;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Collections.Serialization;
using Communication.Common.Values;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.Util;
using log4net;
using System.Text.Json;
using static Communication.Legacy.State.Context;

namespace Communication.Legacy.Caching
{
    /// <summary>
    /// Owns the cache manager it creates and disposes it; every file-backed read and write passes
    /// the same cache id, so a file written with another id is not returned by the matching Get.
    /// </summary>
    internal class LegacyCacheDao : IDisposable
    {
        /// <summary>
        /// Shared options for the plain list caches; the manager receives them as its default
        /// serializer options in the constructor.
        /// </summary>
        internal static readonly JsonSerializerOptions DefaultJsonCacheSerializerOptions =
            JsonCacheFileHandler.CreateDefaultSerializerOptions();

        /// <summary>
        /// Options for the tree-shaped caches (value descriptors and components), created together
        /// with the reference-handling context in the field below.
        /// </summary>
        private readonly JsonSerializerOptions _treeNodeJsonCacheSerializerOptions;
        /// <summary>
        /// Passed alongside the tree options on every tree Set and Get, so both serialization
        /// directions use the same reference-handling context.
        /// </summary>
        private readonly TreeNodeReferenceHandlingContext _treeNodeSerializerContext;

        /// <summary>
        /// Each version is appended to its cache name below; raising one changes the file name, so
        /// the next construction deletes the older file as incompatible.
        /// </summary>
        private const string CACHE_VERSION_MENU_ENTRIES = "2";
        private const string CACHE_VERSION_PARAMETER_ENTRIES = "3";
        private const string CACHE_VERSION_CURRENT_VALUE_ENTRIES = "2";
        private const string CACHE_VERSION_STRING_PARAMETER_TEXTS = "2";
        private const string CACHE_VERSION_INFO_TEXTS = "1";
        private const string CACHE_VERSION_UNIT_TEXTS = "1";
        /// <summary>
        /// Shared by the components and value-descriptor names, so raising it invalidates both
        /// caches at once.
        /// </summary>
        private const string CACHE_VERSION_COMPONENTS_AND_VALUE_DESCRIPTORS = "4";

        /// <summary>
        /// Example: CACHE_VERSION_PARAMETER_ENTRIES "3" gives "prm_v3", accepted on disk as
        /// "prm_v3.jcache"; a leftover "prm_v2.jcache" is deleted by the cleanup.
        /// </summary>
        private const string CACHE_NAME_MENU_ENTRIES = "mnue_v" + CACHE_VERSION_MENU_ENTRIES;
        private const string CACHE_NAME_PARAMETER_ENTRIES = "prm_v" + CACHE_VERSION_PARAMETER_ENTRIES;
        private const string CACHE_NAME_CURRENT_VALUE_ENTRIES = "cvs_v" + CACHE_VERSION_CURRENT_VALUE_ENTRIES;
        private const string CACHE_NAME_STRING_PARAMETER_TEXTS = "sprm_v" + CACHE_VERSION_STRING_PARAMETER_TEXTS;
        private const string CACHE_NAME_INFO_TEXTS = "itxt_v" + CACHE_VERSION_INFO_TEXTS;
        private const string CACHE_NAME_UNIT_TEXTS = "utxt_v" + CACHE_VERSION_UNIT_TEXTS;
        private const string CACHE_NAME_VALUE_DESCRIPTORS = "vdsc_v" + CACHE_VERSION_COMPONENTS_AND_VALUE_DESCRIPTORS;

        private const string CACHE_NAME_COMPONENTS = "comp_v" + CACHE_VERSION_COMPONENTS_AND_VALUE_DESCRIPTORS;

        /// <summary>
        /// Stored in a "Localized" subdirectory of the directory CacheDirectoryUtil returns for the
        /// cache key, not among the .jcache files.
        /// </summary>
        private const string CACHE_CONFIG_XML_FILENAME = "configuration.xml";

        /// <summary>
        /// Handed to every Get and Set of the cache manager; the constructor replaces it with its
        /// upper-invariant form after the cleanup has run.
        /// </summary>
        private readonly string _cacheId = "a34b01074578a5ea19e88f7b147f644d";

        private readonly CacheKey _cacheKey;
        private readonly CommunicationCacheManager _cacheManager;
        private readonly ILog _logger;

        /// <summary>
        /// Filled by the first successful XML read and cleared by SetStoredCacheConfiguration and
        /// DeleteCaches, so later reads skip the disk until one of those runs.
        /// </summary>
        private CachedBoilerConfiguration _memoryCachedConfig = null;

        /// <summary>
        /// One lock per cache kind; DeleteCaches takes them one after another and never holds two
        /// at once.
        /// </summary>
        private readonly object _menuEntriesCacheLock = new object();
        private readonly object _parameterCacheLock = new object();
        private readonly object _currentValuesMetaCacheLock = new object();
        private readonly object _stringParameterTextsCacheLock = new object();
        private readonly object _infoTextsCacheLock = new object();
        private readonly object _unitTextsCacheLock = new object();
        private readonly object _valueDescriptorsLock = new object();
        private readonly object _componentsLock = new object();
        private readonly object _currentLogsCacheLock = new object();
        /// <summary>
        /// Error log entries live only in this list and are never written to disk, so they are lost
        /// when the instance goes away.
        /// </summary>
        private readonly List<ErrorLogEntry> _currentLogsCache = new List<ErrorLogEntry>();

        /// <summary>
        /// Throws for Language.UsEnglish; for any other language the manager is created with that
        /// language, then stale cache files are removed before any cache call can run.
        /// </summary>
        public LegacyCacheDao(CacheKey cacheKey, Language language, ILog logger)
        {
            if (language == Language.UsEnglish) throw new ArgumentOutOfRangeException(nameof(language), "The legacy cache is language specific");
            // A null logger falls back to the default logger for this class's own messages, while
            // the manager receives the logger argument as passed.
            _logger = logger ?? Logging.Logger.Default();
            _cacheKey = cacheKey;
            _cacheManager = new CommunicationCacheManager(_cacheKey, language, logger) { SerializerOptions = DefaultJsonCacheSerializerOptions };
            // The 2048 argument is handed straight to the options factory, which also returns the
            // reference-handling context through the out parameter.
            _treeNodeJsonCacheSerializerOptions = JsonCacheFileHandler.CreateSerializerOptionsForComponentMenuTrees(out _treeNodeSerializerContext, 2048);

            // Runs before any Get or Set, so no read can pick up a file from an older cache
            // version.
            CleanupIncompatibleCaches();

            _cacheId = _cacheId.ToUpperInvariant();
        }

        /// <summary>
        /// Releases only the cache manager; the in-memory log entries and configuration are simply
        /// dropped with the instance.
        /// </summary>
        public void Dispose()
        {
            _cacheManager?.Dispose();
        }

        /// <summary>
        /// Only top-level files are listed, so subdirectories such as the one holding the
        /// configuration XML are not touched by this method.
        /// </summary>
        private void CleanupIncompatibleCaches()
        {
            // The cache file names carry their version, so every file that is not a current cache file is deleted.
            string cacheDirectory = _cacheManager.CacheDirectory;
            // A missing directory means nothing to clean; the cache manager is left to create it
            // when needed.
            if (!Directory.Exists(cacheDirectory))
                return;

            // Each entry is a cache name plus the ".jcache" extension; any file in the directory
            // not named exactly like one of these is deleted, whatever it contains.
            var acceptedCacheNamesAndIds = new[]
            {
                CACHE_NAME_MENU_ENTRIES + ".jcache",
                CACHE_NAME_CURRENT_VALUE_ENTRIES + ".jcache",
                CACHE_NAME_PARAMETER_ENTRIES + ".jcache",
                CACHE_NAME_STRING_PARAMETER_TEXTS + ".jcache",
                CACHE_NAME_INFO_TEXTS + ".jcache",
                CACHE_NAME_COMPONENTS + ".jcache",
                CACHE_NAME_UNIT_TEXTS + ".jcache",
                CACHE_NAME_VALUE_DESCRIPTORS + ".jcache"
            };

            // One try wraps the whole loop, so an exception on one file logs the error and leaves
            // the remaining files unchecked until the next construction.
            try
            {
                string[] filesInDirectory = Directory.GetFiles(cacheDirectory);

                foreach (string filePath in filesInDirectory)
                {
                    var file = Path.GetFileName(filePath);
                    // The comparison is ordinal and case-sensitive, so "PRM_V3.jcache" does not
                    // match "prm_v3.jcache" and is deleted.
                    bool isAccepted = acceptedCacheNamesAndIds.Any(x => x.Equals(file, StringComparison.Ordinal));

                    if (!isAccepted)
                    {
                        _logger.Info($"Deleting incompatible cache file '{file}'");
                        File.Delete(filePath);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to cleanup incompatible legacy caches!", e);
            }
        }

        #region Legacy Json Caching

        /* Legacy Caching */

        #region MenuEntries

        public bool HasMenuEntries()
        {
            lock (_menuEntriesCacheLock)
            {
                // Reports only that the named cache exists in the manager; a true result does not
                // promise that TryGetMenuEntries will succeed.
                return _cacheManager.Exists(CACHE_NAME_MENU_ENTRIES);
            }
        }

        public bool TrySetMenuEntries(List<MenuListEntryReply> listEntries)
        {
            lock (_menuEntriesCacheLock)
            {
                // Returns the manager's result unchanged; the entries are stored under the cache
                // id so a later Get with the same id can read them.
                return _cacheManager.Set(CACHE_NAME_MENU_ENTRIES, listEntries, _cacheId);
            }
        }

        /// <summary>
        /// Try to get a MenuEntries JSON cache file.
        /// </summary>
        /// <param name="listEntries">The deserialized content of the JSON file.</param>
        /// <returns>True, if the cache file could be accessed, determined to be up to date, valid and deserialized.</returns>
        public bool TryGetMenuEntries(out List<MenuListEntryReply> listEntries)
        {
            lock (_menuEntriesCacheLock)
            {
                return _cacheManager.Get(CACHE_NAME_MENU_ENTRIES, out listEntries, _cacheId);
            }
        }

        #endregion

        #region ParameterEntries

        /// <summary>
        /// Same pattern as the menu entries, under the parameter lock and the "prm" name.
        /// </summary>
        public bool HasParameterEntries()
        {
            lock (_parameterCacheLock)
            {
                return _cacheManager.Exists(CACHE_NAME_PARAMETER_ENTRIES);
            }
        }

        /// <summary>
        /// The whole list replaces the cached file; there is no merge with an earlier list.
        /// </summary>
        public bool TrySetParameterEntries(List<ParameterListEntryReply> listEntries)
        {
            lock (_parameterCacheLock)
            {
                return _cacheManager.Set(CACHE_NAME_PARAMETER_ENTRIES, listEntries, _cacheId);
            }
        }

        /// <summary>
        /// Returns false when the manager cannot supply the file for this name and cache id;
        /// listEntries is then whatever the manager assigned.
        /// </summary>
        public bool TryGetParameterEntries(out List<ParameterListEntryReply> listEntries)
        {
            lock (_parameterCacheLock)
            {
                return _cacheManager.Get(CACHE_NAME_PARAMETER_ENTRIES, out listEntries, _cacheId);
            }
        }

        #endregion

        #region CurrentValuesMeta

        /// <summary>
        /// Same pattern as the menu entries, guarded by the current-values lock.
        /// </summary>
        public bool HasCurrentValuesEntries()
        {
            lock (_currentValuesMetaCacheLock)
            {
                return _cacheManager.Exists(CACHE_NAME_CURRENT_VALUE_ENTRIES);
            }
        }

        /// <summary>
        /// Writes under the "cvs" name; DeleteCaches removes this file as well.
        /// </summary>
        public bool TrySetCurrentValueEntries(List<CurrentValuesListEntryReply> listEntries)
        {
            lock (_currentValuesMetaCacheLock)
            {
                return _cacheManager.Set(CACHE_NAME_CURRENT_VALUE_ENTRIES, listEntries, _cacheId);
            }
        }

        public bool TryGetCurrentValueEntries(out List<CurrentValuesListEntryReply> listEntries)
        {
            lock (_currentValuesMetaCacheLock)
            {
                return _cacheManager.Get(CACHE_NAME_CURRENT_VALUE_ENTRIES, out listEntries, _cacheId);
            }
        }

        #endregion

        #region StringParameterTexts

        /// <summary>
        /// Same Exists, Set, Get pattern as the other list caches, under its own lock.
        /// </summary>
        public bool HasStringParameterTexts()
        {
            lock (_stringParameterTextsCacheLock)
            {
                return _cacheManager.Exists(CACHE_NAME_STRING_PARAMETER_TEXTS);
            }
        }

        public bool TrySetStringParameterTexts(List<StringParameterTextsListEntryReply> listEntries)
        {
            lock (_stringParameterTextsCacheLock)
            {
                return _cacheManager.Set(CACHE_NAME_STRING_PARAMETER_TEXTS, listEntries, _cacheId);
            }
        }

        /// <summary>
        /// Try to get a StringParameterTexts JSON cache file.
        /// </summary>
        /// <param name="listEntries">The deserialized content of the JSON file.</param>
        /// <returns>True, if the cache file could be accessed, determined to be up to date, valid and deserialized.</returns>
        public bool TryGetStringParameterTexts(out List<StringParameterTextsListEntryReply> listEntries)
        {
            lock (_stringParameterTextsCacheLock)
            {
                return _cacheManager.Get(CACHE_NAME_STRING_PARAMETER_TEXTS, out listEntries, _cacheId);
            }
        }

        #endregion

        #region InfoTextsCache

        /// <summary>
        /// Same Exists, Set, Get pattern, guarded by the info texts lock.
        /// </summary>
        public bool HasInfoTexts()
        {
            lock (_infoTextsCacheLock)
            {
                return _cacheManager.Exists(CACHE_NAME_INFO_TEXTS);
            }
        }

        public bool TrySetInfoTexts(List<InfoTextListEntryReply> listEntries)
        {
            lock (_infoTextsCacheLock)
            {
                return _cacheManager.Set(CACHE_NAME_INFO_TEXTS, listEntries, _cacheId);
            }
        }

        /// <summary>
        /// Try to get an InfoTexts JSON cache file.
        /// </summary>
        /// <param name="listEntries">The deserialized content of the JSON file.</param>
        /// <returns>True, if the cache file could be accessed, determined to be up to date, valid and deserialized.</returns>
        public bool TryGetInfoTexts(out List<InfoTextListEntryReply> listEntries)
        {
            lock (_infoTextsCacheLock)
            {
                return _cacheManager.Get(CACHE_NAME_INFO_TEXTS, out listEntries, _cacheId);
            }
        }

        #endregion

        #region Unit Texts Cache

        /// <summary>
        /// Same Exists, Set, Get pattern, guarded by the unit texts lock.
        /// </summary>
        public bool HasUnitTexts()
        {
            lock (_unitTextsCacheLock)
            {
                return _cacheManager.Exists(CACHE_NAME_UNIT_TEXTS);
            }
        }

        public bool TrySetUnitTexts(List<UnitTextsListEntryReply> listEntries)
        {
            lock (_unitTextsCacheLock)
            {
                return _cacheManager.Set(CACHE_NAME_UNIT_TEXTS, listEntries, _cacheId);
            }
        }

        public bool TryGetUnitTexts(out List<UnitTextsListEntryReply> listEntries)
        {
            lock (_unitTextsCacheLock)
            {
                return _cacheManager.Get(CACHE_NAME_UNIT_TEXTS, out listEntries, _cacheId);
            }
        }

        #endregion

        #region ValueDescriptors

        /// <summary>
        /// The value-descriptor cache holds a tree rather than a list, which is why its Set and Get
        /// use the tree serializer options.
        /// </summary>
        public bool HasValueDescriptors()
        {
            lock (_valueDescriptorsLock)
            {
                return _cacheManager.Exists(CACHE_NAME_VALUE_DESCRIPTORS);
            }
        }

        /// <summary>
        /// Uses the tree options and shared reference-handling context instead of the default
        /// options, so a nested TreeNode of wrappers goes through the tree-aware path.
        /// </summary>
        public bool TrySetValueDescriptors(TreeNode<ValueDescriptorLegacyWrapper> descriptors)
        {
            lock (_valueDescriptorsLock)
            {
                return _cacheManager.Set(CACHE_NAME_VALUE_DESCRIPTORS, descriptors, _treeNodeJsonCacheSerializerOptions, _treeNodeSerializerContext, _cacheId);
            }
        }

        /// <summary>
        /// Must read with the same tree options and context as TrySetValueDescriptors, since the
        /// file was written with them.
        /// </summary>
        public bool TryGetValueDescriptors(out TreeNode<ValueDescriptorLegacyWrapper> descriptors)
        {
            lock (_valueDescriptorsLock)
            {
                return _cacheManager.Get(CACHE_NAME_VALUE_DESCRIPTORS, _treeNodeJsonCacheSerializerOptions, _treeNodeSerializerContext, out descriptors, _cacheId);
            }
        }

        #endregion

        #region LogEntries

        /// <summary>
        /// Checks whether some current logs are stored in this cache instance.
        /// </summary>
        /// <returns>Whether this cache instance contains any logs.</returns>
        public bool HasLogEntries()
        {
            // Answers from the in-memory list only; no file is consulted.
            lock (_currentLogsCacheLock)
            {
                return _currentLogsCache.Count > 0;
            }
        }

        /// <summary>
        /// Replaces the current logs stored in this cache instance with the given log entries.
        /// </summary>
        /// <param name="listEntries">The list of log entries to set.</param>
        /// <returns><c>true</c> if the log entries were successfully set, otherwise <c>false</c>.</returns>
        public bool TrySetLogEntries(IList<ErrorLogEntry> listEntries)
        {
            // Clears first, then copies the given entries in their given order; a null list makes
            // AddRange throw after the clear, leaving the list empty.
            lock (_currentLogsCacheLock)
            {
                _currentLogsCache.Clear();
                _currentLogsCache.AddRange(listEntries);
                return true;
            }
        }

        /// <summary>
        /// Adds an entry only when the list does not already contain an equal one, so duplicates
        /// return false and leave the list unchanged.
        /// </summary>
        public bool TryAddLogEntry(ErrorLogEntry entry)
        {
            lock (_currentLogsCacheLock)
            {
                // Contains uses ErrorLogEntry's equality, so what counts as a duplicate depends on
                // how that type compares.
                if (_currentLogsCache.Contains(entry))
                    return false;

                // New entries go to index 0, so the list stays newest-first; entries from
                // TrySetLogEntries keep their order behind them.
                _currentLogsCache.Insert(0, entry);
                return true;
            }
        }

        /// <summary>
        /// Always returns true, with an empty list when no entries are held.
        /// </summary>
        public bool TryGetLogEntries(out IList<ErrorLogEntry> listEntries)
        {
            lock (_currentLogsCacheLock)
            {
                // ToList hands out a new list, so callers can enumerate or change it without
                // holding the lock or altering the cache.
                listEntries = _currentLogsCache.ToList();
                return true;
            }
        }

        #endregion

        #region Components

        /// <summary>
        /// Components and value descriptors share one version constant, so both names change
        /// together.
        /// </summary>
        public bool HasComponents()
        {
            lock (_componentsLock)
            {
                return _cacheManager.Exists(CACHE_NAME_COMPONENTS);
            }
        }

        /// <summary>
        /// Components are written with the tree options, the same as the value descriptors.
        /// </summary>
        public bool TrySetComponents(List<Component> components)
        {
            lock (_componentsLock)
            {
                return _cacheManager.Set(CACHE_NAME_COMPONENTS, components, _treeNodeJsonCacheSerializerOptions, _treeNodeSerializerContext, _cacheId);
            }
        }

        public bool TryGetComponents(out List<Component> components)
        {
            lock (_componentsLock)
            {
                return _cacheManager.Get(CACHE_NAME_COMPONENTS, _treeNodeJsonCacheSerializerOptions, _treeNodeSerializerContext, out components, _cacheId);
            }
        }

        #endregion

        #region Delete

        /// <summary>
        /// Will delete all locally stored cache files.
        /// </summary>
        public bool DeleteCaches(bool deleteDirectory = false)
        {
            // Starts true and turns false on any failed removal, but every cache is still
            // attempted, so one failure does not stop the rest.
            bool success = true;
            lock (_menuEntriesCacheLock)
            {
                // Remove runs only when the file exists, so a cache that was never written counts
                // as success rather than failure.
                if (_cacheManager.Exists(CACHE_NAME_MENU_ENTRIES) && !_cacheManager.Remove(CACHE_NAME_MENU_ENTRIES, true))
                {
                    _logger.Error("Failed to delete menu entry infos cache file!");
                    success = false;
                }
            }

            lock (_parameterCacheLock)
            {
                if (_cacheManager.Exists(CACHE_NAME_PARAMETER_ENTRIES) && !_cacheManager.Remove(CACHE_NAME_PARAMETER_ENTRIES, true))
                {
                    _logger.Error("Failed to delete parameter meta-info cache file!");
                    success = false;
                }
            }

            lock (_stringParameterTextsCacheLock)
            {
                if (_cacheManager.Exists(CACHE_NAME_STRING_PARAMETER_TEXTS) && !_cacheManager.Remove(CACHE_NAME_STRING_PARAMETER_TEXTS, true))
                {
                    _logger.Error("Failed to delete string parameter meta-info cache file!");
                    success = false;
                }
            }

            lock (_infoTextsCacheLock)
            {
                if (_cacheManager.Exists(CACHE_NAME_INFO_TEXTS) && !_cacheManager.Remove(CACHE_NAME_INFO_TEXTS, true))
                {
                    _logger.Error("Failed to delete info texts cache file!");
                    success = false;
                }
            }

            lock (_currentValuesMetaCacheLock)
            {
                if (_cacheManager.Exists(CACHE_NAME_CURRENT_VALUE_ENTRIES) && !_cacheManager.Remove(CACHE_NAME_CURRENT_VALUE_ENTRIES, true))
                {
                    _logger.Error("Failed to delete current values meta-info cache file!");
                    success = false;
                }
            }

            lock (_unitTextsCacheLock)
            {
                if (_cacheManager.Exists(CACHE_NAME_UNIT_TEXTS) && !_cacheManager.Remove(CACHE_NAME_UNIT_TEXTS, true))
                {
                    _logger.Error("Failed to delete unit texts cache file!");
                    success = false;
                }
            }

            lock (_valueDescriptorsLock)
            {
                if (_cacheManager.Exists(CACHE_NAME_VALUE_DESCRIPTORS) && !_cacheManager.Remove(CACHE_NAME_VALUE_DESCRIPTORS, true))
                {
                    _logger.Error("Failed to delete value descriptors cache file!");
                    success = false;
                }
            }

            lock (_componentsLock)
            {
                if (_cacheManager.Exists(CACHE_NAME_COMPONENTS) && !_cacheManager.Remove(CACHE_NAME_COMPONENTS, true))
                {
                    _logger.Error("Failed to delete components cache file!");
                    success = false;
                }
            }

            // With deleteDirectory set, the whole directory for the cache key is deleted after the
            // individual removals.
            if (deleteDirectory)
            {
                CommunicationCacheManager.DeleteDirectory(_cacheKey, true, false, false);
            }
            
            // Clearing the in-memory copy makes the next GetStoredCacheConfiguration read the disk
            // again; the in-memory log entries are left as they are.
            _memoryCachedConfig = null;

            return success;
        }

        /// <summary>
        /// Will delete value descriptor caches if the knowledge of descriptors may have changed.
        /// In release mode this method does nothing, in case of development this method will delete
        /// descriptor caches to learn about initialization code failures.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void DeleteValueDescriptorCaches()
        {
            // Failures are only logged here; nothing is returned. In builds without DEBUG the call
            // sites are removed, so this body never runs.
            lock (_valueDescriptorsLock)
            {
                if (_cacheManager.Exists(CACHE_NAME_VALUE_DESCRIPTORS) && !_cacheManager.Remove(CACHE_NAME_VALUE_DESCRIPTORS, true))
                {
                    _logger.Error("Failed to delete value descriptors cache file!");
                }
            }

            lock (_componentsLock)
            {
                if (_cacheManager.Exists(CACHE_NAME_COMPONENTS) && !_cacheManager.Remove(CACHE_NAME_COMPONENTS, true))
                {
                    _logger.Error("Failed to delete components cache file!");
                }
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Returns the in-memory copy when present; otherwise reads the XML file, retrying on a
        /// failed or throwing read. A missing file returns null at once without retrying. With the
        /// defaults 3 and 500 there are at most three reads and two 500 ms sleeps, so about 1000 ms
        /// of waiting; maxTries 0 or less skips the loop and returns null.
        /// </summary>
        public CachedBoilerConfiguration GetStoredCacheConfiguration(int maxTries = 3, int backoffMs = 500)
        {
            // Return in-memory config (has priority)
            var memoryCachedConfig = _memoryCachedConfig;
            // The field is read once into a local, so the null check and the returned reference
            // are the same object.
            if (memoryCachedConfig is not null)
            {
                return memoryCachedConfig;
            }

            var cacheDirectory = Path.Combine(CacheDirectoryUtil.GetCacheDirectory(_cacheKey), "Localized");
            var configPath = Path.Combine(cacheDirectory, CACHE_CONFIG_XML_FILENAME);

            for (int i = 0; i < maxTries; i++)
            {
                try
                {
                    // File may not exist at that time, so inform that by returning null!
                    if (!File.Exists(configPath))
                    {
                        return null;
                    }

                    CachedBoilerConfigurationXmlSerializer serializer = new(_logger);
                    // A fresh serializer is built on each attempt; a false result falls through to
                    // the sleep and the next try.
                    bool success = serializer.TryDeserialize(configPath, out CachedBoilerConfiguration cachedBoilerConfiguration);

                    if (success)
                    {
                        // Only a successful read fills the in-memory copy, so failed reads keep
                        // the disk as the source for the next call.
                        _memoryCachedConfig = cachedBoilerConfiguration;
                        return cachedBoilerConfiguration;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"[GetStoredCacheConfiguration] An exception occurred: {ex.Message}", ex);
                }

                // Give it a little time if the race condition persists or the error could not be resolved for any other reason
                if (i < maxTries - 1)
                {
                    // No sleep follows the last attempt, so the final failure returns null without
                    // waiting.
                    Thread.Sleep(backoffMs);
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the configuration to the same path the getter reads, retrying with a pause
        /// between failed attempts, and returns whether any attempt succeeded.
        /// </summary>
        public bool SetStoredCacheConfiguration(CachedBoilerConfiguration config, int maxTries = 3, int backoffMs = 500)
        {
            // Will probably be changed soon by calling methods anyways, so reset memory cached in any case
            _memoryCachedConfig = null;

            // The in-memory copy was already cleared above, so even a rejected null argument
            // forces the next getter call to go to disk.
            if (config is null)
            {
                _logger.Error("[SetStoredCacheConfiguration] Argument was null.");
                return false;
            }

            var cacheDirectory = Path.Combine(CacheDirectoryUtil.GetCacheDirectory(_cacheKey), "Localized");
            var configPath = Path.Combine(cacheDirectory, CACHE_CONFIG_XML_FILENAME);
            var success = false;

            // Try up to maxTries times until the serialization succeeds.
            for (int i = 0; !success && i < maxTries; i++)
            {
                try
                {
                    CachedBoilerConfigurationXmlSerializer serializer = new(_logger);
                    // The loop condition stops retrying as soon as one attempt reports success, so
                    // a successful write is never repeated.
                    success = serializer.TrySerialize(configPath, config);
                }
                catch (Exception ex)
                {
                    _logger.Error($"[SetStoredCacheConfiguration] An exception occurred: {ex.Message}", ex);
                }

                // Give it a little time (backoff / race condition)
                if (!success && i < maxTries - 1)
                {
                    // With maxTries 3 the sequence is try, sleep, try, sleep, try; no sleep
                    // follows the third failure.
                    Thread.Sleep(backoffMs);
                }
            }

            // Delete file if failed completely (plan B)
            if (!success)
            {
                // After every attempt failed, the file is removed so the getter's existence check
                // returns null instead of reading an older or partly written file; a failure here
                // is only logged.
                try
                {
                    if (File.Exists(configPath))
                    {
                        File.Delete(configPath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"[SetStoredCacheConfiguration] Failed to delete file. {ex.Message}", ex);
                }
            }

            // The in-memory copy is not filled on success, so the next getter call reads the file
            // just written.
            return success;
        }
    }

    /// <summary>
    /// Pairs a value descriptor with its menu entry; it is the node type of the cached
    /// value-descriptor tree.
    /// </summary>
    [Serializable]
    internal class ValueDescriptorLegacyWrapper
    {
        public IValueDescriptor ValueDescriptor { get; }

        public MenuListEntryReply MenuEntry { get; }

        /// <summary>
        /// Both properties are get-only, so System.Text.Json fills them through this constructor,
        /// matching the parameters to the properties by name.
        /// </summary>
        [System.Text.Json.Serialization.JsonConstructor]
        public ValueDescriptorLegacyWrapper(IValueDescriptor valueDescriptor, MenuListEntryReply menuEntry)
        {
            ValueDescriptor = valueDescriptor;
            MenuEntry = menuEntry;
        }
    }

    /// <summary>
    /// Holds the descriptors found for five customer string parameters; the properties are replaced
    /// together on each ResolveValues call that gets past its early returns.
    /// </summary>
    internal sealed class ValueReferencesCache
    {
        #region User relevant Value References

        public IValueDescriptor CustomerLastName { get; set; }

        public IValueDescriptor CustomerFirstName { get; set; }

        public IValueDescriptor CustomerAddressStreet { get; set; }

        public IValueDescriptor CustomerAddressPostalCode { get; set; }

        public IValueDescriptor CustomerAddressCity { get; set; }

        #endregion

        #region User relevant Value Resolution

        /// <summary>
        /// Walks every component's value tree and fills each of the five slots with the first
        /// descriptor its predicate accepts, then stores all five results. Slots left unmatched
        /// become null, replacing any earlier value.
        /// </summary>
        public void ResolveValues(State.Context context, IReadOnlyList<Component> components)
        {
            // A null context or component list, or a context that is not Idgas2 with ID-based
            // protocol, returns before the assignments, so the earlier properties stay as they
            // were.
            if (context == null || components == null) return;
            if ((context.BoilerControllerType != BoilerControllerType.Idgas2) || !context.IsIdBasedProtocolEnabled) return;

            IValueDescriptor resolvedLastName = null;
            IValueDescriptor resolvedFirstName = null;
            IValueDescriptor resolvedAddressStreet = null;
            IValueDescriptor resolvedAddressPostalCode = null;
            IValueDescriptor resolvedAddressCity = null;

            // Shared with the traversal callback and UpdateDoContinueSearch; it becomes false once
            // all five slots are filled and is the value the callback returns to Traverse.
            bool doContinueSearch = true;
            for (int i = 0; i < components.Count; i++)
            {
                // The loop visits every component; after all slots are filled the callback still
                // runs for any node Traverse visits but only returns false.
                components[i].Values.Traverse((descriptor, level) =>
                {
                    // Descriptors whose Id does not yield an original id are skipped, and the
                    // current flag is returned unchanged.
                    if (!UniqueIdUtil.TryGetFromUniqueId(descriptor.Id, out _, out var originalId)) return doContinueSearch;
                    // The else-if chain lets one descriptor fill at most one slot, and the null
                    // check keeps the first match. Example: if two descriptors both have original
                    // id 1107 and are string parameters, the earlier one in traversal order stays
                    // as the last name.
                    if (resolvedLastName == null && IsCustomerLastName(context, descriptor, originalId))
                    {
                        resolvedLastName = descriptor;
                        UpdateDoContinueSearch();
                    }
                    else if (resolvedFirstName == null && IsCustomerFirstName(context, descriptor, originalId))
                    {
                        resolvedFirstName = descriptor;
                        UpdateDoContinueSearch();
                    }
                    else if (resolvedAddressStreet == null && IsCustomerAddressStreet(context, descriptor, originalId))
                    {
                        resolvedAddressStreet = descriptor;
                        UpdateDoContinueSearch();
                    }
                    else if (resolvedAddressPostalCode == null && IsCustomerAddressPostalCode(context, descriptor, originalId))
                    {
                        resolvedAddressPostalCode = descriptor;
                        UpdateDoContinueSearch();
                    }
                    else if (resolvedAddressCity == null && IsCustomerAddressCity(context, descriptor, originalId))
                    {
                        resolvedAddressCity = descriptor;
                        UpdateDoContinueSearch();
                    }

                    return doContinueSearch;
                });
                continue;

                // locals //

                void UpdateDoContinueSearch()
                {
                    // True while any slot is still null; with last name, first name, street and
                    // postal code found but no city, the search continues.
                    doContinueSearch =
                        resolvedLastName == null ||
                        resolvedFirstName == null ||
                        resolvedAddressStreet == null ||
                        resolvedAddressPostalCode == null ||
                        resolvedAddressCity == null;
                }
            }

            // All five properties are written at once, including nulls, so a result from an
            // earlier call does not survive a call that fails to find that slot.
            CustomerLastName = resolvedLastName;
            CustomerFirstName = resolvedFirstName;
            CustomerAddressStreet = resolvedAddressStreet;
            CustomerAddressPostalCode = resolvedAddressPostalCode;
            CustomerAddressCity = resolvedAddressCity;
        }

        /// <summary>
        /// Each predicate repeats the controller and protocol check, so it returns false on its own
        /// outside an Idgas2 context with ID-based protocol enabled.
        /// </summary>
        private static bool IsCustomerLastName(State.Context context, IValueDescriptor descriptor, ushort originalId)
        {
            if ((context.BoilerControllerType != BoilerControllerType.Idgas2) || !context.IsIdBasedProtocolEnabled)
                return false;

            // Matches only original id 1107 with the StringParameter category; the same id with
            // another category is not accepted.
            return originalId == 1107 && descriptor.ValueCategory == ValueCategory.StringParameter;
        }

        /// <summary>
        /// Same check as IsCustomerLastName, for original id 1108 with the StringParameter
        /// category.
        /// </summary>
        private static bool IsCustomerFirstName(State.Context context, IValueDescriptor descriptor, ushort originalId)
        {
            if ((context.BoilerControllerType != BoilerControllerType.Idgas2) || !context.IsIdBasedProtocolEnabled)
                return false;

            return originalId == 1108 && descriptor.ValueCategory == ValueCategory.StringParameter;
        }

        /// <summary>
        /// Same check, for original id 1109 with the StringParameter category.
        /// </summary>
        private static bool IsCustomerAddressStreet(State.Context context, IValueDescriptor descriptor, ushort originalId)
        {
            if ((context.BoilerControllerType != BoilerControllerType.Idgas2) || !context.IsIdBasedProtocolEnabled)
                return false;

            return originalId == 1109 && descriptor.ValueCategory == ValueCategory.StringParameter;
        }

        /// <summary>
        /// Same check, for original id 1110 with the StringParameter category.
        /// </summary>
        private static bool IsCustomerAddressPostalCode(State.Context context, IValueDescriptor descriptor, ushort originalId)
        {
            if ((context.BoilerControllerType != BoilerControllerType.Idgas2) || !context.IsIdBasedProtocolEnabled)
                return false;

            return originalId == 1110 && descriptor.ValueCategory == ValueCategory.StringParameter;
        }

        /// <summary>
        /// Same check, for original id 1111 with the StringParameter category.
        /// </summary>
        private static bool IsCustomerAddressCity(State.Context context, IValueDescriptor descriptor, ushort originalId)
        {
            if ((context.BoilerControllerType != BoilerControllerType.Idgas2) || !context.IsIdBasedProtocolEnabled)
                return false;

            return originalId == 1111 && descriptor.ValueCategory == ValueCategory.StringParameter;
        }

        #endregion
    }
}
