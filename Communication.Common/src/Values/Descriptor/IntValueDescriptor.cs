/*
 * Describes a long value with an optional step width, where min and max are fixed longs or string
 * ids of other values. The three referenced-bound mixes use private constructors behind static
 * factories and leave StepWidth at -1. Static bounds are reported as doubles, or as NaN with false
 * when they are absent or unreadable.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;
using Communication.Common.Data;
using Communication.Common.Data.Text;

namespace Communication.Common.Values.Descriptor;

/// <summary>
/// Describes a value of type <see cref="long"/>.
/// </summary>
[Serializable]
public class IntValueDescriptor : AbstractValueDescriptor<long>, INumericValueDescriptor<long>
{
    /// <summary>
    /// Always 0 and left out of JSON, so serialized data cannot set it.
    /// </summary>
    [JsonIgnore]
    public int Decimals => 0;

    /// <summary>
    /// Gets the stepping width for the value.
    /// </summary>
    [DefaultValue(-1L)]
    [JsonInclude]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long StepWidth { get; internal set; } = -1;

    /// <summary>
    /// Used for JSON; only the id and the step width are given, with no bounds.
    /// </summary>
    [JsonConstructor]
    public IntValueDescriptor(string id, long stepWidth = -1) : base(id)
    {
        StepWidth = stepWidth;
    }

    public IntValueDescriptor(string id,
                              long minValue,
                              long maxValue,
                              long defaultValue,
                              long stepWidth = -1) : base(id, minValue, maxValue, defaultValue)
    {
        StepWidth = stepWidth;
    }

    /// <summary>
    /// Private and reached only through CreateWithReferencedMinMaxValue; StepWidth keeps its
    /// initial -1.
    /// </summary>
    private IntValueDescriptor(string id, string minValueId, string maxValueId, long defaultValue) : base(id,
        minValueId, maxValueId, defaultValue)
    {
    }

    private IntValueDescriptor(string id, long minValue, string maxValueId,
                               long defaultValue) : base(id, minValue, maxValueId, defaultValue)
    {
    }

    private IntValueDescriptor(string id, string minValueId, long maxValue, long defaultValue) : base(id, minValueId, maxValue, defaultValue)
    {
    }

    public static IntValueDescriptor CreateWithReferencedMinMaxValue(
        string id,
        string minValueId,
        string maxValueId,
        long defaultValue)
    {
        return new(id, minValueId, maxValueId, defaultValue);
    }

    public static IntValueDescriptor CreateWithReferencedMaxValue(
        string id,
        long minValue,
        string maxValueId,
        long defaultValue)
    {
        return new(id, minValue, maxValueId, defaultValue);
    }

    public static IntValueDescriptor CreateWithReferencedMinValue(
        string id,
        string minValueId,
        long maxValue,
        long defaultValue)
    {
        return new(id, minValueId, maxValue, defaultValue);
    }

    [JsonIgnore]
    public override DescriptorType DescriptorType => DescriptorType.IntValue;

    public override bool TryGetStaticNumericMinValue(out double minValue)
    {
        if (HasStaticMinValue)
        {
            if (MinValue.TryGet(out var minValueValue))
            {
                // The long widens to double implicitly, and values beyond 2^53 in size may round:
                // for example, long.MaxValue becomes 9223372036854775808.
                minValue = minValueValue;
                return true;
            }
        }

        // Reached when the bound is not static or MinValue holds nothing. Callers must test the
        // return value, because NaN compares false with every number.
        minValue = double.NaN;
        return false;
    }

    public override bool TryGetStaticNumericMaxValue(out double maxValue)
    {
        if (HasStaticMaxValue)
        {
            if (MaxValue.TryGet(out var maxValueValue))
            {
                maxValue = maxValueValue;
                return true;
            }
        }

        maxValue = double.NaN;
        return false;
    }
}
