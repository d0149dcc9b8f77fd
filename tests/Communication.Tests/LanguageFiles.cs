using System.Collections.Concurrent;
using Communication.Common.Caching;
using Communication.Common.Data;
using Communication.Common.Data.Text;

namespace Communication.Tests;

/// <summary>
/// Keeps the texts handed over while a connection opens, as the app's language manager does.
/// </summary>
public sealed class LanguageFiles : ILanguageFileHandler
{
    public ConcurrentDictionary<CacheKey, IReadOnlyDictionary<TextId, string>> Received { get; } = new();

    public bool OnLanguageFileReceived(CacheKey cacheKey, Language language, IReadOnlyDictionary<TextId, string> languageFile)
    {
        Received[cacheKey] = languageFile;
        return languageFile != null;
    }
}
