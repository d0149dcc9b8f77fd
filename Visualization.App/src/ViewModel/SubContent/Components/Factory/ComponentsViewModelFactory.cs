using System;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Values;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Components;
using Visualization.App.Utils;
using log4net;
using Visualization.App.ViewModel.SubContent.Components.Values;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Visualization.App.ViewModel.SubContent.Components.Factory
{
    /// <summary>
    /// Thread-safe / threadsafe readonly factory to create <see cref="ComponentsCollectionViewModel"/>s.
    /// </summary>
    internal class ComponentsViewModelFactory : AbstractComponentsViewModelFactory
    {
        /// <summary>
        /// ViewModelResultCreator with no extra behavior.
        /// </summary>
        /// <param name="sourceId">View-Model ID</param>
        /// <param name="cacheKey">The cache key (of the boiler).</param>
        public ComponentsViewModelFactory(string sourceId, CacheKey cacheKey, ILog log = null) : base(sourceId, cacheKey, log)
        {
            // Always true here, so top-level values are grouped and stay searchable.
            CreateArtificialMenuForTopLevelValues = true;
        }

        /// <summary>
        /// Fetches the components by requesting them from the connectionn.
        /// </summary>
        /// <param name="sourceId">ID of the source</param>
        /// <returns>If successful, collection of fetched components; else null.</returns>
        protected override Task<IReadOnlyCollection<Component>> FetchComponentsAsync(string sourceId, ComponentsUseCase useCase)
        {
            // Only the diagnosis view skips a forced reload, and only simple parameters skip a
            // forced update.
            bool forceReload = (useCase != ComponentsUseCase.InputOutputDiagnosisView);
            bool forceUpdate = (useCase != ComponentsUseCase.SimpleParameters);

            return SimpleIoc.Default.GetInstance<IComponentsModel>()
                            .GetComponentsAsync(sourceId, forceReload, forceUpdate);
        }
        
        // NOTE: Only re-factored to subclass to be able to replace component-implementation easier for Scheduler use-case.
        protected override IComponentValueViewModel CreateValueViewModelForUseCase(IValueDescriptor descriptor, CacheKey cacheKey, ComponentsUseCase useCase)
        {
            // The parameter use-cases and the two the components screens ask for (Default and
            // the IO diagnosis) are supported; any other use-case throws.
            switch (useCase)
            {
                case ComponentsUseCase.Default:
                case ComponentsUseCase.InputOutputDiagnosisView:
                case ComponentsUseCase.SimpleParameters:
                case ComponentsUseCase.AdvancedParameters:
                    return CreateValueAndParameterViewModel(descriptor, cacheKey);

                default:
                    throw new ArgumentOutOfRangeException(nameof(useCase), useCase, $"Use-case ${useCase} not supported by this factory implementation!");
            }
        }

        private static IComponentValueViewModel CreateValueAndParameterViewModel(IValueDescriptor descriptor, CacheKey cacheKey)
        {
            var valueAndDescriptor = new ValueAndDescriptor(descriptor, cacheKey);

            if (descriptor.ValueCategory == ValueCategory.TimeScheduleStructEntry)
            {
                // Forcing always starts off; it is switched on later through SetIsForcingEnabled.
                return new ComponentTimeScheduleValueViewModel(valueAndDescriptor, false);
            }
            else
            {
                // Normal parameter
                return new ComponentValueViewModel(valueAndDescriptor, false);
            }
        }
    }
}
