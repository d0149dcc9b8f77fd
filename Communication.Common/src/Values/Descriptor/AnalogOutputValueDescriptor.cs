using System.Text.Json.Serialization;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Instances;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor;

/// <summary>
///     Descriptor of an <see cref="AnalogOutputValue" />.
/// </summary>
[Serializable]
public class AnalogOutputValueDescriptor : AbstractValueDescriptor<AnalogOutputValue>,
    INumericValueDescriptor<int>
{
    /// <summary>
    ///     Gets the minimum value of this value descriptor.
    /// </summary>
    public const int MIN_VALUE = 0;

    /// <summary>
    ///     Gets the maximum value of this value descriptor.
    /// </summary>
    public const int MAX_VALUE = 100;

    /// <summary>
    ///     Construct an instance of <see cref="AnalogOutputValueDescriptor" />.
    /// </summary>
    /// <param name="id">The universal id of the value.</param>
    [JsonConstructor]
    public AnalogOutputValueDescriptor(string id)
        : base(id,
            new AnalogOutputValue("fixed", IValue.TIME_STAMP_DEFAULT, MIN_VALUE, ValueMode.Automatic, false),
            new AnalogOutputValue("fixed", IValue.TIME_STAMP_DEFAULT, MAX_VALUE, ValueMode.Manual, false))
    {
    }

    /// <inheritdoc />
    [JsonIgnore]
    public int Decimals => 0;


    /// <inheritdoc />
    [JsonIgnore]
    public int StepWidth => 1;

    /// <summary>
    ///     Gets the type of the descriptor.
    /// </summary>
    [JsonIgnore]
    public override DescriptorType DescriptorType => DescriptorType.AnalogOutput;

    /// <inheritdoc />
    public override bool TryGetStaticNumericMinValue(out double minValue)
    {
        // The static bounds set in the constructor are 0 and 100, so this yields 0.0 unless
        // MinValue was changed.
        if (HasStaticMinValue && MinValue.TryGet(out var min))
        {
            minValue = min.Value;
            return true;
        }

        // NaN marks a missing limit, so a comparison against it is always false rather than
        // clipping.
        minValue = double.NaN;
        return false;
    }

    /// <inheritdoc />
    public override bool TryGetStaticNumericMaxValue(out double maxValue)
    {
        if (HasStaticMaxValue && MaxValue.TryGet(out var max))
        {
            maxValue = max.Value;
            return true;
        }

        maxValue = double.NaN;
        return false;
    }
}
