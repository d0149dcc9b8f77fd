/*
 * Combines the tab fields inherited from TrendTabInfo with the tab's trend line configurations, so
 * a whole tab can be written to XML under the TrendTabConfiguration root. Tabs are built empty,
 * copied from a TrendTabInfo, or duplicated through Clone.
 */
using System.Linq;
using System.Xml.Serialization;

namespace Visualization.App.Model.TrendSystem.Config.Tabs
{
    [XmlRoot(ElementName = XML_ELEMENT_NAME)]
    public class TrendTabConfiguration : TrendTabInfo, System.ICloneable
    {
        public const string XML_ELEMENT_NAME = "TrendTabConfiguration";

        public TrendTabConfiguration() { }

        /// <summary>
        /// Copies six tab fields from the base object but not LastAppliedTrendConfigurationItem; a
        /// null argument leaves the defaults, that is, an axis from 110 down to -10 and an empty
        /// line list.
        /// </summary>
        public TrendTabConfiguration(TrendTabInfo baseObj)
        {
            if (baseObj == null) return;

            TabId = baseObj.TabId;
            TabName = baseObj.TabName;
            IsMultiSourceEnabled = baseObj.IsMultiSourceEnabled;
            IsMultiSourceSynchronizationEnabled = baseObj.IsMultiSourceSynchronizationEnabled;
            YAxisHigh = baseObj.YAxisHigh;
            YAxisLow = baseObj.YAxisLow;
        }

        [XmlArray(ElementName = "Trendlines")]
        [XmlArrayItem(ElementName = "Trendline")]
        public System.Collections.Generic.List<TrendLineConfiguration> LineConfigurations { get; set; }
            = new System.Collections.Generic.List<TrendLineConfiguration>();

        /// <summary>
        /// The copy gets its own new list holding each line's Clone result, and
        /// LastAppliedTrendConfigurationItem is not carried over, so it stays null on the copy.
        /// </summary>
        public object Clone()
        {
            var newConfigs
                = LineConfigurations.Select(x => x.Clone()).ToList();

            return new TrendTabConfiguration
            {
                TabId = TabId,
                IsMultiSourceEnabled = IsMultiSourceEnabled,
                IsMultiSourceSynchronizationEnabled = IsMultiSourceSynchronizationEnabled,
                TabName = TabName,
                YAxisLow = YAxisLow,
                YAxisHigh = YAxisHigh,
                LineConfigurations = newConfigs
            };
        }
    }
}
