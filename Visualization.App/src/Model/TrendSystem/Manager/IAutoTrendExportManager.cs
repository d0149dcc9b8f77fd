/*
 * Per-source control of the automatic CSV export, keyed by source ID. It also extends the
 * size-limit callback, so a recording that reaches its limit is reported to the same object.
 * Sources come and go through OnSourceAdded and OnSourceRemove, and state changes are announced by
 * OnAutoExportStateChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.TrendSystem.Source;

namespace Visualization.App.Model.TrendSystem.Manager;

/// <summary>
/// Exports the live trend recordings to CSV files periodically and before the recording is full.
/// </summary>
internal interface IAutoTrendExportManager : ITrendSizeLimitReachedCallback
{
    IErrorHandler ErrorHandler { get; set; }

    event EventHandler<AutoExportStateChangedEventArgs> OnAutoExportStateChanged;

    IReadOnlyList<AutoExportState> GetCurrentAutoExportStates();

    AutoExportState GetCurrentAutoExportState(string sourceId);

    bool EnableAutoExport(string sourceId, bool isTriggeredByUser, DateTime? exportStartTimestamp = null);

    bool DisableAutoExport(string sourceId);

    Task<bool> ForceExportAsync(string sourceId);

    void OnSourceAdded(LiveDataSourceInfo liveInfo, ITrendDataSource dataSource);

    void OnSourceRemove(string sourceId);
}
