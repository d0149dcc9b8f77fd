using Communication.Common.Values;
using Visualization.App.Model.TrendSystem.Live.DataProvider;

namespace Visualization.App.Model.TrendSystem.Source
{
    /// <summary>
    /// A value descriptor in a trend component tree that also carries its trend line (null for menus
    /// and values that are not recorded). It acts as the descriptor it wraps.
    /// </summary>
    internal class ValueDescriptorTrendLinePair : ValueDescriptorWrapper
    {
        public ValueDescriptorTrendLinePair(IValueDescriptor valueDescriptor, ITrendLine trendline)
            : base(valueDescriptor, valueDescriptor.Id)
        {
            Trendline = trendline;
        }

        public ITrendLine Trendline { get; }
    }
}
