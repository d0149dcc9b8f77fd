using System;
using System.Text.Json.Serialization;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Instances;
using Communication.Common.Data.Text;

namespace Communication.Common.Values.Descriptor;

/// <summary>
///     Descriptor of a <see cref="bool" /> value.
/// </summary>
[Serializable]
public class BooleanValueDescriptor : AbstractValueDescriptor<bool>
{
    /// <summary>
    ///     Create an instance of <see cref="BooleanValueDescriptor" />.
    /// </summary>
    /// <param name="id">The universal id of the value.</param>
    [JsonConstructor]
    public BooleanValueDescriptor(string id) : base(id)
    {
    }

    /// <summary>
    ///     Create an instance of <see cref="BooleanValueDescriptor" />.
    /// </summary>
    /// <param name="id">The universal id of the value.</param>
    /// <param name="defaultValue">The default value.</param>
    public BooleanValueDescriptor(string id, bool defaultValue)
        : base(id, defaultValue)
    {
    }

    /// <summary>
    ///     Create an instance of <see cref="BooleanValueDescriptor" />.
    /// </summary>
    /// <param name="id">The universal id of the value.</param>
    /// <param name="captionTextId">The caption text id.</param>
    /// <param name="unitTextId">The unit text id.</param>
    public BooleanValueDescriptor(string id, ITextId? captionTextId, ITextId? unitTextId)
        : base(id)
    {
        CaptionTextId = captionTextId;
        UnitTextId = unitTextId;
    }

    /// <summary>
    ///     Gets the type of the descriptor.
    /// </summary>
    [JsonIgnore]
    public override DescriptorType DescriptorType => DescriptorType.Boolean;

    /// <inheritdoc />
    public override bool TryGetStaticNumericMinValue(out double minValue)
    {
        if (HasStaticMinValue && MinValue.TryGet(out var min))
        {
            minValue = Convert.ToDouble(min);
            return true;
        }

        // NaN signals that there is no static limit; callers must check the return value.
        minValue = double.NaN;
        return false;
    }

    /// <inheritdoc />
    public override bool TryGetStaticNumericMaxValue(out double maxValue)
    {
        if (HasStaticMaxValue && MaxValue.TryGet(out var max))
        {
            maxValue = Convert.ToDouble(max);
            return true;
        }

        maxValue = double.NaN;
        return false;
    }
}
