using System.Collections.Concurrent;
using Common.Data;
using Trend.Db.Dao;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.TrendSystem.Manager;
using Visualization.App.Model.TrendSystem.Source;
using ZENROVEX.MVVM.Command;

namespace Visualization.App.Tests;

/// <summary>
/// Stands in for the auto trend export manager (it comes in with the view models): keeps the live trend sources the
/// trend model hands it and exports nothing.
/// </summary>
internal sealed class AutoExportRecorder : IAutoTrendExportManager
{
    public ConcurrentDictionary<string, ITrendDataSource> Sources { get; } = new();

    public IErrorHandler ErrorHandler { get; set; }

    public event EventHandler<AutoExportStateChangedEventArgs> OnAutoExportStateChanged;

    public void OnSourceAdded(LiveDataSourceInfo liveInfo, ITrendDataSource dataSource) => Sources[liveInfo.SourceId] = dataSource;

    public void OnSourceRemove(string sourceId) => Sources.TryRemove(sourceId, out _);

    public IReadOnlyList<AutoExportState> GetCurrentAutoExportStates() => Array.Empty<AutoExportState>();

    public AutoExportState GetCurrentAutoExportState(string sourceId) => null;

    public bool EnableAutoExport(string sourceId, bool isTriggeredByUser, DateTime? exportStartTimestamp = null) => false;

    public bool DisableAutoExport(string sourceId) => false;

    public Task<bool> ForceExportAsync(string sourceId) => Task.FromResult(false);

    public void OnTrendDaoSizeLimitReached(string sourceId, TimeStampRange availableRange, IReadOnlyTrendDao instance,
        Action<DateTime> freeSpaceAction)
    {
    }
}
