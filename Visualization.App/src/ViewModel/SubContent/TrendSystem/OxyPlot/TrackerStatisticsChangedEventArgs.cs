/*
 * Event data that tells subscribers whether tracker statistics are available and, optionally,
 * carries those values keyed by string.
 */
using System;
using System.Collections.Generic;

using Visualization.App.Model.TrendSystem.Service.Data;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot;

internal class TrackerStatisticsChangedEventArgs : EventArgs
{
    public bool TrackerStatisticsAvailable { get; }

    /// <summary>
    /// Null unless the constructor was given a dictionary.
    /// </summary>
    public IDictionary<string, TrendLineValue>? Statistics { get; }

    public TrackerStatisticsChangedEventArgs(bool trackerStatisticsAvailable, IDictionary<string, TrendLineValue>? statistics = null)
    {
        TrackerStatisticsAvailable = trackerStatisticsAvailable;
        Statistics = statistics;
    }
}
