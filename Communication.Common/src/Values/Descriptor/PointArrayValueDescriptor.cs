using System.Collections.Generic;
using System.Text.Json.Serialization;
using Communication.Common.Data.Text;
using Communication.Common.Values.Concrete;
using Common.Util;

namespace Communication.Common.Values.Descriptor;
/// <summary>
/// Describes a data pairs consisting of (x,y) data.
/// </summary>
public class PointArrayValueDescriptor : AbstractValueDescriptor<PointArrayValue>
{
    /// <inheritdoc />
    public PointArrayValueDescriptor(string id) : base(id)
    {
    }

    /// <inheritdoc />
    public PointArrayValueDescriptor(string id, PointArrayValue defaultValue) : base(id, defaultValue)
    {
    }

    /// <inheritdoc />
    [JsonConstructor]
    public PointArrayValueDescriptor(
        string id,
        string xAxisMinRefId,
        string xAxisMaxRefId,
        string yAxisMinRefId,
        string yMaxRefId) : base(id)
    {
        // Each reference is optional; a null one is also left out of the JSON when writing.
        XAxisMinRefId = xAxisMinRefId;
        XAxisMaxRefId = xAxisMaxRefId;
        YAxisMinRefId = yAxisMinRefId;
        YMaxRefId = yMaxRefId;

        // If at least one of those values is set it gets truthy
        if (xAxisMinRefId != null || xAxisMaxRefId != null || yAxisMinRefId != null || yMaxRefId != null)
        {
            var referencedValueIds = new List<string>(4);

            // Null ids are skipped, so the list holds between one and four ids in the order X min,
            // X max, Y min, Y max.
            referencedValueIds.AddRangeIfNotNull(xAxisMinRefId, xAxisMaxRefId, yAxisMinRefId, yMaxRefId);
            // The capacity of four is trimmed to the number actually added.
            referencedValueIds.TrimExcess();

            ReferencedValueIds = referencedValueIds;
        }
    }

    /// <inheritdoc />
    public override DescriptorType DescriptorType => DescriptorType.PointArray;

    /// <summary>
    /// Describes the visualization type for the point array.
    /// </summary>
    [JsonInclude, JsonPropertyName("VisualizationType")]
    public PointArrayValueType VisualizationType { get; init; }

    /// <summary>
    /// Gets the text id for the label of the X axis.
    /// </summary>
    [JsonInclude, JsonPropertyName("XLabel")]
    public ITextId XAxisLabelTextId { get; init; }

    /// <summary>
    /// Gets the id of the unit of the X axis.
    /// </summary>
    [JsonInclude, JsonPropertyName("XUnitId")]
    public long XAxisUnitId { get; init; }

    /// <summary>
    /// Gets the text id of the unit for the X axis.
    /// </summary>
    [JsonInclude, JsonPropertyName("XUnitText")]
    public ITextId XAxisUnitTextId { get; init; }

    /// <summary>
    /// Gets the text id for the label of the Y axis.
    /// </summary>
    [JsonInclude, JsonPropertyName("YLabel")]
    public ITextId YAxisLabelTextId { get; init; }

    /// <summary>
    /// Gets the id of the unit of the Y axis.
    /// </summary>
    [JsonInclude, JsonPropertyName("YUnitId")]
    public long YAxisUnitId { get; init; }

    /// <summary>
    /// Gets the text id of the unit for the Y axis.
    /// </summary>
    [JsonInclude, JsonPropertyName("YUnitText")]
    public ITextId YAxisUnitTextId { get; init; }

    /// <summary>
    /// Gets the minimum value of the displayed X axis.
    /// </summary>
    [JsonInclude, JsonPropertyName("XMin")]
    public double XAxisMin { get; init; }

    /// <summary>
    /// Gets the maximum value of the displayed X axis.
    /// </summary>
    [JsonInclude, JsonPropertyName("XMax")]
    public double XAxisMax { get; init; }

    /// <summary>
    /// Gets the minimum value of the displayed Y axis.
    /// </summary>
    [JsonInclude, JsonPropertyName("YMin")]
    public double YAxisMin { get; init; }

    /// <summary>
    /// Gets the maximum value of the displayed Y axis.
    /// </summary>
    [JsonInclude, JsonPropertyName("YMax")]
    public double YAxisMax { get; init; }

    /// <summary>
    /// Gets the id of the value referenced as minimum of the X axis.
    /// </summary>
    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("XMinRefId")]
    public string? XAxisMinRefId { get; }

    /// <summary>
    /// Gets the id of the value referenced as maximum of the X axis.
    /// </summary>
    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("XMaxRefId")]
    public string? XAxisMaxRefId { get; }

    /// <summary>
    /// Gets the id of the value referenced as minimum of the Y axis.
    /// </summary>
    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("YMinRefId")]
    public string? YAxisMinRefId { get; }

    /// <summary>
    /// Gets the id of the value referenced as maximum of the Y axis.
    /// </summary>
    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("YMaxRefId")]
    public string? YMaxRefId { get; }

    /// <inheritdoc />
    public override bool TryGetStaticNumericMinValue(out double minValue)
    {
        // A curve has no single numeric limit; axis bounds come from the getters below.
        minValue = double.NaN;
        return false;
    }

    /// <inheritdoc />
    public override bool TryGetStaticNumericMaxValue(out double maxValue)
    {
        maxValue = double.NaN;
        return false;
    }

    /// <summary>
    /// Returns the X axis min value to be used when a specific value of this descriptor is being displayed.
    /// </summary>
    public double GetXAxisMin(PointArrayValue value) => value.XAxisMin ?? XAxisMin;

    /// <summary>
    /// Returns the X axis max value to be used when a specific value of this descriptor is being displayed.
    /// </summary>
    public double GetXAxisMax(PointArrayValue value) => value.XAxisMax ?? XAxisMax;


    /// <summary>
    /// Returns the Y axis min value to be used when a specific value of this descriptor is being displayed.
    /// </summary>
    public double GetYAxisMin(PointArrayValue value) => value.YAxisMin ?? YAxisMin;

    /// <summary>
    /// Returns the Y axis max value to be used when a specific value of this descriptor is being displayed.
    /// </summary>
    public double GetYAxisMax(PointArrayValue value) => value.YAxisMax ?? YAxisMax;
}
