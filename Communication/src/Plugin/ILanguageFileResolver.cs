using Communication.Common.Caching;
using Communication.Common.Data.Text;

namespace Communication.Plugin;

/// <summary>
/// Resolves a text id to its text in the language file of one controller.
/// </summary>
public interface ILanguageFileResolver
{
    string GetString(ITextId resourceKey, CacheKey cacheKey);
}
