using System.Collections.Generic;
using System.Linq;
using Communication.Common.Data.Text;
using Communication.REST.Data;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Dto;

namespace Communication.REST.State
{
    /// <summary>
    /// Caches.
    /// </summary>
    internal sealed class SessionCache
    {
        /// <summary>
        /// Separate locks let the UI structure and the language texts be updated and read
        /// independently, so a slow copy of one never blocks the other.
        /// </summary>
        private readonly object _uiStructureCacheLock = new object();
        private readonly object _languageFileCacheLock = new object();

        private UiStructure _uiStructure = null;
        private Dictionary<TextId, string> _languageFileCache = null;
        /// <summary>
        /// Written and read without a lock; only SetConfigurationChangedFlag sets it and only
        /// ResetConfigurationChangedFlag clears it, so it stays true until a caller resets it.
        /// </summary>
        private bool _didConfigurationChangeFlag = false;

        public ValueReferencesCache ValueReferences { get; } = new ValueReferencesCache();

        /// <summary>
        /// <see cref="UiStructure"/> cache update.
        /// This is done thread safe by using a lock.<br />
        /// Notice: While updating the UI structure, the <see cref="ValueReferences"/> cache is also updated.
        /// </summary>
        /// <param name="context">The context providing the DTO converter.</param>
        /// <param name="uiStructure">The new UI structure from a response.</param>
        public void UpdateUiStructureCache(Context context, UiStructure uiStructure)
        {
            string previousConfigurationHash = null;

            // Update the cache based on the current UI structure
            lock (_uiStructureCacheLock)
            {
                // The old hash is read and the new structure stored in one locked step, so two
                // concurrent updates cannot both compare against the same previous hash.
                previousConfigurationHash = _uiStructure?.ConfigurationHash;
                _uiStructure = uiStructure;
            }

            // While changing, the cached UI structure may be null
            if (!string.IsNullOrEmpty(previousConfigurationHash))
            {
                // check if configuration changed
                if (previousConfigurationHash != uiStructure?.ConfigurationHash)
                {
                    // Raised only when a non-empty previous hash differs from the new one. The
                    // first structure, a previous null or empty hash, and an unchanged hash never
                    // set the flag; a null new structure after a hashed one does.
                    SetConfigurationChangedFlag();
                }
            }

            // Store the new value references and thereby check for updates.
            IModelApiDtoConverter dtoConverter = context.ModelApiImpl?.DtoConverter;
            if (dtoConverter != null)
            {
                // Runs outside the lock and even when the new structure is null, so the value
                // references may briefly lag behind the cached structure.
                dtoConverter.UpdateCustomerProperties(ValueReferences, uiStructure);
            }
            else
            {
                global::Logging.Logger.Default().Warn("[SessionCache.UpdateUiStructureCache] Converter was null. Cannot update customer properties.");
            }
        }

        /// <summary>
        /// Gets the cached UI Structure. This is done thread safe by using a lock.
        /// </summary>
        /// <returns>The cached <see cref="UiStructure"/>. Can be null.</returns>
        public UiStructure GetUiStructureCache()
        {
            lock (_uiStructureCacheLock)
            {
                return _uiStructure;
            }
        }

        /// <summary>
        /// Performs the update to the cache regarding the language file cache. This is done thread
        /// safe by using a lock.
        /// </summary>
        public void UpdateLanguageFileCache(IReadOnlyDictionary<TextId, string> languageFile)
        {
            lock (_languageFileCacheLock)
            {
                if (languageFile is null)
                {
                    // A null input clears the cache, so GetLanguageFileCache then returns null
                    // instead of an empty dictionary.
                    _languageFileCache = null;
                    return;
                }

                // The input is copied so later changes to the caller's dictionary cannot alter the
                // cache.
                _languageFileCache = languageFile.ToDictionary(x => x.Key, x => x.Value);
                _languageFileCache.TrimExcess();
            }
        }

        /// <summary>
        /// Gets the current cached language file. This is done thread safe by using a lock.
        /// </summary>
        public IReadOnlyDictionary<TextId, string> GetLanguageFileCache()
        {
            lock (_languageFileCacheLock)
            {
                // Each call returns a fresh copy under the lock, so callers may change it freely;
                // for n texts every call costs an O(n) copy.
                return _languageFileCache?.ToDictionary(x => x.Key, x => x.Value);
            }
        }

        /// <summary>
        /// Gets the configuration changed flag.
        /// </summary>
        public bool GetConfigurationChangedFlag()
        {
            return _didConfigurationChangeFlag;
        }

        /// <summary>
        /// Sets the configuration changed flag.
        /// </summary>
        private void SetConfigurationChangedFlag()
        {
            _didConfigurationChangeFlag = true;
        }

        /// <summary>
        /// Resets the configuration changed flag.
        /// </summary>
        public void ResetConfigurationChangedFlag()
        {
            _didConfigurationChangeFlag = false;
        }
    }
}
