/*
 * Serves trend data from a file import instead of a live connection. The constructor takes
 * everything it needs from a successful import result: the DAO, the source info, the embedded tab
 * configuration, the UI components, the trend lines and the precomputed statistics. Data reads
 * convert DateTime bounds to Unix milliseconds and delegate to the DAO. Components and trend lines
 * are filtered through a visibility evaluator that is chosen from the file header's controller
 * type. Dispose releases the DAO, and trend line lookups return null after that.
 */
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Common;
using Common.Data;
using Common.Util;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Trend.Db.Dao;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.IO.Import;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.TrendSystem.Statistics;
using Visualization.App.Model.Components;
using Communication.Common.Api.Requests;
using Communication.Common.Values;
using Communication.Common.Values.Service;

#nullable enable
namespace Visualization.App.Model.TrendSystem.Source;

/// <summary>
///     A trend data source which uses an import to provide data for a trend tab. This is a type
///     of <see cref="ITrendDataSource"/> which is backed by a file instead of a connection.
/// </summary>
internal class ImportedTrendDataSource : ITrendDataSource, IImportedDataSource
{
    /// <summary>
    ///     The data access object with which the data can be accessed.
    /// </summary>
    private IReadOnlyTrendDao? _trendDao;

    /// <summary>
    /// Set once by Dispose; it makes repeated disposal a no-op and makes the trend line lookups
    /// return null.
    /// </summary>
    private bool _disposedValue;

    #region ITrendDataSource Implementation

    public TrendTabConfiguration? EmbeddedConfiguration { get; }

    /// <summary>
    ///     Stored streaming channels in an efficient lookup table. Contains every trend line value available on the
    ///     imported list of all trend lines.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ITrendLine> _trendLinesLookupTable;

    /// <summary>
    ///     A full list of all components that have been configured in a user's UI before. This is saved in the imported file
    ///     so that it can be put to use for new tabs, whose UI changed.
    /// </summary>
    private readonly IReadOnlyList<Component> _trendLineComponents;

    /// <summary>
    ///     Trend statistics (like max/min/avg) for each value source that represents the trend's tracked values for all the data
    ///     contained in this imported file.
    /// </summary>
    private readonly IReadOnlyDictionary<string, TrendValueStatisticItem> _overallStatistics;

    #endregion
    
    /// <param name="importResult">Result of an import that contains trend data</param>
    /// <exception cref="InvalidOperationException">If the provided <paramref name="importResult"/> indicates an unsuccessful import.</exception>
    public ImportedTrendDataSource(TrendImportResult importResult)
    {
        // Only a successful import can back a source; this check throws before any field is
        // assigned.
        if (!importResult.WasSuccessful)
        {
            throw new InvalidOperationException("Cannot create a data source for a failed import!");
        }

        _trendDao = importResult.TrendDao;
        DataSourceInfo = importResult.DataSourceInfo;
        ConstantSourceId = DataSourceInfo.SourceId;
        EmbeddedConfiguration = importResult.TrendConfiguration;

        // Built from the source id, which never changes, so the cache key stays the same for the
        // lifetime of this source.
        CacheKey = new CacheKey(ConstantSourceId);

        // The DAO reports its bounds in Unix milliseconds; they are converted so the range can be
        // expressed as DateTime values.
        var startTimestampUnix = _trendDao.StartTimestamp;
        var startTimestamp = DateTimeEx.FromUnixMs(startTimestampUnix);

        var endTimestampUnix = _trendDao.EndTimestamp;
        var endTimestamp = DateTimeEx.FromUnixMs(endTimestampUnix);

        // A bound equal to the epoch means the DAO reported zero; this only logs a warning, and
        // the range is still built from those values.
        if (startTimestamp == DateTime.UnixEpoch || endTimestamp == DateTime.UnixEpoch)
        {
            Logger.Default().Warn($"Imported trend has no data!");
        }

        AvailableDataRange = new TimeStampRange(startTimestamp, endTimestamp);

        // The component tree is flattened once here, so GetComponents can reuse the list without
        // walking the UI structure again.
        _trendLineComponents = importResult.UiStructure.GetAllComponents().ToList();

        // ToDictionary throws on a duplicate ValueId, so an import containing the same value id
        // twice fails construction.
        _trendLinesLookupTable = importResult.TrendLines.ToDictionary(x => x.ValueId, x => x);
        _overallStatistics = importResult.Statistics.ValueStatistics;
    }

