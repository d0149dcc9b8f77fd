/*
 * Describes a double value with a count of decimal places and a step width, where min and max are
 * either fixed numbers or string ids of other values. Public constructors cover fixed bounds and
 * no bounds, while the three mixes with referenced bounds go through private constructors behind
 * static factories. Every constructor that takes decimals rejects a negative count with
 * ArgumentException, after the base constructor has already run. The Try methods report a bound
 * only when it is static and readable, and otherwise give NaN.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;
using Communication.Common.Data;
using Communication.Common.Data.Text;

namespace Communication.Common.Values.Descriptor;

/// <summary>
/// Describes a value of type <see cref="double"/>
/// </summary>
[Serializable]
public class FloatValueDescriptor : AbstractValueDescriptor<double>, INumericValueDescriptor<double>
{
    /// <summary>
    /// Zero or more wherever it is passed in; the constructor that takes caption and unit text ids
    /// never sets it, so it stays 0 there.
    /// </summary>
    public int Decimals { get; }

    /// <summary>
    /// Starts at -1. The caption/unit constructor and the three private referenced-bound
    /// constructors never assign it, so their descriptors keep -1. The internal setter lets code in
    /// the same assembly change it later.
    /// </summary>
    [DefaultValue(-1d)]
    [JsonInclude]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double StepWidth { get; internal set; } = -1;

    [JsonConstructor]
    public FloatValueDescriptor(string id, int decimals, double stepWidth = -1) : base(id)
    {
        // Example: decimals -1 throws here, while decimals 0 passes.
        if (decimals < 0)
        {
            throw new ArgumentException($"Cannot have a negative number for the amount of decimal places!",
                                        nameof(decimals));
        }

        Decimals = decimals;
        StepWidth = stepWidth;
    }

    public FloatValueDescriptor(string id, int decimals, double minValue, double maxValue, double defaultValue, double stepWidth = -1)
        : base(id, minValue, maxValue, defaultValue)
    {
        if (decimals < 0)
        {
            throw new ArgumentException($"Cannot have a negative number for the amount of decimal places!",
                                        nameof(decimals));
        }

        Decimals = decimals;
        StepWidth = stepWidth;
    }

    /// <summary>
    /// No decimals check runs here, and StepWidth keeps -1.
    /// </summary>
    public FloatValueDescriptor(string id, ITextId captionTextId, ITextId unitTextId) : base(id)
    {
        CaptionTextId = captionTextId;
        UnitTextId = unitTextId;
    }

    private FloatValueDescriptor(string id, int decimals, string minValueId, string maxValueId, double defaultValue)
        : base(id, minValueId, maxValueId, defaultValue)
    {
        if (decimals < 0)
        {
            throw new ArgumentException($"Cannot have a negative number for the amount of decimal places!", nameof(decimals));
        }

        Decimals = decimals;
    }

    private FloatValueDescriptor(string id, int decimals, double minValue, string maxValueId, double defaultValue) :
        base(id, minValue, maxValueId, defaultValue)
    {
        if (decimals < 0)
        {
            throw new ArgumentException($"Cannot have a negative number for the amount of decimal places!", nameof(decimals));
        }

        Decimals = decimals;
    }

    private FloatValueDescriptor(string id, int decimals, string minValueId, double maxValue, double defaultValue) :
        base(id, minValueId, maxValue, defaultValue)
    {
        if (decimals < 0)
        {
            throw new ArgumentException($"Cannot have a negative number for the amount of decimal places!", nameof(decimals));
        }

        Decimals = decimals;
    }

    /// <summary>
    /// Min and max both name other values by id; only the default is a fixed double.
    /// </summary>
    public static FloatValueDescriptor CreateWithReferencedMinMaxValue(
        string id,
        int decimals,
        string minValueId,
        string maxValueId,
        double defaultValue)
    {
        return new(id, decimals, minValueId, maxValueId, defaultValue);
    }

    public static FloatValueDescriptor CreateWithReferencedMaxValue(
        string id,
        int decimals,
        double minValue,
        string maxValueId,
        double defaultValue)
    {
        return new(id, decimals, minValue, maxValueId, defaultValue);
    }

    public static FloatValueDescriptor CreateWithReferencedMinValue(
        string id,
        int decimals,
        string minValueId,
        double maxValue,
        double defaultValue)
    {
        return new(id, decimals, minValueId, maxValue, defaultValue);
    }

    [JsonIgnore]
    public override DescriptorType DescriptorType => DescriptorType.FloatValue;

    public override bool TryGetStaticNumericMinValue(out double minValue)
    {
        if (HasStaticMinValue)
        {
            // TryGet writes straight into the out parameter; if it fails, whatever it left is
            // overwritten with NaN below.
            if (MinValue.TryGet(out minValue))
            {
                return true;
            }
        }

        minValue = double.NaN;
        return false;
    }

    public override bool TryGetStaticNumericMaxValue(out double maxValue)
    {
        if (HasStaticMaxValue)
        {
            if (MaxValue.TryGet(out maxValue))
            {
                return true;
            }
        }

        maxValue = double.NaN;
        return false;
    }
}
