using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

using Common;
using Common.Data;
using Common.Util;

using log4net;

using Logging;

using Trend.Db.Dao;
using Trend.Db.Poco;

using Visualization.App.Model.TrendSystem.Service.Callbacks;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.TrendSystem.Service.Subscription;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.App.Model.TrendSystem.Statistics;

namespace Visualization.App.Model.TrendSystem.Service;

/// <summary>
/// Internal object used to load trend data (vertical lines tab)
/// </summary>
internal sealed class TrendDataLoaderService : ITrendDataLoaderService, IDisposable
{
	#region Constants		

	/// <summary>
	/// The internal service thread name
	/// </summary>
	private const string SERVICE_THREAD_NAME = "TREND";

	/// <summary>
	/// The maximum amount of new trend value entries that may be cached for a new incoming values event.
	/// </summary>
	/// <remarks>
	/// This mostly accounts for the case where the trend tab is not being shown. Otherwise those values
	/// would be cleaned up frequently anyway.
	/// </remarks>
	private const int CACHE_MAX_VALUE_ENTRIES_COUNT = 2000;

	#endregion

	#region Private Fields

	#region Singletons

	/// <summary>
	/// The logger
	/// </summary>
	private readonly ILog _logger = Logger.Default();

	/// <summary>
	/// Lock object for the <see cref="_visibleRange"/> field
	/// </summary>
	private readonly object _visibleRangeLock = new();

	/// <summary>
	/// Lock object for the <see cref="_nextVisibleRange"/> field.
	/// </summary>
	private readonly object _nextVisibleRangeLock = new();

	/// <summary>
	/// Lock object for the <see cref="_observerAndSubscriptionInfo"/> field
	/// </summary>
	private readonly object _observerAndSubscriptionInfoLock = new();

	/// <summary>
	/// Lock object for the <see cref="_dataSources"/>/<see cref="_idsPerSource"/> field
	/// </summary>
	private readonly object _dataSourcesLock = new();

	/// <summary>
	/// Lock object for the <see cref="_newValuesCacheBuffer"/> field
	/// </summary>
	private readonly object _newValuesCacheLock = new();

	/// <summary>
	/// Lock object for the <see cref="_trendLines"/> field
	/// </summary>
	private readonly object _trendLinesLock = new();

	/// <summary>
	/// Cache info item for all subscription-session specific service
	/// caches.
	/// </summary>
	private readonly TrendDataLoaderServiceCacheInfoItem _cacheInfoItem = new();
	#endregion

	#region Local Fields

	/// <summary>
	/// The primary source ID (determines which data source to use for tracking
	/// the complete trend range,...)
	/// </summary>
	private readonly string _primarySourceId;

	/// <summary>
	/// Backing field for <see cref="_dataSources"/>.
	/// </summary>
	private Dictionary<string, ITrendDataSource> _dataSources;

	/// <summary>
	/// Flag for the service loop if the current request is the latest.
	/// </summary>
	private bool _isLatestStatisticsRequested = false;

	/// <summary>
	/// The currently visible data ranges
	/// </summary>
	private TimeStampRange _visibleRange;

	/// <summary>
	/// The next data range to load (while the current visible range wasn't loaded yet).
	/// </summary>
	private TimeStampRange _nextVisibleRange = TimeStampRange.NULL_RANGE;

	/// <summary>
	/// The current zoom level, based on the currently visible data ranges
	/// </summary>
	private TrendZoomLevel _zoomLevel;

	/// <summary>
	/// Event, used to fire the service thread.
	/// </summary>
	private AutoResetEvent? _resetEventSlim;

	/// <summary>
	/// The thread object of the service itself.
	/// </summary>
	private Thread? _serviceThread;

	/// <summary>
	/// Backing field for <see cref="Dispose()"/>
	/// </summary>
	private bool _disposedValue = false;

	/// <summary>
	/// The current subscription of this service.
	/// </summary>
	private TrendDataLoaderServiceSubscription? _observerAndSubscriptionInfo;

	/// <summary>
	/// A list of all used data sources and the value IDs that are actively
	/// visualized in this service
	/// </summary>
	private readonly Dictionary<ITrendDataSource, Dictionary<string, SegmentedTrendLine>> _trendLines;

	/// <summary>
	/// Back field for the trend lines range. While the visible range should never be
	/// updated inside the service-thread, this field will since all lines needs to be
	/// updated accordingly.
	/// </summary>
	private TimeStampRange _trendLinesRange;

	/// <summary>
	/// Cache dictionary for new incoming trend values. Initialized with capacity 1 since
	/// it likely won't be used by more than 1 source ever.
	/// </summary>
	private Dictionary<ITrendDataSource, List<TrendValuesEntry>> _newValuesCacheBuffer = 
		new(capacity: 1);

	/// <summary>
	/// Cache dictionary for new incoming trend values. Initialized with capacity 1 since
	/// it likely won't be used by more than 1 source ever. This is the second instance
	/// for the double buffering approach.
	/// </summary>
	private Dictionary<ITrendDataSource, List<TrendValuesEntry>> _newValuesCacheBufferTwo = 
		new(capacity: 1);
	#endregion

	#endregion
	
	#region Life-Cycle

	/// <summary>
	/// Initializes a new instance of the <see cref="TrendDataLoaderService"/> class.

	/// </summary>
	public TrendDataLoaderService(
		ITrendDataSource primaryDataSource,
		IReadOnlyList<ITrendDataSource> sources,
		TimeStampRange initialVisibleRange)
	{
		// Only sources of the primary's type are tracked in _dataSources. _trendLines is created
		// for every source given here.
		SourceTypesOfInterest = primaryDataSource.DataSourceInfo.SourceType;
		_primarySourceId = primaryDataSource.ConstantSourceId;
		_visibleRange = initialVisibleRange;
		_dataSources = sources
		              .Where(predicate: x => x.DataSourceInfo.SourceType == SourceTypesOfInterest)
		              .ToDictionary(x => x.ConstantSourceId);

		// No observer exists yet, so only the primary source's range is used for AvailableRange.
		UpdateAndGetTotalRange();
		_trendLines =
			sources.ToDictionary(
				keySelector: x => x,
				elementSelector: _ => new Dictionary<string, SegmentedTrendLine>());

		// The lines start at the padded form of the initial view.
		_trendLinesRange = GetSuggestedLineRange(visibleRange: initialVisibleRange);
		_resetEventSlim = new AutoResetEvent(initialState: false);
		_serviceThread = new Thread(ServiceLoop)
		{
			Name         = SERVICE_THREAD_NAME,
			IsBackground = true,
			Priority     = ThreadPriority.Normal,
		};
		// The thread waits until the first trigger, so nothing loads before RequestData or a
		// subscription.
		_serviceThread.Start();
	}
	#endregion

	#region Properties		

	/// <inheritdoc/>
	public TimeStampRange AvailableRange { get; private set; }

	/// <inheritdoc/>
	public TrendServiceState State { get; private set; }

	/// <inheritdoc/>
	public DataSourceType SourceTypesOfInterest { get; }

	#endregion
	
	#region Public methods

	/// <inheritdoc/>
	public void SetObserver(ITrendUpdatesObserver? observer)
	{
		var observerSubscriptionChanged = false;
		
		lock (_observerAndSubscriptionInfoLock)
		{
			// Only removing the observer drops the buffered live values. Replacing it keeps them.
			if (observer is null)
			{
				_observerAndSubscriptionInfo = null;
				
				_cacheInfoItem.Reset();
				
				observerSubscriptionChanged = true;
			}
			else
			{
				if (_observerAndSubscriptionInfo is not null) OverrideObserver();

				_observerAndSubscriptionInfo = new TrendDataLoaderServiceSubscription(observer);
			}
		}

		if (observerSubscriptionChanged)
		{
			lock (_newValuesCacheLock)
			{
				_newValuesCacheBuffer?.Clear();
				_newValuesCacheBufferTwo?.Clear();
			}
		}

		// Every new observer receives the current state and the available range at once. Lines are
		// sent as null because none have been loaded for it yet.
		observer?.OnTrendStateChanged(args: new TrendServiceStateChangedEventArgs(state: State));
		observer?.OnTrendData(e: new TrendDataEventArgs(
			                      availableRange: AvailableRange,
			                      trendLines: null,
			                      overallStatistics: null));
		return;

		void OverrideObserver()
		{
			_logger.Warn(message: "Overriding the observer for a trend service instance!");
			_cacheInfoItem.Reset();
		}
	}

