/*
 * Carries one trend data update: the total available data range, the changed trend lines and
 * overall statistics per key. It does not derive from EventArgs.
 */
using System.Collections.Generic;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.TrendSystem.Statistics;
using Common.Data;

namespace Visualization.App.Model.TrendSystem.Service.Callbacks
{
    internal class TrendDataEventArgs
    {
        public TimeStampRange TotalDataRange { get; }
        public IReadOnlyDictionary<string, TrendValueStatistics> OverallStatistics { get; }
        public IReadOnlyList<ISegmentedTrendLine> TrendLineUpdates { get; }


        /// <summary>
        /// availableRange becomes TotalDataRange and trendLines becomes TrendLineUpdates; both
        /// collections are stored as passed, not copied.
        /// </summary>
        internal TrendDataEventArgs(
            TimeStampRange availableRange,
            IReadOnlyList<ISegmentedTrendLine> trendLines,
            IReadOnlyDictionary<string, TrendValueStatistics> overallStatistics)
        {
            TrendLineUpdates = trendLines;
            TotalDataRange = availableRange;
            OverallStatistics = overallStatistics;
        }
    }
}
