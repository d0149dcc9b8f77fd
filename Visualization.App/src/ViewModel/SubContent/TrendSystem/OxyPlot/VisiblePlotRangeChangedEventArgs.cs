/*
 * Event data that hands subscribers the plot's newly visible time-stamp range, which is set once
 * in the constructor and read-only afterwards.
 */
using System;

using Common.Data;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot;

internal class VisiblePlotRangeChangedEventArgs : EventArgs
{
    public TimeStampRange VisiblePlotRange { get; }

    public VisiblePlotRangeChangedEventArgs(TimeStampRange visiblePlotRange)
    {
        VisiblePlotRange = visiblePlotRange;
    }
}
