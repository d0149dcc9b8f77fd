using System.Text.Json.Serialization;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Instances;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor;

/// <summary>
///     Descriptor of a <see cref="DateTime" /> value.
/// </summary>
[Serializable]
public class DateTimeValueDescriptor : AbstractValueDescriptor<DateTimeValue>
{
    /// <summary>
    ///     Create an instance of <see cref="DateTimeValueDescriptor" />.
    /// </summary>
    /// <param name="id">The universal id of the value.</param>
    [JsonConstructor]
    public DateTimeValueDescriptor(string id) : base(id)
    {
    }

    /// <summary>
    ///     Create an instance of <see cref="DateTimeValueDescriptor" />.
    /// </summary>
    /// <param name="id">The universal id of the value.</param>
    /// <param name="minValue">The static minimum value.</param>
    /// <param name="maxValue">The static maximum value.</param>
    /// <param name="defaultValue">The default value.</param>
    public DateTimeValueDescriptor(string id, DateTimeValue? minValue, DateTimeValue? maxValue,
        DateTimeValue? defaultValue)
        : base(id, minValue, maxValue, defaultValue)
    {
    }

    /// <summary>
    /// The private constructors are reached only through the named factories, which make it clear
    /// which limit is static and which is referenced.
    /// </summary>
    private DateTimeValueDescriptor(string id, string? minValueId, string? maxValueId,
        DateTimeValue? defaultValue)
        : base(id, minValueId, maxValueId, defaultValue)
    {
    }

    /// <summary>
    /// A static min with a referenced max; the overloads differ only in which parameter is a string
    /// id.
    /// </summary>
    private DateTimeValueDescriptor(string id, DateTimeValue? minValue, string? maxValueId,
        DateTimeValue? defaultValue)
        : base(id, minValue, maxValueId, defaultValue)
    {
    }

    /// <summary>
    /// A referenced min with a static max; passing null for minValueId would make overload
    /// resolution ambiguous.
    /// </summary>
    private DateTimeValueDescriptor(string id, string? minValueId, DateTimeValue? maxValue,
        DateTimeValue? defaultValue)
        : base(id, minValueId, maxValue, defaultValue)
    {
    }

    /// <summary>
    ///     Creates a <see cref="DateTimeValueDescriptor" /> with a referenced lower and upper limit.
    /// </summary>
    /// <param name="id">The value id.</param>
    /// <param name="minValueId">The lower limit id.</param>
    /// <param name="maxValueId">The upper limit id.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns>The created descriptor.</returns>
    public static DateTimeValueDescriptor CreateWithReferencedMinMaxValue(string id, string minValueId,
        string maxValueId,
        DateTimeValue? defaultValue)
    {
        // Both limits are referenced, so ValueAndDescriptor tracks two ids and returns limits only
        // after both have arrived.
        return new DateTimeValueDescriptor(id, minValueId, maxValueId, defaultValue);
    }

    /// <summary>
    ///     Creates a <see cref="DateTimeValueDescriptor" /> with a static lower limit and a referenced upper limit.
    /// </summary>
    /// <param name="id">The value id.</param>
    /// <param name="minValue">The static lower limit.</param>
    /// <param name="maxValueId">The upper limit id.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns>The created descriptor.</returns>
    public static DateTimeValueDescriptor CreateWithReferencedMaxValue(string id, DateTimeValue minValue,
        string maxValueId,
        DateTimeValue? defaultValue)
    {
        // Only the max id is referenced; the static min is reported through HasStaticMinValue
        // instead.
        return new DateTimeValueDescriptor(id, minValue, maxValueId, defaultValue);
    }

    /// <summary>
    ///     Creates a <see cref="DateTimeValueDescriptor" /> with a referenced lower limit and a static upper limit.
    /// </summary>
    /// <param name="id">The value id.</param>
    /// <param name="minValueId">The lower limit id.</param>
    /// <param name="maxValue">The static upper limit.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns>The created descriptor.</returns>
    public static DateTimeValueDescriptor CreateWithReferencedMinValue(string id, string minValueId,
        DateTimeValue maxValue,
        DateTimeValue? defaultValue)
    {
        // Only the min id is referenced here; the max is static.
        return new DateTimeValueDescriptor(id, minValueId, maxValue, defaultValue);
    }

    /// <summary>
    ///     Gets the type of the descriptor.
    /// </summary>
    [JsonIgnore]
    public override DescriptorType DescriptorType => DescriptorType.DateTime;

    /// <inheritdoc />
    public override bool TryGetStaticNumericMinValue(out double minValue)
    {
        // Date limits have no numeric form here, so this always fails even when a static limit is
        // set.
        minValue = double.NaN;
        return false;
    }

    /// <inheritdoc />
    public override bool TryGetStaticNumericMaxValue(out double maxValue)
    {
        // Always NaN and false; read date limits as DateTimeValue through MaxValue instead.
        maxValue = double.NaN;
        return false;
    }
}
