/*
 * Describes a PointOfTimeValue whose min and max bounds are fixed or referenced by the ids of
 * other values. The referenced-bound mixes use private constructors behind three static factories.
 * It never reports numeric bounds.
 */
using System;
using System.Text.Json.Serialization;
using Communication.Common.Data.Text;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor;

/// <summary>
/// Describes a point of time value consisting of a date and a time value.
/// </summary>
[Serializable]
public class PointOfTimeValueDescriptor : AbstractValueDescriptor<PointOfTimeValue>
{
    /// <summary>
    /// Used for JSON; only the id is set, with no bounds or default.
    /// </summary>
    [JsonConstructor]
    public PointOfTimeValueDescriptor(string id) : base(id)
    {
    }

    /// <summary>
    /// Fixed min, max and default, all of them PointOfTimeValue instances.
    /// </summary>
    public PointOfTimeValueDescriptor(string id, PointOfTimeValue minValue, PointOfTimeValue maxValue, PointOfTimeValue defaultValue)
        : base(id, minValue, maxValue, defaultValue)
    {
    }

    /// <summary>
    /// Private; reached through CreateWithReferencedMinMaxValue.
    /// </summary>
    private PointOfTimeValueDescriptor(string id, string minValueId, string maxValueId, PointOfTimeValue defaultValue) : base(id, minValueId, maxValueId, defaultValue)
    {
    }

    private PointOfTimeValueDescriptor(string id, PointOfTimeValue minValue, string maxValueId, PointOfTimeValue defaultValue) : base(id, minValue, maxValueId, defaultValue)
    {
    }

    private PointOfTimeValueDescriptor(string id, string minValueId, PointOfTimeValue maxValue, PointOfTimeValue defaultValue) : base(id, minValueId, maxValue, defaultValue)
    {
    }

    /// <summary>
    /// Both bounds are ids of other values, while the default is a fixed PointOfTimeValue.
    /// </summary>
    public static PointOfTimeValueDescriptor CreateWithReferencedMinMaxValue(
        string id,
        string minValueId,
        string maxValueId,
        PointOfTimeValue defaultValue)
    {
        return new(id, minValueId, maxValueId, defaultValue);
    }

    public static PointOfTimeValueDescriptor CreateWithReferencedMaxValue(
        string id,
        PointOfTimeValue minValue,
        string maxValueId,
        PointOfTimeValue defaultValue)
    {
        return new(id, minValue, maxValueId, defaultValue);
    }

    public static PointOfTimeValueDescriptor CreateWithReferencedMinValue(
        string id,
        string minValueId,
        PointOfTimeValue maxValue,
        PointOfTimeValue defaultValue)
    {
        return new(id, minValueId, maxValue, defaultValue);
    }

    /// <inheritdoc />
    [JsonIgnore]
    public override DescriptorType DescriptorType => DescriptorType.PointOfTime;

    /// <inheritdoc />
    public override bool TryGetStaticNumericMinValue(out double minValue)
    {
        // Both Try methods always return NaN with false, even for fixed bounds, so numeric range
        // checks get nothing from this descriptor.
        minValue = double.NaN;
        return false;
    }

    /// <inheritdoc />
    public override bool TryGetStaticNumericMaxValue(out double maxValue)
    {
        maxValue = double.NaN;
        return false;
    }
}
