using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Common.Util;

using Communication.Common.Api.Requests.Components;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.REST.ModelApi.Protocol.Shared.Dto;

using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.TrendSystem.Source;

namespace Visualization.App.Model.Components.Source
{
    /// <summary>
    /// <see cref="IImportedDataSource"/> impl. handling importing of components
    /// from previously captured UI structures, e.g. json-files.
    /// </summary>
    internal class ImportedComponentsDataSource : IImportedDataSource, IComponentsDataSource, IDisposable
    {
        private readonly UiStructure _uiStructure;

        private IValueDataService _dataService;

        public ImportedComponentsDataSource(ImportedDataSourceInfo dataSourceInfo, UiStructure uiStructure)
        {
            DataSourceInfo = dataSourceInfo ?? throw new ArgumentNullException(nameof(dataSourceInfo));
            _uiStructure = uiStructure ?? throw new ArgumentNullException(nameof(uiStructure));
        }


        /// <inheritdoc cref="ImportedDataSourceInfo.Category"/>
        public ImportedDataSourceInfo.Category DataSourceCategory => DataSourceInfo.DataSourceCategory;

        /// <inheritdoc cref="IImportedDataSource.DataSourceInfo"/>
        public ImportedDataSourceInfo DataSourceInfo { get; }

        AbstractDataSourceInfo IDataSource.DataSourceInfo => DataSourceInfo;


        /// <summary>
        /// Attempts to load the components from the provided <see cref="UiStructure"/>.
        /// </summary>
        /// <remarks>
        /// This method does not fail, but may return null items.
        /// </remarks>
        /// <param name="doIncludeComponents">if <<code>true</code>, will yield the 'normal' components found in the definition.</param>
        /// <param name="doIncludeHardwareComponents">Yields the hardware components</param>
        /// <param name="cancellationToken">CancellationToken: The operation will attempt to interrupt if it's token is set in the 'cancelled' state, but the implementor must ensure this functionality</param>
        /// <returns></returns>
        public Task<IReadOnlyCollection<Component>> GetComponentsAsync(
            bool doIncludeComponents,
            bool doIncludeHardwareComponents,
            CancellationToken cancellationToken)
        {
            // The list is returned even when both flags are false or both structure lists are
            // null, so callers get an empty collection here, never null.
            List<Component> fetchedComponents = new List<Component>();

            if (doIncludeComponents && _uiStructure.Components != null)
            {
                // Components with trend line pairs are cloned with their inner descriptor, so
                // index-based descriptors reach the value service rather than the pair wrapper.
                var convertedComponents = UnwrapTrendlinePairs(_uiStructure.Components);
                fetchedComponents.AddRange(convertedComponents);
            }

            // Hardware components always follow the normal components in the result, matching the
            // order used by the live source.
            if (doIncludeHardwareComponents && _uiStructure.HardwareComponents != null)
            {
                var convertedComponents = UnwrapTrendlinePairs(_uiStructure.HardwareComponents);
                fetchedComponents.AddRange(convertedComponents);
            }

            // Nothing here awaits, so the token is not observed and the task is already completed
            // when returned.
            return Task.FromResult<IReadOnlyCollection<Component>>(fetchedComponents);
        }

        /// <summary>
        /// Gets a <see cref="IValueDataService"/> instance to be used to fetching content for
        /// the components returned by <see cref="GetComponentsAsync"/>
        /// </summary>
        /// <remarks>
        /// This method never returns null, but the implementor may choose to cache the instance
        /// </remarks>
        /// <returns>An instance of <see cref="IValueDataService"/></returns>
        public IValueDataService GetValueDataService()
        {
            // The service is created once per source id and reused; Dispose releases it and clears
            // the field, so a later call creates a fresh instance.
            return _dataService ?? (_dataService = _uiStructure.CreateDataService(DataSourceInfo.SourceId));
        }

        /// <summary>
        /// Unwraps <see cref="ValueDescriptorTrendLinePair"/> values to use the original <see cref="IValueDescriptor"/>
        /// (which may include eg. <see cref="IndexBasedValueDescriptor"/> instances).
        /// </summary>
        private static IEnumerable<Component> UnwrapTrendlinePairs(IReadOnlyList<Component> components)
        {
            // Every descriptor converts with success set to true, so the predicate keeps all
            // descriptors and only swaps pair wrappers for their inner descriptor.
            return components.Select(component => component
                .CloneWithPredicateAndConvert(descriptor =>
                {
                    // Defaults to the original source descriptor
                    IValueDescriptor result = descriptor;

                    // If the trend source descriptor is a trend line pair, unwrap it to use the source component
                    if (descriptor is ValueDescriptorTrendLinePair descriptorTrendLinePair)
                    {
                        result = descriptorTrendLinePair.ValueDescriptor;
                    }

                    // Yield predicate success with the unwrapped descriptor, to be used as trend source
                    return new ConvertPredicateResult(keepValueDescriptor: true, newValueDescriptor: result);
                }));
        }

        public void Dispose()
        {
            // Safe to call repeatedly, because the field is nulled right after disposal.
            _dataService?.SafeDispose();
            _dataService = null;
        }
    }
}
