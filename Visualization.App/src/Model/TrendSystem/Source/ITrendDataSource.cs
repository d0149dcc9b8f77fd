using System;
using System.Collections.Generic;
using Common.Data;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Values.Service;
using Trend.Db.Dao;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Components;
using Visualization.App.Model.TrendSystem.Statistics;

namespace Visualization.App.Model.TrendSystem.Source;

/// <summary>
/// A source of trend data for the trend system: a live recording of a connection or an imported file.
/// </summary>
internal interface ITrendDataSource : IDataSource, IDisposable
{
    /// <summary>Raised when new values were recorded.</summary>
    event EventHandler<NewTrendDataEventArgs> OnNewTrendData;

    /// <summary>Raised when the set of recorded values changed.</summary>
    event EventHandler<AvailableValuesChangedEventArgs> OnAvailableValuesChanged;

    /// <summary>The time range the source holds data for.</summary>
    TimeStampRange AvailableDataRange { get; }

    /// <summary>The source id that stays the same across connections to the same device.</summary>
    string ConstantSourceId { get; }

    CacheKey CacheKey { get; }

    TrendDataBlock GetData(DateTime startTimestamp, DateTime endTimestamp, IReadOnlyList<string> valueIds, bool fetchBefore, bool fetchAfter);

    IReadOnlyList<Component> GetComponents(TrendLineFilter mode);

    IValueDataService GetValueDataService();

    IReadOnlyList<ITrendLine> GetTrendLines(TrendLineFilter mode);

    ITrendLine GetTrendline(string valueId);

    TrendValueStatistics GetStatisticsForAllData(IReadOnlyList<string> valueIds, in DateTime availableRangeEnd);

    IReadOnlyTrendDao GetDataAccessObject();

    IValueVisibilityEvaluator GetComponentVisibilityEvaluator();
}