	/// <inheritdoc/>
	public void UpdateSubscription(TrendSubscriptionChangeInfo changeInfo)
	{
		IReadOnlyList<string> newSubscribedValueIds;
		IReadOnlyList<string> oldSubscribedNames;
		IReadOnlyList<string> newSubscribedNames;

		lock (_observerAndSubscriptionInfoLock)
		{
			if (_observerAndSubscriptionInfo == null)
				throw new InvalidOperationException(
					message: "Cannot update subscription if no one is subscribed!");

			// The keys are copied to lists so they can be compared after the subscription has
			// changed.
			oldSubscribedNames = _observerAndSubscriptionInfo.SubscribedValueIdsPerSource.Keys.ToList();
			newSubscribedValueIds = _observerAndSubscriptionInfo.UpdateSubscription(
				changeInfo: changeInfo);
			newSubscribedNames = _observerAndSubscriptionInfo.SubscribedValueIdsPerSource.Keys.ToList();
		}

		// If there are new subscribed ids, first cache them always to the data cache
		// to prevent further lookups. Note that this may also restore previously unsubscribed
		// data from memory.
		ITrendDataSource? source;
		lock (_dataSourcesLock)
		{
			source = _dataSources.ContainsKey(key: changeInfo.SourceId)
				         ? _dataSources[key: changeInfo.SourceId]
				         : null;
		}

		// New IDs are queued for the service thread and not loaded here, so loading stays off the
		// caller's thread.
		if (newSubscribedValueIds.Count > 0)
		{
			if (source is null)
			{
				_logger.Error(message: "Subscribed to non-configured source!");
				return;
			}
			_cacheInfoItem.AddNewSubscribedValueIds(
				sourceId: changeInfo.SourceId,
				valueIds: newSubscribedValueIds);

			TriggerServiceExecution();
		}
		else if (changeInfo.Mode == TrendSubscriptionChangeInfo.SubscriptionMode.Unsubscribe
		         && source is not null)
		{
			// On unsubscribe, the lines of the removed IDs are dropped at once, so later updates
			// and notifications skip them. They are dropped from a copy, since the service thread
			// goes on reading the set it took without the lock.
			lock (_trendLinesLock)
			{
				if (_trendLines.TryGetValue(key: source, out var tl))
				{
					_trendLines[key: source] = tl = new Dictionary<string, SegmentedTrendLine>(dictionary: tl);
					foreach (var id in changeInfo.ValueIds)
					{
						tl.Remove(key: id);
					}
				}
			}
		}

		// If the src IDs didn't actually change, we do not need a statistics update
		if (oldSubscribedNames.SequenceEqual(second: newSubscribedNames)) return;
		
		// Otherwise remove trend line caches when not needed anymore
		var oldSrcsToRemove = new List<ITrendDataSource>();

		// Removal events need to be under lock since source is a different
		// object per service instance
		lock (_dataSourcesLock)
		{
			foreach (var name in oldSubscribedNames.Except(second: newSubscribedNames))
			{
				if (!_dataSources.TryGetValue(key: name, value: out var srcOfInterest)) continue;

				srcOfInterest.OnNewTrendData -= SourceOnNewTrendData;
				oldSrcsToRemove.Add(item: srcOfInterest);
			}

			// When new subscribed sources are added, pipe from source newly
			foreach (var name in newSubscribedNames.Except(second: oldSubscribedNames))
			{
				if (!_dataSources.TryGetValue(key: name, value: out var srcOfInterest)) continue;

				srcOfInterest.OnNewTrendData += SourceOnNewTrendData;
			}
		}

		// The lines of a source are removed only when the whole source stops being subscribed.
		if (oldSrcsToRemove.Count == 0) return;

		// Since we don't explicitly store a collection of available sources,
		// a second lock is required.
		lock (_trendLinesLock)
		{
			foreach (var src in oldSrcsToRemove)
			{
				_trendLines.Remove(key: src);
			}
		}
	}

	/// <inheritdoc/>
	public IImmutableDictionary<string, IReadOnlyList<string>> GetCurrentSubscription()
	{
		lock (_observerAndSubscriptionInfoLock)
		{
			if (_observerAndSubscriptionInfo is null)
				return new Dictionary<string, IReadOnlyList<string>>(capacity: 0)
				       .ToImmutableDictionary();

			return _observerAndSubscriptionInfo.SubscribedValueIdsPerSource.ToImmutableDictionary(
				keySelector: x => x.Key,
				elementSelector: x => (IReadOnlyList<string>)x.Value.ToList());
		}
	}

	/// <inheritdoc/>
	public void Resume()
	{
		if (State == TrendServiceState.Playing) return;
		State = TrendServiceState.Playing;
		NotifyServiceStateChanged(args: new TrendServiceStateChangedEventArgs(state: TrendServiceState.Playing));
	}

	/// <inheritdoc/>
	public void Pause()
	{
		if (State == TrendServiceState.Paused) return;

		State = TrendServiceState.Paused;
		NotifyServiceStateChanged(args: new TrendServiceStateChangedEventArgs(state: TrendServiceState.Paused));
	}
	
	/// <inheritdoc />
	public void AddAvailableSource(ITrendDataSource source)
	{
		// We only add data sources of the relevant type
		if (source.DataSourceInfo.SourceType != SourceTypesOfInterest) return;

		lock (_dataSourcesLock)
		{
			if (_dataSources.ContainsKey(key: source.ConstantSourceId))
			{
				_logger.Warn(message: "Tried to add source " + source.ConstantSourceId +
				                      " although it was already added to the service");
				return;
			}

			_dataSources.Add(key: source.ConstantSourceId, value: source);
		}
	}
	
	/// <inheritdoc />
	public void RemoveAvailableSource(ITrendDataSource source)
	{
		// The subscription is dropped first so that events still arriving find no interest in this
		// source. The handler is detached last.
		lock (_observerAndSubscriptionInfoLock)
		{
			_observerAndSubscriptionInfo?.RemoveSource(sourceId: source.ConstantSourceId);
		}

		lock (_trendLinesLock)
		{
			_trendLines.Remove(key: source);
		}
		
		lock (_dataSourcesLock)
		{
			if (!_dataSources.ContainsKey(key: source.ConstantSourceId)) return;

			_dataSources.Remove(key: source.ConstantSourceId);
			source.OnNewTrendData -= SourceOnNewTrendData;
		}
	}

	/// <inheritdoc/>
	[MethodImpl(methodImplOptions: MethodImplOptions.AggressiveInlining)]
	public void RequestData(TimeStampRange visibleRange)
	{
		// NULL_RANGE is ignored, so a pending valid request is not cleared.
		if (visibleRange == TimeStampRange.NULL_RANGE) return;

		// The next visible range buffer and event object is not synchronized to
		// avoid locking here and to save memory.
		_nextVisibleRange = visibleRange;

		TriggerServiceExecution();
	}

	/// <inheritdoc />
	public void RequestStatistics()
	{
		// Dedicated logic for requesting the latest statistics, since it
		// should not interfer with loading current and next visible ranges while
		// allowing the GUI to pull latest stats.
		//
		// A dedicated field is used instead of a different pulling mechanism
		// so as not to request the stats unnecessarily as frequently.
		_isLatestStatisticsRequested = true;

		TriggerServiceExecution();
	}

	/// <summary>
	/// Sets the priority of the internal service thread.
	/// </summary>
	/// <param name="priority">The new thread priority</param>
	public void SetServiceThreadPriority(ThreadPriority priority)
	{
		var serviceThread = _serviceThread;
		if (serviceThread != null)
		{
			serviceThread.Priority = priority;
		}
	}
	#endregion

	#region Non-Public Service Methods

	#region Notification

