using System;
using Visualization.App.ViewModel.SubContent.Configuration;
using Visualization.App.ViewModel.SubContent.InputOutput;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Diagnosis;
using Visualization.App.ViewModel.SubContent.Home;
using Visualization.App.ViewModel.SubContent.TrendSystem;

namespace Visualization.App.ViewModel.SubContent.Caching;

/// <summary>
/// Internal class to describe the cached objects with timers.
/// </summary>
/// <typeparam name="T">
/// Type of the <see cref="TabSubContentViewModel"/> that is cached. IMPORTANT: Make sure that the <see cref="ViewModel"/>
/// contains a factory for all view models that you can use with this cache manager. As of now only the following
/// factories are allowed.<br/>
/// - <see cref="HomeSubContentViewModel"/><br/>
/// - <see cref="TrendSystemSubContentViewModel"/><br/>
/// - <see cref="ComponentsSubContentViewModel"/><br/>
/// - <see cref="DiagnosisSubContentViewModel"/><br/>
/// - <see cref="InputOutputDiagnosisSubContentViewModel"/><br/>
/// - <see cref="ConfigurationSubContentViewModel"/>
/// </typeparam>
internal class CacheObject<T> : ICacheObject where T : TabSubContentViewModel
{
    /// <summary>
    /// Null once the entry has expired or been invalidated; the manager reads and writes it only
    /// under SyncRoot.
    /// </summary>
    public T? ViewModel { get; set; }
    
    TabSubContentViewModel? ICacheObject.ViewModel
    {
        get => ViewModel;

        // The cast throws if a view model of another type is assigned through the interface.
        set => ViewModel = (T?)value;
    }

    public Common.Timer.TimerWithArgument? Timer { get; set; }

    /// <summary>
    /// When true, the cache does not release the view model on its own; no expiry timer runs for
    /// it.
    /// </summary>
    public bool DoKeepAlive { get; set; }

    /// <summary>
    /// Per-entry lock, so timer expiry and cache access on one tab do not race each other.
    /// </summary>
    public object SyncRoot { get; } = new();
}
