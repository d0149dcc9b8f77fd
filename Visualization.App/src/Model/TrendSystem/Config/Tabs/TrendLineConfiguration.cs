/*
 * Holds the settings of one trend line and maps them to XML through XmlSerializer attributes and
 * to LiteDB through Bson attributes, keyed by a value id plus a source id. Each property
 * initializer matches its DefaultValue attribute, so XmlSerializer can leave out elements that
 * still hold their default. The WPF color is persisted only as a hex string through LineColorHex.
 * Instances are built empty for deserialization, from ids, or from a shared default config; Apply
 * copies settings between instances whose ids match, and Clone makes a separate copy.
 */
using Communication.Common.Values;
using LiteDB;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using System.Xml.Serialization;
using Visualization.App.Model.TrendSystem.Config.Util;
using Visualization.App.Utils;

namespace Visualization.App.Model.TrendSystem.Config.Tabs;

[XmlRoot("Trendline")]
public class TrendLineConfiguration : ICloneable, IEquatable<TrendLineConfiguration>
{
    public const bool DEFAULT_IS_ENABLED = true;
    public const bool DEFAULT_IS_SELECTED = false;
    public const double DEFAULT_OFFSET = 0d;
    public const double DEFAULT_VALUE_AT_100_PERCENT = 100d;
    public const double DEFAULT_VALUE_AT_0_PERCENT = 0d;
    public const double DEFAULT_LINE_THICKNESS = 1d;
    public const bool DEFAULT_IS_AXIS_VISIBLE = false;

    [XmlIgnore]
    [BsonId]
    public long DatabaseId { get; set; }

    /// <summary>
    /// Stored in LiteDB but skipped in XML, so an XML round trip leaves this at zero.
    /// </summary>
    [XmlIgnore]
    [BsonField("idx")]
    public int ColorIndex { get; set; }

    [XmlAttribute("ID")]
    [BsonField("val_id")]
    public string ValueId { get; set; }

    [XmlAttribute("Source")]
    [BsonField("src_id")]
    public string SourceId { get; set; }

    [XmlElement("Enabled")]
    [DefaultValue(DEFAULT_IS_ENABLED)]
    [BsonField("enabled")]
    public bool IsEnabled { get; set; } = DEFAULT_IS_ENABLED;

    [XmlElement("Selected")]
    [DefaultValue(DEFAULT_IS_SELECTED)]
    [BsonField("selected")]
    public bool IsSelected { get; set; } = DEFAULT_IS_SELECTED;

    [XmlElement("Offset")]
    [DefaultValue(DEFAULT_OFFSET)]
    [BsonField("offset")]
    public double Offset { get; set; } = DEFAULT_OFFSET;

    [XmlElement("Pct0")]
    [DefaultValue(DEFAULT_VALUE_AT_0_PERCENT)]
    [BsonField("val_0")]
    public double ValueAt0 { get; set; } = DEFAULT_VALUE_AT_0_PERCENT;

    [XmlElement("Pct100")]
    [DefaultValue(DEFAULT_VALUE_AT_100_PERCENT)]
    [BsonField("val_100")]
    public double ValueAt100 { get; set; } = DEFAULT_VALUE_AT_100_PERCENT;

    [XmlElement("Thickness")]
    [DefaultValue(DEFAULT_LINE_THICKNESS)]
    [BsonField("thickness")]
    public double LineThickness { get; set; } = DEFAULT_LINE_THICKNESS;

    /// <summary>
    /// Both serializers ignore this, so it is saved and loaded only through LineColorHex; it starts
    /// as opaque black.
    /// </summary>
    [XmlIgnore]
    [BsonIgnore]
    public Color LineColor { get; set; } = Color.FromArgb(255, 0, 0, 0);

    [XmlElement("Color")]
    [BsonField("color")]
    public string LineColorHex
    {
        get => LineColor.ToHexString();
        set => LineColor = ColorConversion.SWMColorFromHtml(value);
    }

    [XmlIgnore]
    [BsonIgnore]
    public string CombinedId => SourceId + ":" + ValueId;

    [XmlElement("AxisVisible")]
    [DefaultValue(DEFAULT_IS_AXIS_VISIBLE)]
    [BsonField("axis")]
    public bool IsAxisVisible { get; set; } = DEFAULT_IS_AXIS_VISIBLE;

    /// <summary>
    /// XmlSerializer needs a parameterless constructor; it leaves every property at its initializer
    /// default.
    /// </summary>
    public TrendLineConfiguration() { }

    public TrendLineConfiguration(string valueId, string sourceId)
    {
        ValueId = valueId;
        SourceId = sourceId;
    }

