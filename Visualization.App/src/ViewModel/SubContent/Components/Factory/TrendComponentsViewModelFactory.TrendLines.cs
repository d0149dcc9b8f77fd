using Communication.Common.Values;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.App.ViewModel.SubContent.TrendSystem.Components;

namespace Visualization.App.ViewModel.SubContent.Components.Factory;

/// <summary>
/// The trend line view models of the trend system's component tree.
/// </summary>
internal partial class TrendComponentsViewModelFactory
{
    /// <summary>
    /// The trend sources hand their values in as <see cref="ValueDescriptorTrendLinePair"/>s; a value
    /// without a trend line (not recorded) or without a line configuration is left out of the tree.
    /// </summary>
    private IComponentValueViewModel? CreateTrendLineViewModel(IValueDescriptor descriptor)
    {
        if (descriptor is not ValueDescriptorTrendLinePair { Trendline: { } trendLine })
        {
            return null;
        }

        if (!_trendLineConfigurations.TryGetValue(descriptor.Id, out TrendLineConfiguration? configuration))
        {
            Log.Warn($"[{nameof(TrendComponentsViewModelFactory)}] No line configuration for value '{descriptor.Id}'.");
            return null;
        }

        return new ComponentTrendLineViewModel(trendLine, CacheKey)
        {
            SourceName = _sourceName,
            OnConfigurationChangedCallback = _trendConfigChangedCallback,
            Configuration = configuration,
        };
    }
}
