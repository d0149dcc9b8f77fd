/*
 * Combines several trend export data providers, keyed by source id, into one provider that also
 * serves as the read-only trend DAO for the export. When more than one source is present, each
 * source id is given a small number and every value id is rewritten as "number#valueId", so ids
 * from different sources can't collide. Components, trend lines, cached values and trend data all
 * pass through this scheme, and incoming unique ids are split back to route each request to the
 * source that owns it. With a single source, most calls go straight to that source unchanged. The
 * overall timestamp range is computed once in the constructor from all source DAOs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Live.DataProvider;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.App.Utils;
using Common.Data;
using Common.Util;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.Legacy.Service;
using Trend.Db.Dao;
using Trend.Db.Poco;

namespace Visualization.App.Model.TrendSystem.IO.Export
{
    internal sealed partial class MergedTrendExportDataProvider : ITrendExportDataProvider, IReadOnlyTrendDao
    {
        /// <summary>
        /// Joins the mapped source number and the original value id: source number 2 with value id
        /// "Temp" gives "2#Temp".
        /// </summary>
        private const char UNIQUE_ID_SEPARATOR_CHAR = '#';

        /// <summary>
        /// Keyed by source id. Its enumeration order decides which number each source gets and
        /// which entry counts as the first.
        /// </summary>
        private readonly IReadOnlyDictionary<string, MergedExportInfo> _mergedExportInfos;
        /// <summary>
        /// Maps each source id to a number from 1 upward, and back again when unique ids are
        /// decoded.
        /// </summary>
        private readonly BidirectionalMap<string, int> _sourceIdMapping;
        private readonly long _startTimestamp;
        private readonly long _endTimestamp;

        /// <summary>
        /// First() throws on an empty dictionary, so at least one source is required. Keys are
        /// numbered in enumeration order: keys "A" and "B" become 1 and 2.
        /// </summary>
        public MergedTrendExportDataProvider(IReadOnlyDictionary<string, MergedExportInfo> mergedExportInfos)
        {
            _mergedExportInfos = mergedExportInfos ?? throw new ArgumentNullException(nameof(mergedExportInfos));
            Id = mergedExportInfos.First().Key;

            _sourceIdMapping = new BidirectionalMap<string, int>(mergedExportInfos.Count);
            var i = 1;
            foreach ( var sourceId in mergedExportInfos.Keys )
            {
                _sourceIdMapping.Add(sourceId, i++);
            }

            // Reads the range from each source's recording DAO once.
            // IReadOnlyTrendDao.StartTimestamp and EndTimestamp return these stored values
            // afterwards.
            SetTotalTimestampRange(mergedExportInfos.Values.Select(x => x.DataProvider.GetRecordingDao()), out var startTimestamp,
                out var endTimestamp);
            _startTimestamp = startTimestamp;
            _endTimestamp = endTimestamp;
        }

        #region ITrendExportDataProvider

        /// <summary>
        /// Set to the first source id.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// With several sources, every component of every source is cloned with unique value ids
        /// and its caption suffixed with the source name. With one source, that source's list is
        /// returned as it is.
        /// </summary>
        public IReadOnlyList<Component> GetComponents()
        {
            if ( _mergedExportInfos.Count > 1 )
            {
                return _mergedExportInfos
                    .SelectMany(x =>
                    {
                        var (sourceId, mergedInfo) = x;
                        return mergedInfo.DataProvider.GetComponents().Select(t =>
                            CreateComponentsWithUniqueId(sourceId, t));
                    })
                    .ToList();
            }

            return _mergedExportInfos.Values.First().DataProvider.GetComponents();
        }

        /// <summary>
        /// With several sources, the per-source services are wrapped so that lookups by unique id
        /// are split and routed back to the owning source. With one source, that source's service
        /// (possibly null) is returned directly.
        /// </summary>
        public IValueDataService? GetValueDataService()
        {
            if ( _mergedExportInfos.Count > 1 )
            {
                var mergedValueDataServices = _mergedExportInfos
                    .ToDictionary(x => x.Key, x => x.Value.DataProvider.GetValueDataService());
                return new MergedValueDataServiceWithUniqueIds(mergedValueDataServices, ConvertBackFromUniqueValueId);
            }

            return _mergedExportInfos.Values.FirstOrDefault()?.DataProvider.GetValueDataService();
        }

        /// <summary>
        /// With several sources, the trend lines are taken from the merged components so that they
        /// carry unique ids. DistinctBy keeps the first line for each unique id. Each call clones
        /// all components again.
        /// </summary>
        public IReadOnlyList<ITrendLine> GetTrendLines()
        {
            if ( _mergedExportInfos.Count > 1 )
            {
                return GetComponents()
                    .SelectMany(component => component.Values.Flatten())
                    .Select(x => (x as ValueDescriptorTrendLinePair)?.Trendline)
                    .SkipNull()
                    .DistinctBy(x => x.ValueId)
                    .ToList();
            }

            return _mergedExportInfos.Values.First().DataProvider.GetTrendLines();
        }

        /// <summary>
        /// Returns itself, so readers of the recording get the merged data through the
        /// IReadOnlyTrendDao members below.
        /// </summary>
        public IReadOnlyTrendDao GetRecordingDao()
        {
            return this;
        }

        #endregion

        #region IReadOnlyTrendDao

        long IReadOnlyTrendDao.StartTimestamp => _startTimestamp;

        long IReadOnlyTrendDao.EndTimestamp => _endTimestamp;

        bool IReadOnlyTrendDao.DeleteOnDispose { get; set; }

        string IReadOnlyTrendDao.DatabaseFile => string.Empty;

        /// <summary>
        /// Concatenates each source's error entries in dictionary order without re-sorting them.
        /// GetTrendData, by contrast, sorts them.
        /// </summary>
        IEnumerable<TrendErrorEntry> IReadOnlyTrendDao.GetErrorEntries(long startTimestamp, long endTimestamp)
        {
            return _mergedExportInfos.Values
                .SelectMany(x => x.DataProvider.GetRecordingDao().GetErrorEntries(startTimestamp, endTimestamp));
        }

        IEnumerable<TrendConnectionEvent> IReadOnlyTrendDao.GetConnectionEvents(long startTimestamp, long endTimestamp)
        {
            return _mergedExportInfos.Values
                .SelectMany(x => x.DataProvider.GetRecordingDao().GetConnectionEvents(startTimestamp, endTimestamp));
        }

        /// <summary>
        /// The requested valueIds must be unique ids when there is more than one source; with one
        /// source they are passed through untouched. Example: "1#T" and "2#P" send ["T"] to source
        /// 1 and ["P"] to source 2. Any entries both return at timestamp 1000 end up in one entry
        /// holding "1#T" and "2#P".
        /// </summary>
        TrendDataBlock IReadOnlyTrendDao.GetTrendData(long startTimestamp, long endTimestamp, bool includeBefore,
            bool includeAfter, IReadOnlyList<string> valueIds)
        {
            if ( _mergedExportInfos.Count <= 1 )
            {
                return _mergedExportInfos.Values.First().DataProvider.GetRecordingDao()
                    .GetTrendData(startTimestamp, endTimestamp, includeBefore, includeAfter, valueIds);
            }

            // Decodes every id, groups the ids by source and queries each source once with its
            // original ids. ToList runs all the queries before merging starts.
            var valueIdsGroupedBySource = valueIds
                .Select(x =>
                {
                    ConvertBackFromUniqueValueId(x, out var sourceId, out var value);
                    return (sourceId, value);
                })
                .GroupBy(x => x.sourceId)
                .Select(group =>
                {
                    var sourceId = group.Key;
                    var sourceValueIds = group.Select(x => x.value).ToList();

                    // The source id came from the reverse mapping, so it is a key of this
                    // dictionary.
                    var mergedInfo = _mergedExportInfos[sourceId];

                    var result = ( sourceId, mergedInfo.DataProvider.GetRecordingDao()
                        .GetTrendData(startTimestamp, endTimestamp, includeBefore, includeAfter, sourceValueIds) );
                    return result;
                })
                .ToList();

            // Keyed by timestamp, so rows from different sources at the same instant collapse into
            // one entry.
            var mergedValues = new Dictionary<long, TrendValuesEntry>();
            var mergedErrorEntries = new List<TrendErrorEntry>();
            var mergedConnectionEvents = new List<TrendConnectionEvent>();
            foreach ( var (sourceId, blockData) in valueIdsGroupedBySource )
            {
                mergedErrorEntries.AddRange(blockData.Errors);
                mergedConnectionEvents.AddRange(blockData.ConnectionEvents);
                
                // Prefixes the values again before merging, so identical raw ids from two sources
                // stay distinct.
                var valuesWithUniqueIds = blockData.Entries
                    .Select(x => CreateValueEntryWithUniqueId(sourceId, x));
                foreach ( var entry in valuesWithUniqueIds )
                {
                    // Values at a timestamp already stored are merged into the existing entry; a
                    // new timestamp adds its entry.
                    if ( mergedValues.TryGetValue(entry.Timestamp, out var existing) )
                    {
                        existing.Merge(entry.Values);
                    }
                    else
                    {
                        mergedValues.Add(entry.Timestamp, entry);
                    }
                }
            }

            // Lists from several sources were appended one after another, so they need sorting to
            // be chronological again.
            mergedErrorEntries = mergedErrorEntries.OrderBy(x => x.Timestamp).ToList();
            mergedConnectionEvents = mergedConnectionEvents.OrderBy(x => x.Timestamp).ToList();
            // The dictionary doesn't keep its values in timestamp order, so the entries are sorted
            // here.
            var result =  new TrendDataBlock(mergedValues.Values.OrderBy( x => x.Timestamp).ToList(), mergedErrorEntries,
                mergedConnectionEvents);
            return result;
        }

        public void Dispose() { }

        #endregion IReadOnlyTrendDao

        /// <summary>
        /// Returns null for null input. Each line configuration's ValueId in the clone is replaced
        /// by its unique id when one can be built; otherwise it keeps its original id.
        /// </summary>
        public TrendTabConfiguration? GeTabConfigurationWithUniqueIds(TrendTabConfiguration config)
        {
            if ( config == null )
            {
                return null;
            }

            var clone = (TrendTabConfiguration) config.Clone();

            for ( var i = 0; i < clone.LineConfigurations.Count; i++ )
            {
                var lineConfig = clone.LineConfigurations[i];

                var uniqueValueId = GetUniqueValueId(lineConfig.SourceId, lineConfig.ValueId);
                if ( !string.IsNullOrEmpty(uniqueValueId) )
                {
                    lineConfig.ValueId = uniqueValueId;
                }
            }

            return clone;
        }

        /// <summary>
        /// Returns null with a single source or an unknown source id, which tells the caller to
        /// keep the original id.
        /// </summary>
        private string? GetUniqueValueId(string sourceId, string valueId)
        {
            if ( _mergedExportInfos.Count <= 1 )
            {
                return null;
            }

            if ( _sourceIdMapping.Forward.TryGet(sourceId, out _) )
            {
                return ConvertToUniqueValueId(sourceId, valueId);
            }

            return null;
        }
        
        /// <summary>
        /// A DAO timestamp equal to the Unix epoch counts as unset and is skipped. The result is
        /// the earliest start and the latest end among the rest, or the epoch when no DAO has one.
        /// Example: starts epoch, 500 and 300 with ends 900 and epoch give 300..900.
        /// </summary>
        private static void SetTotalTimestampRange(IEnumerable<IReadOnlyTrendDao> trendDaoInstances, out long startMs, out long endMs)
        {
            var defaultVal = DateTime.UnixEpoch.ToUnixMs();
            var totalStart = defaultVal;
            var totalEnd = defaultVal;

            foreach ( var dao in trendDaoInstances )
            {
                var start = dao.StartTimestamp;
                var end = dao.EndTimestamp;

                if ( start != defaultVal )
                {
                    if ( totalStart == defaultVal || start < totalStart )
                    {
                        totalStart = start;
                    }
                }

                if ( end != defaultVal )
                {
                    if ( totalEnd == defaultVal || end > totalEnd )
                    {
                        totalEnd = end;
                    }
                }
            }

            startMs = totalStart;
            endMs = totalEnd;
        }

        /// <summary>
        /// Looks up the number for sourceId and builds "number#valueId". sourceId is expected to be
        /// one of the mapped keys.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private string ConvertToUniqueValueId(string sourceId, string valueId)
        {
            var sourceIdMapped = _sourceIdMapping.Forward[sourceId];
            return $"{sourceIdMapped}{UNIQUE_ID_SEPARATOR_CHAR}{valueId}";
        }

        /// <summary>
        /// Splits on '#', parses the first part as an invariant-culture integer and maps it back to
        /// its source id; the second part is the value id. "2#Temp" gives source "B" and "Temp"
        /// when B was numbered 2. An id without the separator, or with a non-numeric prefix,
        /// throws. TryGetCachedValue catches this.
        /// </summary>
        private void ConvertBackFromUniqueValueId(string uniqueId, out string sourceId, out string valueId)
        {
            var split = uniqueId.Split(UNIQUE_ID_SEPARATOR_CHAR, StringSplitOptions.RemoveEmptyEntries);
            var sourceIdMapped = int.Parse(split[0], NumberStyles.Integer, CultureInfo.InvariantCulture);
            sourceId = _sourceIdMapping.Reverse[sourceIdMapped];
            valueId = split[1];
        }

        /// <summary>
        /// Clones the component through a converter. Each descriptor paired with a trend line is
        /// replaced by wrappers that carry the unique id, and other descriptors are kept as they
        /// are.
        /// </summary>
        private Component CreateComponentsWithUniqueId(string sourceId, Component component)
        {
            if ( _mergedExportInfos.Count <= 1 )
            {
                return component;
            }

            // Stays default until a trend line is seen. It then holds the first line's cache key,
            // which is used to resolve the caption value.
            var cacheKey = default(CacheKey);
            var clone = component.CloneWithPredicateAndConvert(descriptor =>
            {
                if ( descriptor is ValueDescriptorTrendLinePair pair && pair.Trendline is not null )
                {
                    if ( cacheKey == default )
                    {
                        cacheKey = pair.Trendline.CacheKey;
                    }

                    var newUniqueId = ConvertToUniqueValueId(sourceId, pair.Trendline.ValueId);
                    var newDescriptor = new ValueDescriptorWrapper(pair.ValueDescriptor, newUniqueId);

                    // A string-list line is wrapped as a string-list line again, so ResolveValue
                    // stays available on the clone.
                    ITrendLine newTrendLine = pair.Trendline is IStringListTrendLine stringListTrendLine ?
                        new StringListTrendLineWrapper(stringListTrendLine, newUniqueId) :
                        new TrendLineWrapper(pair.Trendline, newUniqueId);

                    var newPair = new ValueDescriptorTrendLinePair(newDescriptor, newTrendLine);
                    return new ConvertPredicateResult(keepValueDescriptor: true, newValueDescriptor: newPair);
                }

                return new ConvertPredicateResult(keepValueDescriptor: true, newValueDescriptor: descriptor);
            });

            AddSourceNameToComponentCaption(sourceId, clone, cacheKey);
            return clone;
        }

        /// <summary>
        /// Runs in two steps. First, when a caption descriptor and a cache key exist, the caption's
        /// cached value from the source service is rendered in the UI culture and, if not blank,
        /// becomes a constant caption. Then any caption text is wrapped into a composite of the
        /// caption, "(", the source name and ")". The component is cast to
        /// AbstractValueDescriptor&lt;string&gt;, so it must be of that type.
        /// </summary>
        private void AddSourceNameToComponentCaption(string sourceId, Component clonedComponent, CacheKey cacheKey)
        {
            var mergedInfo = _mergedExportInfos[sourceId];

            if ( clonedComponent.CaptionValueDescriptor is not null && cacheKey != default )
            {
                var dataService = mergedInfo.DataProvider.GetValueDataService();
                if ( dataService is not null && dataService.TryGetCachedValue(clonedComponent.CaptionValueDescriptor.Id, out var cachedValue) )
                {
                    var valueAndDescriptor =
                        new ValueAndDescriptor(clonedComponent.CaptionValueDescriptor, cacheKey, cachedValue);
                    var caption = ValueConversionUtil.ToString(in valueAndDescriptor,
                        ViewLocalizationManager.Instance.UiCulture);
                    if ( !string.IsNullOrWhiteSpace(caption) )
                    {
                        ValueDescriptorUtils.SetComponentProperties(clonedComponent,
                            new ConstantTextId(caption, false, true),
                            ( (AbstractValueDescriptor<string>) clonedComponent ).ReadPermission);
                    }
                }
            }

            if ( ( (AbstractValueDescriptor<string>) clonedComponent ).CaptionTextId is not null )
            {
                // A source without a resolved name gets an empty name.
                var sourceName = mergedInfo.ResolvedSourceName ?? string.Empty;
                var compositeTextId = new CompositeTextId(
                    ( (AbstractValueDescriptor<string>) clonedComponent ).CaptionTextId,
                    new ConstantTextId("(", true),
                    new ConstantTextId(sourceName),
                    new ConstantTextId(")"));

                ValueDescriptorUtils.SetComponentProperties(clonedComponent,
                    compositeTextId, ( (AbstractValueDescriptor<string>) clonedComponent ).ReadPermission);
            }
        }

        /// <summary>
        /// With several sources, the entry is rebuilt with the same timestamp and every value's id
        /// prefixed. TrendStringValue keeps its subtype and its string payload. With one source,
        /// the entry is returned unchanged.
        /// </summary>
        private TrendValuesEntry CreateValueEntryWithUniqueId(string sourceId, in TrendValuesEntry valueEntry)
        {
            if ( _mergedExportInfos.Count > 1 )
            {
                var valuesWithUniqueId = valueEntry.Values
                    .Select(x =>
                    {
                        var newValueId = ConvertToUniqueValueId(sourceId, x.Id);

                        if ( x is TrendStringValue stringValue )
                        {
                            return (TrendValue) new TrendStringValue(newValueId, x.Value, x.TimeStampMs,
                                stringValue.StringValue);
                        }

                        return new TrendValue(newValueId, x.Value, x.TimeStampMs);
                    })
                    .ToList();
                var entryWithUniqueId = new TrendValuesEntry(valueEntry.Timestamp, valuesWithUniqueId);
                return entryWithUniqueId;
            }

            return valueEntry;
        }

        /// <summary>
        /// Pairs a source's provider with the display name appended to that source's component
        /// captions. The provider is required; the name may be null.
        /// </summary>
        internal class MergedExportInfo
        {
            public ITrendExportDataProvider DataProvider { get; }

            public string? ResolvedSourceName { get; }

            public MergedExportInfo(ITrendExportDataProvider dataProvider, string? resolvedSourceName)
            {
                DataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
                ResolvedSourceName = resolvedSourceName;
            }
        }

        /// <summary>
        /// Delegates every ITrendLine member to the wrapped line except ValueId, which is replaced,
        /// and CaptionTextId, which prefers the custom name when one is given.
        /// </summary>
        private class TrendLineWrapper : ITrendLine
        {
            protected readonly ITrendLine TrendLine;
            protected readonly ITextId? CustomCaptionTextId;

            public TrendLineWrapper(ITrendLine trendLine, string customId, ITextId? customName = null)
            {
                TrendLine = trendLine ?? throw new ArgumentNullException(nameof(trendLine));
                ValueId = customId ?? throw new ArgumentNullException(nameof(customId));
                CustomCaptionTextId = customName;
            }

            #region ITrendLine

            public ITrendLine.Type ValueType => TrendLine.ValueType;

            public string SourceId => TrendLine.SourceId;

            public string ValueId { get; }

            public ITextId? CaptionTextId => CustomCaptionTextId ?? TrendLine.CaptionTextId;

            public ITextId? UnitTextId => TrendLine.UnitTextId;

            public IValueDescriptor ValueDescriptor => TrendLine.ValueDescriptor;
            public CacheKey CacheKey => TrendLine.CacheKey;
            public int ColorIndex => TrendLine.ColorIndex;

            public string? ResolveCaption(ILanguageManager? languageManager = null) =>
                TrendLine.ResolveCaption(languageManager);

            public string? ResolveUnit(ILanguageManager? languageManager = null) =>
                TrendLine.ResolveUnit(languageManager);

            #endregion // ITrendLine
        }

        /// <summary>
        /// ResolveValue casts the stored line back. The constructor accepts only
        /// IStringListTrendLine, so the cast always succeeds.
        /// </summary>
        private class StringListTrendLineWrapper : TrendLineWrapper, IStringListTrendLine
        {
            public StringListTrendLineWrapper(IStringListTrendLine trendLine, string customId, ITextId? customName = null)
                : base(trendLine, customId, customName)
            {
            }

            #region IStringListTrendLine

            public string? ResolveValue(int key) => ( (IStringListTrendLine) TrendLine ).ResolveValue(key);

            #endregion // IStringListTrendLine
        }

        /// <summary>
        /// Of the IValueDataService members, only cached-value lookup and RequestInterval do
        /// anything. Subscription, observer, cache-clearing and connection members throw
        /// NotSupportedException.
        /// </summary>
        private class MergedValueDataServiceWithUniqueIds : IValueDataService
        {
            private readonly IReadOnlyDictionary<string, IValueDataService> _valueDataServices;
            private readonly ConvertUniqueIdBack _conversionDelegate;

            public MergedValueDataServiceWithUniqueIds(IReadOnlyDictionary<string, IValueDataService> valueDataServices, ConvertUniqueIdBack conversionDelegate)
            {
                _valueDataServices = valueDataServices;
                _conversionDelegate = conversionDelegate;
            }

            /// <summary>
            /// Matches the signature of ConvertBackFromUniqueValueId, which the outer provider
            /// passes in.
            /// </summary>
            public delegate void ConvertUniqueIdBack(string uniqueId, out string sourceId, out string valueId);


            #region IValueDataService

            public void Dispose() { }

            public TimeSpan RequestInterval { get; set; }

            public string ConnectionId =>
                throw new NotSupportedException("Not supported by this implementation");

            public IReadOnlyList<string> CurrentSubscribedValueIds =>
                throw new NotSupportedException("Not supported by this implementation");

            public void Register(IValueObserver observer, IValueDataService.NotifyMode notifyMode = default)
            {
                throw new NotSupportedException("Not supported by this implementation");
            }

            public void UnregisterObserver(IValueObserver observer)
            {
                throw new NotSupportedException("Not supported by this implementation");
            }

            public void UpdateSubscriptionAdd(IValueObserver observer, IReadOnlyCollection<string>? valueIds)
            {
                throw new NotSupportedException("Not supported by this implementation");
            }

            public void UpdateSubscriptionRemove(IValueObserver observer,
                IReadOnlyCollection<string>? valueIds)
            {
                throw new NotSupportedException("Not supported by this implementation");
            }

            public void NotifyObservers(ConnectionStatusChangedEventArgs connectionStatusChangedEvent)
            {
                throw new NotSupportedException("Not supported by this implementation");
            }

            public void ClearCache()
            {
                throw new NotSupportedException("Not supported by this implementation");
            }

            /// <summary>
            /// Splits the unique id and asks the owning source's service with the original id. A
            /// malformed id, an unknown number or a missing source service gives false with a null
            /// value instead of an exception.
            /// </summary>
            public bool TryGetCachedValue(string valueId, out IValue? cachedValue)
            {
                try
                {
                    _conversionDelegate(valueId, out var sourceId, out var value);
                    if( _valueDataServices.TryGetValue(sourceId, out var dataService) )
                    {
                        return dataService.TryGetCachedValue(value, out cachedValue);
                        
                    }
                }
                catch(Exception) 
                {
                }

                cachedValue = null;
                return false;
            }

            #endregion
        }
    }
}