    #region ITrendDataSource Implementation

    IReadOnlyTrendDao ITrendDataSource.GetDataAccessObject()
    {
        return _trendDao!;
    }

    /// <summary>
    /// The end timestamp is ignored because the imported statistics already cover all data in the
    /// file.
    /// </summary>
    TrendValueStatistics? ITrendDataSource.GetStatisticsForAllData(
        IReadOnlyList<string> valueIds,
        in DateTime availableRangeEndTimestamp)
    {
        return GetStatisticsForAllData(valueIds, availableRangeEndTimestamp);
    }

    #endregion

    #region Public Properties

    public ImportedDataSourceInfo.Category DataSourceCategory => DataSourceInfo.DataSourceCategory;

    #endregion

    #region IImportedDataSource Implementation

    public ImportedDataSourceInfo DataSourceInfo { get; }

    #endregion

    #region IDataSource Implementation

    /// <inheritdoc/>
    public event EventHandler<NewTrendDataEventArgs>? OnNewTrendData;

    /// <inheritdoc/>
    public event EventHandler<AvailableValuesChangedEventArgs>? OnAvailableValuesChanged;

    /// <inheritdoc/>
    public TimeStampRange AvailableDataRange { get; }

    /// <summary>
    /// Files from a StreamingDesk controller get the import-specific evaluator. Any other header,
    /// or a missing header through the null-conditionals, falls through to the evaluator built with
    /// full permissions.
    /// </summary>
    public IValueVisibilityEvaluator GetComponentVisibilityEvaluator()
    {
        var sourceInfo = DataSourceInfo;
        if (sourceInfo?.FileHeader?.ControllerType == BoilerControllerType.StreamingDesk)
        {
            return ValueVisibilityEvaluators.GetForImport(BoilerControllerType.StreamingDesk);
        }

        return ValueVisibilityEvaluators.GetForPermission(Permission.All, Permission.All);
    }

    /// <inheritdoc/>
    AbstractDataSourceInfo IDataSource.DataSourceInfo => DataSourceInfo;

    /// <inheritdoc/>
    public string ConstantSourceId { get; }

    /// <inheritdoc/>
    public CacheKey CacheKey { get; }

    /// <inheritdoc/>
    public TrendDataBlock GetData(
        DateTime start,
        DateTime end,
        IReadOnlyList<string> valueIds,
        bool includeBefore,
        bool includeAfter)
    {
        // The DAO works in Unix milliseconds, so both bounds are converted before the query.
        var startMs = start.ToUnixMs();
        var endMs = end.ToUnixMs();

        // includeBefore and includeAfter are passed through unchanged; the DAO decides what they
        // add.
        return _trendDao!.GetTrendData(startMs, endMs, includeBefore, includeAfter, valueIds);
    }

    /// <inheritdoc />
    public IReadOnlyList<Component> GetComponents(TrendLineFilter mode)
    {
        // For None, the stored list itself is returned without cloning or filtering.
        if (mode is TrendLineFilter.None)
        {
            return _trendLineComponents;
        }

        // The evaluator is resolved once per call and captured by every predicate built below.
        var visibilityEvaluator = GetComponentVisibilityEvaluator();
        
        var componentsWithPredicate = _trendLineComponents
            .Select(c => c.CloneWithPredicate(x =>
            {
                // Entries that are not value/trend-line pairs are logged and excluded.
                if (x is not ValueDescriptorTrendLinePair trendLinePair)
                {
                    Logger.Default().Error($"[{nameof(ImportedTrendDataSource)}.{nameof(GetComponents)}] Unexpected type '{x?.GetType().Name}'");
                    return false;
                }

                // Labels are always kept, whatever the mode or visibility.
                if (trendLinePair.ValueDescriptor.ValueCategory == ValueCategory.Label)
                {
                    return true;
                }

                // Here Recording and OnlyVisible both filter on visibility alone.
                return ShouldIncludeTrendLine(mode, trendLinePair, visibilityEvaluator);
            })).ToList();

        return componentsWithPredicate;
    }

