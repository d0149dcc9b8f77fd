using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using Common;
using Common.Data;
using Visualization.App.Model.TrendSystem.Service.Callbacks;
using Visualization.App.Model.TrendSystem.Service.Subscription;
using Visualization.App.Model.TrendSystem.Source;

namespace Visualization.App.Model.TrendSystem.Service;

/// <summary>
/// Loads the trend lines one trend view shows from its data sources and reports them to its observer.
/// </summary>
internal interface ITrendDataLoaderService : IDisposable
{
    /// <summary>The time range all sources of interest together hold data for.</summary>
    TimeStampRange AvailableRange { get; }

    TrendServiceState State { get; }

    /// <summary>Only sources of this type are loaded (live or imported).</summary>
    DataSourceType SourceTypesOfInterest { get; }

    /// <summary>Sets the one observer, or removes it with null.</summary>
    void SetObserver(ITrendUpdatesObserver observer);

    void UpdateSubscription(TrendSubscriptionChangeInfo changeInfo);

    /// <summary>The subscribed value ids per source id.</summary>
    IImmutableDictionary<string, IReadOnlyList<string>> GetCurrentSubscription();

    void Resume();

    void Pause();

    void AddAvailableSource(ITrendDataSource source);

    void RemoveAvailableSource(ITrendDataSource source);

    /// <summary>Requests the lines for a new visible range.</summary>
    void RequestData(TimeStampRange visibleRange);

    void RequestStatistics();

    void SetServiceThreadPriority(ThreadPriority priority);
}
