using System.Collections.Concurrent;
using Communication;
using Communication.Common.Caching;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Service;
using Communication.Plugin;

namespace Plugin.OPC.Server.Tests;

/// <summary>
/// Keeps the texts a connection hands over and resolves text ids from them, as the app's language manager does.
/// </summary>
internal sealed class Texts : ILanguageFileHandler, ILanguageFileResolver
{
    private readonly ConcurrentDictionary<CacheKey, IReadOnlyDictionary<TextId, string>> _files = new();

    public bool OnLanguageFileReceived(CacheKey cacheKey, Language language, IReadOnlyDictionary<TextId, string> languageFile)
    {
        _files[cacheKey] = languageFile;
        return languageFile != null;
    }

    public string GetString(ITextId resourceKey, CacheKey cacheKey)
        => resourceKey != null && _files.TryGetValue(cacheKey, out var texts) ? resourceKey.ResolveText(texts, _ => null) : null;
}

/// <summary>
/// The conversions the tests reach (the app's converter lives in 012): an integer value as its number.
/// </summary>
internal sealed class Conversion : IValueConversionUtil
{
    public string ToString(in ValueAndDescriptor valueAndDescriptor) => valueAndDescriptor.Value?.ToString();

    public string ToString(DayOfWeek dayOfWeek) => dayOfWeek.ToString();

    public bool TryConvertToNumericValue(ref IValue value, out double numericValue)
    {
        numericValue = (value as IntValue)?.Value ?? double.NaN;
        return value is IntValue;
    }

    public bool TryConvertToBooleanValue(ref IValue value, out bool booleanValue)
    {
        booleanValue = false;
        return false;
    }
}
