/*
 * Records live controller values into the trend database and gives trend views those values and
 * the set of recordable trend lines. InitializeAsync or ReloadAvailableTrendlinesAsync must run
 * first: it fetches the connection's components, builds the trend-line lookup under a
 * reader/writer lock, registers this object as a value observer and subscribes to the values
 * visible for recording. Each OnValuesReceived call then groups incoming values by timestamp and
 * compares them with the last value per id. It adds artificial step points and periodic repeats,
 * writes the ordered entries to the DAO, updates the overall statistics and raises OnNewTrendData.
 * Dispose detaches every connection handler and disposes the DAO.
 */
#nullable enable

using Common;
using Common.Data;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Text;
using Visualization.App.Model.Common.DataSources;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Common.Values.Service;
using Communication.Connection;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Trend.Db.Dao;
using Trend.Db.Poco;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Components;
using Visualization.App.Model.TrendSystem.IO;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.TrendSystem.Statistics;

namespace Visualization.App.Model.TrendSystem.Source;

/// <summary>
/// Provides access to live trend data.
/// </summary>
internal class LiveTrendDataSource : ITrendDataSource, ILiveDataSource, IValueObserver
{
    /// <summary>
    /// Period of the timer that feeds empty value updates into OnValuesReceived; 1 000 ms gives one
    /// synthetic tick per second while the timer runs.
    /// </summary>
    private const int OFFLINE_TIMER_INTERVAL_MS = 1_000;

    /// <summary>
    /// Two float samples whose absolute difference is at most this value count as unchanged when
    /// deciding whether a step point is needed. For example, 20.000001 after 20.0 differs by
    /// 0.000001 and adds no step point, though the sample itself is still written.
    /// </summary>
    private const float FLOAT_VALUE_TOLERANCE = 0.00001f;

    /// <summary>
    /// A value whose last local write is older than this span, and which is missing from an update,
    /// gets its last value repeated by InsertExtraValues; the same span also limits how often that
    /// repetition runs.
    /// </summary>
    private static readonly TimeSpan INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR = ImportExportDefinitions.INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR;
    /// <summary>
    /// Repeated values are stamped this far before the last value update timestamp, so they land
    /// behind the current edge of the data.
    /// </summary>
    private static readonly TimeSpan INSERT_EXTRA_ITEM_TIMESTAMP_OFFSET = TimeSpan.FromSeconds(60);

    #region Fields

    /// <summary>
    /// Set once by Dispose; the public entry points check it and return null or do nothing
    /// afterwards.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Set to null by Dispose; most members dereference it with the null-forgiving operator, so
    /// they are meant to run only before disposal.
    /// </summary>
    private IBoilerConnection? _connection;
    /// <summary>
    /// Starts as Lost, so the first reported status that differs is handled as a change; it is used
    /// to detect offline transitions and to keep the offline timer callback idle.
    /// </summary>
    private ConnectionStatus _lastConnectionStatus = ConnectionStatus.Lost;

    /// <summary>
    /// Last received sample per value id, with the local time and update cycle in which it was
    /// stored. It is the reference for the duplicate, change and staleness checks and the source of
    /// repeated values, and it is only touched on the synchronized OnValuesReceived path.
    /// </summary>
    private readonly Dictionary<string, LastValueInfo> _lastValuesCache;
    /// <summary>
    /// Raised by OnConnectionLost and consumed by the next OnValuesReceived, which marks every
    /// cached value offline so that its next change gets a step point right before it.
    /// </summary>
    private bool _doSetOfflineFlags;

    /// <summary>
    /// The trend store, owned by this instance and disposed and set to null in Dispose.
    /// </summary>
    private ITrendDao? _trendDao;

    /// <summary>
    /// Running statistics per value id over all written samples; they are read and updated only
    /// under _overallStatisticLock, so a statistics request and a write cycle exclude each other.
    /// </summary>
    private readonly Dictionary<string, TrendValueStatisticItemUpdatable> _overallStatistic;
    private readonly object _overallStatisticLock;

    private readonly ILog _logger;

    #region Update vars

    /// <summary>
    /// Incoming values of one OnValuesReceived call, grouped into entries by timestamp in ascending
    /// order and rebuilt on every call.
    /// </summary>
    private readonly List<TrendValuesEntry> _trendValuesEntryReceiveCache;
    /// <summary>
    /// Entries to write in the current cycle, keyed by timestamp in ms so that values with equal
    /// timestamps end up in one entry; cleared at the start of each UpdateWriteValuesCache.
    /// </summary>
    private readonly Dictionary<long, TrendValuesEntry> _trendValuesEntryWriteCache;
    /// <summary>
    /// Flat list of the samples chosen for writing in the current cycle, step points included;
    /// grouped by timestamp into _trendValuesEntryWriteCache at the end of the cycle.
    /// </summary>
    private readonly List<TrendValue> _extraTrendValuesCache;

    /// <summary>
    /// Fixed at construction from the controller type. It decides whether the time difference
    /// applies and whether _lastValueUpdateTimestamp follows the last written entry or the event
    /// time.
    /// </summary>
    private readonly bool _doesTargetTransfersTimestamp;
    /// <summary>
    /// Controller-side time of the last processed update; normal step points are stamped with it,
    /// and repeated values are stamped relative to it.
    /// </summary>
    private DateTime _lastValueUpdateTimestamp;
    /// <summary>
    /// Local time of the last InsertExtraValues run; set to local now at construction, so the first
    /// repetition waits a full interval.
    /// </summary>
    private DateTime _lastInsertExtraValuesTimestamp;

    /// <summary>
    /// Counts processing cycles. Each UpdateWriteValuesCache call and each quiet empty update
    /// increments it, and LastValueInfo stores it so the code can tell whether a value was stored
    /// in the directly preceding cycle.
    /// </summary>
    private ulong _trendValuesUpdateCycleCounter;

    /// <summary>
    /// Offset added to event timestamps to move them onto controller time; zero when the target
    /// type does not handle a time difference.
    /// </summary>
    private TimeSpan _timeDifference;

    /// <summary>
    /// Per-id record in _lastValuesCache, updated in place across cycles rather than replaced.
    /// </summary>
    private sealed class LastValueInfo
    {
        public LastValueInfo(TrendValue value, long localWriteTimestamp, ulong updateCycle)
        {
            Update(value, localWriteTimestamp, updateCycle);
        }

        public TrendValue? LastValue { get; private set; }
        public long LastValueTimestamp => LastValue?.TimeStampMs ?? 0;
        /// <summary>
        /// Local wall-clock time in Unix ms when the sample was stored, not the sample's own
        /// timestamp; InsertExtraValues compares it with local now.
        /// </summary>
        public long LastWriteTimestamp { get; private set; }

        /// <summary>
        /// Counter value right after the cycle that stored the sample; the next cycle compares it
        /// with its own number to see whether at least one cycle passed in between.
        /// </summary>
        public ulong LastValueUpdateCycle { get; private set; }

        /// <summary>
        /// Set for every cached value when the connection was lost; cleared only when the next
        /// changed value is written together with its step point.
        /// </summary>
        public bool IsOffline { get; set; }

        public void Update(TrendValue value, long localWriteTimestamp, ulong updateCycle)
        {
            LastValue = value;
            LastWriteTimestamp = localWriteTimestamp;
            LastValueUpdateCycle = updateCycle;
        }
    }

