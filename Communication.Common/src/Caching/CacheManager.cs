using System.Text.Json;
using Communication.Common.Caching.FileHandling;
using Communication.Common.Data.Collections.Serialization;
using Logging;
using System.Runtime.Caching;
using Common.Constants;
using log4net;

namespace Communication.Common.Caching
{
    /// <summary>
    /// Two-tier cache. Items live in a MemoryCache under one shared policy and, when a directory is
    /// given, also as one file per key named key + CACHE_FILE_EXTENSION. Reads fall back to the
    /// file and reload it into memory.
    /// </summary>
    public class CacheManager : IDisposable
    {
        /// <summary>
        /// The file extension of the cache files
        /// </summary>
        public const string CACHE_FILE_EXTENSION = ".jcache";

        private MemoryCache _memoryCache;
        private readonly CacheItemPolicy _cachingPolicy;
        private readonly ILog _logger;
        private readonly string _fileCacheDirectory;

        public string CacheDirectory => _fileCacheDirectory;
        /// <summary>
        /// Default options for overloads that take none, and whenever a passed options argument is
        /// null.
        /// </summary>
        public JsonSerializerOptions SerializerOptions { get; init; }

        private bool _disposed = false;

        public CacheManager(
            string cacheName,
            CacheItemPolicy policy,
            string fileCacheDirectory = null,
            ILog logger = null)
        {
            if (string.IsNullOrWhiteSpace(cacheName))
            {
                throw new ArgumentException("You need to specify a cache name", nameof(cacheName));
            }

            _cachingPolicy = policy ?? throw new ArgumentException("You need to specify a memory caching policy", nameof(policy));

            // Each instance creates its own MemoryCache, so managers never share memory entries,
            // but they still share files when given the same directory.
            _memoryCache = new MemoryCache(cacheName);
            // A null directory turns file caching off: Set skips writing and FileCacheExists
            // reports false, so Get, Exists and Remove only see memory.
            _fileCacheDirectory = fileCacheDirectory;

            _logger = logger ?? Logger.Default();
        }

        /// <summary>
        /// Sets an item in cache
        /// </summary>
        /// <param name="key">The key of the item</param>
        /// <param name="value">The item's value</param>
        /// <param name="serialize">If the cache should then serialize the item to file as a json</param>
        /// <returns>True if successful, false if any exception occurred</returns>
        public bool Set(string key, object value, bool serialize = true)
        {
            // We try to cache in memory, then we serialize
            var successfullyCached = TrySetMemoryCache(key, value);
            var successfullySerialized = true;
            // The file is written only after the memory write succeeded, so a failed memory write
            // never leaves a fresh file behind.
            if (serialize && successfullyCached)
            {
                // If we have a cache directory, we can serialize the value
                if (CacheDirectory != null)
                {
                    successfullySerialized = TrySerializeFileCache(key, value, SerializerOptions);
                    if (!successfullySerialized)
                    {
                        _logger.Error($"Failed to serialize cache item '{key}'");
                    }
                }
                
            }

            // False when the file write failed even though memory already holds the new value;
            // memory is not rolled back.
            return successfullyCached && successfullySerialized;
        }

        /// <summary>
        /// Sets an item in cache
        /// </summary>
        /// <param name="key">The key of the item</param>
        /// <param name="value">The item's value</param>
        /// <returns>True if successful, false if any exception occurred</returns>
        public bool Set(string key, object value, string encKey)
        {
            // We try to cache in memory, then we serialize
            var successfullyCached = TrySetMemoryCache(key, value);
            var successfullySerialized = true;
            // Overloads taking an encryption key have no serialize flag and always write the file
            // when a directory is set.
            if (successfullyCached)
            {
                // If we have a cache directory, we can serialize the value
                if (CacheDirectory != null)
                {
                    successfullySerialized = TrySerializeFileCache(key, value, SerializerOptions, encKey);
                    if (!successfullySerialized)
                    {
                        _logger.Error($"Failed to serialize cache item '{key}'");
                    }
                }
                
            }

            return successfullyCached && successfullySerialized;
        }

