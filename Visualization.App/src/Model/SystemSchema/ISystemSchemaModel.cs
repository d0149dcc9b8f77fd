using Communication.Common.Caching;
using Communication.Common.Values;
using Communication.Connection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.SystemSchema.Source;

namespace Visualization.App.Model.SystemSchema;

interface ISystemSchemaModel : IAbstractMultiSourceModel {

    /// <summary>
    /// Tries to get the <see cref="CacheKey"/> for a source id which uses a cache to cache the component database
    /// </summary>
    /// <param name="connectionId">the connection id</param>
    /// <param name="key">the key</param>
    /// <returns><c>true</c> if a key was found</returns>
    bool TryGetCacheKeyForConnectionId(string connectionId, out CacheKey key);

    /// <summary>
    /// Gets the schema source with the specified source id
    /// </summary>
    /// <param name="sourceId">the id of the schema's connection</param>
    /// <returns>The schema with the specified connection id or <c>null</c></returns>
    ISystemSchemaSource? GetSchemaSource(string sourceId);

    /// <summary>
    /// Gets the schema source with the specified cache key
    /// </summary>
    /// <param name="cacheKey">the key to fetch the schema for</param>
    /// <returns>The schema with the specified connection id or <c>null</c></returns>
    ISystemSchemaSource? GetSchemaSource(CacheKey cacheKey);

    /// <summary>
    /// Returns a collection of all value ids that are available through all connections/sources.
    /// </summary>
    Task<IReadOnlyDictionary<ConnectionAndValueKey, IValueDescriptor>> GetAvailableValuesForAllSourcesAsync();

    /// <summary>
    /// Raised when the set returned by GetAvailableValuesForAllSourcesAsync may have changed.
    /// </summary>
    event Action? OnOverallAvailableValuesChanged;

    void OnControllerConfigurationChanged(Communication.Common.Client.ConfigurationChangedEventArgs e);
}