    /// <inheritdoc />
    public IValueDataService? GetValueDataService()
    {
        // The components model is fetched from the global IoC container on each call; if it knows
        // no data source for this id, the result is null.
        var componentModel = SimpleIoc.Default.GetInstance<IComponentsModel>();
        var dataSource = componentModel.GetDataSource(DataSourceInfo.SourceId);
        
        return dataSource?.GetValueDataService();
    }
    
    /// <inheritdoc />
    public IReadOnlyList<ITrendLine>? GetTrendLines(TrendLineFilter mode)
    {
        // After Dispose, the result is null rather than an empty list.
        if (_disposedValue)
        {
            return null;
        }
        
        if (mode is TrendLineFilter.None)
        {
            // A new list is built on every call, so callers can keep it without seeing later
            // changes.
            return _trendLinesLookupTable.Values.ToList();
        }

        var visibilityEvaluator = GetComponentVisibilityEvaluator();

        // OnlyVisibleBinary requires a line that is both binary and visible. Every other mode,
        // including Recording and any unlisted value, filters on visibility alone and does not
        // throw the way ShouldIncludeTrendLine does.
        return mode switch
        {
            TrendLineFilter.OnlyVisibleBinary => _trendLinesLookupTable.Values.Where(x => x.IsBinary && visibilityEvaluator.IsValueVisible(x.ValueDescriptor)).ToList(),
            _ => _trendLinesLookupTable.Values.Where(x => visibilityEvaluator.IsValueVisible(x.ValueDescriptor)).ToList()
        };
    }

    /// <inheritdoc />
    public ITrendLine? GetTrendline(string valueId)
    {
        // A null id returns null, because a null key would make the dictionary lookup throw.
        if (_disposedValue || valueId is null)
        {
            return null;
        }
        
        if (_trendLinesLookupTable.TryGetValue(valueId, out var channel))
        {
            return channel;
        }
        
        return null;
    }

    /// <inheritdoc />
    public TrendValueStatistics? GetStatisticsForAllData(IReadOnlyList<string> valueIds, in DateTime _)
    {
        if (_overallStatistics is null)
        {
            Logger.Default().Error("Failed to fetch statistics for imported source.");
            return null;
        }

        var statistics = new Dictionary<string, TrendValueStatisticItem>();
        // Ids without statistics are skipped, so the result can hold fewer entries than requested.
        // For example, ids "a","b","a" with only "a" known yield one entry, since the repeated id
        // rewrites the same key.
        for (var i = 0; i < valueIds.Count; i++)
        {
            if (_overallStatistics.TryGetValue(valueIds[i], out var statisticsItem))
            {
                statistics[valueIds[i]] = statisticsItem;
            }
        }
        
        // The dictionary is new on each call, but it holds the same item objects that the import
        // produced.
        return new TrendValueStatistics(statistics);
    }

    #endregion

    #region IDisposable Implementation

    public void Dispose()
    {
        if (_disposedValue)
        {
            return;
        }
        // The flag is set before the DAO is disposed, so a second call made during disposal
        // returns early.
        _disposedValue = true;

        ((IDisposable?)_trendDao)?.Dispose();
        // Dropping the reference makes this source no longer hold the disposed DAO.
        _trendDao = null;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Unknown modes throw. None is listed for completeness, since GetComponents returns early for
    /// that mode.
    /// </summary>
    private static bool ShouldIncludeTrendLine(TrendLineFilter mode, ValueDescriptorTrendLinePair valueTrendLinePair, IValueVisibilityEvaluator visibilityEvaluator) =>
        mode switch
        {
            TrendLineFilter.None => true,
            TrendLineFilter.OnlyVisible => visibilityEvaluator.IsValueVisible(valueTrendLinePair.ValueDescriptor),
            TrendLineFilter.OnlyVisibleBinary => valueTrendLinePair.Trendline.IsBinary
                                                 && visibilityEvaluator.IsValueVisible(valueTrendLinePair.ValueDescriptor),
            TrendLineFilter.Recording => visibilityEvaluator.IsValueVisible(valueTrendLinePair.ValueDescriptor),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, $"{nameof(TrendLineFilter)}.{mode} not implemented!")
        };

    #endregion
}
