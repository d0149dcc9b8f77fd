using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Service;

#nullable enable
namespace Visualization.App.Model.TrendSystem;

/// <summary>
///     Provides a way to access all properties used to configure the trend data in an instance of the trend system.
/// </summary>
internal class TrendSystemHandle : IDisposable
{
    /// <summary>
    ///     The source id that is the data source to show the trend tabs for, this property is assumed to be a constant.
    /// </summary>
    public string PrimarySourceId { get; }

    /// <summary>
    ///     Index of the logical instance managed by this handle.
    /// </summary>
    public int InstanceIndex { get; }

    /// <summary>
    ///     Interval in which the trend data should be refreshed. This is only relevant for a connection source and has no effect on an imported source.
    /// </summary>
    public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    ///     View model that is the representation of the main configuration for all tabs shown in the trend system to the user.
    /// </summary>
    public TrendTabsConfigurationModel ConfigurationModel { get; }

    /// <summary>
    ///     Service used load from the stored trend data source and use the configuration to fill the trend tabs with data.
    /// </summary>
    public ITrendDataLoaderService LoaderService { get; }

    /// <summary>
    ///     Raised when this handle is being disposed, before its configuration model and loader service are disposed.
    /// </summary>
    public event Action<TrendSystemHandle>? OnDisposing;

    /// <summary>
    /// Takes ownership of the configuration model and the loader service; both are disposed
    /// together with this handle.
    /// </summary>
    public TrendSystemHandle(string primarySourceId, TrendTabsConfigurationModel configurationModel,
        ITrendDataLoaderService loaderService, int instanceIndex)
    {
        ConfigurationModel = configurationModel;
        PrimarySourceId = primarySourceId;
        LoaderService = loaderService;
        InstanceIndex = instanceIndex;
    }

    public void Dispose()
    {
        // Subscribers are notified first so they can still use the configuration model and loader
        // service before these are disposed.
        OnDisposing?.Invoke(this);
        // The null-conditional calls are there so that disposing still completes even if a
        // collaborator was passed in as null.
        ConfigurationModel?.Dispose();
        LoaderService?.Dispose();
    }
}
