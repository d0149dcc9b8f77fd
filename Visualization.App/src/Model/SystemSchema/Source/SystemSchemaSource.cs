using Common;

using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Connection;
using Communication.Manager;

using GalaSoft.MvvmLight.Ioc;

using log4net;

using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.SystemSchema.IO;
using Visualization.App.Model.SystemSchema.PageData;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Communication.Common.Values;
using Visualization.App.Model.Components;
using Communication.Common.Data.Collections;

namespace Visualization.App.Model.SystemSchema.Source
{
    /// <summary>
    /// Exposes the schema, editor working copies and the device's displayable components and values
    /// for one live connection. The component and value lists are built lazily from the device and
    /// rebuilt after user or component changes.
    /// </summary>
    internal class SystemSchemaSource : ISystemSchemaSource
    {
        /// <summary>
        /// The target filename we want to access for the schema. 
        /// </summary>
        private const string SCHEMA_FILE_NAME = "Schema.csch";

        /// <summary>
        /// Maintains copies of pages that are being edited in an editor window with as pageId -> pageCopy.
        /// </summary>
        private readonly Dictionary<string, (Guid ownerId, ISchemaPage pageCopy)> _workingCopies;
        /// <summary>
        /// Guards every read and write of _workingCopies, since editor windows may save, query and
        /// discard copies from different threads.
        /// </summary>
        private readonly object _workingCopiesLock = new object();

        /// <summary>
        /// Connection to talk to the device.
        /// </summary>
        private readonly IBoilerConnection _connection;

        /// <summary>
        /// Taken from the connection, so all entries from this source appear in that connection's
        /// log.
        /// </summary>
        private readonly ILog _logger;

        /// <summary>
        /// The currently loaded system schema.
        /// </summary>
        private ISystemSchema? _loadedSchema = null;

        /// <summary>
        /// Cached structure data to prevent constant i/o calls to get available values. Should be updated lazily.
        /// </summary>
        private readonly AvailableValuesCache _availableValuesCache = new();

        /// <summary>
        /// Resolves the connection through SimpleIoc. Throws ArgumentNullException for a null info
        /// and ArgumentException when no connection matches the source ID. The event subscriptions
        /// made here stay in place until Dispose.
        /// </summary>
        public SystemSchemaSource(LiveDataSourceInfo dataSourceInfo)
        {
            DataSourceInfo = dataSourceInfo ?? throw new ArgumentNullException(nameof(dataSourceInfo));

            string connectionId = dataSourceInfo.SourceId;
            _connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(connectionId);

            if (_connection == null)
            {
                throw new ArgumentException("Could not resolve connection for the given ID!");
            }

            _logger = _connection.ConnectionLogger;

            ControllerType = _connection.ConnectionInfo.ControllerType;

            CacheKey = _connection.CacheKey;

            _workingCopies = new Dictionary<string, (Guid ownerId, ISchemaPage pageCopy)>();

            _connection.OnUserChanged += OnUserOrComponentVisibilitiesChanged;
            _connection.OnConfigurationChanged += OnComponentsConfigurationChanged;
        }

        #region ISystemSchemaSource

        /// <summary>
        /// Exposes the live info through the base interface without a second backing field.
        /// </summary>
        AbstractDataSourceInfo IDataSource.DataSourceInfo => DataSourceInfo;
        
        /// <inheritdoc/>
        public LiveDataSourceInfo DataSourceInfo { get; }

        /// <inheritdoc/>
        public event Action? OnAvailableValuesChanged;
        
        /// <inheritdoc/>
        public CacheKey CacheKey { get; }

        /// <inheritdoc />
        public BoilerControllerType ControllerType { get; }