	/// <summary>
	/// Loads the total trend range by comparing all configured sources ranges
	/// and applies it to <see cref="AvailableRange"/>.
	/// </summary>
	/// <returns></returns>
	private TimeStampRange UpdateAndGetTotalRange()
	{
		// Sentinels: any real source range lowers the start and raises the end. If no source
		// matched, one of them stays, and the result is NULL_RANGE.
		var earliestTimestamp = DateTime.MaxValue;
		var latestTimestamp = DateTime.UnixEpoch;
		HashSet<string> relevantSourceIds;
		lock (_observerAndSubscriptionInfoLock)
		{
			relevantSourceIds = _observerAndSubscriptionInfo?.SubscribedValueIdsPerSource.Keys
				                    .ToHashSet() ??
			                    new(capacity :1);
		}

		// The primary source always counts toward the total range, even before anything is
		// subscribed.
		relevantSourceIds.Add(item: _primarySourceId);

		lock (_dataSourcesLock)
		{
			foreach (var (_, source) in _dataSources)
			{
				if (!relevantSourceIds.Contains(item: source.ConstantSourceId)) continue;

				var range = source.AvailableDataRange;
				if (range.Start < earliestTimestamp)
				{
					earliestTimestamp = range.Start;
				}

				if (range.End > latestTimestamp)
				{
					latestTimestamp = range.End;
				}
			}
		}

		if (earliestTimestamp == DateTime.MaxValue || latestTimestamp == DateTime.UnixEpoch)
		{
			AvailableRange = TimeStampRange.NULL_RANGE;
			return TimeStampRange.NULL_RANGE;
		}

		var range2 = new TimeStampRange(
			start: earliestTimestamp,
			end: latestTimestamp);
		
		AvailableRange = range2;
		return range2;
	}

	/// <summary>
	/// Called to notify all current observers about a service state change
	/// </summary>
	private void NotifyServiceStateChanged(TrendServiceStateChangedEventArgs args)
	{
		ITrendUpdatesObserver? observer;
		lock (_observerAndSubscriptionInfoLock)
		{
			observer = _observerAndSubscriptionInfo?.Observer;
		}

		observer?.OnTrendStateChanged(args: args);
	}

	/// <summary>
	/// Called to notify all current observers about a loading state change
	/// </summary>
	private void NotifyServiceLoadingStateChanged(LoadingEventArgs? args)
	{
		ITrendUpdatesObserver? observer;
		lock (_observerAndSubscriptionInfoLock)
		{
			observer = _observerAndSubscriptionInfo?.Observer;
		}

		observer?.OnTrendLoadingStateChanged(args: args);
	}

	/// <summary>
	/// Called to notify observers about new available trend data
	/// </summary>
	private void NotifyNewTrendData(TrendDataEventArgs args)
	{
		ITrendUpdatesObserver? observer;
		lock (_observerAndSubscriptionInfoLock)
		{
			observer = _observerAndSubscriptionInfo?.Observer;
		}

		observer?.OnTrendData(e: args);
	}
	#endregion

	#region Service Thread

	/// <summary>
	/// Fires a trigger for the internal service thread
	/// </summary>
	private void TriggerServiceExecution()
	{
		// After disposal the event may already be disposed, so it must not be signalled.
		if (_disposedValue) return;
		_resetEventSlim?.Set();
	}
	
	/// <summary>
	/// Internal service loop. Waits fot the loop command to kick in, then
	/// checks for new trend data and applies it.
	/// </summary>
	private void ServiceLoop()
	{
		// The outer loop restarts the inner one after an exception, so the service thread only
		// ends once disposed.
		while (!_disposedValue)
		{
			try
			{
				while (!_disposedValue)
				{
					// The AutoResetEvent collapses several Set calls made during one run into a
					// single extra run. _nextVisibleRange is read only when the run starts, so
					// only the newest requested range is loaded.
					_resetEventSlim!.WaitOne();

					if (!_disposedValue) ExecuteService(requestedVisibleRange: _nextVisibleRange);

					// The cool-down (30 ms) caps how often back-to-back triggers can run the
					// service.
					if (!_disposedValue) Thread.Sleep(timeout: TrendDataLoaderServiceDefs.COOL_DOWN_TIME);
				}
			}
			catch (Exception ex)
			{
				_logger.Error(message: "The trend service loop had thrown an exception!", exception: ex);
			}

			if (!_disposedValue)
			{
				_logger.Info(message: "Restarting trend service. DisposedValue was not set yet.");
			}
		}
	}

	/// <summary>
	/// Entry method for the service logic
	/// </summary>
	private void ExecuteService(TimeStampRange requestedVisibleRange)
	{
		// Process a requested statistics update first always
		if (_isLatestStatisticsRequested)
		{
			var statistics = LoadAllOverallStatistics();
			if (statistics is not null && statistics.Count > 0)
			{
				NotifyDirtyTrendLines(
					totalRange: AvailableRange,
					overallStatistics: statistics);
			}

			_isLatestStatisticsRequested = false;
		}

		// NULL_RANGE appears until the first RequestData, because RequestData never stores
		// NULL_RANGE.
		if (requestedVisibleRange == TimeStampRange.NULL_RANGE)
		{
			return;
		}

		// Do not begin without subscribers
		lock (_visibleRangeLock)
		{
			var ignored = _visibleRange;
			_visibleRange = requestedVisibleRange;
		}

		lock (_observerAndSubscriptionInfoLock)
		{
			// Wait for observer and a valid subscription setup
			if (_observerAndSubscriptionInfo?.Observer is null ||
			    _observerAndSubscriptionInfo.SubscribedValueIdsPerSource.Count == 0)
				return;
		}

		// Update available range and check if more sources appeared
		var lastAvailableRange = AvailableRange;
		// This also recomputes AvailableRange from the currently subscribed sources plus the
		// primary source.
		var totalRange = UpdateAndGetTotalRange();
		var availableRangeChanged = !lastAvailableRange.Equals(other: totalRange);

		if (totalRange == TimeStampRange.NULL_RANGE)
		{
			// No data at all
			return;
		}

		// Check if anything to show at all
		if (!totalRange.Overlaps(other: requestedVisibleRange))
		{
			// This is pretty much requested data outside valid ranges. We still notify the UI about the new
			// trend ranges.
			if (availableRangeChanged)
			{
				var newStatistics = LoadAllOverallStatistics();
				NotifyDirtyTrendLines(
					totalRange: totalRange,
					overallStatistics: newStatistics);
			}

			return;
		}

		// This timestamp paces the progress notifications across all loads in this run.
		var nextLoadTimestamp = DateTime.Now;

		// Lines for newly subscribed IDs are created before the zoom handling. Their data is then
		// loaded by the range loads that follow, or by the initial load here.
		LoadDataForNewSubscribedTrendLines(loadingTimestamp: ref nextLoadTimestamp);

		var newZoomLevel = GetZoomLevel(range: requestedVisibleRange);

		TimeStampRange currentLineRange;
		lock (_trendLinesLock)
		{
			currentLineRange = _trendLinesRange;
		}

		var suggestedLinesRange = GetSuggestedLineRange(visibleRange: requestedVisibleRange);
		// Zoom level remained constant
		if (newZoomLevel == _zoomLevel)
		{
			// The check uses the line range from before any shift, and HandleEqualZoomLevel is
			// given the line range after it.
			if (ShouldShiftBins(
				    currentLineRange: currentLineRange,
				    visibleRange: requestedVisibleRange))
			{
				RearrangeBins(newLineRange: suggestedLinesRange);
			}

			HandleEqualZoomLevel(
				requestRange: _trendLinesRange,
				hasAvailableRangeChanged: availableRangeChanged,
				totalRange: totalRange,
				loadingTimestamp: ref nextLoadTimestamp);
		}
		else
		{
			// We show a slightly larger range than requested
			HandleZoomLevelChange(
				oldLevel: _zoomLevel,
				newLevel: newZoomLevel,
				requestRange: suggestedLinesRange,
				lineRange: suggestedLinesRange,
				loadingTimestamp: ref nextLoadTimestamp);
		}

		// This is stored only after the handlers run, so each handler still sees the previous
		// level.
		_zoomLevel = newZoomLevel;

		// Update cached values if they were added
		if (ApplyCachedIncomingValuesAndSwapBuffers())
		{
			UpdateSegmentedTrendLinesLastValue();
			NotifyDirtyTrendLines(
				totalRange: totalRange,
				overallStatistics: null);
		}
	}
	#endregion
	
