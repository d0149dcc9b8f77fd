/*
 * Supplies component and hardware-component lists from a boiler connection and keeps the last
 * fetched lists in memory. GetComponentsAsync first builds an answer from the cached lists under a
 * lock. On a miss, it sends one request that returns both lists, stores both, and returns the
 * requested ones from the response. ClearCache drops both lists, so the next call fetches again.
 * When only one requested list is cached, only that part is returned. For example, asking for both
 * while the hardware list came back null returns just the components, without a new request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Values.Service;
using Communication.Connection;

using log4net;

using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Components.Source
{
    /// <summary>
    /// Command implementor that loads available <see cref="Component"/>
    /// items asynchronously from the provided connection.
    /// </summary>
    internal class LiveComponentsDataSource : ILiveDataSource, IComponentsDataSource
    {
        private readonly ILog _logger;

        /// <summary>
        /// A single lock guards both cache fields, so they are always replaced or cleared as a
        /// pair.
        /// </summary>
        private readonly object _componentsCacheLock = new object();

        private readonly IBoilerConnection _connection;

        private IReadOnlyCollection<Component> _componentsCache;
        private IReadOnlyCollection<Component> _hardwareComponentsCache;


        public LiveComponentsDataSource(LiveDataSourceInfo dataSourceInfo, IBoilerConnection connection)
        {
            DataSourceInfo = dataSourceInfo ?? throw new ArgumentNullException(nameof(dataSourceInfo));
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            // Errors are logged through the connection's own logger rather than a separate one.
            _logger = connection.ConnectionLogger;
        }

        AbstractDataSourceInfo IDataSource.DataSourceInfo => DataSourceInfo;

        /// <inheritdoc cref="ILiveDataSource.DataSourceInfo"/>
        public LiveDataSourceInfo DataSourceInfo { get; }


        /// <inheritdoc cref="IComponentsDataSource.GetComponentsAsync"/>
        public async Task<IReadOnlyCollection<Component>> GetComponentsAsync(
            bool doIncludeComponents, bool doIncludeHardwareComponents,
            CancellationToken cancellationToken)
        {
            // Check cached component ref's first, to not trigger a large payload request
            if (TryGetComponentsFromCache(doIncludeComponents, doIncludeHardwareComponents, out var cachedItems))
            {
                // A cache hit returns without contacting the connection, and the cancellation
                // token is not consulted.
                return cachedItems;
            }

            var getComponentsRequest = new GetComponentsRequest(cancellationToken);
            // ConfigureAwait(true) resumes on the captured context, so the rest of this method
            // runs where the caller awaited.
            GetComponentsResponse response = await _connection.GetComponentsAsync(getComponentsRequest).ConfigureAwait(true);
            if (!response.WasSuccessful)
            {
                _logger.Error("[ComponentsModel.GetComponentsAsync] Failed to load components: " + response.StatusCode);
                // A failed response returns null rather than an empty list, and it leaves any
                // existing cache untouched.
                return null;
            }

            // Cache the received arguments
            lock (_componentsCacheLock)
            {
                // Both lists from the response are stored as received, including null ones, which
                // later count as not cached.
                _componentsCache = response.Components;
                _hardwareComponentsCache = response.HardwareComponents;
            }

            // Combine in the results as indicated by the arguments
            List<Component> fetchedComponents = new List<Component>();

            // The result is assembled from the response itself, so it matches what was just
            // fetched.
            if (doIncludeComponents && response.Components != null)
            {
                fetchedComponents.AddRange(response.Components);
            }

            if (doIncludeHardwareComponents && response.HardwareComponents != null)
            {
                fetchedComponents.AddRange(response.HardwareComponents);
            }

            return fetchedComponents;
        }

        public IValueDataService GetValueDataService()
        {
            // There is no caching here. Each call hands back whatever service the connection
            // currently exposes.
            return _connection.DataService;
        }


        /// <summary>
        /// Garbage collect local references to already fetched components.
        /// </summary>
        public void ClearCache()
        {
            // After this, the next GetComponentsAsync call misses the cache and issues a new
            // request.
            lock (_componentsCacheLock)
            {
                _componentsCache = null;
                _hardwareComponentsCache = null;
            }
        }


        /// <summary>
        /// Attempts to get the components from the internal reference cache.
        /// </summary>
        /// <returns><code>true</code> if some such components were fetched (even if the arguments specify include no types).</returns>
        private bool TryGetComponentsFromCache(bool doIncludeComponents,
            bool doIncludeHardwareComponents,
            out IReadOnlyCollection<Component> cachedItems)
        {
            List<Component> fetchedComponents = new List<Component>();

            // This becomes true only if a requested list is non-null. With both flags false, no
            // branch runs, so this returns false and the caller goes on to fetch from the
            // connection.
            bool yieldResult = false;

            lock (_componentsCacheLock)
            {
                if (doIncludeComponents && _componentsCache != null)
                {
                    fetchedComponents.AddRange(_componentsCache);
                    yieldResult = true;
                }

                if (doIncludeHardwareComponents && _hardwareComponentsCache != null)
                {
                    fetchedComponents.AddRange(_hardwareComponentsCache);
                    yieldResult = true;
                }
            }

            cachedItems = fetchedComponents;
            return yieldResult;
        }
    }
}
