/*
 * Describes one plotted value series: its value kind, source and value ids, caption and unit text
 * ids that are resolved to strings through an optional language manager, a cache key and a color
 * index.
 */
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using GalaSoft.MvvmLight.Messaging;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.Model.TrendSystem;

interface ITrendLine
{
    public enum Type
    {
        Numeric,
        Digital,
        Boolean,
        StringList,
        IntStringPair
    }

    Type ValueType { get; }

    string SourceId { get; }

    string ValueId { get; }

    ITextId CaptionTextId { get; }

    ITextId UnitTextId { get; }

    IValueDescriptor ValueDescriptor { get; }

    CacheKey CacheKey { get; }

    int ColorIndex { get; }

    string ResolveCaption(ILanguageManager languageManager = null);

    string ResolveUnit(ILanguageManager languageManager = null);

    /// <summary>
    /// Digital and Boolean count as binary; Numeric, StringList and IntStringPair do not.
    /// </summary>
    public bool IsBinary => ValueType == Type.Digital || ValueType == Type.Boolean;

    public bool IsStringValue => ValueType == Type.StringList || ValueType == Type.IntStringPair;

    /// <summary>
    /// Reads the default from the value descriptor on each access.
    /// </summary>
    public TrendlineConfig DefaultTrendlineConfig => ValueDescriptor.DefaultTrendlineConfig;
}
