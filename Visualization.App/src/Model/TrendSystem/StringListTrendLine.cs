using System.Collections.Generic;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values.Descriptor;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.Model.TrendSystem
{
    /// <summary>
    /// Trend line of a string selection value; option texts are resolved with the language manager
    /// the line was built with (the running one, or the texts of an imported file).
    /// </summary>
    internal record StringListTrendLine : TrendLine, IStringListTrendLine
    {
        private readonly IReadOnlyDictionary<int, ITextId> _options;
        private readonly ILanguageManager _languageManager;

        public StringListTrendLine(string sourceId, StringSelectionValueDescriptor descriptor, CacheKey cacheKey,
            ILanguageManager languageManager)
            : base(sourceId, descriptor, cacheKey)
        {
            _options = TrendlineBuilder.GetStringListOptions(descriptor);
            _languageManager = languageManager;
        }

        public string ResolveValue(int key)
        {
            return _options.TryGetValue(key, out var textId) ? _languageManager.GetString(textId, CacheKey) : null;
        }
    }
}