	#endregion

	#region Event Handler

	/// <summary>
	/// Called by underlying data sources when new trend data is available.
	/// </summary>
	private void SourceOnNewTrendData(object? sender, NewTrendDataEventArgs e)
	{
		// Filter unwanted IDs for small data pipe volumes
		IReadOnlyList<string> valueIdsOfInterest;
		// The source ID is the key used to find the subscription. Events without one cannot be
		// matched.
		if (e.Source?.ConstantSourceId is null or "")
		{
			_logger.Warn(message: "Source ID was not set in NewTrendDataEventArgs");
			return;
		}

		var id = e.Source.ConstantSourceId;
		lock (_observerAndSubscriptionInfoLock)
		{
			// If no one is interested for the data anyway, return
			if (_observerAndSubscriptionInfo is null) return;

			// Only sources with at least one subscribed value ID are cached.
			if (!_observerAndSubscriptionInfo.SubscribedValueIdsPerSource.ContainsKey(key: id)) return;

			valueIdsOfInterest = _observerAndSubscriptionInfo.SubscribedValueIdsPerSource[key: id];
		}

		if (e.ValueUpdates is null || e.ValueUpdates.Count == 0) return;

		// Apply filter and skipping of irrelevant value IDs
		if (valueIdsOfInterest.Count == 0) return;
		
		// Filter obtained trend entries as early as possible. This will prevent-
		// grabbing large amounts of memory long term, as the entry objects are
		// retained by the caching mechanism for a short time.
		var filteredEntries = e
		                      .ValueUpdates
		                      .Select(selector: x => x.GetFilteredEntry(
			                              valueIds: valueIdsOfInterest))
		                      .Where(predicate: x => x != null && x.Values.Count != 0);

		// Put new events into the cache. This is not the primary data pipeline
		// acquisition, but ensures that they are not lost while other processes hold lock
		// or if the trend service already requested new stuff.
		lock (_newValuesCacheLock)
		{
			if (_newValuesCacheBuffer
				.TryGetValue(key: e.Source, value: out var buildingList))
			{
				buildingList.AddRange(collection: filteredEntries);
			}
			else
			{
				// An empty filtered list is not stored, so a source key in the buffer always has
				// at least one entry.
				var newList = filteredEntries.ToList();
				if (newList.IsNotEmpty())
				{
					_newValuesCacheBuffer[key: e.Source] = newList;
				}
			}

			// Do cleanup if too many entries are waiting
			var numberOfEntries = _newValuesCacheBuffer.Sum(selector: x => x.Value.Count);
			if (numberOfEntries > CACHE_MAX_VALUE_ENTRIES_COUNT)
			{
				_logger.Warn(message:
				             $"[{nameof(TrendDataLoaderService)}.{nameof(SourceOnNewTrendData)}] The incoming " +
				             $"trend value entries cache exceeds the threshold (current size: {numberOfEntries}). " +
				             $"Cleaning the cache to free memory.");
				lock (_newValuesCacheLock)
				{
					_newValuesCacheBuffer?.Clear();
					_newValuesCacheBufferTwo?.Clear();
				}
			}
		}
	}
	#endregion

	#region Private: Helpers

	/// <summary>
	/// Performs a notification roundtrip with dirty trend values
	/// </summary>
	/// <param name="totalRange">The currently available total range (earliest to latest timestamps)</param>
	private void NotifyDirtyTrendLines(
		TimeStampRange totalRange,
		IReadOnlyDictionary<string, TrendValueStatistics>? overallStatistics = null)
	{
		// Notify observer about new data & clear flags
		List<SegmentedTrendLine>? dirtyTrendLines = null;
		lock (_trendLinesLock)
		{
			if (_trendLines.Count != 0)
			{
				// The whole set of lines is sent every time. Dirty flags are reset only after the
				// observer call, so the observer can still read them.
				dirtyTrendLines =
					_trendLines.SelectMany(selector: x => x.Value.Values)
					           .ToList();
			}
		}

		var args = new TrendDataEventArgs(
			availableRange: totalRange,
			trendLines: dirtyTrendLines,
			overallStatistics: overallStatistics);
		NotifyNewTrendData(args: args);
		dirtyTrendLines?.ForEach(action: x => x.ResetIsDirtyFlag());
	}

	/// <summary>
	/// Loads the data for each segmented trend line that shall be loaded initially
	/// </summary>
	/// <param name="loadingTimestamp">The timestamp where the last event was fired towards the view to pace its updates. Will updated in each call.</param>
	private void LoadDataForNewSubscribedTrendLines(ref DateTime loadingTimestamp)
	{
		// Check if there are new subscribed IDs that need to load data for the current visible range
		if (!_cacheInfoItem.TryGetNewSubscribedValueIds(out var newSubscribedValueIds)) return;

		// Prepare data source collection first, which is used by both loop levels later
		ImmutableDictionary<string, ITrendDataSource> curSources;
		lock (_dataSourcesLock)
		{
			curSources = _dataSources.ToImmutableDictionary();
		}

		// Read current trend lines. This is required in any case to create the trend lines object
		// for new subscribed sources.
		lock (_trendLinesLock)
		{
			if (_trendLinesRange == TimeStampRange.NULL_RANGE)
			{
				_logger.Error(message: "Initialized trendlines with NULL range.");
			}
		}

		// Create entries in trend lines for newly appeared tag IDs
		foreach (var (sourceId, valueIds) in newSubscribedValueIds)
		{
			if (!curSources.TryGetValue(key: sourceId, value: out var source))
			{
				_logger.Error(message: "Source was not available for new subscribed ID.");
				continue;
			}

			Dictionary<string, SegmentedTrendLine>? currentTrendLinesForSource = null;
			lock (_trendLinesLock)
			{
				_trendLines.TryGetValue(key: source, value: out currentTrendLinesForSource);
			}

			if (currentTrendLinesForSource is not null)
			{
				foreach (var valueId in valueIds)
				{
					var newLine = new SegmentedTrendLine(
						sourceId: sourceId,
						valueId: valueId);
					newLine.UpdateRange(lineRange: _trendLinesRange);
					// TryAdd keeps an existing line, so an ID that is already subscribed keeps its
					// data. The set is looked up again under the lock, as an unsubscribe replaces it.
					lock (_trendLinesLock)
					{
						_trendLines.GetValueOrDefault(key: source)?.TryAdd(key: valueId, value: newLine);
					}
				}

				continue;
			}

			currentTrendLinesForSource = new Dictionary<string, SegmentedTrendLine>();
			foreach (var valueId in valueIds)
			{
				var newLine = new SegmentedTrendLine(
					sourceId: sourceId,
					valueId: valueId);
				newLine.UpdateRange(lineRange: _trendLinesRange);
				currentTrendLinesForSource.TryAdd(key: valueId, value: newLine);
			}

			lock (_trendLinesLock)
			{
				_trendLines.TryAdd(key: source, value: currentTrendLinesForSource);
			}
		}

		// NULL_RANGE here means no range has been provided yet. The new lines are then loaded
		// later through the regular zoom handling, and only the statistics are sent now.
		var cachedRange = _cacheInfoItem.AlreadyProvidedRange;
		if (cachedRange == TimeStampRange.NULL_RANGE)
		{
			// When no cached range is available, we can assume that this is a subscription change
			// from the get-go and not part of a first or zoom level initialization. We thus load the overall
			// statistics and request the result sent to the view.
			var currentAvailableRange = AvailableRange;
			if (currentAvailableRange != TimeStampRange.NULL_RANGE)
			{
				var overallStatistics = LoadAllOverallStatistics();
				NotifyDirtyTrendLines(
					totalRange: currentAvailableRange,
					overallStatistics: overallStatistics);
			}

			return;
		}

		// Load data for each new value ID, but only where the source is available and the range is relevant
		// at all.
		foreach (var (srcId, valueIds) in newSubscribedValueIds)
		{
			if (valueIds.Count == 0) continue;

			ITrendDataSource? src;
			lock (_dataSourcesLock)
			{
				if (!_dataSources.TryGetValue(key: srcId, value: out src))
				{
					_logger.Debug(message:
					              "Tried to load new subscribed values, but source was not configured. " +
					              "This may happen if the source was already removed again.");
					continue;
				}
			}

			if (src is null)
			{
				continue;
			}
			
			// The new IDs are loaded over the whole range the view already holds, with boundary
			// samples on both sides, so they match the lines that were already there.
			LoadTrendDataInPartitions(
				source: src,
				valueIds: valueIds,
				range: cachedRange,
				loadStatistics: true, // Each ID is loaded once only - we must gather stats here
				includeBefore: true,
				includeAfter: true,
				loadingTimestamp: ref loadingTimestamp);
		}
	}
	
