using Common.Util;
using Logging;
using Logging.Decorators;
using Visualization.App.Model.TrendSystem.Service.Data;

namespace Visualization.App.Model.TrendSystem.Statistics
{
	/// <summary>
	///     <see cref="TrendValueStatisticItem"/> that can be updated continuously with new values that come in for the
	///     specified <see cref="TrendValueStatisticItem.ValueId"/>.
	/// </summary>
	internal class TrendValueStatisticItemUpdatable : TrendValueStatisticItem
	{
		#region Private Members

		/// <summary>
		/// Warnings are counted and logged at most once per minute, so a stream of out-of-order
		/// values does not flood the log.
		/// </summary>
		private readonly PeriodicEventCounterLogger _counterLogger = new(Logger.Default(), TimeSpan.FromMinutes(1));

		private long _actualValueUpdateTimestamp;
		private double _weightedValuesSum;
		private double _weightsSum;

		#endregion

		public TrendValueStatisticItemUpdatable(string valueId, TrendLineValue value)
			: base(valueId, value.Value, value, value)
		{
			var valueTimestamp = value.Timestamp;
			// Timestamps before the Unix epoch are rejected, which keeps the zero-timestamp checks
			// in Update meaningful and the time differences positive.
			if (valueTimestamp < DateTime.UnixEpoch.ToUnixMs())
			{
				throw new ArgumentOutOfRangeException(nameof(value),
					"Initialized updateable statistic with invalid initial timestamp!");
			}

			LatestValue = value;
			_actualValueUpdateTimestamp = valueTimestamp;

			// Average calculation for the weighted values based on the time
			var valuesSumWeighted = (double)value.Value;
			var initialIsNaN = double.IsNaN(valuesSumWeighted);
			_weightedValuesSum = initialIsNaN ? 0 : valuesSumWeighted;
			// A defined initial value gets a weight of 1 instead of a duration, because no duration is
			// known for it yet; an undefined (NaN) one gets no weight. The first Update then adds the
			// real time the value was held.
			_weightsSum = initialIsNaN ? 0 : 1;
		}

		#region Public Functions

		/// <summary>
		///     Updates this statistics item with the provided <paramref name="trendValue"/>. The new value must have a timestamp,
		///     which represents a time after the already provided values.
		/// </summary>
		/// <param name="trendValue">New value that can improve upon the statistics, if it's an extreme.</param>
		public void Update(TrendLineValue trendValue)
		{
			var valueTimestamp = trendValue.Timestamp;

			// An equal timestamp is accepted here. UpdateAverageContinuously then adds no weight
			// for it, but the value still replaces LatestValue and is checked against the minimum
			// and maximum.
			if (valueTimestamp < _actualValueUpdateTimestamp)
			{
				_counterLogger
					.Warn($"Received value with an older timestamp for '{ValueId}'. Cannot update continuously updated statistic.");
				return;
			}

			// The average must be updated with the previous value before LatestValue is
			// overwritten below; swapping the order would weight the new value by the old
			// interval.
			var lastValue = LatestValue.Value;
			long lastRecordedTimestamp = _actualValueUpdateTimestamp;
			// There is a need to update the calculation with the last value, so that all
			// value durations are captured properly in the average.
			TrendStatisticsUtil.UpdateAverageContinuously(lastValue, lastRecordedTimestamp, valueTimestamp, ref _weightedValuesSum, ref _weightsSum);

			// After the average was updated, it needs to be calculated again with the new values captured
			Average = _weightedValuesSum / _weightsSum;

			var newValue = trendValue.Value;

			// Store timestamp so that the update can take place properly for the next update
			_actualValueUpdateTimestamp = valueTimestamp;
			// Store the latest value received for the next update 
			LatestValue = trendValue;

			// The respective minimum will always be returned if it has a timestamp of 0 (defaulted) or if the new
			// value has a lower value than the currently highest/lowest recorded one.
			if (newValue < Minimum.Value || Minimum.Timestamp == 0 || float.IsNaN(Minimum.Value))
			{
				Minimum = trendValue;
			}

			if (newValue > Maximum.Value || Maximum.Timestamp == 0 || float.IsNaN(Maximum.Value))
			{
				Maximum = trendValue;
			}
		}

		/// <summary>
		///     Updates the statistics (average) with the latest value that was recorded before the provided <paramref name="lastTimestamp"/>
		/// up until that timestamp. The average can be updated one last time using this function to make sure that the average is updated properly,
		/// even if a value lasts for a long time, even after the data was updated.
		/// </summary>
		/// <param name="lastTimestamp">Timestamp of the last record</param>
		public void UpdateNoChange(in DateTime lastTimestamp)
		{
			// A NaN latest value, an open-ended range end (MaxValue) and an end at or before the
			// epoch all leave the average as it is.
			if (float.IsNaN(LatestValue.Value) ||
				lastTimestamp == DateTime.MaxValue ||
				lastTimestamp <= DateTime.UnixEpoch
			)
			{
				return;
			}

			var lastTimestampMs = lastTimestamp.ToUnixMs();
			// The end of the range must lie after the last recorded update, otherwise there is no
			// extra duration to add.
			if (_actualValueUpdateTimestamp >= lastTimestampMs)
			{
				return;
			}
			
			// The calculation works on copies, so this projection does not change the running
			// sums. Calling it repeatedly or before a later Update therefore never counts the same
			// time span twice.
			var calculationValuesSumWeighted = _weightedValuesSum;
			var calculationWeightsSum = _weightsSum;

			var lastValue = LatestValue.Value;
			TrendStatisticsUtil.UpdateAverageContinuously(lastValue, _actualValueUpdateTimestamp, lastTimestampMs, ref calculationValuesSumWeighted, ref calculationWeightsSum);

			var newAverage = calculationValuesSumWeighted / calculationWeightsSum;
			Average = newAverage;
		}

		#endregion
	}
}
