/*
 * Describes a digital value whose payload is a (bool Value, ValueMode Mode) tuple, and turns its
 * bounds into numbers by converting only the bool part to a double. A bound is reported only when
 * HasStaticMinValue or HasStaticMaxValue is set and the stored bound can be read. Otherwise the
 * result is NaN with false.
 */
using System;
using System.Text.Json.Serialization;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor;

/// <summary>
/// Describes a value with digital semantics.
/// </summary>
[Serializable]
public class DigitalValueDescriptor : AbstractValueDescriptor<(bool Value, ValueMode Mode)>
{
    [JsonConstructor]
    public DigitalValueDescriptor(string id) : base(id)
    {
    }

    public DigitalValueDescriptor(string id, ITextId captionTextId, ITextId unitTextId)
        : base(id)
    {
        CaptionTextId = captionTextId;
        UnitTextId = unitTextId;
    }

    [JsonIgnore]
    public override DescriptorType DescriptorType => DescriptorType.Digital;

    public override bool TryGetStaticNumericMinValue(out double minValue)
    {
        if (HasStaticMinValue && MinValue.TryGet(out var minValueValue))
        {
            minValue = Convert.ToDouble(minValueValue.Value);
            return true;
        }

        minValue = double.NaN;
        return false;
    }

    public override bool TryGetStaticNumericMaxValue(out double maxValue)
    {
        if (HasStaticMaxValue && MaxValue.TryGet(out var maxValueValue))
        {
            maxValue = Convert.ToDouble(maxValueValue.Value);
            return true;
        }

        maxValue = double.NaN;
        return false;
    }
}
