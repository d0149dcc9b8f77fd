/*
 * Holds what every value descriptor shares: its id, min and max limits, an optional default, and
 * metadata that clients fill in later. The constructors all chain to the id-only constructor.
 * Those that take referenced limits first chain through the default-value constructor and then set
 * both limits, so a null limit id stays null. Later writes reach the properties through the
 * explicit IValueDescriptorWritable members, which forward to the protected internal setters.
 * Derived types supply the DescriptorType and how a static limit becomes a double.
 */
using System.Text.Json.Serialization;
using Communication.Common.Api.Requests;
using Communication.Common.Data.Text;
using Communication.Common.Values.Descriptor;

namespace Communication.Common.Values;

/// <summary>
/// Base of all value descriptors. Min and max are each either a static value or the id of another
/// value that holds the limit; a null limit means there is none. The properties that the clients
/// fill in after construction are written through <see cref="IValueDescriptorWritable" />.
/// </summary>
[Serializable]
public abstract class AbstractValueDescriptor<T> : IValueDescriptorWritable
{
    /// <summary>
    /// A single shared empty list, returned while no referenced ids were set, so ReferencedValueIds
    /// is never null.
    /// </summary>
    private static readonly IReadOnlyList<string> NO_REFERENCED_VALUE_IDS = Array.Empty<string>();

    protected AbstractValueDescriptor(string id)
    {
        Id = id;
    }

    /// <summary>
    /// SetDefaultValue derives HasDefaultValue from a null check, so for a value type T such as
    /// double even 0 counts as a default.
    /// </summary>
    protected AbstractValueDescriptor(string id, T defaultValue) : this(id)
    {
        SetDefaultValue(defaultValue);
    }

    protected AbstractValueDescriptor(string id, T minValue, T maxValue) : this(id)
    {
        // A null limit means there is none; any other limit is wrapped as a static (left) value,
        // which for a non-nullable T always happens.
        MinValue = minValue is null ? null : new ValueOrReference<T>(minValue);
        MaxValue = maxValue is null ? null : new ValueOrReference<T>(maxValue);
    }

    protected AbstractValueDescriptor(string id, T minValue, T maxValue, T defaultValue) : this(id, minValue, maxValue)
    {
        SetDefaultValue(defaultValue);
    }

    /// <summary>
    /// The default is set first by the chained constructor; each non-null id becomes a reference
    /// (right) limit, e.g. minValueId "a" makes HasReferencedMinValue true.
    /// </summary>
    protected AbstractValueDescriptor(string id, string minValueId, string maxValueId, T defaultValue) : this(id, defaultValue)
    {
        MinValue = minValueId is null ? null : ValueOrReference<T>.Reference(minValueId);
        MaxValue = maxValueId is null ? null : ValueOrReference<T>.Reference(maxValueId);
    }

    /// <summary>
    /// Mixed form: the min limit is static and the max limit names another value.
    /// </summary>
    protected AbstractValueDescriptor(string id, T minValue, string maxValueId, T defaultValue) : this(id, defaultValue)
    {
        MinValue = minValue is null ? null : new ValueOrReference<T>(minValue);
        MaxValue = maxValueId is null ? null : ValueOrReference<T>.Reference(maxValueId);
    }

    /// <summary>
    /// Mixed form: the min limit names another value and the max limit is static.
    /// </summary>
    protected AbstractValueDescriptor(string id, string minValueId, T maxValue, T defaultValue) : this(id, defaultValue)
    {
        MinValue = minValueId is null ? null : ValueOrReference<T>.Reference(minValueId);
        MaxValue = maxValue is null ? null : new ValueOrReference<T>(maxValue);
    }

    public string Id { get; }

    public abstract DescriptorType DescriptorType { get; }

    /// <summary>
    /// JsonInclude lets System.Text.Json write through the non-public setter when deserializing.
    /// </summary>
    [JsonInclude]
    public ValueOrReference<T> MinValue { get; protected internal set; }

    [JsonInclude]
    public ValueOrReference<T> MaxValue { get; protected internal set; }

    /// <summary>
    /// Only SetDefaultValue and the deserializer write this, which keeps it consistent with
    /// HasDefaultValue.
    /// </summary>
    [JsonInclude]
    public T DefaultValue { get; private set; }

    [JsonInclude]
    public bool HasDefaultValue { get; private set; }

    [JsonInclude]
    public ITextId CaptionTextId { get; protected internal set; }

    [JsonInclude]
    public ITextId FullQualifiedCaptionTextId { get; protected internal set; }

    [JsonInclude]
    public ITextId UnitTextId { get; protected internal set; }

    [JsonInclude]
    public long UnitId { get; protected internal set; }

    [JsonInclude]
    public ITextId InfoTextId { get; protected internal set; }

