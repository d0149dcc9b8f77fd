/*
 * Describes one trend line as a source id, a value descriptor and a cache key, with the value type
 * derived once from the descriptor by TrendlineBuilder. Caption and unit text ids come from the
 * descriptor and are turned into strings by an ILanguageManager, which is either passed in or
 * taken from the SimpleIoc default container.
 */
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using GalaSoft.MvvmLight.Ioc;
using System;
using System.Text;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.Model.TrendSystem
{
    /// <summary>
    /// As a record, equality compares all these fields, including the descriptor and cache key.
    /// </summary>
    internal record TrendLine : ITrendLine
    {
        private readonly ITrendLine.Type valueType;
        private readonly string sourceId;
        private readonly IValueDescriptor descriptor;
        private readonly CacheKey cacheKey;
        private readonly int colorIndex;

        public TrendLine(string sourceId, IValueDescriptor descriptor, CacheKey cacheKey)
        {
            this.sourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
            this.descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
            this.cacheKey = cacheKey;

            // Computed once here, so ValueType returns the stored result instead of re-deriving it
            // on each access.
            valueType = TrendlineBuilder.GetValueTypeFromValueDescriptor(descriptor);
        }

        public ITrendLine.Type ValueType => valueType;
        public string SourceId => sourceId;
        public string ValueId => descriptor.Id;
        public ITextId CaptionTextId => descriptor.CaptionTextId;
        public ITextId UnitTextId => descriptor.UnitTextId;
        public IValueDescriptor ValueDescriptor => descriptor;
        public CacheKey CacheKey => cacheKey;
        /// <summary>
        /// Init-only, so it can be set only in an object initializer or a with-expression.
        /// </summary>
        public int ColorIndex { get => colorIndex; init => colorIndex = value; }

        public string ResolveCaption(ILanguageManager languageManager = default) => ResolveTextId(CaptionTextId, CacheKey, languageManager);
        public string ResolveUnit(ILanguageManager languageManager = default) => ResolveTextId(UnitTextId, CacheKey, languageManager);

        public override string ToString()
        {
            // Falls back to the text id's own string when no ILanguageManager is registered, so
            // ToString works without container setup.
            var caption = SimpleIoc.Default.IsRegistered<ILanguageManager>() ? SimpleIoc.Default.GetInstance<ILanguageManager>().GetString(descriptor.CaptionTextId, CacheKey) : descriptor.CaptionTextId.ToString();
            return $"{nameof(TrendLine)} ({ValueType}): {CacheKey.GetIdString()} | {caption}";
        }

        private static string ResolveTextId(ITextId textId, CacheKey cacheKey, ILanguageManager languageManager)
        {
            // An omitted argument is null, which triggers the container lookup; unlike ToString,
            // there is no fallback here.
            if (languageManager == default)
            {
                languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
            }
            return languageManager.GetString(textId, cacheKey);
        }
    }
}