    #endregion

    #region Visibility vars

    /// <summary>
    /// Value ids currently subscribed on the data service; UpdateSubscriptions compares the
    /// recording-visible set against it.
    /// </summary>
    private readonly List<string> _currentSubscribedValues;

    /// <summary>
    /// Component trees whose leaves are ValueDescriptorTrendLinePair nodes; replaced in
    /// InitializeAsync and read by GetComponents, both under _trendLinesLookupTableLock.
    /// </summary>
    private readonly List<Component> _trendLinesComponents;
    /// <summary>
    /// Maps each value id to its descriptor/trend-line pair, built from the component trees; when
    /// an id occurs more than once, the pair with the lowest read permission is kept.
    /// </summary>
    private readonly Dictionary<string, ValueDescriptorTrendLinePair> _trendLinesLookupTable;

    /// <summary>
    /// Guards both _trendLinesComponents and _trendLinesLookupTable: readers share it, and
    /// InitializeAsync replaces both under the write lock.
    /// </summary>
    private readonly ReaderWriterLockSlim _trendLinesLookupTableLock;

    /// <summary>
    /// Created without a due time, so it stays idle until a connection status handler starts it
    /// with Change.
    /// </summary>
    private readonly Timer _updateDuringOfflinePhaseTimer;

    #endregion Visibility vars

    #endregion Fields

    #region Constructor

    /// <summary>
    /// Throws ArgumentNullException for a null DAO or connection, subscribes to the connection's
    /// error log, user, configuration and time events, and creates empty caches; no value observer
    /// is registered and the trend-line lookup stays empty until InitializeAsync runs.
    /// </summary>
    public LiveTrendDataSource(ITrendDao recordingDataBase, IBoilerConnection connection, string? constantSourceId)
    {
        _trendDao = recordingDataBase ?? throw new ArgumentNullException(nameof(recordingDataBase));
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _logger = connection.ConnectionLogger;

        _connection.OnErrorLogReceived += ConnectionOnErrorLogReceived;
        _connection.OnUserChanged += OnUserOrComponentVisibilitiesChanged;
        _connection.OnConfigurationChanged += OnComponentsConfigurationChanged;
        _connection.OnTimeChanged += OnTimeChanged;

        _lastValuesCache = new Dictionary<string, LastValueInfo>();
        _overallStatistic = new Dictionary<string, TrendValueStatisticItemUpdatable>();
        _overallStatisticLock = new object();
        _trendValuesEntryReceiveCache = new List<TrendValuesEntry>();
        _trendValuesEntryWriteCache = new Dictionary<long, TrendValuesEntry>();
        _extraTrendValuesCache = new List<TrendValue>();

        _currentSubscribedValues = new List<string>();
        _trendLinesComponents = new List<Component>();
        _trendLinesLookupTable = new Dictionary<string, ValueDescriptorTrendLinePair>();
        _trendLinesLookupTableLock = new ReaderWriterLockSlim();

        ConstantSourceId = constantSourceId;
        CacheKey = _connection.CacheKey;
        DataSourceInfo = new LiveDataSourceInfo(connection);

        // Must come before OnTimeChanged, which reads this flag to decide whether the connection's
        // time difference applies.
        _doesTargetTransfersTimestamp = DoesHandleTimeDifference(_connection.ConnectionInfo.ControllerType);
        OnTimeChanged();

        // Starts the controller-side update time at local now plus the time difference, so the
        // first normal step point falls at construction time.
        _lastValueUpdateTimestamp = DateTime.Now.Add(_timeDifference);
        _lastInsertExtraValuesTimestamp = DateTime.Now;

        _updateDuringOfflinePhaseTimer = new Timer(UpdateDuringOfflinePhaseTimerCallback);
    }

    /// <summary>
    /// A second call returns at once. Otherwise it detaches the observer and the four connection
    /// handlers, stops the timer, and disposes the DAO and the lock; the members that check
    /// _isDisposed return early after this.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }
        _isDisposed = true;

        if (_connection is not null)
        {
            _connection.DataService.UnregisterObserver(this);

            _connection.OnErrorLogReceived -= ConnectionOnErrorLogReceived;
            _connection.OnUserChanged -= OnUserOrComponentVisibilitiesChanged;
            _connection.OnConfigurationChanged -= OnComponentsConfigurationChanged;
            _connection.OnTimeChanged -= OnTimeChanged;
        }

        _updateDuringOfflinePhaseTimer.Dispose();
        _connection = null;

        _trendDao?.Dispose();
        _trendDao = null;

