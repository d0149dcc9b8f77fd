using System;
using System.Threading;
using static System.TimeSpan;

namespace Visualization.App.Model.TrendSystem.Service
{
    /// <summary>
    /// Holds settings used in <see cref="TrendDataLoaderService"/>.
    /// Not to be exposed to API consumers.
    /// </summary>
    internal static class TrendDataLoaderServiceDefs
    {
        // time the service thread will sleep after each load 
        public static readonly TimeSpan COOL_DOWN_TIME = FromMilliseconds(50);

        // max load range in one at once.
        // a max load range that is big reduces the amount of different range set calls.
        // it can however also increase the required amount of repeatedly loads.
        public static readonly TimeSpan MAX_LOAD_RANGE_AT_ONCE = FromMinutes(60);


        // optimizations to prevent too many different range get / set calls
        // when subscribing we now ask for a bigger range than shown in the plot, 
        // the percentage relative to the whole range 
        public const double LOAD_BEHAVIOUR_EXTRA_PERCENTAGE = 0.05; // 5%

        // that equals to an everytime extended range for each interface
        // however the extra max is limited to this timespan
        public static readonly TimeSpan LOAD_BEHAVIOUR_EXTRA_MAX = FromMinutes(30);

        // prevent over-zealous calls to the db when in realtime mode
        // and when we plot a very small range
        public static readonly TimeSpan LOAD_BEHAVIOUR_MIN_LOAD_RANGE = FromSeconds(30);


        // time of which we move a trend line segment earlier in the lines itself
        public static readonly TimeSpan REARRANGE_EARLY = FromSeconds(5);


        // general defs
        public const int INTERMEDIATE_NOTIFY_AFTER_MS = 2_200; // in ms

        /// <summary>
        /// With 1501 points and segments of 6, a line has (1501 - 2) / 6 = 249 segments holding up
        /// to 1494 points. The two spare slots take the closest value before the range and a
        /// trailing value.
        /// </summary>
        public const int TOTAL_LINE_POINTS = 1_501;
        public const int LINE_SEGMENT_SIZE = 6;


        // thread priority of task that polls data from cache and writes data to trend lines
        public const ThreadPriority DEFAULT_THREAD_PRIORITY = ThreadPriority.Normal;
    }
}
