/*
 * Defines a trend model over several sources: it creates handles per source, maps source ids to
 * constant source ids and back, and returns configuration, cache keys, filtered trend lines and
 * components per constant id. It also imports and exports trend data with progress callbacks,
 * closes sources and raises an event when available values change.
 */
using ZENROVEX.MVVM.Notifications;

using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Values;

using GalaSoft.MvvmLight.Messaging;

using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Components;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.IO.Export;
using Visualization.App.Model.TrendSystem.IO.Import;
using Visualization.App.Model.TrendSystem.Source;

namespace Visualization.App.Model.TrendSystem;

interface ITrendModel : IAbstractMultiSourceModel
{
    /// <summary>
    /// Default width of the visible time window in live view: 30 minutes.
    /// </summary>
    public static readonly TimeSpan DEFAULT_VISIBLE_RANGE_LIVE = TimeSpan.FromMinutes(30);

    event EventHandler<AvailableValuesChangedEventArgs> OnAvailableValuesChanged;

    TrendSystemHandle CreateHandle(string sourceId);

    TrendTabsConfigurationModel GetConfigurationModel(string constantSourceId);

    /// <summary>
    /// GetSourceIdFromConstantId converts the other way; most lookups here take the constant id.
    /// </summary>
    string GetConstantSourceId(string sourceId);

    string GetSourceIdFromConstantId(string constantSourceId);

    CacheKey GetCacheKey(string constantSourceId);

    IReadOnlyList<ITrendLine> GetTrendLines(string constantSourceId, TrendLineFilter mode);

    IReadOnlyList<Component> GetComponents(string constantSourceId, TrendLineFilter mode);

    IValueVisibilityEvaluator GetValueVisibilityEvaluator(string sourceId);

    Task OnControllerConfigurationChangedAsync(ConfigurationChangedEventArgs e);

    Task<TrendImportResult> ImportTrendAsync(string path, bool isDirectory, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken);

    /// <summary>
    /// Takes the result of ImportTrendAsync, so the import runs first.
    /// </summary>
    Task<ITrendDataSource> InitializeImportedDataSourceAsync(TrendImportResult importResult);

    Task<ExportResult> ExportTrendAsync(ExportSettings settings, TrendTabsConfigurationModel configurationModel, EventHandler<ProgressChangedEventArgs> progressEventHandler = null);

    bool CloseDataSource(string sourceId);



    public TimeSpan RequestInterval { get; set; }
}
