using Communication.Common.Api.Requests;
using Communication.Common.Data.Text;
using Communication.Common.Values.Descriptor;

namespace Communication.Common.Values;

/// <summary>
/// Describes a value of a controller: its id, kind, texts, limits, default and who may read or
/// write it. The matching <see cref="IValue" />s carry the same id.
/// </summary>
public interface IValueDescriptor
{
    string Id { get; }

    DescriptorType DescriptorType { get; }

    ITextId CaptionTextId { get; }

    ITextId FullQualifiedCaptionTextId { get; }

    ITextId UnitTextId { get; }

    long UnitId { get; }

    ITextId InfoTextId { get; }

    ValueCategory ValueCategory { get; }

    Permission ReadPermission { get; }

    Permission WritePermission { get; }

    bool IsOverridable { get; }

    ConfigurationInfo ConfigurationInfo { get; }

    TrendlineConfig DefaultTrendlineConfig { get; }

    /// <summary>
    /// Ids of further values this descriptor needs (never null).
    /// </summary>
    IReadOnlyList<string> ReferencedValueIds { get; }

    bool HasStaticMinValue { get; }

    bool HasStaticMaxValue { get; }

    bool HasReferencedMinValue { get; }

    bool HasReferencedMaxValue { get; }

    bool HasDefaultValue { get; }

    /// <summary>
    /// The ids of the values that hold the min and max limit; null where the limit is static or
    /// missing.
    /// </summary>
    void GetReferencedMinMaxValueIds(out string minValueId, out string maxValueId);

    bool TryGetStaticNumericMinValue(out double minValue);

    bool TryGetStaticNumericMaxValue(out double maxValue);

    IValueDescriptor ShallowCopy();
}