    [JsonInclude]
    public ValueCategory ValueCategory { get; protected internal set; }

    [JsonInclude]
    public Permission ReadPermission { get; protected internal set; }

    [JsonInclude]
    public Permission WritePermission { get; protected internal set; }

    [JsonInclude]
    public bool IsOverridable { get; protected internal set; }

    [JsonInclude]
    public ConfigurationInfo ConfigurationInfo { get; protected internal set; }

    [JsonInclude]
    public TrendlineConfig DefaultTrendlineConfig { get; protected internal set; }

    [JsonInclude]
    public ValueLogLevel LogLevel { get; protected internal set; }

    [JsonInclude]
    public IReadOnlyList<string> ReferencedValueIds
    {
        // Assigning null through the setter does not make the getter return null; the shared empty
        // list stands in.
        get => _referencedValueIds ?? NO_REFERENCED_VALUE_IDS;
        protected set => _referencedValueIds = value;
    }

    private IReadOnlyList<string> _referencedValueIds;

    /// <summary>
    /// The property pattern is false for a null limit, so "no limit" is neither static nor
    /// referenced.
    /// </summary>
    [JsonIgnore]
    public bool HasStaticMinValue => MinValue is { IsLeft: true };

    [JsonIgnore]
    public bool HasStaticMaxValue => MaxValue is { IsLeft: true };

    [JsonIgnore]
    public bool HasReferencedMinValue => MinValue is { IsRight: true };

    [JsonIgnore]
    public bool HasReferencedMaxValue => MaxValue is { IsRight: true };

    public void GetReferencedMinMaxValueIds(out string minValueId, out string maxValueId)
    {
        // Example: min is Reference("a") and max is static 10, which gives minValueId "a" and
        // maxValueId null.
        minValueId = HasReferencedMinValue ? MinValue.RightTypeValue : null;
        maxValueId = HasReferencedMaxValue ? MaxValue.RightTypeValue : null;
    }

    public abstract bool TryGetStaticNumericMinValue(out double minValue);

    public abstract bool TryGetStaticNumericMaxValue(out double maxValue);

    /// <summary>
    /// A copy sharing all referenced objects (texts, limits, default).
    /// </summary>
    public IValueDescriptor ShallowCopy() => (IValueDescriptor)MemberwiseClone();

    /// <summary>
    /// The doubled braces are literal braces, so Id "x" yields the runtime type name followed by
    /// "{x}".
    /// </summary>
    public override string ToString() => $"{GetType().Name} {{{Id}}}";

    private void SetDefaultValue(T defaultValue)
    {
        DefaultValue = defaultValue;
        // For reference types a null default clears the flag, and DefaultValue then stays null.
        HasDefaultValue = defaultValue is not null;
    }

    /// <summary>
    /// These explicit members give write access only through the writable interface, so code
    /// holding a plain IValueDescriptor cannot change the descriptor.
    /// </summary>
    ITextId IValueDescriptorWritable.CaptionTextId { get => CaptionTextId; set => CaptionTextId = value; }
    ITextId IValueDescriptorWritable.FullQualifiedCaptionTextId { get => FullQualifiedCaptionTextId; set => FullQualifiedCaptionTextId = value; }
    ITextId IValueDescriptorWritable.UnitTextId { get => UnitTextId; set => UnitTextId = value; }
    long IValueDescriptorWritable.UnitId { get => UnitId; set => UnitId = value; }
    ITextId IValueDescriptorWritable.InfoTextId { get => InfoTextId; set => InfoTextId = value; }
    ValueCategory IValueDescriptorWritable.ValueCategory { get => ValueCategory; set => ValueCategory = value; }
    Permission IValueDescriptorWritable.ReadPermission { get => ReadPermission; set => ReadPermission = value; }
    Permission IValueDescriptorWritable.WritePermission { get => WritePermission; set => WritePermission = value; }
    bool IValueDescriptorWritable.IsOverridable { get => IsOverridable; set => IsOverridable = value; }
    ConfigurationInfo IValueDescriptorWritable.ConfigurationInfo { get => ConfigurationInfo; set => ConfigurationInfo = value; }
    IReadOnlyList<string> IValueDescriptorWritable.ReferencedValueIds { get => ReferencedValueIds; set => ReferencedValueIds = value; }
    TrendlineConfig IValueDescriptorWritable.DefaultTrendlineConfig { get => DefaultTrendlineConfig; set => DefaultTrendlineConfig = value; }
    /// <summary>
    /// LogLevel has no read-only counterpart on IValueDescriptor, so it is set and read through
    /// this interface or the class.
    /// </summary>
    ValueLogLevel IValueDescriptorWritable.LogLevel { get => LogLevel; set => LogLevel = value; }
}
