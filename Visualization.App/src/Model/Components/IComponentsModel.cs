using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Components.Source;

namespace Visualization.App.Model.Components;

/// <summary>
/// Provides components and their value ids.
/// </summary>
interface IComponentsModel {
    /// <summary>
    /// Subscribers must re-fetch components after this event, since earlier results may be stale.
    /// </summary>
    event Action OnComponentsReloaded;

    /// <summary>
    /// Wird beim Import von IBN-Dateien angesprungen. Hier wird die Datenquelle initialisiert.
    /// </summary>
    /// <param name="importResult"></param>
    Task InitializeImportedDataSourceAsync(ImportResult importResult);

    /// <summary>
    /// Gets a components data source for the given source id.
    /// </summary>
    /// <param name="sourceId">the source id</param>
    /// <returns>The data source with the given id or null</returns>
    IComponentsDataSource? GetDataSource(string sourceId);

    /// <summary>
    /// Gets all components from the specified source.
    /// </summary>
    /// <param name="sourceId">the source id</param>
    /// <param name="doIncludeComponents"></param>
    /// <param name="doIncludeHardwareComponents"></param>
    Task<IReadOnlyCollection<Component>> GetComponentsAsync(string sourceId, bool doIncludeComponents = true, bool doIncludeHardwareComponents = false);

    /// <summary>
    /// Every observer registered here should later be passed to UnregisterFromValueChanges for the
    /// same source id.
    /// </summary>
    void RegisterForValueChanges(string sourceId, IValueObserver observer);
    void UnregisterFromValueChanges(string sourceId, IValueObserver observer);
    /// <summary>
    /// The Add and Remove updates change which value ids an observer registered for the source
    /// receives.
    /// </summary>
    void UpdateValueSubscriptionAdd(string sourceId, IValueObserver observer, IReadOnlyCollection<string> valueIds);
    void UpdateValueSubscriptionRemove(string sourceId, IValueObserver observer, IReadOnlyCollection<string> valueIds);

    /// <summary>
    /// Nullable, so callers must handle sources that have no cache key.
    /// </summary>
    CacheKey GetCacheKey(string sourceId);

    void OnControllerConfigurationChanged(Communication.Common.Client.ConfigurationChangedEventArgs e);
}
