/*
 * Resolves localized text for the app from two places: the embedded resource set for the current
 * UI culture, and per-data-source text tables that are held by one cache manager per CacheKey,
 * each backed by a cache directory. A caller first asks ShouldLoadLanguageFile, which checks
 * memory and then disk, and only sends a table through OnLanguageFileReceived when neither has it.
 * GetString then finds the manager for the key and reads either the imported cache entry or the
 * entry named for the current language. SetCulture switches process and thread cultures, renames
 * the current cache entry and raises LanguageChanged. Data source removal events drop the manager
 * for that key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.Caching;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Communication;
using Communication.Common.Caching;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Data.Text.Serialization;
using Communication.Plugin;
using GalaSoft.MvvmLight;
using log4net;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Manager;

namespace Visualization.App.Model.Common.Localization;

internal class LanguageManager : DataSourceAsyncEventListenerAdapter, ILanguageManager, ILanguageFileHandler,
    ILanguageFileResolver
{
    private const string RESOURCE =
        "Visualization.App.Resources.Localization.Resources";

    private const string LANGUAGE_FILENAME = "lang";
    private const int LANGUAGE_FILE_VERSION = 1;
    /// <summary>
    /// Imported caches always use the entry name built for Language.DE, whatever the current
    /// culture is, so imported tables are stored and read under one fixed name.
    /// </summary>
    private static readonly string IMPORT_CACHE_NAME = GetCacheFileName(Language.DE);

    /// <summary>
    /// Entries not read for five minutes may be evicted from the in-memory cache.
    /// </summary>
    private static readonly CacheItemPolicy CACHE_POLICY = new()
        { SlidingExpiration = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Used by every CacheManager created here, so tables are read back in the same format they
    /// were written in; the converter handles dictionaries keyed by TextId rather than by string.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonFileSerializerOptions =
        new(JsonSerializerOptions.Default)
        {
            IncludeFields = true,
            WriteIndented = true,
            Converters = { new TextIdDictionaryJsonConverter() }
        };

    /// <summary>
    /// One manager per data source key; a concurrent map lets lookups run while removal events and
    /// received files add or drop entries.
    /// </summary>
    private readonly ConcurrentDictionary<CacheKey, CacheManager> _fileCaches;
    private readonly ResourceManager _resourceManager;
    private readonly object _languageChangedLock = new();
    private readonly ILog _logger = Logging.Logger.Default();
    /// <summary>
    /// Entry name for non-imported keys; it follows the culture and changes in SetCulture.
    /// </summary>
    private string _currentLanguageCacheName;
    private CultureInfo _cultureInfo;
    private readonly RegionInfo _regionInfo;

    public LanguageManager(IDataSourceManager? dataSourceManager = null)
    {
        _regionInfo = RegionInfo.CurrentRegion;
        _cultureInfo = CultureInfo.CurrentUICulture;
        _resourceManager = new ResourceManager(RESOURCE,
            typeof(LanguageManager).Assembly);

        // Registered before the design-mode return, so AppResourceTextId values resolve against
        // this resource manager in the designer as well.
        AppResourceTextId.SetCustomResolveFunction(GetString);

        // In the designer only resource lookup is set up: the cache map and cache name stay
        // unassigned and no event subscription is made.
        if (ViewModelBase.IsInDesignModeStatic)
            return;

        _currentLanguageCacheName = GetCacheFileName(_cultureInfo.ToLanguage());

        _fileCaches = new ConcurrentDictionary<CacheKey, CacheManager>();
        dataSourceManager?.SubscribeToEvents(this);
    }

    protected event EventHandler? LanguageChanged;

    /// <summary>
    /// Subscriptions made through the interface are forwarded to the protected event under a lock,
    /// so concurrent add and remove calls do not lose handlers.
    /// </summary>
    event EventHandler ILanguageManager.LanguageChanged
    {
        add
        {
            lock (_languageChangedLock)
            {
                LanguageChanged += value;
            }
        }
        remove
        {
            lock (_languageChangedLock)
            {
                LanguageChanged -= value;
            }
        }
    }

    public RegionInfo GetRegionInfo()
    {
        return _regionInfo;
    }

    public CultureInfo GetCulture()
    {
        return _cultureInfo;
    }

    public void SetCulture(CultureInfo cultureInfo)
    {
        if (cultureInfo == null)
        {
            Logging.Logger.Default()
                .Fatal("Tried to assign null culture info as app culture.");
            return;
        }

        try
        {
            // A culture with the same language as the installed UI culture is replaced by it; for
            // example, requesting "de" on a "de-AT" installation uses "de-AT", which keeps the
            // regional formats.
            if (cultureInfo.TwoLetterISOLanguageName.Equals(
                    CultureInfo.InstalledUICulture.TwoLetterISOLanguageName,
                    StringComparison.OrdinalIgnoreCase))
                cultureInfo = CultureInfo.InstalledUICulture;

            CultureInfo.CurrentUICulture = cultureInfo;
            CultureInfo.CurrentCulture = cultureInfo;

            // The defaults apply to threads created later, and the thread properties apply to the
            // calling thread.
            CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
            CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
            Thread.CurrentThread.CurrentCulture = cultureInfo;
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to set default (UI) culture for threads.", ex);
        }

        // The comparison uses the culture after substitution; an unchanged culture neither renames
        // the cache entry nor raises the event. This runs even when setting the thread cultures
        // failed.
        if (Equals(_cultureInfo, cultureInfo)) return;

        _currentLanguageCacheName = GetCacheFileName(cultureInfo.ToLanguage());
        _cultureInfo = cultureInfo;
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public string GetString(string resourceKey)
    {
        return _resourceManager.GetString(resourceKey, _cultureInfo);
    }

    /// <summary>
    /// Resource ids and constant ids resolve without any cache; all other ids need a manager
    /// registered for the key, or the result is empty.
    /// </summary>
    public string GetString(ITextId? resourceKey, CacheKey key)
    {
        if (resourceKey == null)
            return string.Empty;

        if (resourceKey is AppResourceTextId appTextId)
            return appTextId.ResolveText();

        if (resourceKey is ConstantTextId constTextId)
            return constTextId.ResolveText();

        if (_fileCaches.TryGetValue(key, out CacheManager cacheManager) is false)
            return string.Empty;

        var cacheName = key.IsImportedCache
            ? IMPORT_CACHE_NAME
            : _currentLanguageCacheName;
        // A failed Get is only logged here; the null check below decides whether to return early.
        if (cacheManager.Get(cacheName,
                out ConcurrentDictionary<TextId, string> textsMap) is false)
            _logger.Error("Cache manager could not fetch the texts cache!");
        if (textsMap == null!)
        {
            _logger.Error("Cache manager could not fetch the texts cache!");
            return string.Empty;
        }

        // The callback runs for ids missing from the table. A missing TextId is written into
        // textsMap so later lookups hit it without logging again: "unit_" keys get an empty
        // string, any other key gets itself, so a missing "btn_ok" is shown as "btn_ok". Other id
        // types are logged and return empty without being stored.
        return resourceKey.ResolveText(textsMap,
            textId =>
            {
                if (textId is TextId realTextId)
                {
                    if (realTextId.Key.StartsWith("unit_",
                            StringComparison.Ordinal))
                    {
                        _logger.Warn(
                            $"Text for key \"{realTextId.Key}\" (unit) not found! Appending empty value, to avoid flooding the logs.");
                        textsMap[realTextId] = string.Empty;
                        return string.Empty;
                    }

                    _logger.Warn(
                        $"Text for key \"{realTextId.Key}\" not found! Appending key as value, to avoid flooding the logs.");
                    textsMap[realTextId] = realTextId.Key;
                    return realTextId.Key;
                }

                _logger.Warn(
                    $"Text for key \"{resourceKey}\" (type: {textId?.GetType().Name}) not found!");
                return string.Empty;
            });
    }

    public override Task OnDataSourceRemoveAsync(
        DataSourceRemoveEventArgs eventArgs)
    {
        // Connection events carry their key; for other sources a key is built from the source id,
        // so only connections can arrive here without a key.
        var cacheKey = eventArgs.IsConnection
            ? eventArgs.CacheKey
            : new CacheKey(eventArgs.SourceInfo.SourceId);
        if (cacheKey is null)
        {
            _logger.Error(
                "Failed to remove language cache from memory after connection was removed. Cache key was not provided.");
            return Task.FromResult(false);
        }

        // A missing manager is reported only for connection removals.
        if (!_fileCaches.TryRemove(cacheKey.Value, out CacheManager? cacheManager)
            && eventArgs.IsConnection)
            _logger.Warn(
                "Failed to remove language cache from memory after connection was removed.");

        // For non-connection sources the imported entry is also removed; cacheManager is null when
        // no manager was registered for the key. Failures are logged and the method still returns
        // true.
        if (eventArgs.IsConnection is false)
        {
            try
            {
                cacheManager?.Remove(IMPORT_CACHE_NAME, true);
            }
            catch (Exception ex)
            {
                _logger.Error(
                    "[LanguageManager.OnDataSourceRemoveAsync] Failed to cleanup cache.",
                    ex);
            }
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Overwrites the entry when a manager exists for the key; otherwise creates one in the
    /// directory for the key and language, writes the table, then registers it. A new manager that
    /// fails either step is disposed so it does not outlive the call unregistered, and a lost race
    /// on TryAdd returns false.
    /// </summary>
    private bool AddLanguageCache(CacheKey key, Language language,
        ConcurrentDictionary<TextId, string> languageFile)
    {
        try
        {
            // The entry name is chosen the same way as in GetString, so a stored table is found
            // there later.
            var cacheName = key.IsImportedCache
                ? IMPORT_CACHE_NAME
                : _currentLanguageCacheName;
            if (_fileCaches.TryGetValue(key, out CacheManager cacheManager))
            {
                if (cacheManager.Set(cacheName, languageFile!, true) is false)
                {
                    _logger.Error($"Failed to update language cache for {key}");
                    return false;
                }
            }
            else
            {
                var directory = CacheDirectoryUtil.GetCacheDirectory(key, language);
                cacheManager = new CacheManager(cacheName, CACHE_POLICY, directory)
                {
                    SerializerOptions = JsonFileSerializerOptions
                };
                if (cacheManager.Set(cacheName, languageFile!, true) is false)
                {
                    _logger.Error($"Failed to set language cache for {key}");
                    cacheManager.Dispose();
                    return false;
                }

                if (_fileCaches.TryAdd(key, cacheManager) is false)
                {
                    _logger.Error("Failed to add language cache manager");
                    cacheManager.Dispose();
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to write language cache for {key}", ex);
            return false;
        }

        return true;
    }

    private static string GetCacheFileName(Language language)
    {
        // With version 1 the name is "langv1-" followed by the language code; the file on disk
        // adds ".jcache".
        return $"{LANGUAGE_FILENAME}v{LANGUAGE_FILE_VERSION}-{language.ToLanguageCode()}";
    }

    private void CleanupIncompatibleCache(string cacheDirectory)
    {
        try
        {
            if (Directory.Exists(cacheDirectory) is false)
                return;

            var cacheFiles = Directory.GetFiles(cacheDirectory);

            // Files named like a language cache of any version are deleted unless they carry the
            // current version: "langv0-EN.jcache" is removed, "langv1-EN.jcache" is kept, and
            // files matching neither pattern are left alone.
            var cacheFileNameRegex = new Regex(@"langv\d+-[A-Z]{2}\.jcache");
            var isCacheFileCompatible =
                new Regex($@"{LANGUAGE_FILENAME}v{LANGUAGE_FILE_VERSION}-[A-Z]{{2}}\.jcache");

            foreach (var file in cacheFiles)
            {
                var fileName = Path.GetFileName(file);
                if (fileName == null ||
                    !cacheFileNameRegex.IsMatch(fileName) ||
                    isCacheFileCompatible.IsMatch(fileName))
                    continue;
                File.Delete(file);
                _logger.Info($"Removed outdated language cache file '{fileName}'");
            }
        }
        catch (Exception ex)
        {
            _logger.Error(
                "Failed to cleanup (remove incompatible files) the cache directory.",
                ex);
        }
    }

    /// <summary>
    /// Cleanup runs before the existence check, so a file of an old version never counts as
    /// present. The file checked is named for the given language, while the manager reads the entry
    /// named for the current culture.
    /// </summary>
    private bool LoadLanguageCache(CacheKey cacheKey, Language language)
    {
        var cacheDirectory = CacheDirectoryUtil.GetCacheDirectory(cacheKey, language);
        var cacheFileName = GetCacheFileName(language) + ".jcache";

        var cachePath = Path.Combine(cacheDirectory, cacheFileName);
        CleanupIncompatibleCache(cacheDirectory);
        if (File.Exists(cachePath) is false)
            return false;

        CacheManager? cacheManager = null;
        try
        {
            cacheManager = new CacheManager(_currentLanguageCacheName, CACHE_POLICY,
                cacheDirectory)
            {
                SerializerOptions = JsonFileSerializerOptions
            };
            if (cacheManager.Get(_currentLanguageCacheName,
                    out ConcurrentDictionary<TextId, string> texts) is false)
                throw new Exception("Cache manager could not fetch the texts cache!");
            // An empty table counts as a failure, so the caller requests the file again instead of
            // serving nothing.
            if (texts.Count == 0)
                throw new Exception("Empty language cache loaded.");

            if (_fileCaches.TryAdd(cacheKey, cacheManager) is false)
                throw new Exception(
                    "Failed to add cache manager instance to language manager.");
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to load language file.", ex);
            cacheManager?.Dispose();
            return false;
        }

        return true;
    }

    /// <summary>
    ///     Checks the memory/file cache for the language file.
    /// </summary>
    /// <param name="forCacheKey">The key for the cache</param>
    /// <param name="language">Language of the file</param>
    /// <returns>True if the language file needs to be loaded, false otherwise</returns>
    public bool ShouldLoadLanguageFile(CacheKey forCacheKey, Language language)
    {
        // A manager already in memory wins; otherwise the disk cache is tried, and true is
        // returned only when neither source supplied a table.
        if (_fileCaches.ContainsKey(forCacheKey))
        {
            _logger.Debug("Found language file in memory cache.");
            return false;
        }

        return !LoadLanguageCache(forCacheKey, language);
    }

    public bool OnLanguageFileReceived(CacheKey cacheKey, Language language,
        IReadOnlyDictionary<TextId, string> languageFile)
    {
        if (languageFile == null)
            return false;
        // The table is copied into a concurrent dictionary because GetString writes fallback
        // values into the cached table while other threads may be reading it.
        var languageFileDict = new ConcurrentDictionary<TextId, string>(languageFile);
        return AddLanguageCache(cacheKey, language, languageFileDict);
    }
}
