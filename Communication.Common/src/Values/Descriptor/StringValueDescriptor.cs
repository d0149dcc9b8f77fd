/*
 * Describes a free string value constrained only by a minimum and maximum length, with no numeric
 * range.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Communication.Common.Values.Descriptor;

[Serializable]
public class StringValueDescriptor : AbstractValueDescriptor<string>
{
    /// <summary>
    /// WhenWritingDefault drops a 0 from written JSON. When the property is absent on reading, the
    /// initializer value stays.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonInclude]
    public int MinLength { get; private set; } = 0;

    /// <summary>
    /// Keeps 1000 from the initializer when JSON gives no MaxLength or when the id-only constructor
    /// is used.
    /// </summary>
    [DefaultValue(1000)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonInclude]
    public int MaxLength { get; private set; } = 1000;

    [JsonConstructor]
    public StringValueDescriptor(string id) :
        base(id)
    {
    }

    /// <summary>
    /// Throws ArgumentException when minLength exceeds maxLength, for example 5 and 3. Equal limits
    /// such as 4 and 4 pass.
    /// </summary>
    public StringValueDescriptor(string id,
                                 int minLength,
                                 int maxLength) :
        base(id)
    {
        if (minLength > maxLength)
        {
            throw new ArgumentException("Min length cannot be greater than max length!");
        }

        MinLength = minLength;
        MaxLength = maxLength;
    }

    [JsonIgnore]
    public override DescriptorType DescriptorType
    {
        get => DescriptorType.StringValue;
    }

    /// <summary>
    /// Strings have no numeric bound, so both getters always report false with NaN.
    /// </summary>
    public override bool TryGetStaticNumericMinValue(out double minValue)
    {
        minValue = double.NaN;
        return false;
    }

    public override bool TryGetStaticNumericMaxValue(out double maxValue)
    {
        maxValue = double.NaN;
        return false;
    }
}
