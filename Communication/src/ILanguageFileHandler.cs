using Communication.Common.Caching;
using Communication.Common.Data;
using Communication.Common.Data.Text;

namespace Communication;

/// <summary>
/// Takes the texts a controller delivers while a connection is opened.
/// </summary>
public interface ILanguageFileHandler
{
    /// <summary>Whether the texts of this controller and language must be requested; false when they are held already.</summary>
    bool ShouldLoadLanguageFile(CacheKey forCacheKey, Language language) => true;

    /// <summary>Stores the texts of one controller and language; false rejects them.</summary>
    bool OnLanguageFileReceived(CacheKey cacheKey, Language language, IReadOnlyDictionary<TextId, string> languageFile);
}
