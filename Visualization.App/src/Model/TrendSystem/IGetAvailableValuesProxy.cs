using System.Collections.Generic;
using Visualization.App.Model.TrendSystem.Source;

namespace Visualization.App.Model.TrendSystem;

/// <summary>
/// Gives a trend tab configuration access to the trend lines each source currently offers.
/// </summary>
internal interface IGetAvailableValuesProxy
{
    IReadOnlyList<ITrendLine> GetTrendlinesForSource(string constantSourceId, TrendLineFilter mode);
}
