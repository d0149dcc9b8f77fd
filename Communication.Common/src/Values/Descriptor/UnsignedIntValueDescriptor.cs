/*
 * Describes an unsigned 64-bit integer value with zero decimals and an optional step width. As in
 * the selection descriptor, min and max can each be fixed or reference another value by id. The
 * private constructors for referenced bounds are reached only through the three static Create
 * methods. The numeric getters convert a fixed bound to double for callers that treat every
 * descriptor as a number.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Communication.Common.Values.Descriptor;

[Serializable]
public class UnsignedIntValueDescriptor : AbstractValueDescriptor<ulong>, INumericValueDescriptor<ulong>
{
    /// <summary>
    /// Fixed at 0 and not serialized, because the value is a whole number.
    /// </summary>
    [JsonIgnore]
    public int Decimals
    {
        get => 0;
    }

    /// <summary>
    /// 0 is the default, and WhenWritingDefault leaves it out of written JSON.
    /// </summary>
    [DefaultValue(0UL)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonInclude]
    public ulong StepWidth { get; internal set; }

    /// <summary>
    /// When reading JSON without bounds, StepWidth comes from this parameter, which defaults to 0.
    /// </summary>
    [JsonConstructor]
    public UnsignedIntValueDescriptor(string id, ulong stepWidth = 0) :
        base(id)
    {
        StepWidth = stepWidth;
    }

    public UnsignedIntValueDescriptor(string id,
                                      ulong minValue,
                                      ulong maxValue,
                                      ulong defaultValue,
                                      ulong stepWidth = 0) :
        base(id, minValue, maxValue, defaultValue)
    {
        StepWidth = stepWidth;
    }

    /// <summary>
    /// The referenced-bound constructors never set StepWidth, so descriptors built by the Create
    /// methods keep 0.
    /// </summary>
    private UnsignedIntValueDescriptor(string id, string? minValueId, string? maxValueId, ulong defaultValue) :
        base(id, minValueId, maxValueId, defaultValue)
    {
    }

    private UnsignedIntValueDescriptor(string id, ulong minValue, string? maxValueId, ulong defaultValue) :
        base(id, minValue, maxValueId, defaultValue)
    {
    }

    private UnsignedIntValueDescriptor(string id, string? minValueId, ulong maxValue, ulong defaultValue) :
        base(id, minValueId, maxValue, defaultValue)
    {
    }


    /// <summary>
    /// Both limits follow other values by id, while the default stays a fixed number.
    /// </summary>
    public static UnsignedIntValueDescriptor CreateWithReferencedMinMaxValue(
        string id,
        string minValueId,
        string maxValueId,
        ulong defaultValue)
    {
        return new UnsignedIntValueDescriptor(id, minValueId, maxValueId, defaultValue);
    }

    public static UnsignedIntValueDescriptor CreateWithReferencedMaxValue(
        string id,
        ulong minValue,
        string maxValueId,
        ulong defaultValue)
    {
        return new UnsignedIntValueDescriptor(id, minValue, maxValueId, defaultValue);
    }

    public static UnsignedIntValueDescriptor CreateWithReferencedMinValue(
        string id,
        string minValueId,
        ulong maxValue,
        ulong defaultValue)
    {
        return new UnsignedIntValueDescriptor(id, minValueId, maxValue, defaultValue);
    }


    [JsonIgnore]
    public override DescriptorType DescriptorType
    {
        get => DescriptorType.UnsignedIntValue;
    }

    /// <summary>
    /// Converts a fixed minimum to double, so 10 gives 10.0. Values above 2^53 round to the nearest
    /// double, so ulong.MaxValue gives 2^64. A referenced or unset minimum returns false with NaN.
    /// </summary>
    public override bool TryGetStaticNumericMinValue(out double minValue)
    {
        if (HasStaticMinValue && MinValue.TryGet(out var minTypedValue))
        {
            minValue = minTypedValue;
            return true;
        }

        minValue = double.NaN;
        return false;
    }

    /// <summary>
    /// Same rule for the maximum: a fixed bound converts to double, otherwise the result is false
    /// with NaN.
    /// </summary>
    public override bool TryGetStaticNumericMaxValue(out double maxValue)
    {
        if (HasStaticMaxValue && MaxValue.TryGet(out var maxTypedValue))
        {
            maxValue = maxTypedValue;
            return true;
        }

        maxValue = double.NaN;
        return false;
    }
}