        /// <inheritdoc/>
        public IValueVisibilityEvaluator GetVisibilityEvaluator()
        {
            return ValueVisibilityEvaluators.GetForConnection(_connection);
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<Component>> GetAvailableComponentsAsync()
        {
            // Fast path. While the cache is clean, the stored list is returned without querying
            // the device.
            lock(_availableValuesCache.SyncRoot)
            {
                if (!_availableValuesCache.IsDirty)
                {
                    // A refresh assigns a new list rather than changing this one, so a list handed
                    // out here is not modified later by this class.
                    return _availableValuesCache.Components;
                }
            }

            // The refresh runs outside the lock because C# does not allow await inside a lock
            // body. Concurrent callers can therefore each start a refresh, and each one replaces
            // the cache under the lock.
            await RefreshAvailableValuesCacheAsync().ConfigureAwait(false);

            // If the refresh failed, the previous lists (empty at first) are returned. The dirty
            // flag stays set, so the next call tries again.
            lock(_availableValuesCache.SyncRoot)
            {
                return _availableValuesCache.Components;
            }
        }

        /// <inheritdoc/>
        public async Task<IReadOnlyDictionary<ConnectionAndValueKey, IValueDescriptor>> GetAvailableValuesAsync()
        {
            lock(_availableValuesCache.SyncRoot)
            {
                if (!_availableValuesCache.IsDirty)
                {
                    return _availableValuesCache.ValueDescriptors;
                }
            }

            // Same pattern as GetAvailableComponentsAsync. Components and descriptors always come
            // from the same refresh.
            await RefreshAvailableValuesCacheAsync().ConfigureAwait(false);

            lock(_availableValuesCache.SyncRoot)
            {
                return _availableValuesCache.ValueDescriptors;
            }
        }

        /// <inheritdoc/>
        public void SaveWorkingCopy(string pageId, Guid ownerId, ISchemaPage workingCopy)
        {
            // Invalid input is logged and ignored rather than thrown, so editor code never fails
            // here.
            if(string.IsNullOrWhiteSpace(pageId))
            {
                _logger.Error($"[{nameof(SaveWorkingCopy)}] pageId was null.");
                return;
            }

            if(workingCopy == null)
            {
                _logger.Error($"[{nameof(SaveWorkingCopy)}] Working copy was null.");
                return;
            }

            lock (_workingCopiesLock)
            {
                // Replaces any existing copy for the page, whichever owner saved it.
                _workingCopies[pageId] = (ownerId, workingCopy);
            }
        }

        /// <inheritdoc/>
        public bool TryGetWorkingCopy(string pageId, out Guid ownerId, out ISchemaPage? workingCopy)
        {
            if (string.IsNullOrWhiteSpace(pageId))
            {
                _logger.Error($"[{nameof(TryGetWorkingCopy)}] pageId was null.");
                ownerId = default;
                workingCopy = null;
                return false;
            }

            lock (_workingCopiesLock)
            {
                if(_workingCopies.TryGetValue(pageId, out var workingCopyAndUserId))
                {
                    ownerId = workingCopyAndUserId.ownerId;
                    workingCopy = workingCopyAndUserId.pageCopy;
                    return true;
                }
            }

            // On a miss, ownerId is Guid.Empty and the copy is null.
            ownerId = default;
            workingCopy = null;
            return false;
        }

        /// <inheritdoc/>
        public void DiscardWorkingCopy(string pageId)
        {
            if (string.IsNullOrWhiteSpace(pageId))
            {
                _logger.Error($"[{nameof(DiscardWorkingCopy)}] pageId was null or empty.");
                return;
            }

            lock (_workingCopiesLock)
            {
                // Discarding a page that has no copy does nothing.
                _workingCopies.Remove(pageId);
            }
        }

        /// <inheritdoc/>
        public async Task LoadSchemaAsync()
        {
            // The directory must exist before the file is checked or later written.
            CacheDirectoryUtil.EnsureCacheDirectory(CacheKey);

            string cacheDirectory = CacheDirectoryUtil.GetCacheDirectory(CacheKey);
            string schemaFilePath = Path.Combine(cacheDirectory, SCHEMA_FILE_NAME);

            bool shouldSaveSchema = false;
            try
            {
                if(!File.Exists(schemaFilePath))
                {
                    _logger.Debug("Schema file not found. Creating new empty schema.");

                    _loadedSchema = new SystemSchema.PageData.SystemSchema();
                    // Only a missing file triggers a save. A file that fails to parse is left on
                    // disk untouched and replaced by an empty schema in memory only.
                    shouldSaveSchema = true;
                }
                else
                {
                    var deserializer = new SystemSchemaXmlDeserializer();
                    (ImportResult result, var loadedSchema) = await deserializer.DeserializeSchemaAsync(schemaFilePath, true, true).ConfigureAwait(false);
                    if(!result.WasSuccessful)
                    {
                        _logger.Error("Could not load schema. Providing empty schema.");
                        _loadedSchema = new SystemSchema.PageData.SystemSchema();
                    }
                    else
                    {
                        _loadedSchema = loadedSchema;
                    }
                }
            }
            catch(Exception exception)
            {
                _logger.Fatal($"[{nameof(LoadSchemaAsync)}] Failed to load schema.", exception);
                _loadedSchema = new SystemSchema.PageData.SystemSchema();
                // Returning here skips the save, so a file whose loading threw is not overwritten.
                return;
            }

            if(shouldSaveSchema)
            {
                try
                {
                    // Runs outside the loading try block, so a failed save is logged as a save
                    // error and still leaves the loaded schema in place.
                    await SaveSchemaToFileAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.Error("Created/migrated schema file could not be saved.", e);
                }
            }
        }
        
        /// <inheritdoc/>
        public ISystemSchema? GetSchema()
        {
            return _loadedSchema;
        }

        /// <inheritdoc/>
        public async Task SaveSchemaToFileAsync()
        {
            // Reads the field once, so the null check and the serialized pages refer to the same
            // schema.
            var systemSchema = _loadedSchema;
            if(systemSchema == null)
            {
                _logger.Error($"[{nameof(SaveSchemaToFileAsync)}] Schema was null");
                return;
            }

            CacheDirectoryUtil.EnsureCacheDirectory(CacheKey);

            string cacheDirectory = CacheDirectoryUtil.GetCacheDirectory(CacheKey);
            string schemaFilePath = Path.Combine(cacheDirectory, SCHEMA_FILE_NAME);

            var serializer = new SystemSchemaXmlSerializer();
            // Takes a snapshot of the pages before the asynchronous write starts.
            var allPages = systemSchema.GetPages().ToList();

            var result = await serializer.SerializeSchemaPagesAsync(allPages, schemaFilePath).ConfigureAwait(false);
            if (!result.WasSuccessful)
            {
                // A failure without an exception is only logged. A failure with one is logged and
                // rethrown to the caller.
                if(result.Exception == null)
                {
                    _logger.Error($"Failed to save schema. Result code: {result.ResultCode}");
                }
                else
                {
                    _logger.Error($"Failed to save schema. Result code: {result.ResultCode}", result.Exception);
                    throw result.Exception;
                }
            }
        }
        #endregion

        #region Event Methods

        /// <summary>
        /// Only marks the cache dirty. The device is queried on the next Get call, not here.
        /// Subscribers of OnAvailableValuesChanged are called on the thread that raised the
        /// connection event.
        /// </summary>
        private void OnUserOrComponentVisibilitiesChanged(string connectionId)
        {
            lock (_availableValuesCache.SyncRoot)
            {
                _availableValuesCache.IsDirty = true;
                _availableValuesCache.Version++;
            }

            OnAvailableValuesChanged?.Invoke();
        }

        /// <summary>
        /// Only component and configuration-code changes affect the available values. A software
        /// version change and a components change in progress or aborted are ignored. Any other
        /// reason throws on the raising thread, so a new EventReason value needs
        /// a case here.
        /// </summary>
        private void OnComponentsConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            var type = e.Reason;
            switch (type)
            {
                case EventReason.ComponentsChanged:
                case EventReason.ConfigurationCodesChanged:
                    OnUserOrComponentVisibilitiesChanged(e.ConnectionId);
                    break;
                case EventReason.SoftwareVersionChanged:
                case EventReason.ComponentsChanging:
                case EventReason.ComponentsChangingAborted:
                    // No handling required.
                    break;
                default:
                    {
                        _logger.Fatal($"[{nameof(SystemSchemaSource)}.{nameof(OnComponentsConfigurationChanged)}] Config change type '{type}' not implemented!");
                        throw new NotSupportedException($"Config change type '{type}' not implemented!");
                    }
            }
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Queries the device for its components and updates the <see cref="_availableValuesCache"/>.
        /// </summary>
        private async Task RefreshAvailableValuesCacheAsync()
        {
            int startVersion;
            lock (_availableValuesCache.SyncRoot)
            {
                startVersion = _availableValuesCache.Version;
            }

            // Query device components
            var componentsResponse = await _connection.GetComponentsAsync(new GetComponentsRequest()).ConfigureAwait(false);
            // On failure the cache keeps its old content and stays dirty.
            if (!componentsResponse.WasSuccessful)
            {
                _logger.Fatal($"[{nameof(RefreshAvailableValuesCacheAsync)}] Failed to load components for schema.");
                return;
            }

            // Descriptors are taken from the filtered components, so removed values never appear
            // in the dictionary.
            var allComponents = GetFilteredComponents(componentsResponse);
            var valueDescriptors = GetAvailableValuesFromComponents(allComponents);

            // Both collections and the flag change under one lock, so readers never mix results of
            // different refreshes.
            lock (_availableValuesCache.SyncRoot)
            {
                _availableValuesCache.Components = allComponents;
                _availableValuesCache.ValueDescriptors = valueDescriptors;
                if (_availableValuesCache.Version == startVersion)
                {
                    _availableValuesCache.IsDirty = false;
                }
            }
        }

        /// <summary>
        /// Clones and filters the given <paramref name="componentsResponse"/> by removing invisible or incompatible components and values.
        /// </summary>
        /// <param name="componentsResponse">the raw response containing all available components and their values from the device</param>
        /// <returns>a list of filtered components</returns>
        private List<Component> GetFilteredComponents(GetComponentsResponse componentsResponse)
        {
            // Regular components come first, followed by hardware components. Values that are
            // neither menus nor compatible categories are left out.
            var allComponents = componentsResponse.Components
                .Concat(componentsResponse.HardwareComponents)
                .Select(component => component.CloneWithPredicate(x => IsCompatibleValueOrMenu(x.ValueCategory)))
                .ToList();

            // Status values are inserted before pruning, so pruning sees them.
            TryAddSystemAndComponentStatusValues(allComponents);

            PruneEmptyComponentMenus(allComponents);

            return allComponents;
        }

        /// <summary>
        /// Adds the component and system status values to the given <paramref name="components"/>' values, if the device has any.
        /// </summary>
        private void TryAddSystemAndComponentStatusValues(List<Component> components)
        {
            bool hasAddedSystemStatusValues = false;

            foreach (var component in components)
            {
                if (component.Status != null && IsCompatibleValueOrMenu(component.Status.ValueCategory))
                {
                    // The component's own status becomes the first root value.
                    component.Values.InsertChild(0, component.Status);
                }

                // Only the first System component receives the global status values.
                if (!hasAddedSystemStatusValues && component.Type == ComponentType.System)
                {
                    // We only add the system status values to the component of type "system", since those are global values.
                    hasAddedSystemStatusValues = true;
                    TryAddSystemStatusValuesToComponent(component);
                }
            }

            // Should not happen. But if it does, we try adding them to the first component 
            if (!hasAddedSystemStatusValues && components.Count != 0)
            {
                _logger.Warn($"[{nameof(SystemSchemaSource)}.{nameof(GetFilteredComponents)}] Trying to add connection status values to any component since no 'system' component was found.");
                // With an empty component list, the system status values are added nowhere.
                TryAddSystemStatusValuesToComponent(components[0]);
            }
        }

        /// <summary>
        /// Menus always pass so their children can be kept. Any other value passes unless its
        /// category is Unknown or Unsupported.
        /// </summary>
        private static bool IsCompatibleValueOrMenu(ValueCategory valueCategory)
        {
            if(valueCategory == ValueCategory.Menu)
            {
                return true;
            }

            return valueCategory != ValueCategory.Unknown && valueCategory != ValueCategory.Unsupported;
        }

        /// <summary>
        /// Checks the connection's status info if it has any device status values. If so,
        /// the <paramref name="component"/> has its root values extended by the reported status items.
        /// </summary>
        private void TryAddSystemStatusValuesToComponent(Component component)
        {
            // Each insert goes to index 0. A System component therefore ends up with plant status,
            // boiler status, its own status, and then its other values.
            var statusValue = _connection.StatusInfo.BoilerStatusValue;
            if(statusValue != null && IsCompatibleValueOrMenu(statusValue.ValueCategory))
            {
                component.Values.InsertChild(0, statusValue);
            }

            statusValue = _connection.StatusInfo.BoilerPlantStatusValue;
            if(statusValue != null && IsCompatibleValueOrMenu(statusValue.ValueCategory))
            {
                component.Values.InsertChild(0, statusValue);
            }
        }

        /// <summary>
        /// Removes any menus that have no values left and components without sub menus.
        /// </summary>
        private static void PruneEmptyComponentMenus(List<Component> components)
        {
            // Go through in reverse to easily remove components when they have no more values
            for (int i = components.Count - 1; i >= 0; i--)
            {
                // Iterates backwards so RemoveAt(i) does not shift entries still to be visited. A
                // component whose SubMenus is null is kept, because null?.Count == 0 is false.
                var component = components[i];

                // Remove any menus with no values left
                component.Values.RemoveIf(x => x.Value.ValueCategory == ValueCategory.Menu && x.Children.Count == 0);

                // Completely remove a device component if it has no values left
                // (this can happen when for example no device boiler menus are selected as visible)
                if (component.SubMenus?.Count == 0)
                {
                    components.RemoveAt(i);
                }
            }

            // The list is kept in the cache, so spare capacity is released.
            components.TrimExcess();
        }
        
        /// <summary>
        /// Traverses the given <paramref name="allComponents"/>, extracting the available (i.e. supported for display) values of it into a dictionary.
        /// </summary>
        private Dictionary<ConnectionAndValueKey, IValueDescriptor> GetAvailableValuesFromComponents(IReadOnlyList<Component> allComponents)
        {
            var availableValuesDict = new Dictionary<ConnectionAndValueKey, IValueDescriptor>();

            // Components are visited in list order. Because TryAdd keeps the first descriptor for
            // a key, earlier components win on duplicate IDs.
            for(int i = 0; i < allComponents.Count; i++)
            {
                GetAvailableValuesForComponent(_connection, allComponents[i], availableValuesDict);
            }

            availableValuesDict.TrimExcess();
            return availableValuesDict;
        }

        /// <summary>
        /// Adds the given <paramref name="component"/>'s status value and all of its values to the <paramref name="map"/>, if the component is visible.
        /// </summary>
        private void GetAvailableValuesForComponent(IBoilerConnection connection, Component component, Dictionary<ConnectionAndValueKey, IValueDescriptor> map)
        {
            // Skip components that are not visible for the current user
            if(!connection.IsValueVisible(component))
            {
                // An invisible component adds no values but remains in the component list.
                return;
            }

            // Add component status value to map
            if(component.Status != null)
            {
                // The key pairs the connection's CacheKey with the value ID, so equal IDs from
                // different connections stay distinct. TryAdd is needed because a status value may
                // also have been inserted into Values and is met again during traversal.
                var statusKey = new ConnectionAndValueKey(CacheKey, component.Status.Id);
                map.TryAdd(statusKey, component.Status);
            }

            // Add all values to map
            component.Values.Traverse((descriptorNode, _) =>
            {
                var valueDescriptor = descriptorNode.Value;

                var valueKey = new ConnectionAndValueKey(CacheKey, valueDescriptor.Id);
                map.TryAdd(valueKey, valueDescriptor);
                
                return true;
            });
        }
        #endregion

        /// <summary>
        /// Removes the subscriptions made in the constructor. Without this call, the connection
        /// keeps a reference to this source.
        /// </summary>
        public void Dispose()
        {
            if(_connection != null)
            {
                _connection.OnUserChanged -= OnUserOrComponentVisibilitiesChanged;
                _connection.OnConfigurationChanged -= OnComponentsConfigurationChanged;
            }
        }

        #region Helper Classes

        /// <summary>
        /// Cache structure that holds components, values and change status (dirty flag).
        /// </summary>
        private record class AvailableValuesCache
        {
            /// <summary>
            /// Indicates whether the cache is dirty and its values need to be updated.
            /// </summary>
            public bool IsDirty { get; set; } = true;

            /// <summary>
            /// Incremented on every change event, so a refresh can tell whether a change arrived while it ran.
            /// </summary>
            public int Version { get; set; }

            /// <summary>
            /// Object used for thread synchronization when accessing this cache.
            /// </summary>
            public object SyncRoot { get; } = new();

            /// <summary>
            /// The components currently available for the selected connection.
            /// </summary>
            public List<Component> Components { get; set; } = new();

            /// <summary>
            /// The values currently available for the selected connection.
            /// </summary>
            public Dictionary<ConnectionAndValueKey, IValueDescriptor> ValueDescriptors { get; set; } = new();
        }

        #endregion
    }
}
