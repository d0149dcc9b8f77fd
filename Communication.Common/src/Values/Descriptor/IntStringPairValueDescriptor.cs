/*
 * Describes an IntStringPairValue, with public constructors for every mix of fixed and referenced
 * min and max bounds, with or without a default. Only the IntegerValue part of a stored bound is
 * reported as a numeric bound; the string part never affects it.
 */
using System;
using System.Text.Json.Serialization;
using Communication.Common.Data.Text;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor;

/// <summary>
/// Describes a value consisting of an integer value with a special selection.
/// </summary>
[Serializable]
public sealed class IntStringPairValueDescriptor : AbstractValueDescriptor<IntStringPairValue>
{
    /// <inheritdoc />
    [JsonConstructor]
    public IntStringPairValueDescriptor(string id) : base(id)
    {
    }

    /// <inheritdoc />
    public IntStringPairValueDescriptor(string id, ITextId captionTextId, ITextId unitTextId)
        : base(id)
    {
        // Sets only the caption and unit text ids; the base gets no bounds or default.
        CaptionTextId = captionTextId;
        UnitTextId = unitTextId;
    }

    /// <inheritdoc />
    public IntStringPairValueDescriptor(string id, IntStringPairValue defaultValue)
        : base(id, defaultValue)
    {
    }

    /// <inheritdoc />
    public IntStringPairValueDescriptor(string id, IntStringPairValue minValue, IntStringPairValue maxValue)
        : base(id, minValue, maxValue)
    {
    }

    /// <inheritdoc />
    public IntStringPairValueDescriptor(string id, IntStringPairValue minValue, IntStringPairValue maxValue, IntStringPairValue defaultValue)
        : base(id, minValue, maxValue, defaultValue)
    {
    }

    /// <summary>
    /// The referenced-bound constructors are public here, and this class has no static factories.
    /// </summary>
    public IntStringPairValueDescriptor(string id, string minValueId, string maxValueId, IntStringPairValue defaultValue)
        : base(id, minValueId, maxValueId, defaultValue)
    {
    }

    public IntStringPairValueDescriptor(string id, IntStringPairValue minValue, string maxValueId, IntStringPairValue defaultValue)
        : base(id, minValue, maxValueId, defaultValue)
    {
    }

    public IntStringPairValueDescriptor(string id, string minValueId, IntStringPairValue maxValue, IntStringPairValue defaultValue)
        : base(id, minValueId, maxValue, defaultValue)
    {
    }

    /// <inheritdoc />
    [JsonIgnore]
    public override DescriptorType DescriptorType => DescriptorType.IntStringPair;

    /// <inheritdoc />
    public override bool TryGetStaticNumericMinValue(out double minValue)
    {
        // Both conditions must hold: HasStaticMinValue is set and MinValue can be read. Otherwise
        // the result is NaN with false.
        if (HasStaticMinValue && MinValue.TryGet(out var minValueValue))
        {
            // The int widens to double implicitly, so a min whose IntegerValue is 5 reports 5.0
            // whatever its string.
            minValue = minValueValue.IntegerValue;
            return true;
        }

        minValue = double.NaN;
        return false;
    }

    /// <inheritdoc />
    public override bool TryGetStaticNumericMaxValue(out double maxValue)
    {
        // Same rule as the minimum, applied to MaxValue.
        if (HasStaticMaxValue && MaxValue.TryGet(out var maxValueValue))
        {
            maxValue = maxValueValue.IntegerValue;
            return true;
        }

        maxValue = double.NaN;
        return false;
    }
}
