using System;

namespace Visualization.App.Model.TrendSystem.Service.Unused;

/// <summary>
/// Globally available static defined elements for the trend data loader service:
///
/// - Service cycle timings
/// - Trend memory control ranges
/// </summary>
public static class TrendDataLoaderServiceDefs
{
	/// <summary>
	/// The cool-down time from when the trend loader service thread.
	/// This should prevent high load and excessive CPU usage near 100% without plot relevant data.
	/// </summary>
	public static readonly TimeSpan COOL_DOWN_TIME = TimeSpan.FromMilliseconds(value: 30);

	/// <summary>
	/// Defines the maximum time range that shall be loaded from any DB source
	/// </summary>
	/// <remarks>
	/// This is used for a memory-optimized handling of sources, so to not
	/// load too much content at once.
	/// Fail-safe statement: 3d should result in 8640 timestamps to iterate.
	/// Even 86400 should be valid, but only because the memory requirements for these individual
	/// numbers are still safe to handle
	/// </remarks>
	public static readonly TimeSpan MAX_LOAD_RANGE_AT_ONCE = TimeSpan.FromDays(value: 3);

	#region TrendSwapAhead definitions

	/// <summary>
	/// Defines the maximum extra size of data that shall be preserved outside of visible
	/// ranges, but within one internal segment (<see cref="SEGMENT_WIDTH"/>).
	///
	/// This is used for a memory-optimized handling of the loaded curve (e.g. moving around
	/// without having to trigger a new load always). Basically this is pre-loading additional
	/// range that will be visible soon.
	/// </summary>
	public static readonly TimeSpan LOAD_BEHAVIOUR_EXTRA_MAX = TimeSpan.FromSeconds(value: 20);

	/// <summary>
	/// This parameter describes the minimum allowed load range for the extra load behavior.
	/// Even if the plot is significantly zoomed in (less than 10 milliseconds visible area), we
	/// want to load a "reasonable" chunk of data ahead of time to not have stuttering behaviour
	/// while moving in the +/- 10 ms range.
	/// </summary>
	public static readonly TimeSpan LOAD_BEHAVIOUR_MIN_LOAD_RANGE = TimeSpan.FromSeconds(value: 10.0 * 0.05 * 4.0);

	/// <summary>
	/// Determines the amount of remaining time till reaching range end where a preemptive
	/// rearrangement of bins (<see cref="TrendDataLoaderService.RearrangeBins"/>)
	/// is triggered before actually reaching the ending point.
	/// </summary>
	/// <remarks>
	/// It will find the right balance point between live data and hist data in long term,
	/// thereby preventing premature data "swapping", where live data is overwritten by hist
	/// data.
	/// </remarks>
	public static readonly TimeSpan REARRANGE_EARLY = TimeSpan.FromMilliseconds(value: 3000);

	#endregion
}
