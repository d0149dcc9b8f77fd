using System.Collections.Generic;

namespace Visualization.App.Model.TrendSystem.Statistics
{
    /// <summary>
    ///     A collection of statistics that are associated to their tracked values.
    /// </summary>
    internal class TrendValueStatistics
    {
        /// <summary>
        /// Maps a value id to its statistics; lookups for ids that are not contained simply miss.
        /// </summary>
        public IReadOnlyDictionary<string, TrendValueStatisticItem> ValueStatistics { get; }

        public TrendValueStatistics(IReadOnlyDictionary<string, TrendValueStatisticItem> valueStatistics)
        {
            ValueStatistics = valueStatistics;
        }
    }
}
