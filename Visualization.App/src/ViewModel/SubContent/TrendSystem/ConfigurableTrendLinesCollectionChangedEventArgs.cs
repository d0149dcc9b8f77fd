using System;
using System.Collections.Generic;
using Visualization.App.Model.TrendSystem.Config.Tabs;

namespace Visualization.App.ViewModel.SubContent.TrendSystem;

#region ConfigurableTrendLinesCollectionChangedEventArgs

/// <summary>
/// Event arguments object for tracking configurable trend lines changes
/// </summary>
internal sealed class ConfigurableTrendLinesCollectionChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets a list of all added trend line configurations.
    /// </summary>
    public IReadOnlyList<TrendLineConfiguration> AddedTrendLines { get; }

    /// <summary>
    /// Gets a list of all removed trend line configurations.
    /// </summary>
    public IReadOnlyList<TrendLineConfiguration> RemovedTrendLines { get; }

    /// <summary>
    /// Gets a list of all currently registered trend line configurations.
    /// </summary>
    public IReadOnlyList<TrendLineConfiguration> CurrentTrendLines { get; }

    /// <summary>
    /// The lists are stored as given, with no copy and no null check, so callers must not change
    /// them afterwards. CurrentTrendLines is the full set after the change.
    /// </summary>
    public ConfigurableTrendLinesCollectionChangedEventArgs(IReadOnlyList<TrendLineConfiguration> addedTrendLines,
        IReadOnlyList<TrendLineConfiguration> removedTrendLines, IReadOnlyList<TrendLineConfiguration> currentTrendLines)
    {
        AddedTrendLines = addedTrendLines;
        RemovedTrendLines = removedTrendLines;
        CurrentTrendLines = currentTrendLines;
    }
}

#endregion
