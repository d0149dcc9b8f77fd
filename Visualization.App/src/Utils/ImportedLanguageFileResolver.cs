/*
 * Resolves display text for text ids against an imported dictionary of texts, while app resource
 * ids resolve their own text.
 */
using System;
using System.Collections.Generic;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Plugin;

namespace Visualization.App.Utils
{
    internal class ImportedLanguageFileResolver : ILanguageFileResolver
    {
        protected readonly IReadOnlyDictionary<TextId, string> TextsMap;

        public ImportedLanguageFileResolver(IReadOnlyDictionary<TextId, string> textsMap)
        {
            TextsMap = textsMap ?? throw new ArgumentNullException(nameof(textsMap));
        }

        public string GetString(ITextId resourceKey, CacheKey cacheKey)
        {
            // A null key yields an empty string instead of throwing.
            if(resourceKey == null) { return string.Empty; }

            if(resourceKey is AppResourceTextId appResourceTextId)
            {
                return appResourceTextId.ResolveText();
            }

            // The callback passed with the map returns the raw key for a plain TextId, but an
            // empty string for keys starting with "unit_" and for any other id type.
            return resourceKey.ResolveText(TextsMap, textId =>
            {
                if(textId is TextId tid)
                {
                    if(tid.Key.StartsWith("unit_", StringComparison.Ordinal))
                    {
                        return string.Empty;
                    }
                    return tid.Key;
                }
                return string.Empty;
            });
        }
    }
}
