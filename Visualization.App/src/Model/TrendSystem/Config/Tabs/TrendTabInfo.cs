/*
 * Holds a trend tab's main settings (name, multi-source flags and Y-axis range) and maps them both
 * to XML elements and to LiteDB document fields. Not every member goes to both stores: TabId, the
 * synchronization flag and the last applied item are skipped by XML but kept in LiteDB. The Y-axis
 * helpers compare ranges with a small tolerance instead of exact equality.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using LiteDB;

namespace Visualization.App.Model.TrendSystem.Config.Tabs
{
    /// <summary>
    /// Поулчаем только главоне поля вкладки
    /// Остальные - из конфигурации
    /// </summary>
    public class TrendTabInfo
    {
        public const double DEFAULT_Y_AXIS_HIGH = 110d;
        public const double DEFAULT_Y_AXIS_LOW = -10d;

        /// <summary>
        /// This is the LiteDB document key, and since XML skips it, a tab read from XML keeps TabId
        /// 0 until code in this assembly sets it.
        /// </summary>
        [XmlIgnore]
        [BsonId]
        public int TabId { get; internal set; }

        [XmlElement(ElementName = "TabName")]
        [BsonField("name")]
        public string TabName { get; set; }

        [XmlElement(ElementName = "MultiSourceEnabled")]
        [BsonField("multi_source")]
        public bool IsMultiSourceEnabled { get; set; }

        [XmlIgnore]
        [BsonField("multi_source_sync")]
        public bool IsMultiSourceSynchronizationEnabled { get; set; }

        [XmlElement(ElementName = "YAxisHigh")]
        [BsonField("y_high")]
        public double YAxisHigh { get; set; } = DEFAULT_Y_AXIS_HIGH;

        [XmlElement(ElementName = "YAxisLow")]
        [BsonField("y_low")]
        public double YAxisLow { get; set; } = DEFAULT_Y_AXIS_LOW;

        [XmlIgnore]
        [BsonField("applied_conf")]
        public TrendConfigurationItem LastAppliedTrendConfigurationItem { get; set; }

        public bool EqualsYAxis(TrendTabInfo other)
        {
            if (other == null)
                return false;

            return EqualsYAxis(other.YAxisLow, other.YAxisHigh);
        }

        /// <summary>
        /// Compares both bounds with an absolute tolerance of 0.000001, so a low of -10 matches
        /// -10.0000005, but a high of 110 does not match 110.00001.
        /// </summary>
        public bool EqualsYAxis(double low, double high)
        {
            return Math.Abs(YAxisLow - low) < 0.000001
                   && Math.Abs(YAxisHigh - high) < 0.000001;
        }

        /// <summary>
        /// Writes one "Name=value " line per field inside braces; the synchronization flag is left
        /// out, and a null last applied item leaves its value empty.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("TrendTabInfo").AppendLine(" {");
            builder.Append("TabId").Append("=").Append(TabId).AppendLine(" ");
            builder.Append("TabName").Append("=").Append(TabName).AppendLine(" ");
            builder.Append("IsMultiSourceEnabled").Append("=").Append(IsMultiSourceEnabled).AppendLine(" ");
            builder.Append("YAxisLow").Append("=").Append(YAxisLow).AppendLine(" ");
            builder.Append("YAxisHigh").Append("=").Append(YAxisHigh).AppendLine(" ");
            builder.Append("LastAppliedTrendConfigurationItem").Append("=").Append(LastAppliedTrendConfigurationItem).AppendLine(" ");
            builder.AppendLine(" }");
            return builder.ToString();
        }
    }
}
