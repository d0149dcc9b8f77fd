using System.Runtime.CompilerServices;

namespace Visualization.App.Model.TrendSystem.Statistics
{
	/// <summary>
	///     Utility class with helper methods that are used for statistics.
	/// </summary>
	internal static class TrendStatisticsUtil
	{
		#region Public Functions

		/// <summary>
		///     Updates the underlying data structures that are used to keep track of the average between two timestamps. Timestamps must be provided
		///     in chronological order, so that an older timestamp is passed first.
		/// </summary>
		/// <param name="lastValue">Value to calculate between the previous timestamp and the current timestamp.</param>
		/// <param name="lastValueTimeStamp">Timestamp of the provided <paramref name="lastValue"/> value.</param>
		/// <param name="newValueTimeStamp">Timestamp when the new value in <see cref="TrendValueStatisticItemUpdatable"/> that this is called for was recorded.</param>
		/// <param name="valueSumWeighted">Updated 'list' of sum of values that's expanded upon with every call to this.</param>
		/// <param name="weightsSum">Updated 'list' of weights that are used to calculate average and to determine how much meaning a specific value has.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static void UpdateAverageContinuously(in double lastValue, in long lastValueTimeStamp, in long newValueTimeStamp,
			ref double valueSumWeighted, ref double weightsSum)
		{
			// In case the timestamps are incorrect or equal there won't be a meaningful
			// update of the values. If any of the values/timestamps are invalid (NaN/infinity),
			// we ignore all previous/current values to not propagate NaN further down the road.
			if (newValueTimeStamp <= lastValueTimeStamp
			    || double.IsNaN(lastValue)
			    || double.IsInfinity(lastValue))
			{
				// Returning leaves both sums untouched, so a NaN or infinite value never reaches
				// the running average, and an out-of-order timestamp adds no negative weight.
				return;
			}

			// We have to save the time difference 'milliseconds' between the last value
			// and the current one and use this as weight for the average calculation.
			var timeTillNextUpdateMs = newValueTimeStamp - lastValueTimeStamp;

			// Do not update the internal values if datapoints are at the same time.
			if (timeTillNextUpdateMs == 0)
			{
				// The check above already returns on equal timestamps, so a zero difference never
				// reaches this point.
				return;
			}

			// Since this method is called 'before' the new value is set (or even known),
			// we must calculate with the last value.
			var lastValueMultiplied = timeTillNextUpdateMs * lastValue;

			// The weight is the time in milliseconds that the previous value was held. For
			// example, a value of 10 held for 500 ms adds 500 to the weights and 5000 to the
			// weighted sum.
			weightsSum += timeTillNextUpdateMs;
			valueSumWeighted += lastValueMultiplied;
		}

		#endregion
	}
}