	/// <summary>
	/// Internal logic for loading trend data into cache items.
	/// </summary>
	/// <param name="source">Source to load from</param>
	/// <param name="valueIds">Value IDs to load</param>
	/// <param name="range">Total range to load</param>
	/// <param name="loadStatistics">True when statistics shall be loaded, too</param>
	/// <param name="includeBefore">True when a sample before this entire timestamp range should be included in the trend line</param>
	/// <param name="includeAfter">True when a sample after this entire timestamp range should be included in the trend line</param>
	/// <param name="loadingTimestamp">Timestamp control for dirty trend lines notifications</param>
	private void LoadTrendDataInPartitions(
		ITrendDataSource source,
		IReadOnlyList<string> valueIds,
		TimeStampRange range,
		bool loadStatistics,
		bool includeBefore,
		bool includeAfter,
		ref DateTime loadingTimestamp)
	{
		#region Sanity checks

		if (source is null)
		{
			_logger.Error(message: "Tried to load data from a null source.");
			return;
		}

		if (valueIds.Count == 0)
		{
			_logger.Warn(message: "Tried to load data without specifying any value IDs.");
			return;
		}

		var sourceRange = source.AvailableDataRange;
		var allRange = AvailableRange;
		
		// Check whether an actual intersection between the source data range & the query range
		if (range.StartMs < sourceRange.StartMs)
		{
			range.StartMs = sourceRange.StartMs;
		}

		if (range.EndMs > sourceRange.EndMs)
		{
			range.EndMs = sourceRange.EndMs;
		}

		if (range.TotalTimeSpan.TotalMilliseconds == 0.0 ||
		    sourceRange.TotalTimeSpan.TotalMilliseconds == 0 ||
		    !range.Overlaps(other: sourceRange))
		{
			return;
		}

		// Check for valid range
		if (range.TotalTimeSpan.TotalMilliseconds == 0.0) return;
		#endregion

		#region Partitioned loading

		// A Loading event is always paired with the Done event at the end. Both carry the clipped
		// range.
		NotifyServiceLoadingStateChanged(
			args: new LoadingEventArgs(
				loadingState: LoadingEventArgs.LoadingState.Loading,
				range: range));
		
		var subRange = new TimeStampRange(start: range.StartMs, end: range.EndMs); // Track sub-loading range, starting with the total first
		
		// Flags for break-out on error or final load.
		var wasFinalChunkLoad = false;
		var statisticsHasBeenLoaded = false; // only for first run
		var hasPendingNotification = false;

		var loadedStatistics = (TrendValueStatistics?)null;

		do
		{
			// Check for valid sub-ranges, we might decrease the length continuously here
			if (subRange.TotalTimeSpan > TrendDataLoaderServiceDefs.MAX_LOAD_RANGE_AT_ONCE)
			{
				subRange.End = subRange.Start.Add(value: TrendDataLoaderServiceDefs.MAX_LOAD_RANGE_AT_ONCE);
			}
			
			// Load statistics once, if requested
			if (loadStatistics && !statisticsHasBeenLoaded)
			{
				var stats = source.GetStatisticsForAllData(valueIds: valueIds,availableRangeEnd: sourceRange.End);
				if (stats != null)
				{
					loadedStatistics = stats;
					statisticsHasBeenLoaded = true; // Only load statistics on first run.
					hasPendingNotification = true;
				}
			}

			// Load and parse data for this segment only
			var incudeRangeStartBorder = includeBefore && subRange.StartMs == range.StartMs;
			var includeRangeEndBorder = includeAfter && subRange.EndMs == range.EndMs;
			var dataBlock = source.GetData(
				startTimestamp: subRange.Start,
				endTimestamp: subRange.End,
				valueIds: valueIds,
				fetchBefore: incudeRangeStartBorder,
				fetchAfter: includeRangeEndBorder);

			if (UpdateSegmentedTrendLines(
				    source: source,
				    entries: dataBlock?.Entries))
			{
				hasPendingNotification = true;
			}

			// We've reached the final loading step at the end of the required range
			if (subRange.EndMs >= range.EndMs)
			{
				hasPendingNotification = true;
				wasFinalChunkLoad = true;
				// Only live sources provide a last value, so we need to update them here with the new
				// range.
				if (source.DataSourceInfo.SourceType == DataSourceType.Live)
				{
					UpdateSegmentedTrendLinesLastValue(
						source: source,
						availableRangeEndTimestamp: sourceRange.End);
				}
			}
			else
			{
				// We must do +1 here, since we do not want to include the range end value multiple times due to
				// overlapping fetching logic.
				subRange.Add(
					timeSpan: TrendDataLoaderServiceDefs.MAX_LOAD_RANGE_AT_ONCE.Add(
						ts: TimeSpan.FromMilliseconds(
							value: 1)));
				// Cut off last range when going beyond total range. This will otherwise
				// lead to one extra iteration on data until the range is fully treated.
				if (subRange.End > range.End)
				{
					subRange.End = range.End;
				}
			}

			// Notify the GUI to update. Always when the final loop is reached, otherwise
			// only if time since last issued notification is larger than about 2.2s
			if (hasPendingNotification &&
			    (wasFinalChunkLoad || (DateTime.Now
			                           .Subtract(value: loadingTimestamp)
			                           .TotalMilliseconds >= 2200.0)))
			{
				NotifyDirtyTrendLines(
					totalRange: allRange,
					overallStatistics: loadedStatistics != null
						                   ? new Dictionary<string, TrendValueStatistics>(capacity: 1)
						                   {
							                   { source.ConstantSourceId, loadedStatistics },
						                   }
						                   : null);
				loadingTimestamp = DateTime.Now;
				// Statistics are sent with one notification only. Later notifications carry null
				// statistics so the view keeps the values it already has.
				loadedStatistics = null;
				hasPendingNotification = false;
			}
		} while (!wasFinalChunkLoad);

		NotifyServiceLoadingStateChanged(
			args: new LoadingEventArgs(
				loadingState: LoadingEventArgs.LoadingState.Done,
				range: range));

		#endregion
	}

	/// <summary>
	/// Updates a segmented trend line with the new incoming data
	/// </summary>
	private bool UpdateSegmentedTrendLines(ITrendDataSource source, IReadOnlyList<TrendValuesEntry>? entries)
	{
		if (entries == null || entries.Count == 0) return false;

		if (source == null!)
		{
			_logger.Error(message: "Tried to update trendline data without a valid source!");
			return false;
		}

		var dirty = false;

		Dictionary<string, SegmentedTrendLine>? lines; // This is the actual indexed dictionary holding the line objects
		lock (_trendLinesLock)
		{
			if (!_trendLines.TryGetValue(key: source, value: out lines)) return false;
		}

		if (lines == null) return false;
		
		for (var i = 0; i < entries.Count; i++)
		{
			var valueDataOfThisEntry = entries[index: i]
			                           .Values;
			for (var j = 0; j < valueDataOfThisEntry.Count; j++)
			{
				var v = valueDataOfThisEntry[index: j];
				if (lines.TryGetValue(key: v.Id, value: out var t))
				{
					if (t.Insert(item: v)) dirty = true;
				}
			}
		}

		return dirty;
	}

