using System.Collections.Generic;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Values.Service;
using Trend.Db.Dao;

namespace Visualization.App.Model.TrendSystem.IO.Export;

/// <summary>
/// Everything a trend export takes from one source: components, values, trend lines and recording.
/// </summary>
internal interface ITrendExportDataProvider
{
    string Id { get; }

    IReadOnlyList<Component> GetComponents();

    IValueDataService GetValueDataService();

    IReadOnlyList<ITrendLine> GetTrendLines();

    IReadOnlyTrendDao GetRecordingDao();
}