    /// <summary>
    /// GraphColorUtil is called even when defaultConfig is null, so the color is always set. The
    /// four numeric values come from the config only when it is non-null, and IsEnabled, IsSelected
    /// and IsAxisVisible always keep their defaults.
    /// </summary>
    public TrendLineConfiguration(string valueId, string sourceId, TrendlineConfig defaultConfig, int fallbackColorIndex)
    {
        ValueId = valueId;
        SourceId = sourceId;
        ColorIndex = fallbackColorIndex;
        LineColorHex = GraphColorUtil.GetColorString(defaultConfig, fallbackColorIndex);

        if (defaultConfig != null)
        {
            LineThickness = defaultConfig.LineThickness;
            ValueAt0      = defaultConfig.ValueAt0Percent;
            ValueAt100    = defaultConfig.ValueAt100Percent;
            Offset        = defaultConfig.Offset;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool EqualsIds(TrendLineConfiguration other, bool doSkipSourceIdCheck = false)
    {
        // This instance's ValueId, and SourceId unless the check is skipped, are dereferenced, so
        // they must be set before calling. Comparison is ordinal, so "Temp" and "temp" differ.
        if (other == null) return false;

        if (doSkipSourceIdCheck)
            return ValueId.Equals(other.ValueId, StringComparison.Ordinal);

        return ValueId.Equals(other.ValueId, StringComparison.Ordinal)
            && (SourceId.Equals(other.SourceId, StringComparison.Ordinal));
    }

    public bool EqualsIgnoreSource(TrendLineConfiguration other, bool ignoreColorIndex = true)
    {
        if (other == null) return false;

        // Ids and DatabaseId take no part here. double.Epsilon is the smallest positive double, so
        // each numeric test amounts to exact equality.
        var result = IsEnabled == other.IsEnabled
            && IsSelected      == other.IsSelected
            && LineColor       == other.LineColor
            && IsAxisVisible   == other.IsAxisVisible
            && Math.Abs(LineThickness - other.LineThickness) < double.Epsilon
            && Math.Abs(Offset        - other.Offset)        < double.Epsilon
            && Math.Abs(ValueAt0      - other.ValueAt0)      < double.Epsilon
            && Math.Abs(ValueAt100    - other.ValueAt100)    < double.Epsilon;

        // ColorIndex counts only when the caller passes false, and only once the other settings
        // already match.
        if (result && !ignoreColorIndex)
            result = ColorIndex == other.ColorIndex;

        return result;
    }

    public void Apply(TrendLineConfiguration configuration, bool doSkipSourceIdCheck = false, bool fullApply = false)
    {
        if (configuration == null)
            throw new ArgumentNullException(nameof(configuration));

        // EqualsIds is called on the argument, so the argument's ids are the ones dereferenced.
        // With doSkipSourceIdCheck a line from another source but with the same ValueId is
        // accepted.
        if (!configuration.EqualsIds(this, doSkipSourceIdCheck))
            throw new ArgumentException("IDs do not match for TrendLineConfiguration!");

        // Ids and DatabaseId are never copied, so this instance keeps its identity and database
        // row.
        IsEnabled      = configuration.IsEnabled;
        IsSelected     = configuration.IsSelected;
        LineColor      = configuration.LineColor;
        LineThickness  = configuration.LineThickness;
        Offset         = configuration.Offset;
        IsAxisVisible  = configuration.IsAxisVisible;
        ValueAt0       = configuration.ValueAt0;
        ValueAt100     = configuration.ValueAt100;

        // ColorIndex is copied only on a full apply, so by default the target keeps its own
        // fallback color slot.
        if (fullApply)
            ColorIndex = configuration.ColorIndex;
    }

    public override string ToString()
        => $"{nameof(TrendLineConfiguration)} {{({CombinedId}) IsSelected={IsSelected}}}";

    object ICloneable.Clone() => Clone();

    /// <summary>
    /// DatabaseId and ColorIndex are copied as well, so the clone compares equal to the original
    /// under Equals.
    /// </summary>
    public TrendLineConfiguration Clone() => new TrendLineConfiguration(ValueId, SourceId)
    {
        IsEnabled      = IsEnabled,
        IsSelected     = IsSelected,
        LineColor      = LineColor,
        LineThickness  = LineThickness,
        Offset         = Offset,
        IsAxisVisible  = IsAxisVisible,
        ValueAt0       = ValueAt0,
        ValueAt100     = ValueAt100,
        DatabaseId     = DatabaseId,
        ColorIndex     = ColorIndex
    };

    #region Equals

    public bool Equals(TrendLineConfiguration other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Compares ids and every setting, including ColorIndex, but not DatabaseId. double.Equals
        // treats NaN as equal to NaN.
        return ValueId             == other.ValueId
            && SourceId            == other.SourceId
            && IsEnabled           == other.IsEnabled
            && IsSelected          == other.IsSelected
            && Offset.Equals(other.Offset)
            && LineThickness.Equals(other.LineThickness)
            && LineColor.Equals(other.LineColor)
            && IsAxisVisible       == other.IsAxisVisible
            && ValueAt0.Equals(other.ValueAt0)
            && ValueAt100.Equals(other.ValueAt100)
            && ColorIndex          == other.ColorIndex;
    }

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((TrendLineConfiguration) obj);
    }

    /// <summary>
    /// Only the ids feed the hash, which fits Equals because equal objects share ids. Since the ids
    /// are settable, changing them alters the hash of an instance already stored in a hash set or
    /// dictionary key.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(ValueId);
        hash.Add(SourceId);
        return hash.ToHashCode();
    }

    /// <summary>
    /// The static object.Equals returns true for two nulls and false for one null before calling
    /// the override, so neither side needs a null check.
    /// </summary>
    public static bool operator ==(TrendLineConfiguration left, TrendLineConfiguration right)
        => Equals(left, right);

    public static bool operator !=(TrendLineConfiguration left, TrendLineConfiguration right)
        => !Equals(left, right);

    #endregion
}