        /// <summary>
        /// Sets an item in cache
        /// </summary>
        /// <param name="key">The key of the item</param>
        /// <param name="value">The item's value</param>
        /// <param name="serialize">If the cache should then serialize the item to file as a json</param>
        /// <returns>True if successful, false if any exception occurred</returns>
        public bool Set(string key, object value, JsonSerializerOptions options, TreeNodeReferenceHandlingContext referenceHandlingContext, bool serialize = true)
        {
            // We try to cache in memory, then we serialize
            var successfullyCached = TrySetMemoryCache(key, value);
            var successfullySerialized = true;
            if (serialize && successfullyCached)
            {
                // If we have a cache directory, we can serialize the value
                if (CacheDirectory != null)
                {
                    var serializerOptions = options ?? SerializerOptions;
                    successfullySerialized = TrySerializeFileCache(key, value, serializerOptions, referenceHandlingContext);
                    if (!successfullySerialized)
                    {
                        _logger.Error($"Failed to serialize cache item '{key}'");
                    }
                }
                
            }

            return successfullyCached && successfullySerialized;        
        }

        /// <summary>
        /// Sets an item in cache
        /// </summary>
        /// <param name="key">The key of the item</param>
        /// <param name="value">The item's value</param>
        /// <returns>True if successful, false if any exception occurred</returns>
        public bool Set(string key, object value, JsonSerializerOptions options, TreeNodeReferenceHandlingContext referenceHandlingContext, string encKey)
        {
            // We try to cache in memory, then we serialize
            var successfullyCached = TrySetMemoryCache(key, value);
            var successfullySerialized = true;
            if (successfullyCached)
            {
                // If we have a cache directory, we can serialize the value
                if (CacheDirectory != null)
                {
                    var serializerOptions = options ?? SerializerOptions;
                    successfullySerialized = TrySerializeFileCache(key, value, serializerOptions, referenceHandlingContext, encKey);
                    if (!successfullySerialized)
                    {
                        _logger.Error($"Failed to serialize cache item '{key}'");
                    }
                }
                
            }

            return successfullyCached && successfullySerialized;        
        }

        public bool Get<T>(string key, out T value, string encKey = null)
        {
            // First we try if we can get it from memory
            if (TryGetFromMemoryCache(key, out value))
                return true;
            
            // If the item is not in memory, we can try if it exists as a file
            if (FileCacheExists(key))
            {
                // After a successful read the value is put back into memory without rewriting the
                // file, and Get returns the result of that memory write, so it can be false while
                // value already holds the file contents.
                if (!TryDeserializeFileCache(key, SerializerOptions, out value, encKey))
                {
                    _logger.Error($"Failed to deserialize file cache '{key}'!");
                    return false;
                }
                
                // And update it in memory cache
                return Set(key, value, false);
            }
            
            // Reached when neither memory nor disk holds the key, including when file caching is
            // off.
            _logger.Error($"Cache item '{key} does not exist!'");
            value = default;
            return false;
        }
        public bool Get<T>(
            string key, 
            JsonSerializerOptions options, 
            TreeNodeReferenceHandlingContext referenceHandlingContext, 
            out T value, 
            string encKey = null
            )
        {
            // First we try if we can get it from memory
            if (TryGetFromMemoryCache(key, out value))
                return true;
            
            // If the item is not in memory, we can try if it exists as a file
            if (FileCacheExists(key))
            {
                var serializerOptions = options ?? SerializerOptions;
                // Same reload as the overload above. The memory copy needs no options or context,
                // since those only matter for the file.
                if (!TryDeserializeFileCache(key, serializerOptions, referenceHandlingContext, out value, encKey))
                {
                    _logger.Error($"Failed to deserialize file cache '{key}'!");
                    return false;
                }
                
                // And update it in memory cache
                return Set(key, value, false);
            }
            
            _logger.Error($"Cache item '{key} does not exist!'");
            value = default;
            return false;
        }
        /// <summary>
        /// Memory removal always happens. The result reflects only the file deletion, and it is
        /// true when there was no file or deleteFileCache is false.
        /// </summary>
        public bool Remove(string key, bool deleteFileCache )
        {
            // We remove it from memory cache regardless if the file deletion fails
            if (_memoryCache.Contains(key))
                _memoryCache.Remove(key, CacheEntryRemovedReason.CacheSpecificEviction);

            if (deleteFileCache)
            {
                if(FileCacheExists(key))
                    return DeleteFileCache(key);
            }

            return true;
        }

        public bool Exists(string key)
        {
            // Only presence is checked; a file that fails to decrypt or deserialize still counts,
            // so Get can fail for a key Exists reports.
            if (_memoryCache.Contains(key))
                return true;
            return FileCacheExists(key);
        }

        #region Memory cache