        _trendLinesLookupTableLock.Dispose();
    }

    #endregion Constructor

    #region Implementation of ITrendDataSource

    /// <summary>
    /// Read from the DAO on every access, so the range reflects whatever the write cycles and
    /// end-time updates have stored so far.
    /// </summary>
    public TimeStampRange AvailableDataRange => new(_trendDao!.StartTimestamp, _trendDao.EndTimestamp);

    public string? ConstantSourceId { get; }

    public CacheKey CacheKey { get; }

    /// <inheritdoc />
    public event EventHandler<NewTrendDataEventArgs>? OnNewTrendData;

    /// <summary>
    /// Converts the requested range to Unix milliseconds and hands it to the DAO with includeBefore
    /// and includeAfter as given; returns null after disposal.
    /// </summary>
    public TrendDataBlock? GetData(DateTime start,
        DateTime end,
        IReadOnlyList<string> valueIds,
        bool includeBefore,
        bool includeAfter)
    {
        if (_isDisposed)
        {
            _logger.Warn($"Tried to access live trend data source, after is has been disposed!");
            return null;
        }

        long startMs = start.ToUnixMs();
        long endMs = end.ToUnixMs();

        return _trendDao!.GetTrendData(startMs, endMs, includeBefore, includeAfter, valueIds);
    }

    #endregion

    #region Implementation of ITrendDataSource & ILiveDataSource

    public event EventHandler<AvailableValuesChangedEventArgs>? OnAvailableValuesChanged;

    /// <summary>
    /// Returns copies of the component trees. TrendLineFilter.None copies the list as it is; every
    /// other mode clones each tree and keeps System-category nodes plus the leaves that pass
    /// ShouldIncludeTrendLine. Nodes of an unexpected type are logged and dropped, and the method
    /// returns null after disposal.
    /// </summary>
    public IReadOnlyList<Component>? GetComponents(TrendLineFilter mode)
    {
        if (_isDisposed)
        {
            return null;
        }

        // The read lock keeps InitializeAsync from swapping the trees while they are copied.
        _trendLinesLookupTableLock.EnterReadLock();
        try
        {
            if (mode == TrendLineFilter.None)
            {
                return _trendLinesComponents.ToList();
            }

            // Computed once for the whole traversal instead of once per node.
            Permission filterPermission = GetTrendLineFilterPermission(mode);

            return _trendLinesComponents
                .Select(c => c.CloneWithPredicate(x =>
                {
                    if (x is not ValueDescriptorTrendLinePair valueTrendLinePair)
                    {
                        _logger.Error($"[{nameof(LiveTrendDataSource)}.{nameof(GetComponents)}] Unexpected type '{x?.GetType().Name}'");
                        return false;
                    }

                    // System-category nodes carry no trend line and hold child values, so they are
                    // kept whatever the filter; TrimComponents already removed those that had no
                    // children.
                    if (valueTrendLinePair.ValueDescriptor.ValueCategory == ValueCategory.System)
                    {
                        return true;
                    }

                    return ShouldIncludeTrendLine(mode, valueTrendLinePair, filterPermission);
                }))
                .ToList();
        }
        finally
        {
            _trendLinesLookupTableLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Returns the connection as <see cref="IValueDataService"/>.
    /// </summary>
    /// <returns>An instance of <see cref="IValueDataService"/>.</returns>
    public IValueDataService GetValueDataService()
    {
        return _connection!.DataService;
    }

    /// <summary>
    /// Flat list of trend lines from the lookup table, filtered like GetComponents but without the
    /// System-category exception; the Recording result also drives UpdateSubscriptions. Returns
    /// null after disposal.
    /// </summary>
    public IReadOnlyList<ITrendLine>? GetTrendLines(TrendLineFilter mode)
    {
        if (_isDisposed)
        {
            return null;
        }

        _trendLinesLookupTableLock.EnterReadLock();
        try
        {
            if (mode == TrendLineFilter.None)
            {
                return _trendLinesLookupTable.Values.Select(x => x.Trendline).ToList();
            }

            Permission filterPermission = GetTrendLineFilterPermission(mode);

            return _trendLinesLookupTable.Values.Where(x => ShouldIncludeTrendLine(mode, x, filterPermission)).Select(x => x.Trendline).ToList();
        }
        finally
        {
            _trendLinesLookupTableLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Looks up one trend line by value id; returns null for an unknown id, a null id or after
    /// disposal.
    /// </summary>
    public ITrendLine? GetTrendline(string valueId)
    {
        if (_isDisposed || valueId is null)
        {
            return null;
        }

        _trendLinesLookupTableLock.EnterReadLock();
        try
        {
            if (_trendLinesLookupTable.TryGetValue(valueId, out var value))
            {
                return value.Trendline;
            }
        }
        finally
        {
            _trendLinesLookupTableLock.ExitReadLock();
        }

        return null;
    }

    /// <inheritdoc />
    public TrendValueStatistics? GetStatisticsForAllData(IReadOnlyList<string> valueIds, in DateTime availableRangeEndTimestamp)
    {
        if (_isDisposed)
        {
            _logger.Warn($"Tried to access live trend data source, after is has been disposed!");
            return null;
        }

        TrendValueStatistics result;
        DateTime tmpAvailableRangeEndTimestamp = availableRangeEndTimestamp;
        lock (_overallStatisticLock)
        {
            Dictionary<string, TrendValueStatisticItem> dict = new();
            for (int i = 0; i < valueIds.Count; i++)
            {
                string valueId = valueIds[i];

                if (_overallStatistic.TryGetValue(valueId, out TrendValueStatisticItemUpdatable? item))
                {
                    item.UpdateNoChange(tmpAvailableRangeEndTimestamp);
                }

                dict[valueId] = item; //not cloning because item is readonly
            }

            result = new TrendValueStatistics(dict);
        }
        return result;
    }
    #endregion

    #region Implementation of ITrendDataSource helper methods

    /// <summary>
    /// The explicit implementations expose the DAO through its read-only interface and forward to
    /// the public statistics method.
    /// </summary>
    IReadOnlyTrendDao? ITrendDataSource.GetDataAccessObject()
    {
        return _trendDao;
    }

    TrendValueStatistics? ITrendDataSource.GetStatisticsForAllData(IReadOnlyList<string> valueIds, in DateTime availableRangeEndTimestamp)
    {
        return GetStatisticsForAllData(valueIds, in availableRangeEndTimestamp);
    }
    #endregion Implementation of ITrendDataSource helper methods

    public IValueVisibilityEvaluator GetComponentVisibilityEvaluator()
    {
        return ValueVisibilityEvaluators.GetForConnection(_connection!);
    }

    #region Implementation of IDataSource & ILiveDataSource

    public LiveDataSourceInfo DataSourceInfo { get; }
    AbstractDataSourceInfo IDataSource.DataSourceInfo => DataSourceInfo;

    #endregion Implementation of IDataSource

    #region Event Handlers

    /// <summary>
    /// Stores each connection error log entry in the trend DAO as a TrendErrorEntry. The
    /// description is the plain text if there is one, otherwise the text id resolved through the
    /// language manager, and an empty string if neither exists.
    /// </summary>
    private void ConnectionOnErrorLogReceived(object? sender, NewErrorLogEventArgs args)
    {
        if (_trendDao is null || _isDisposed)
        {
            return;
        }

        string? text;
        if (!args.Entry.ErrorText.TryGet(out text)
            && args.Entry.ErrorText.TryGet(out ITextId? textId))
        {
            text = SimpleIoc.Default.GetInstance<ILanguageManager>()
                .GetString(textId, _connection!.CacheKey);
        }

        // Deleted is checked last, so an entry flagged both New and Deleted is stored as DELETED;
        // an entry with neither flag keeps NONE.
        TrendErrorEntry.ErrorEvent eventFlags = TrendErrorEntry.ErrorEvent.NONE;
        if (args.Entry.EventFlags.HasFlag(Communication.Common.Api.Requests.Errors.ErrorLogEventFlags.New))
        {
            eventFlags = TrendErrorEntry.ErrorEvent.OCCURRED;
        }
        if (args.Entry.EventFlags.HasFlag(Communication.Common.Api.Requests.Errors.ErrorLogEventFlags.Deleted))
        {
            eventFlags = TrendErrorEntry.ErrorEvent.DELETED;
        }

        // Any severity not listed falls back to the most severe type, CRITICAL_NO_WAIT.
        TrendErrorEntry.ErrorType type = args.Entry.Error.Severity switch
        {
            Communication.Common.Api.Requests.Errors.Severity.Nothing => TrendErrorEntry.ErrorType.NONE,
            Communication.Common.Api.Requests.Errors.Severity.NonCritical => TrendErrorEntry.ErrorType.NON_CRITICAL,
            Communication.Common.Api.Requests.Errors.Severity.CriticalWait => TrendErrorEntry.ErrorType.CRITICAL_WAIT,
            Communication.Common.Api.Requests.Errors.Severity.CriticalNoWait => TrendErrorEntry.ErrorType.CRITICAL_NO_WAIT,
            _ => TrendErrorEntry.ErrorType.CRITICAL_NO_WAIT,
        };

        TrendErrorEntry trendErrorEntry = new()
        {
            Description = text ?? string.Empty,
            ErrorId = args.Entry.Error.Key.Id,
            Event = eventFlags,
            Timestamp = args.Entry.TimeStamp.ToUnixMs(),
            Type = type,
        };

        _trendDao?.AddBoilerErrorEntry(trendErrorEntry);
    }

    /// <summary>
    /// Reloads the available trendlines when the connected user is changed or
    /// the visibility of components has changed.
    /// </summary>
    /// <param name="connectionId">The id of the connection whose user has changed.</param>
    private void OnUserOrComponentVisibilitiesChanged(string connectionId)
    {
        // Only recomputes subscriptions from the existing lookup table without fetching the
        // component trees again; the forced event still notifies listeners, because the filtered
        // results depend on the current user's permission even when no subscription changed.
        UpdateSubscriptions(doForceEvent: true);
    }

    /// <summary>
    /// Handels the new incoming configuration.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The new configuration and all
    /// updates since the last configuration.</param>
    private void OnComponentsConfigurationChanged(object? sender, ConfigurationChangedEventArgs e)
    {
        EventReason reason = e.Reason;

        // Only ComponentsChanged reloads the subscriptions. The other reasons are ignored, and any
        // other value throws.
        switch (reason)
        {
            case EventReason.ComponentsChanged:
                // Goes through the same forced-event path, so listeners hear about the change even
                // if the subscribed set stays the same.
                OnUserOrComponentVisibilitiesChanged(e.ConnectionId);
                break;

            case EventReason.ConfigurationCodesChanged:
            case EventReason.SoftwareVersionChanged:
            case EventReason.ComponentsChanging:
            case EventReason.ComponentsChangingAborted:
                break;

            default:
                _logger.Fatal($"[{nameof(LiveTrendDataSource)}.{nameof(OnComponentsConfigurationChanged)}] Config change type '{reason}' not implemented!");
                throw new NotSupportedException($"Config change type '{reason}' not implemented!");
        }
    }

    #endregion Event Handlers

    #region ILiveDataSource implementation

    /// <summary>
    /// Maps a filter mode to the permission used for visibility checks. Recording uses whichever of
    /// the user's permission and PowerOpenData compares greater, so a user below PowerOpenData
    /// still records at PowerOpenData. The visible modes use the user's own permission, and None or
    /// unknown modes get the maximum int value.
    /// </summary>
    private Permission GetTrendLineFilterPermission(TrendLineFilter mode)
    {
        Permission filterPermission;
        Permission userPermission = _connection!.StatusInfo.CurrentPermission;
        switch (mode)
        {
            case TrendLineFilter.Recording:
                filterPermission = Permission.PowerOpenData;
                filterPermission = userPermission > filterPermission
                    ? userPermission
                    : filterPermission;
                break;

            case TrendLineFilter.OnlyVisible:
            case TrendLineFilter.OnlyVisibleBinary:
                filterPermission = userPermission;
                break;

            case TrendLineFilter.None:
            default:
                filterPermission = (Permission)int.MaxValue;
                break;
        }

        return filterPermission;
    }

    /// <summary>
    /// Decides whether one pair is included. Visibility is checked through the connection with the
    /// given permission, OnlyVisibleBinary also requires a binary trend line, and an unhandled mode
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private bool ShouldIncludeTrendLine(TrendLineFilter mode, ValueDescriptorTrendLinePair valueTrendLinePair, Permission filterPermission)
    {
        return mode switch
        {
            TrendLineFilter.None => true,
            TrendLineFilter.OnlyVisible => _connection!.IsValueVisible(valueTrendLinePair.ValueDescriptor, filterPermission),
            TrendLineFilter.OnlyVisibleBinary => valueTrendLinePair.Trendline.IsBinary
                                                 && _connection!.IsValueVisible(valueTrendLinePair.ValueDescriptor, filterPermission),
            TrendLineFilter.Recording => _connection!.IsValueVisible(valueTrendLinePair.ValueDescriptor, filterPermission),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, $"{nameof(TrendLineFilter)}.{mode} not implemented!")
        };
    }

    /// <summary>
    /// Builds a TrendValue from an IValue, using the group timestamp passed in rather than the
    /// value's own, and turns an IntStringPairValue into a TrendStringValue that keeps its string.
    /// The number comes from AsTrendValue through Convert.ToSingle, which throws if it cannot be
    /// converted.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static TrendValue? ConvertIValueToTrendValue(IValue? val, long newTimestamp)
    {
        float value = Convert.ToSingle(val!.AsTrendValue);
        if (val is IntStringPairValue intStringPair)
        {
            return new TrendStringValue(val.Id, value, newTimestamp, intStringPair.StringValue);
        }

        return new TrendValue(val.Id, value, newTimestamp);
    }

    /// <summary>
    /// Fetches the regular and hardware components, turns each value descriptor into a trend line
    /// and keeps only the components that still have values afterwards; throws when the request
    /// fails.
    /// </summary>
    private async Task<IReadOnlyList<Component>> GetTrendComponentsAsync()
    {
        GetComponentsResponse response = await _connection!.GetComponentsAsync(new GetComponentsRequest()).ConfigureAwait(false);
        if (!response.WasSuccessful)
        {
            throw new Exception("Failed to load available values in live trend data source!");
        }

        CacheKey key = _connection.CacheKey;
        // One builder serves the whole call, and sortingIndex goes up on every conversion attempt
        // across all components, so trend lines get one global order that follows the component
        // order.
        TrendlineBuilder trendlineBuilder = new(ConstantSourceId, SimpleIoc.Default.GetInstance<ILanguageManager>(), key);

        IReadOnlyCollection<Component> components = response.Components;
        List<Component> result = new();
        bool hasSystemComponent = false;

        // Hardware components come after the regular ones and so receive the later sorting
        // indices.
        var all = components.Concat(response.HardwareComponents);
        int sortingIndex = 0;

        foreach (var c1 in all)
        {
            // System-category descriptors are kept with a null trend line as structural nodes; any
            // other descriptor is kept only if the builder produces a trend line for it, and
            // dropped otherwise.
            Component? c2 = c1.CloneWithPredicateAndConvert(x =>
            {
                if (x.ValueCategory == ValueCategory.System)
                {
                    return new ConvertPredicateResult(true, new ValueDescriptorTrendLinePair(x, null));
                }

                ITrendLine? trendLine = trendlineBuilder.ConvertDescriptorToTrendline(x, sortingIndex++);
                if (trendLine is not null)
                {
                    return new ConvertPredicateResult(true, new ValueDescriptorTrendLinePair(x, trendLine));
                }

                return new ConvertPredicateResult(false, null);
            });

            if (c2 != null)
            {
                // The component's own status value becomes its first child when it converts to a
                // trend line.
                if (c2.Status != null)
                {
                    ITrendLine? trendLine = trendlineBuilder.ConvertDescriptorToTrendline(c2.Status, sortingIndex++);
                    if (trendLine != null)
                    {
                        c2.Values.InsertChild(0, new ValueDescriptorTrendLinePair(c2.Status, trendLine));
                    }
                }

                // Only the first System-type component receives the connection status values.
                if (!hasSystemComponent
                    && c2.Type == ComponentType.System)
                {
                    hasSystemComponent = true;
                    TryAddSystemStatusValuesToComponent(c2, trendlineBuilder, ref sortingIndex);
                }

                result.Add(c2);
            }
        }

        // When no System-type component exists, the status values go to the first remaining
        // component; when no component is left at all, they are not added.
        if (!hasSystemComponent
            && result.Count > 0)
        {
            _logger.Warn($"[{nameof(LiveTrendDataSource)}.{nameof(GetTrendComponentsAsync)}] Trying to add connection status values to any component since no 'system' component was found.");
            TryAddSystemStatusValuesToComponent(result[0], trendlineBuilder, ref sortingIndex);
        }

        // Removes empty System nodes, then any component left without values after conversion.
        TrimComponents(result);

        return result;
    }

    /// <summary>
    /// Inserts the boiler status and the boiler plant status trend lines at index 0. The plant
    /// status is inserted second, so it ends up first. Either one is skipped when the status info
    /// has no descriptor for it or no trend line results.
    /// </summary>
    private void TryAddSystemStatusValuesToComponent(Component component, TrendlineBuilder trendlineBuilder, ref int sortIndex)
    {
        StatusInfo statusInfo = _connection!.StatusInfo;
        IValueDescriptor? boilerStatus = statusInfo.BoilerStatusValue;
        if (boilerStatus is not null)
        {
            ITrendLine? trendLine = trendlineBuilder.ConvertDescriptorToTrendline(boilerStatus, sortIndex++);
            if (trendLine is not null)
            {
                component.Values.InsertChild(0, new ValueDescriptorTrendLinePair(boilerStatus, trendLine));
            }
        }

        IValueDescriptor? boilerPlantStatus = statusInfo.BoilerPlantStatusValue;
        if (boilerPlantStatus is not null)
        {
            ITrendLine? trendLine = trendlineBuilder.ConvertDescriptorToTrendline(boilerPlantStatus, sortIndex++);
            if (trendLine is not null)
            {
                component.Values.InsertChild(0, new ValueDescriptorTrendLinePair(boilerPlantStatus, trendLine));
            }
        }
    }

    /// <summary>
    /// Walks backwards so that RemoveAt does not shift items not yet visited. It first removes
    /// System-category nodes without children, then drops components left without children, and
    /// trims spare capacity from the rest.
    /// </summary>
    private void TrimComponents(List<Component> components)
    {
        for (int i = components.Count - 1; i >= 0; i--)
        {
            Component component = components[i];
            component.Values.RemoveIf(node => node.Value.ValueCategory == ValueCategory.System && node.Children.Count == 0);

            if (component.Values.Children.Count == 0)
            {
                components.RemoveAt(i);
            }
            else
            {
                component.Values.TrimExcess();
            }
        }
    }

    /// <summary>
    /// Feeds every written sample into its per-id statistic, creating the statistic the first time
    /// an id appears; entries arrive in ascending timestamp order, so each statistic sees its
    /// samples in time order.
    /// </summary>
    private void UpdateOverallStatistics(IEnumerable<TrendValuesEntry> orderedWriteCache)
    {
        lock (_overallStatisticLock)
        {
            foreach (TrendValuesEntry entry in orderedWriteCache)
            {
                IReadOnlyList<TrendValue> trendValues = entry.Values;
                for (int j = 0; j < trendValues.Count; j++)
                {
                    TrendValue trendValue = trendValues[j];

                    TrendLineValue tlVal = new(trendValue);
                    if (_overallStatistic.TryGetValue(trendValue.Id, out TrendValueStatisticItemUpdatable? statisticsItem))
                    {
                        statisticsItem.Update(tlVal);
                    }
                    else
                    {
                        statisticsItem = new TrendValueStatisticItemUpdatable(trendValue.Id, tlVal);
                        _overallStatistic.Add(trendValue.Id, statisticsItem);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies the last sample with a new timestamp, keeping the string for a TrendStringValue, so
    /// the line holds its old level up to that time.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static TrendValue GetArtificialValue(TrendValue lastValue, long artificialTimestamp)
    {
        if (lastValue is TrendStringValue lastStringValue)
        {
            return new TrendStringValue(lastValue.Id, lastValue.Value, artificialTimestamp, lastStringValue.StringValue);
        }
        else
        {
            return new TrendValue(lastValue.Id, lastValue.Value, artificialTimestamp);
        }
    }

    /// <summary>
    /// Turns the receive cache into the entries to write by comparing each sample with the cached
    /// last one. Exact duplicates are dropped, older samples are written as they are, and a changed
    /// value can get a copy of the old value just before it, so the plotted line steps instead of
    /// ramping. The chosen samples are then grouped by timestamp and returned in ascending order.
    /// </summary>
    private IReadOnlyList<TrendValuesEntry> UpdateWriteValuesCache()
    {
        _trendValuesEntryWriteCache.Clear();
        _extraTrendValuesCache.Clear();

        // The cycle number of this call. The counter goes up right away, and values stored below
        // record the raised number. For example, a value stored in cycle 4 records 5. If the next
        // call is cycle 5, that value counts as stored in the previous cycle (5 < 5 is false).
        // After one quiet tick, or one call without the value, the cycle is 6 and the value counts
        // as earlier.
        ulong trendValuesUpdateCycle = _trendValuesUpdateCycleCounter;
        _trendValuesUpdateCycleCounter++;

        // Timestamp that normal step points use: the end of the previous update.
        long lastValueUpdateCycleTimestamp = _lastValueUpdateTimestamp.ToUnixMs();
        long now = DateTime.Now.ToUnixMs();

        for (int i = 0; i < _trendValuesEntryReceiveCache.Count; i++)
        {
            TrendValuesEntry? newEntry = _trendValuesEntryReceiveCache[i];
            if (newEntry is null)
            {
                throw new NullReferenceException("entry was null!");
            }
            if (newEntry.Values is null)
            {
                throw new NullReferenceException("entry.Values was null!");
            }

            //the first time we're here, always init the cache
            if (i == 0 && _lastValuesCache.IsEmpty())
            {
                // The first entry only seeds the cache and goes straight into the write cache, so
                // its values skip every comparison; later samples with the same timestamp are
                // merged into it when grouping.
                InitLastValuesCacheFirstItem(newEntry);
                continue;
            }

            for (int j = 0; j < newEntry.Values.Count; j++)
            {
                TrendValue? newEntryValue = newEntry.Values[j];
                if (newEntryValue is null)
                {
                    throw new NullReferenceException($"{nameof(newEntryValue)} was null!");
                }

                if (_lastValuesCache.TryGetValue(newEntryValue.Id, out LastValueInfo? lastValueInfo))
                {
                    if (lastValueInfo is null)
                    {
                        throw new NullReferenceException($"{nameof(lastValueInfo)} was null!");
                    }
                    if (lastValueInfo.LastValue is null)
                    {
                        throw new NullReferenceException($"{nameof(lastValueInfo)}.{nameof(lastValueInfo.LastValue)} was null!");
                    }

                    // Positive when the new sample is newer than the cached one, zero for the same
                    // timestamp, negative for an older one.
                    long timestampDif = newEntryValue.TimeStampMs - lastValueInfo.LastValueTimestamp;
                    bool valueTimestampIsEqualWithChange = false;
                    // Same timestamp: an exactly equal value is a duplicate and is skipped, while
                    // a different value goes on and is flagged for step handling.
                    if (timestampDif == 0)
                    {
                        bool valueIsTheSame = lastValueInfo.LastValue.Value.Equals(newEntryValue.Value);
                        string errorMessage = valueIsTheSame
                            ? "Received a new value with the same timestamp."
                            : "Received a new value with the same timestamp but different value.";

                        _logger.Warn($"{errorMessage} ID: {newEntryValue.Id}");
                        if (valueIsTheSame)
                        {
                            continue;
                        }

                        valueTimestampIsEqualWithChange = true;
                    }

                    // Older samples are written but leave the cache alone, so the newest known
                    // sample stays the reference for comparisons.
                    if (timestampDif < 0)
                    {
                        _logger.Warn($"Received a new value with an older timestamp in {nameof(LiveTrendDataSource)}. Difference={timestampDif}ms");
                        _extraTrendValuesCache.Add(newEntryValue);
                        continue;
                    }

                    // A change is a numeric difference above FLOAT_VALUE_TOLERANCE or, when both
                    // samples are strings, a different string; for example, 3.0 followed by 3.0
                    // with a different text still counts as changed.
                    bool isValueChanged = Math.Abs(lastValueInfo.LastValue.Value - newEntryValue.Value) > FLOAT_VALUE_TOLERANCE
                        || (lastValueInfo.LastValue is TrendStringValue lastStringEntry
                            && newEntryValue is TrendStringValue newStringEntry
                            && lastStringEntry.StringValue != newStringEntry.StringValue);

                    if (isValueChanged)
                    {
                        // A step point is added in three cases: the new sample lies after the last
                        // update time and the value was not stored in the directly preceding
                        // cycle, the sample replaces one at the same timestamp, or the value was
                        // marked offline. Example: 5.0 was stored at 1 000 ms, the previous update
                        // time is 2 000 ms, and 7.0 arrives at 2 500 ms two cycles later. Then 5.0
                        // is added at 2 000 ms, followed by 7.0 at 2 500 ms.
                        bool recentUpdate = newEntryValue.TimeStampMs > lastValueUpdateCycleTimestamp;
                        bool earlierUpdateCycle = lastValueInfo.LastValueUpdateCycle < trendValuesUpdateCycle;
                        bool wasOffline = lastValueInfo.IsOffline;
                        if ((recentUpdate && earlierUpdateCycle)
                            || valueTimestampIsEqualWithChange
                            || wasOffline)
                        {
                            //We need to add an artificial value so that interpolation works correctly!
                            TrendValue lastValue = lastValueInfo.LastValue;

                            // After an offline phase, the step point sits 1 ms before the new
                            // sample, e.g. at 9 999 ms for a sample at 10 000 ms, so the old level
                            // spans the whole gap; otherwise it sits at the previous update time.
                            long artificialTimestamp;
                            if (wasOffline)
                            {
                                artificialTimestamp = newEntryValue.TimeStampMs - 1;
                                lastValueInfo.IsOffline = false;
                            }
                            else
                            {
                                artificialTimestamp = lastValueUpdateCycleTimestamp;
                            }

                            TrendValue artificialValue = GetArtificialValue(lastValue, artificialTimestamp);

                            // For a change at the same timestamp, this removes the most recent
                            // copy of the replaced sample already queued in this cycle, if there
                            // is one, leaving the artificial copy in its place.
                            if (valueTimestampIsEqualWithChange)
                            {
                                TrendValue? sameTimestampArtificialEntry = _extraTrendValuesCache
                                    .LastOrDefault(x => x.TimeStampMs == lastValue.TimeStampMs && x.Id == lastValue.Id);
                                if (sameTimestampArtificialEntry != null)
                                {
                                    _ = _extraTrendValuesCache.Remove(sameTimestampArtificialEntry);
                                }
                            }
                            _extraTrendValuesCache.Add(artificialValue);
                        }
                    }

                    // Every sample that is neither a duplicate nor older is written, changed or
                    // not; only the step point depends on the change check.
                    _extraTrendValuesCache.Add(newEntryValue);

                    // Stores the sample with local now and the already raised cycle counter.
                    lastValueInfo.Update(newEntryValue, now, _trendValuesUpdateCycleCounter);
                }
                else
                {
                    // An id seen for the first time is cached and written without a step point.
                    _lastValuesCache[newEntryValue.Id] = new LastValueInfo(newEntryValue, now, _trendValuesUpdateCycleCounter);
                    _extraTrendValuesCache.Add(newEntryValue);
                }
            }
        }

        // A group can find an existing write entry only at the timestamp of the entry seeded by
        // InitLastValuesCacheFirstItem, and then merges into it; every other group creates a new
        // entry.
        if (_extraTrendValuesCache.Count != 0)
        {
            var grouping = _extraTrendValuesCache.GroupBy(x => x.TimeStampMs);
            foreach (var group in grouping)
            {
                long timestamp = group.Key;
                List<TrendValue> values = group.ToList();

                if (_trendValuesEntryWriteCache.TryGetValue(timestamp, out TrendValuesEntry? tmpWriteItem))
                {
                    if (tmpWriteItem is null)
                    {
                        throw new NullReferenceException($"{nameof(tmpWriteItem)} was null!");
                    }

                    tmpWriteItem.Merge(values);
                }
                else
                {
                    TrendValuesEntry tve = new(timestamp, values);
                    _trendValuesEntryWriteCache.Add(timestamp, tve);
                }
            }
        }

        // Sorted ascending because AddTrendValues takes the last element as the newest written
        // timestamp.
        return _trendValuesEntryWriteCache.Values.OrderBy(x => x.Timestamp).ToList();
    }

    /// <summary>
    /// Writes the entries, updates the statistics and raises OnNewTrendData only when there is
    /// something to write. It then moves _lastValueUpdateTimestamp: to the newest written entry for
    /// targets with timestamp handling (left as it is when nothing was written), or to the event
    /// time for other targets.
    /// </summary>
    private void AddTrendValues(IReadOnlyList<TrendValuesEntry> orderedWriteEntries, DateTime eventTimestamp)
    {
        bool hasEntriesToWrite = orderedWriteEntries.Count != 0;

        if (hasEntriesToWrite)
        {
            _trendDao!.AddValueEntries(orderedWriteEntries);
            UpdateOverallStatistics(orderedWriteEntries);
            OnNewTrendData?.Invoke(this, new NewTrendDataEventArgs(orderedWriteEntries, this));
        }

        if (_doesTargetTransfersTimestamp)
        {
            if (hasEntriesToWrite)
            {
                long lastEntryTimestamp = orderedWriteEntries[^1].Timestamp;
                _lastValueUpdateTimestamp = DateTimeEx.FromUnixMs(ref lastEntryTimestamp);
            }
        }
        else
        {
            _lastValueUpdateTimestamp = eventTimestamp;
        }
    }

    /// <summary>
    /// Seeds _lastValuesCache from the very first entry, stamped with local now and the current
    /// cycle counter, and queues that entry unchanged for writing; if the cache already held items,
    /// it logs an error and still overwrites the matching ids.
    /// </summary>
    private void InitLastValuesCacheFirstItem(TrendValuesEntry firstEntry)
    {
        if (_lastValuesCache.IsNotEmpty())
        {
            _logger.Error($"Called {nameof(InitLastValuesCacheFirstItem)} although cache had items!");
        }

        long lastEntryTimestamp = DateTime.Now.ToUnixMs();

        foreach (TrendValue val in firstEntry.Values)
        {
            _lastValuesCache[val.Id] = new LastValueInfo(val, lastEntryTimestamp, _trendValuesUpdateCycleCounter);
        }

        _trendValuesEntryWriteCache[firstEntry.Timestamp] = firstEntry;
    }

    /// <inheritdoc />
    public async Task ReloadAvailableTrendlinesAsync(bool doSuppressAvailableValuesChangedEvent = false)
    {
        _logger.Debug($"[{nameof(LiveTrendDataSource)}.{nameof(ReloadAvailableTrendlinesAsync)}]");
        if (!await InitializeAsync().ConfigureAwait(false))
        {
            _logger.Warn($"[{nameof(LiveTrendDataSource)}.{nameof(ReloadAvailableTrendlinesAsync)}] No trendlines found.");
        }

        if (!doSuppressAvailableValuesChangedEvent)
        {
            OnAvailableValuesChanged?.Invoke(this, new AvailableValuesChangedEventArgs(DataSourceInfo));
        }
    }

    /// <inheritdoc />
    public async Task<bool> InitializeAsync()
    {
        // The components are fetched before the write lock is taken, so readers are not blocked
        // during the request.
        IReadOnlyList<Component> result = await GetTrendComponentsAsync().ConfigureAwait(false);

        List<string> newIdMappings = new();
        // Components and lookup are replaced together under the write lock, so a reader sees
        // either the old state or the new one.
        _trendLinesLookupTableLock.EnterWriteLock();
        try
        {
            _trendLinesComponents.Clear();
            _trendLinesComponents.AddRange(result);
            _trendLinesComponents.TrimExcess();

            _trendLinesLookupTable.Clear();
            foreach (Component component in result)
            {
                foreach (IValueDescriptor valueDescriptor in component.SubMenus.SelectMany(x => x.Flatten()))
                {
                    if (valueDescriptor is not ValueDescriptorTrendLinePair valueTrendLinePair)
                    {
                        _logger.Error($"[{nameof(LiveTrendDataSource)}.{nameof(InitializeAsync)}] Unexpected type '{valueDescriptor?.GetType().Name}'");
                        continue;
                    }

                    // Duplicate id: the pair with the lower read permission wins, so an id found
                    // at levels 3 and 1 keeps the level-1 pair; a duplicate is never added to
                    // newIdMappings again.
                    if (_trendLinesLookupTable.TryGetValue(valueDescriptor.Id, out var existingEntry))
                    {
                        if ((int)existingEntry.ValueDescriptor.ReadPermission > (int)valueDescriptor.ReadPermission)
                        {
                            _trendLinesLookupTable[valueDescriptor.Id] = valueTrendLinePair;
                        }
                        continue;
                    }

                    // Pairs without a trend line, such as System-category nodes, are not added to
                    // the lookup.
                    if (valueTrendLinePair.Trendline is not null)
                    {
                        _trendLinesLookupTable[valueDescriptor.Id] = valueTrendLinePair;
                        newIdMappings.Add(valueDescriptor.Id);
                    }
                }
            }

            _trendLinesLookupTable.TrimExcess();
        }
        finally
        {
            _trendLinesLookupTableLock.ExitWriteLock();
        }

        // Registration and subscription happen only when at least one trend line exists; with
        // none, the previous subscriptions are left as they are and false is returned.
        if (newIdMappings.Count > 0)
        {
            // Receives every id added to the rebuilt lookup before any value for those ids is
            // written.
            _trendDao!.EnsureIdMapping(newIdMappings);

            _connection!.DataService.Register(this, IValueDataService.NotifyMode.All);

            UpdateSubscriptions();

            return true;
        }

        _logger.Fatal($"[{nameof(LiveTrendDataSource)}.{nameof(InitializeAsync)}] Could not find any value descriptors for the trend!");
        return false;
    }

    #region Subscription helpers

    /// <summary>
    /// Synchronized on this instance, like OnValuesReceived, so concurrent user, configuration and
    /// initialization triggers apply their changes one at a time. It subscribes to ids newly
    /// visible for recording, unsubscribes ids no longer visible, stores the new set, and raises
    /// OnAvailableValuesChanged when something changed or the caller forces it.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void UpdateSubscriptions(bool doForceEvent = false)
    {
        // Recording mode uses at least PowerOpenData permission, so the subscriptions can cover
        // more values than the current user can see.
        var observedValues = GetTrendLines(TrendLineFilter.Recording)!.Select(x => x.ValueId).ToList();
        var toSubscribe = observedValues.Except(_currentSubscribedValues).ToList();
        var toUnsubscribe = _currentSubscribedValues.Except(observedValues).ToList();

        if (toUnsubscribe.Count != 0)
        {
            _logger.Debug($"[{nameof(LiveTrendDataSource)}.{nameof(UpdateSubscriptions)}] Unsubscribing {toUnsubscribe.Count} values.");
            _connection!.DataService.UpdateSubscriptionRemove(this, toUnsubscribe);
        }

        if (toSubscribe.Count != 0)
        {
            _logger.Debug($"[{nameof(LiveTrendDataSource)}.{nameof(UpdateSubscriptions)}] Subscribing {toSubscribe.Count} values.");
            _connection!.DataService.UpdateSubscriptionAdd(this, toSubscribe);
        }

        // The set is replaced as a whole with the observed ids, so it always equals the last
        // computed set.
        _currentSubscribedValues.Clear();
        _currentSubscribedValues.AddRange(observedValues);
        _currentSubscribedValues.TrimExcess();

        if (doForceEvent
            || toUnsubscribe.Count != 0
            || toSubscribe.Count != 0)
        {
            OnAvailableValuesChanged?.Invoke(this, new AvailableValuesChangedEventArgs(DataSourceInfo));
        }
    }

    #endregion Subscription helpers

    #region Time handling

    /// <summary>
    /// Handles the time difference between the local time and the server time.
    /// </summary>
    private void OnTimeChanged()
    {
        // Targets without timestamp handling always get zero, so their event times stay local;
        // this runs from the constructor and whenever the connection reports a time change.
        _timeDifference = _doesTargetTransfersTimestamp
            ? _connection!.ConnectionInfo.TimeDifference
            : TimeSpan.Zero;
    }

    #endregion Time handling

    #region Connection handling

    /// <summary>
    /// Stops the offline timer by setting both due time and period to -1 (infinite); timer errors
    /// are logged, not thrown.
    /// </summary>
    private void OnConnectionAlive()
    {
        _logger.Info($"[{nameof(LiveTrendDataSource)}.{nameof(OnConnectionAlive)}]");

        if (_isDisposed)
        {
            return;
        }
        try
        {
            _ = _updateDuringOfflinePhaseTimer.Change(-1, -1);
        }
        catch (Exception ex)
        {
            _logger.Error($"[{nameof(LiveTrendDataSource)}.{nameof(OnConnectionAlive)}]", ex);
        }
    }

    /// <summary>
    /// Asks the next value cycle to mark all cached values offline and starts the one-second timer
    /// that feeds empty updates; timer errors are logged.
    /// </summary>
    private void OnConnectionLost()
    {
        _logger.Warn($"[{nameof(LiveTrendDataSource)}.{nameof(OnConnectionLost)}]");

        if (_isDisposed)
        {
            return;
        }

        _doSetOfflineFlags = true;

        try
        {
            _ = _updateDuringOfflinePhaseTimer.Change(dueTime: OFFLINE_TIMER_INTERVAL_MS, period: OFFLINE_TIMER_INTERVAL_MS);
        }
        catch (Exception ex)
        {
            _logger.Error($"[{nameof(LiveTrendDataSource)}.{nameof(OnConnectionLost)}]", ex);
        }
    }

    #endregion Connection handling

    #region Timer callback

    /// <summary>
    /// Feeds an empty update stamped with local now into OnValuesReceived, which moves the stored
    /// end time forward and may repeat stale values; does nothing while the last reported status is
    /// Lost or Offline.
    /// </summary>
    private void UpdateDuringOfflinePhaseTimerCallback(object? a)
    {
        if (_lastConnectionStatus is ConnectionStatus.Lost
            or ConnectionStatus.Offline)
        {
            return;
        }

        ValueChangedEventArgs args = new(_connection!.ConnectionInfo.ConnectionId,
                                              new List<IValue>(0),
                                              IValueDataService.NotifyMode.All,
                                              DateTime.Now);
        OnValuesReceived(this, args);
    }

    #endregion Timer callback

    #endregion ILiveDataSource implementation

    #region IValueObserver implementation

    /// <summary>
    /// Applies a pending offline request to every cached value once and then clears it; runs at the
    /// start of each value cycle.
    /// </summary>
    private void CheckOfflineFlag()
    {
        if (!_doSetOfflineFlags)
        {
            return;
        }

        foreach (LastValueInfo item in _lastValuesCache.Values)
        {
            item.IsOffline = true;
        }

        _doSetOfflineFlags = false;
    }

    /// <summary>
    /// For each cached id whose last local write is unset or older than the repeat interval, and
    /// which is absent from the received values, adds a repeat of its last value. The repeats are
    /// stamped 60 s before the last update time, so an update time of 120 000 ms gives 60 000 ms.
    /// The received values are appended after the repeats.
    /// </summary>
    private IReadOnlyCollection<IValue> InsertExtraValues(IReadOnlyCollection<IValue> receivedValues)
    {
        _lastInsertExtraValuesTimestamp = DateTime.Now; //reset the timestamp since we only want to insert new values ONCE

        List<IValue> newValues = new(receivedValues.Count);
        long now = DateTime.Now.ToUnixMs();
        var timestamp = _lastValueUpdateTimestamp.Subtract(INSERT_EXTRA_ITEM_TIMESTAMP_OFFSET);
        foreach ((var key, LastValueInfo lastValue) in _lastValuesCache)
        {
            long lastWriteTimestamp = lastValue.LastWriteTimestamp;
            if (lastWriteTimestamp == 0 || now - lastWriteTimestamp > INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR.TotalMilliseconds)
            {
                //value hasn't changed for "x" time
                if (!receivedValues.Any(x => x.Id.Equals(key, StringComparison.Ordinal)))
                {
                    //new value does not exist -> insert previous one
                    IValue newValue;
                    if (lastValue.LastValue is TrendStringValue strVal)
                    {
                        // A string sample becomes an IntStringPairValue with its float rounded to
                        // an int (2.6 becomes 3); ConvertIValueToTrendValue later turns it back
                        // into a TrendStringValue.
                        int intStatus = (int)Math.Round(strVal.Value);
                        newValue = new IntStringPairValue(key, timestamp, intStatus, strVal.StringValue, false);
                    }
                    else
                    {
                        newValue = new FloatValue(key, timestamp, lastValue.LastValue!.Value, false, FloatType.Normal);
                    }
                    newValues.Add(newValue);
                }
            }
        }

        newValues.AddRange(receivedValues);

        return newValues;
    }

    /// <summary>
    /// Groups the values by their own timestamp, converts each group into a TrendValuesEntry
    /// stamped in Unix ms, drops empty groups, and orders the entries ascending, replacing the
    /// previous cycle's content.
    /// </summary>
    private void UpdateTrendValuesEntryReceiveCache(IEnumerable<IValue> valueUpdates)
    {
        _trendValuesEntryReceiveCache.Clear();
        _trendValuesEntryReceiveCache.AddRange(
                            valueUpdates
                            .GroupBy(x => x.Timestamp)
                            .Select(grouping =>
                            {
                                long timestamp = grouping.Key.ToUnixMs();

                                List<TrendValue> vals = grouping
                                .Select(x => ConvertIValueToTrendValue(x, timestamp))
                                .Where(x => x != null)
                                .ToList()!;

                                if (vals.Count == 0)
                                {
                                    return null;
                                }

                                return new TrendValuesEntry(timestamp, vals);

                            })
                            .Where(x => x != null)
                            .OrderBy(x => x!.Timestamp)!);
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void OnValuesReceived(object? sender, ValueChangedEventArgs args)
    {
        // Synchronized on this instance, so timer ticks and connection callbacks run their cycles
        // over the shared caches one at a time.
        if (_isDisposed)
        {
            return;
        }

        CheckOfflineFlag();

        // Moves the event time onto controller time; a zero offset leaves it local.
        DateTime eventTimestamp = args.EventTimestamp.Add(_timeDifference);

        IReadOnlyCollection<IValue> valuesToProcess;
        // An empty update moves the stored end time forward. Once per repeat interval it still
        // runs a full cycle with repeated values; otherwise it only moves the update time and
        // counts a quiet cycle, which lets the next change of a value get a step point.
        if (args.ValueUpdates.Count == 0)
        {
            _trendDao!.UpdateEndTimeStampIfNewer(eventTimestamp);

            if (DateTime.Now.Subtract(_lastInsertExtraValuesTimestamp) > INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR)
            {
                valuesToProcess = InsertExtraValues(args.ValueUpdates);
            }
            else
            {
                _lastValueUpdateTimestamp = eventTimestamp;
                _trendValuesUpdateCycleCounter++;

                return;
            }
        }
        else
        {
            // Non-empty updates get the repeats added at most once per repeat interval.
            valuesToProcess = DateTime.Now.Subtract(_lastInsertExtraValuesTimestamp) > INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR
                ? InsertExtraValues(args.ValueUpdates)
                : args.ValueUpdates;
        }

        // Order matters: the receive cache is filled first, the write cache is built from it, and
        // writing then moves _lastValueUpdateTimestamp forward for the next cycle.
        UpdateTrendValuesEntryReceiveCache(valuesToProcess);

        IReadOnlyList<TrendValuesEntry> orderedWriteEntries = UpdateWriteValuesCache();

        AddTrendValues(orderedWriteEntries, eventTimestamp);
    }

    #endregion IValueObserver implementation

    /// <inheritdoc/>
    public void OnConnectionStatusChanged(object? sender, ConnectionStatusChangedEventArgs args)
    {
        // Repeated reports of the same status are ignored.
        if (args.Status == _lastConnectionStatus)
        {
            return;
        }

        // Lost and Offline both count as offline; only a crossing between offline and any other
        // status affects the timer.
        bool wasOffline = _lastConnectionStatus is ConnectionStatus.Lost or ConnectionStatus.Offline;
        bool isOffline = args.Status is ConnectionStatus.Lost or ConnectionStatus.Offline;
        if (isOffline != wasOffline)
        {
            if (args.Status == ConnectionStatus.Connected)
            {
                OnConnectionLost();
            }
            else
            {
                OnConnectionAlive();
            }
        }

        // Stored after the transition check, so the timer callback sees the new status.
        _lastConnectionStatus = args.Status;
    }

    /// <summary>
    /// Siemens and B3 targets run without a time difference and without following written
    /// timestamps; every other type uses both.
    /// </summary>
    public static bool DoesHandleTimeDifference(BoilerControllerType type)
    {
        return type switch
        {
            BoilerControllerType.Siemens => false,
            BoilerControllerType.B3 => false,
            _ => true
        };
    }
}
