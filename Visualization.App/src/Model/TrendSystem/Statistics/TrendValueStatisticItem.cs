using Visualization.App.Model.TrendSystem.Service.Data;

namespace Visualization.App.Model.TrendSystem.Statistics
{
	/// <summary>
	///     Statistics item for a single value which has been tracked for a certain timeframe.
	/// </summary>
	internal class TrendValueStatisticItem
	{
		#region Public Properties

		/// <summary>
		///     Unique id of the value given by the data source.
		/// </summary>
		public string ValueId { get; }

		/// <summary>
		///     Average of the recorded values.
		/// </summary>
		public double Average { get; protected set; }

		/// <summary>
		///     Maximum value including the timestamp where it occured.
		/// </summary>
		public TrendLineValue Maximum { get; protected set; }

		/// <summary>
		///     Minimum value including the timestamp where it occured.
		/// </summary>
		public TrendLineValue Minimum { get; protected set; }

		/// <summary>
		///     The last value that this item received, default <see cref="TrendLineValue.UNDEFINED"/>.
		/// </summary>
		public TrendLineValue LatestValue { get; protected set; } = TrendLineValue.UNDEFINED;

		#endregion

		/// <summary>
		/// The average is taken as a float, so a double average is narrowed on the way in.
		/// </summary>
		public TrendValueStatisticItem(string valueId, float average, TrendLineValue maximum, TrendLineValue minimum)
		{
			ValueId = valueId;
			Average = average;
			Maximum = maximum;
			Minimum = minimum;
		}
	}
}
