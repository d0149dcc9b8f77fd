/*
 * Reuses BooleanValueDescriptor and changes only DescriptorType, which reports ManualOperation. It
 * can be built only from an id.
 */
using System;
using System.Text.Json.Serialization;
using Communication.Common.Data;
using Communication.Common.Data.Text;

namespace Communication.Common.Values.Descriptor;

/// <summary>
/// Describes a value for manual operation.
/// </summary>
[Serializable]
public class ManualOperationValueDescriptor
    : BooleanValueDescriptor
{
    [JsonConstructor]
    public ManualOperationValueDescriptor(string id) : base(id)
    {
    }

    /// <inheritdoc />
    [JsonIgnore]
    public override DescriptorType DescriptorType => DescriptorType.ManualOperation;
}