	/// <summary>
	/// Updates the end timestamps of all segmented trend line objects by querying
	/// the latest stored value in the specified data source.
	/// </summary>
	/// <param name="source">The source data set object</param>
	/// <param name="availableRangeEndTimestamp">The date time of the timestamp of interest</param>
	private void UpdateSegmentedTrendLinesLastValue(ITrendDataSource source, in DateTime availableRangeEndTimestamp)
	{
		if (source == null!)
		{
			_logger.Error(message: "Tried to update trendline data without a valid source!");
			return;
		}

		Dictionary<string, SegmentedTrendLine>? lines; // This is the actual indexed dictionary holding the line objects
		lock (_trendLinesLock)
		{
			if (!_trendLines.TryGetValue(key: source, value: out lines)) return;
		}

		// No trendlines to load from
		if (lines == null) return;

		// Load the last value(s) and update the end timestamps
		long lastTimestamp;

		// The values MinValue, MaxValue and UnixEpoch mark an empty source or collection.
		// long.MinValue turns off the vertical end marker.
		if (availableRangeEndTimestamp == DateTime.MinValue
		    || availableRangeEndTimestamp == DateTime.MaxValue
		    || availableRangeEndTimestamp == DateTime.UnixEpoch)
		{
			// Invalid timestamps are delivered when source or line collection are empty.
			// We just use MinValue then to actually disable the plotting of a vertical line.
			lastTimestamp = long.MinValue;
		}
		else
		{
			lastTimestamp = availableRangeEndTimestamp.ToUnixMs();
		}

		foreach (var (_, endValue) in lines)
		{
			endValue.UpdateEndTimestamp(timestampMs: lastTimestamp);
		}
	}

	/// <summary>
	/// Updates the last end values for all live data source trend lines.
	/// </summary>
	private void UpdateSegmentedTrendLinesLastValue()
	{
		IReadOnlyList<ITrendDataSource> sources;

		lock (_dataSourcesLock)
		{
			sources = _dataSources.Values.Where(predicate: x => x.DataSourceInfo.SourceType == DataSourceType.Live)
			                      .ToList();
		}

		foreach (var src in sources)
		{
			var lastAvailableTimestamp = src.AvailableDataRange.End;

			// The same empty-source markers are skipped here, so these sources leave their lines'
			// end markers unchanged.
			if (lastAvailableTimestamp != DateTime.MinValue &&
			    lastAvailableTimestamp != DateTime.MaxValue &&
			    lastAvailableTimestamp != DateTime.UnixEpoch)
			{
				UpdateSegmentedTrendLinesLastValue(
					source: src,
					availableRangeEndTimestamp: in lastAvailableTimestamp);
			}
		}
	}

	/// <summary>
	/// Applies the cached new incoming values to the segmented trend lines (under lock)
	/// and swaps the cache buffers after the application is complete.
	/// </summary>
	/// <returns>True when a trend line got dirty through this cache interaction. False otherwise.</returns>
	[MethodImpl(methodImplOptions: MethodImplOptions.AggressiveOptimization)]
	private bool ApplyCachedIncomingValuesAndSwapBuffers()
	{
		// Using double buffering for less lock time
		Dictionary<ITrendDataSource, List<TrendValuesEntry>> cacheBuffer;
		// The buffers are swapped under the lock and the old one is drained outside it. Incoming
		// events therefore only wait for the swap, not for inserting values into the lines.
		lock (_newValuesCacheLock)
		{
			// Swap and work on the old one (while the new incoming events are being accumulated in the new buffer
			cacheBuffer = _newValuesCacheBuffer;
			_newValuesCacheBuffer = _newValuesCacheBufferTwo;
			_newValuesCacheBufferTwo = cacheBuffer;
			// no skip back since it shall always swap the buffers now
		}

		if (cacheBuffer.Count == 0) return false;

		// Retain all dirty trend lines for use in notification
		var retainedDirtyStates = false;
		foreach (var (source, valuesEntries) in cacheBuffer)
		{
			// AVOID running range checks since these are done before in SourceOnNewTrendData
			Dictionary<string, SegmentedTrendLine>? entriesByValueId;
			lock (_trendLinesLock)
			{
				// Cached values for a source without lines (unsubscribed or removed) are dropped.
				if (!_trendLines.TryGetValue(key: source, value: out entriesByValueId)) continue;
			}

			if (entriesByValueId is null) continue;

			foreach (var valueData in valuesEntries.SelectMany(selector: x => x.Values))
			{
				if (entriesByValueId.TryGetValue(key: valueData.Id, value: out var segments) &&
				    segments.Insert(item: valueData))
				{
					retainedDirtyStates = true;
				}
			}
		}

		// The drained buffer becomes the live buffer at the next swap, so it must be empty by
		// then.
		cacheBuffer.Clear();

		return retainedDirtyStates;
	}

	/// <summary>
	/// Loads the statistics for all configured value IDs of all sources.
	/// </summary>
	/// <returns>An ID-Keyed structure where each value ID is unique in this trend service instance.</returns>
	private IReadOnlyDictionary<string, TrendValueStatistics>? LoadAllOverallStatistics()
	{
		Dictionary<string, ITrendDataSource> sources;

		lock (_dataSourcesLock)
		{
			sources = _dataSources.ToDictionary(keySelector: x => x.Key,
			                                    elementSelector: x => x.Value);
		}

		if (sources.Count == 0) return null;

		IReadOnlyDictionary<string, List<string>>? allValueIds;

		lock (_observerAndSubscriptionInfoLock)
		{
			// Without an observer, this comparison is not true, and the null-conditional below
			// yields null.
			if (_observerAndSubscriptionInfo?.SubscribedValueIdsPerSource.Count == 0) return null;

			allValueIds = _observerAndSubscriptionInfo?.SubscribedValueIdsPerSource;
		}

		// Note: This iterates and therefore doubles the first point on statistic window to find the
		//       timestamp to treat in statistics as the boundary search will fail when selecting
		//       an end timestamp that is older that the last DB timestamp.

		var availableRangeEnd = AvailableRange.End;
		// Only subscribed sources that are still configured, and that return statistics, appear in
		// the result. A source with a null result is left out and not given an empty entry.
		return allValueIds
		       ?.Select(selector: x =>
		       {
			       return !sources.TryGetValue(
				       key: x.Key,
				       value: out var source)
				       ? (null, null)
				       : (x.Key, Stats: source.GetStatisticsForAllData(valueIds: x.Value,
				                                                       availableRangeEnd: availableRangeEnd)
				         );
		       })
		       .Where(predicate: x => x is { Key: not null, Stats: not null })
		       .ToDictionary(keySelector: x => x.Key!, elementSelector: x => x.Stats!);
	}
	#endregion

	#region Zoom level handling (server-backed cache control)

