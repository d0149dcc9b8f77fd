/*
 * Event data holding an immutable set of averages for the visible plot range, keyed by string,
 * where any single average may be null.
 */
using System;
using System.Collections.Immutable;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot;

internal sealed class VisibleRangeStatisticsChangedEventArgs : EventArgs
{
    public ImmutableDictionary<string, double?> VisibleAverage { get; }

    public VisibleRangeStatisticsChangedEventArgs(ImmutableDictionary<string, double?> visibleAverage)
    {
        VisibleAverage = visibleAverage;
    }
}