        /// <summary>
        /// Try to get an item from memory
        /// </summary>
        /// <typeparam name="T">The type of the value</typeparam>
        /// <param name="key">The key of the item</param>
        /// <param name="value">The item's value</param>
        /// <returns>True if successful, false if any exception occurred</returns>
        private bool TryGetFromMemoryCache<T>(string key, out T value)
        {
            if (_memoryCache.Contains(key ))
            {
                try
                {
                    var cacheItem = _memoryCache.GetCacheItem(key);
                    // A stored value of another type throws here and is caught, so Get treats it
                    // as a memory miss and goes on to the file.
                    value = (T) cacheItem.Value;
                    return true;
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to get cache item '{key}'", e);
                }
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Tries to set an item in the memory cache
        /// </summary>
        /// <param name="key">The key of the item</param>
        /// <param name="value">The item's value</param>
        /// <returns>True if successful, false if any exception occurred</returns>
        private bool TrySetMemoryCache(string key, object value)
        {
            var cacheItem = new CacheItem(key, value);

            bool success;
            // Existing keys are overwritten with Set. New keys use Add, which returns false
            // instead of overwriting if the key appeared in the meantime.
            if (_memoryCache.Contains(key))
            {
                try
                {
                    _memoryCache.Set(cacheItem, _cachingPolicy);
                    success = true;
                    _logger.Debug($"Updated memory cache '{key}'");
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to set cache item '{key}'", ex);
                    success = false;
                }
            }
            else
            {
                try
                {
                    success = _memoryCache.Add(cacheItem, _cachingPolicy);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to add memory cache '{key}'", ex);
                    return false;
                }
                if (success)
                {
                    _logger.Debug($"Added memory cache '{key}'");
                }
                else
                {
                    _logger.Error($"Failed to add memory cache '{key}'");
                }
            }

            return success;
        }

        #endregion
        #region File caching
        private bool TrySerializeFileCache(string key, object value, JsonSerializerOptions serializerOptions, string encKey = null)
        {
            // A new handler is built per call with these options. The key goes unchanged into the
            // file name, so it must be valid as one.
            var cacheFile = new JsonCacheFileHandler(serializerOptions);
            
            var fileName = key + CACHE_FILE_EXTENSION;
            return cacheFile.TrySerialize(_fileCacheDirectory, fileName, value, encKey);
        }
        private bool TrySerializeFileCache(string key, object value, JsonSerializerOptions serializerOptions, TreeNodeReferenceHandlingContext referenceHandlingContext, string encKey = null)
        {
            var cacheFile = new JsonCacheFileHandler(serializerOptions, referenceHandlingContext);
            
            var fileName = key + CACHE_FILE_EXTENSION;
            return cacheFile.TrySerialize(_fileCacheDirectory, fileName, value, encKey);
        }
        private bool TryDeserializeFileCache<T>(string key, JsonSerializerOptions serializerOptions, out T item, string encKey = null)
        {
            var cacheFile = new JsonCacheFileHandler(serializerOptions);
            
            var fileName = key + CACHE_FILE_EXTENSION;
            return cacheFile.TryDeserialize<T>(_fileCacheDirectory, fileName, out item, encKey);
        }
        private bool TryDeserializeFileCache<T>(string key, JsonSerializerOptions serializerOptions, TreeNodeReferenceHandlingContext referenceHandlingContext, out T item, string encKey = null)
        {
            var cacheFile = new JsonCacheFileHandler(serializerOptions, referenceHandlingContext);
            
            var fileName = key + CACHE_FILE_EXTENSION;
            return cacheFile.TryDeserialize<T>(_fileCacheDirectory, fileName, out item, encKey);
        }
        private bool FileCacheExists(string key)
        {
            // This check is what makes a cache without a directory memory-only.
            if (_fileCacheDirectory == null)
                return false;
            var path = Path.Combine(_fileCacheDirectory, key + CACHE_FILE_EXTENSION);
            return File.Exists(path);
        }
        private bool DeleteFileCache(string key)
        {
            // Only reached from Remove after FileCacheExists returned true, so the directory is
            // not null here.
            var path = Path.Combine(_fileCacheDirectory, key + CACHE_FILE_EXTENSION);
            // Checked again because the file may have gone since; a missing file counts as
            // deleted.
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to delete cache file: {path}", e);
                    return false;
                }
            }

            return true;
        }
        #endregion
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls return early. After disposal _memoryCache is null, so the instance must
        /// not be used again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            
            // Free the managed objects
            if (disposing)
            {
                _memoryCache?.Dispose();
            }
            // Nullify the objects
            _memoryCache = null!;
            _disposed = true;
        }
    }
}