	/// <summary>
	/// Handles the event of a zoom level change of the trend service.
	/// </summary>
	/// <param name="oldLevel">The old level</param>
	/// <param name="newLevel">The new level</param>
	/// <param name="requestRange">The request range</param>
	/// <param name="lineRange">The new segmented line range. This must be greater than the request range.</param>
	/// <param name="loadingTimestamp">The timestamp where the last event was fired towards the view to pace its updates. Will updated in each call.</param>
	private void HandleZoomLevelChange(
		TrendZoomLevel oldLevel,
		TrendZoomLevel newLevel,
		TimeStampRange requestRange,
		TimeStampRange lineRange,
		ref DateTime loadingTimestamp)
	{
		if (oldLevel == newLevel)
		{
			_logger.Warn(message: "Called HandleZoomLevelChange without a zoom level change.");
		}

		var loadedRange = _cacheInfoItem.AlreadyProvidedRange;

		// Track the sources and value IDs that were configured before the line range change.
		var sourcesAndValueIds = new List<(ITrendDataSource Src, IReadOnlyList<string> ValueIds)>();

		Dictionary<ITrendDataSource, Dictionary<string, SegmentedTrendLine>> linesPerSource;

		lock (_trendLinesLock)
		{
			if (lineRange != TimeStampRange.NULL_RANGE)
			{
				// The line range is updated under the lock, together with the snapshot of lines,
				// so concurrently created lines use the new range.
				_trendLinesRange = lineRange;
			}

			linesPerSource = _trendLines
			                 .ToDictionary(keySelector: x => x.Key,
			                               elementSelector: x => x.Value);
		}

		// Optional range updating and gathering of current data sources
		foreach (var (src, segmentedTrendLinesById) in linesPerSource)
		{
			// Modify segmented lines in place
			if (lineRange != TimeStampRange.NULL_RANGE)
			{
				foreach (var (_, line) in segmentedTrendLinesById)
				{
					line.UpdateRange(lineRange: lineRange);
				}

				// After updating the trend line range, trim the cached loaded range to the new line range to prevent chunk requests partly beyond the range end.
				// Requests will automatically cap endings relative to totally available range end in the actual load logic.
				// The line range is fully inclusive compared to the loaded bounds, meaning that will still include the range ends.
				_cacheInfoItem.AlreadyProvidedRange.Trim(inclusiveRange: lineRange);
			}

			sourcesAndValueIds.Add(
				new ValueTuple<ITrendDataSource, IReadOnlyList<string>>(
					item1: src,
					item2: segmentedTrendLinesById.Keys.ToList()));
		}

		// Load segmented trend line data according to the executed zoom
		if (requestRange.StartMs < AvailableRange.StartMs)
		{
			requestRange.StartMs = AvailableRange.StartMs;
		}

		if (requestRange.EndMs > AvailableRange.EndMs)
		{
			requestRange.EndMs = AvailableRange.EndMs;
		}

		foreach (var (src, valueIds) in sourcesAndValueIds)
		{
			// A lower level means a shorter span. When zooming in, the whole request range is
			// reloaded, because the lines were rebuilt at a finer bin size. When zooming out, only
			// the data outside the already-provided range is fetched.
			if (oldLevel > newLevel)
			{
				// Skip statistics, but include before and after slots for boundary points
				LoadTrendDataInPartitions(
					source: src,
					valueIds: valueIds,
					range: requestRange,
					loadStatistics: false,
					includeBefore: true,
					includeAfter: true,
					loadingTimestamp: ref loadingTimestamp);
				continue;
			}

			if (requestRange.StartMs < loadedRange.StartMs)
			{
				// We need to fetch the older data
				var backwardLoadRange =
					new TimeStampRange(start: requestRange.StartMs, end: loadedRange.EndMs);
				LoadTrendDataInPartitions(
					source: src,
					valueIds: valueIds,
					range: backwardLoadRange,
					loadStatistics: false,
					includeBefore: true,
					includeAfter: false,
					loadingTimestamp: ref loadingTimestamp);
			}

			if (requestRange.EndMs > loadedRange.EndMs)
			{
				// We need to fetch newer data
				var forwardLoadRange =
					new TimeStampRange(
						start: loadedRange.EndMs,
						end: requestRange.EndMs);
				LoadTrendDataInPartitions(
					source: src,
					valueIds: valueIds,
					range: forwardLoadRange,
					loadStatistics: false,
					includeBefore: false,
					includeAfter: true,
					loadingTimestamp: ref loadingTimestamp);
			}
		}

		// Cache the newly loaded zoom range
		_cacheInfoItem.AlreadyProvidedRange = requestRange;
	}

	/// <summary>
	/// Handles the event of a constant zoom level of the trend service. Called when the range
	/// in question is outside previously loaded ranges.
	/// </summary>
	/// <param name="requestRange">The request range</param>
	/// <param name="hasAvailableRangeChanged">TRUE when the total available range has changed</param>
	/// <param name="totalRange">The total available range</param>
	/// <param name="loadingTimestamp">The timestamp where the last event was fired towards the view to pace its updates. Will updated in each call.</param>
	private void HandleEqualZoomLevel(
		TimeStampRange requestRange,
		bool hasAvailableRangeChanged,
		TimeStampRange totalRange,
		ref DateTime loadingTimestamp)
	{
		var loadedRange = _cacheInfoItem.AlreadyProvidedRange;

		// Load all value IDs from each available data source. This avoids querying new sources too early,
		// but also not prevents the previous intent to ever load only subscribed IDs.

		// As only subscribed IDs are in each line set instance, the statistics won't be loaded for non-subscribed
		// sources.
		var sourcesAndValueIds = new List<(ITrendDataSource Src, IReadOnlyList<string> ValueIds)>();
		lock (_trendLinesLock)
		{
			foreach (var (src, lines) in _trendLines)
			{
				// Sources without any line are skipped, so no query is made for sources nobody
				// subscribed to.
				if (lines.Keys.Count == 0) continue;

				sourcesAndValueIds.Add(
					new ValueTuple<ITrendDataSource, IReadOnlyList<string>>(
						item1: src,
						item2: lines.Keys.ToList()));
			}
		}

		if (requestRange.StartMs < AvailableRange.StartMs)
		{
			requestRange.StartMs = AvailableRange.StartMs;
		}

		if (requestRange.EndMs > AvailableRange.EndMs)
		{
			requestRange.EndMs = AvailableRange.EndMs;
		}

		foreach (var (src, valueIds) in sourcesAndValueIds)
		{
			if (requestRange.StartMs < loadedRange.StartMs)
			{
				// We need to fetch the older data
				var backwardLoadRange =
					new TimeStampRange(start: requestRange.StartMs, end: loadedRange.EndMs);
				LoadTrendDataInPartitions(
					source: src,
					valueIds: valueIds,
					range: backwardLoadRange,
					loadStatistics: false,
					includeBefore: true,
					includeAfter: true,
					loadingTimestamp: ref loadingTimestamp);
			}

			if (requestRange.EndMs > loadedRange.EndMs)
			{
				// We need to fetch newer data
				var forwardLoadRange =
					new TimeStampRange(
						start: loadedRange.EndMs,
						end: requestRange.EndMs);
				LoadTrendDataInPartitions(
					source: src,
					valueIds: valueIds,
					range: forwardLoadRange,
					loadStatistics: false,
					includeBefore: true,
					includeAfter: true,
					loadingTimestamp: ref loadingTimestamp);
			}
		}

		// Do not load statistics again if they have not changed
		// Statistics are currently not dependent on subscribed IDs sets, but rather change with an incoming
		// source only.
		if (hasAvailableRangeChanged)
		{
			var currentStats = LoadAllOverallStatistics();
			NotifyDirtyTrendLines(
				totalRange: totalRange,
				overallStatistics: currentStats);
		}
		else
		{
			NotifyDirtyTrendLines(
				totalRange: totalRange,
				overallStatistics: null);
		}

		// Cache the new range when all new value IDs were loaded for it already
		_cacheInfoItem.AlreadyProvidedRange = requestRange;
	}
	#endregion

	#region Memory-control helpers

	/// <summary>
	/// Determines if there is a need to shift the segmented trend line bins.
	/// </summary>
	/// <param name="currentLineRange">The current line range</param>
	/// <param name="visibleRange">The current visible range</param>
	/// <returns>TRUE when the trend lines shall be rearranged, FALSE otherwise</returns>
	private bool ShouldShiftBins(TimeStampRange currentLineRange, TimeStampRange visibleRange)
	{
		if (visibleRange == TimeStampRange.NULL_RANGE)
		{
			_logger.Warn(message: "Passed NULL_RANGE as current visible range.");
			return false;
		}

		// Lines without a range must always be given one.
		if (currentLineRange == TimeStampRange.NULL_RANGE)
		{
			return true;
		}

		// Used for trigger-earlier-logic in the service loop.
		// When time till range end is under the threshold, returns TRUE.
		return
			!currentLineRange.Contains(other: visibleRange) ||
			(currentLineRange.EndMs - visibleRange.EndMs) < TrendDataLoaderServiceDefs.REARRANGE_EARLY.TotalMilliseconds;
	}

	/// <summary>
	/// Performs online trend line shifting
	/// </summary>
	/// <param name="newLineRange">The new range for all segmented lines</param>
	private void RearrangeBins(TimeStampRange newLineRange)
	{
		List<Dictionary<string,SegmentedTrendLine>> linesPerSrc;
		lock (_trendLinesLock)
		{
			// The range is stored under the lock so that lines created concurrently in
			// LoadDataForNewSubscribedTrendLines pick up the new range.
			_trendLinesRange = newLineRange;
			// Do not hold under lock for longer than required to fetch objects
			linesPerSrc = _trendLines.Values.ToList();
		}

		foreach (var segmentedTrendLines in linesPerSrc)
		{
			foreach (var line in segmentedTrendLines.Values)
			{
				line.UpdateRange(lineRange: newLineRange);
			}
		}

		// After updating the trend line range, trim the cached loaded range to the new line range to prevent chunk requests partly beyond the range end.
		// Requests will automatically cap endings relative to totally available range end in the actual load logic.
		// The line range is fully inclusive compared to the loaded bounds, meaning that will still include the range ends.
		_cacheInfoItem.AlreadyProvidedRange.Trim(inclusiveRange: newLineRange);
	}

	/// <summary>
	/// Determines a suggested segmented trend line range, which is greater than the user trend range.
	/// This is used for memory-optimized data handling.
	/// </summary>
	/// <param name="visibleRange">The visible range</param>
	/// <returns>The suggested segmented line range</returns>
	private TimeStampRange GetSuggestedLineRange(TimeStampRange visibleRange)
	{
		// We want maximum 10% extra load, evenly distributed before/after visible start/end
		var desiredExtraTotalMs = (visibleRange.TotalTimeSpan.TotalMilliseconds * 0.05) * 2.0;
		if (desiredExtraTotalMs >
		    TrendDataLoaderServiceDefs.LOAD_BEHAVIOUR_EXTRA_MAX.TotalMilliseconds)
		{
			desiredExtraTotalMs = TrendDataLoaderServiceDefs.LOAD_BEHAVIOUR_EXTRA_MAX.TotalMilliseconds;
		}

		var res = Convert.ToInt64(value: desiredExtraTotalMs / 2.0);
		var suggestedLineRange = new TimeStampRange(
			start: visibleRange.StartMs - res,
			end: visibleRange.EndMs + res);

		// Very narrow views are widened to LOAD_BEHAVIOUR_MIN_LOAD_RANGE (10 * 0.05 * 4 = 2 s).
		// For a 1 s view: the padding is 50 ms per side, giving 1100 ms. The remaining 900 ms is
		// split into 450 ms per side, giving 2000 ms.
		if ((suggestedLineRange.EndMs - suggestedLineRange.StartMs) <
		    TrendDataLoaderServiceDefs.LOAD_BEHAVIOUR_MIN_LOAD_RANGE.TotalMilliseconds)
		{
			var remain = Convert.ToInt64(value: TrendDataLoaderServiceDefs.LOAD_BEHAVIOUR_MIN_LOAD_RANGE.TotalMilliseconds -
			                                    (suggestedLineRange.EndMs - suggestedLineRange.StartMs));
			suggestedLineRange.StartMs -= remain / 2;
			suggestedLineRange.EndMs += remain / 2;
		}

		// For an odd remainder, integer halving can leave the range 1 ms short of the minimum. An
		// empty or inverted result falls back to the unpadded visible range.
		if (suggestedLineRange.StartMs == suggestedLineRange.EndMs ||
		    suggestedLineRange.StartMs > suggestedLineRange.EndMs)
		{
			_logger.Error(message: "Calculated invalid suggested trend line range: " +
			                       suggestedLineRange.ToString());
			return visibleRange;
		}

		return suggestedLineRange;
	}

	/// <summary>
	/// Determines the zoom level that is applicable for the given range
	/// </summary>
	/// <param name="range">Range in seconds</param>
	/// <returns>Trend-specific zoom level which determines MS value (e.g. x-axis) scaling method during fetching</returns>
	private static TrendZoomLevel GetZoomLevel(TimeStampRange range)
	{
		// The first level whose second count exceeds the span wins. For example, 90 s gives Level3
		// (120) and 5000 s gives Level8 (7200). Undefined (0) never matches a non-negative span.
		var seconds = range.TotalTimeSpan.TotalSeconds;
		// Enumeration is sequential and zooms in exponentially
		foreach (TrendZoomLevel level in Enum.GetValues(enumType: typeof(TrendZoomLevel)))
		{
			if (seconds < (int)level) return level;
		}

		// This is reached only for a span of at least int.MaxValue seconds, since Level18 catches
		// everything below that.
		return TrendZoomLevel.Level8;
	}
	#endregion

	#region Disposal
	/// <summary>
	/// An enumeration of all trend zoom levels. Each level determines one bin size for the segmented lines
	/// and the order (zoom-like or overview-like) of fetching data into bins
	/// </summary>
	/// <remarks>
	/// Build start at level 8 and end at level 1 by inverting multiplications.
	/// </remarks>
	private enum TrendZoomLevel : int
	{
		/// <summary>
		/// Undefined zoom level, just for initialization of service instances
		/// </summary>
		Undefined = 0,

		/// <summary>
		/// First zoom level: maximum 25s visualization
		/// </summary>
		Level1 = 25,

		/// <summary>
		/// Second zoom level: maximum 50s visualization
		/// </summary>
		Level2 = 50,

		/// <summary>
		/// Third zoom level: maximum 2m visualization
		/// </summary>
		Level3 = 120,

		/// <summary>
		/// Fourth zoom level: maximum 5m visualization
		/// </summary>
		Level4 = 300,

		/// <summary>
		/// Fifth zoom level: maximum 15m visualization
		/// </summary>
		Level5 = 900,

		/// <summary>
		/// Sixth zoom level: maximum 30m visualization
		/// </summary>
		Level6 = 1800,

		/// <summary>
		/// Seventh zoom level: maximum 1h visualization
		/// </summary>
		Level7 = 3600,

		/// <summary>
		/// Eighth zoom level: maximum 2h visualization (start value)
		/// </summary>
		Level8 = 7200,

		/// <summary>
		/// Ninth zoom level: maximum 4h visualization
		/// </summary>
		Level9 = 14400,

		/// <summary>
		/// Tenth zoom level: maximum 6h visualization
		/// </summary>
		Level10 = 21600,

		/// <summary>
		/// Eleventh zoom level: maximum 8h visualization
		/// </summary>
		Level11 = 28800,

		/// <summary>
		/// Twelfth zoom level: maximum 12h visualization
		/// </summary>
		Level12 = 43200,

		/// <summary>
		/// Thirteenth zoom level: maximum 16h visualization
		/// </summary>
		Level13 = 57600,

		/// <summary>
		/// Fourteenth zoom level: maximum 20h visualization
		/// </summary>
		Level14 = 72000,

		/// <summary>
		/// Fifteenth zoom level: maximum 24h visualization
		/// </summary>
		Level15 = 86400,

		/// <summary>
		/// Sixteenth zoom level: maximum 48h visualization
		/// </summary>
		Level16 = 172800,

		/// <summary>
		/// Seventeenth zoom level: maximum 96h = 4d visualization
		/// </summary>
		Level17 = 345600,

		/// <summary>
		/// Eighteenth zoom level: more than 96h = 4d visualization. This is the last level, having zoom outs after this with increasing bin sizes as zooming decreases.
		/// </summary>
		Level18 = int.MaxValue
	}

	/// <inheritdoc/>
	public void Dispose()
	{
		if (_disposedValue) return;

		// The flag is set before waking the thread so its loop exits instead of running again.
		// Join finishes before the event is disposed, so the thread never waits on a disposed
		// handle.
		_disposedValue = true;

		// Stop service thread
		_resetEventSlim?.Set();
		_serviceThread?.Join();
		_resetEventSlim?.Dispose();
		_resetEventSlim = null;
		_serviceThread = null;

		lock (_dataSourcesLock)
		{
			foreach (var source in _dataSources.Values) source.OnNewTrendData -= SourceOnNewTrendData;
			_dataSources.Clear();
			// Any later access to the sources after disposal is not expected.
			_dataSources = null!;
		}
		
		lock (_observerAndSubscriptionInfoLock)
		{
			_observerAndSubscriptionInfo = null;
		}

		lock (_newValuesCacheLock)
		{
			_newValuesCacheBuffer?.Clear();
			_newValuesCacheBufferTwo?.Clear();
		}
	}
	#endregion
}
