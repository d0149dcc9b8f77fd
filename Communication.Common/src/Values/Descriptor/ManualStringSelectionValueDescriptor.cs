/*
 * Describes an integer value chosen from a table of string options, and reports DescriptorType as
 * StringSelection. Public constructors take the table with no bounds, or with fixed integer min,
 * max and default ids. The referenced-bound constructors are protected, so outside code uses the
 * three static factories while subclasses can call those constructors directly. All arguments go
 * straight to StringSelectionValueDescriptor with no checks here.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Communication.Common.Data;
using Communication.Common.Data.Text;

namespace Communication.Common.Values.Descriptor;

/// <summary>
/// Describes a integer value with a number of possible string options.
/// </summary>
[Serializable]
public class ManualStringSelectionValueDescriptor : StringSelectionValueDescriptor
{
    /// <summary>
    /// Used for JSON; the option table is passed on without bounds or a default.
    /// </summary>
    [JsonConstructor]
    public ManualStringSelectionValueDescriptor(string id, IReadOnlyDictionary<int, StringSelectionOption> possibleValues) : base(id, possibleValues)
    {
    }

    /// <summary>
    /// Min, max and default are integer ids handed to the base along with the table.
    /// </summary>
    public ManualStringSelectionValueDescriptor(string id,
                                                IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
                                                int minValueId,
                                                int maxValueId,
                                                int defaultValueId)
        : base(id, possibleValues, minValueId, maxValueId, defaultValueId)
    {
    }

    /// <inheritdoc cref="AbstractValueDescriptor(String,String,String,int)" />
    protected ManualStringSelectionValueDescriptor(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
        string referencedMinValueId,
        string referencedMaxValueId,
        int defaultValueId)
        : base(id, possibleValues, referencedMinValueId, referencedMaxValueId, defaultValueId)
    {
    }

    /// <inheritdoc cref="AbstractValueDescriptor(String,Int32,String,int)" />
    protected ManualStringSelectionValueDescriptor(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
        int minValueId,
        string referencedMaxValueId,
        int defaultValueId)
        : base(id, possibleValues, minValueId, referencedMaxValueId, defaultValueId)
    {
    }

    /// <inheritdoc cref="AbstractValueDescriptor(String,String,Int32,int)" />
    protected ManualStringSelectionValueDescriptor(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
        string referencedMinValueId,
        int maxValueId,
        int defaultValueId)
        : base(id, possibleValues, referencedMinValueId, maxValueId, defaultValueId)
    {
    }

    /// <summary>
    /// Both bounds name other values by string id, while the default stays an integer id.
    /// </summary>
    public static ManualStringSelectionValueDescriptor CreateWithReferencedMinMaxValue(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> optionsTextIds,
        string referencedMinValueId,
        string referencedMaxValueId,
        int defaultValueId)
    {
        return new(id, optionsTextIds, referencedMinValueId, referencedMaxValueId, defaultValueId);
    }

    /// <summary>
    /// Fixed integer min with a referenced max, for example minValueId 0 and a referencedMaxValueId
    /// naming another value.
    /// </summary>
    public static ManualStringSelectionValueDescriptor CreateWithReferencedMaxValue(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> optionsTextIds,
        int minValueId,
        string referencedMaxValueId,
        int defaultValueId)
    {
        return new(id, optionsTextIds, minValueId, referencedMaxValueId, defaultValueId);
    }

    /// <summary>
    /// Referenced min with a fixed integer max; each factory name says which bound is referenced,
    /// not which one is fixed.
    /// </summary>
    public static ManualStringSelectionValueDescriptor CreateWithReferencedMinValue(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> optionsTextIds,
        string referencedMinValueId,
        int maxValueId,
        int defaultValueId)
    {
        return new(id, optionsTextIds, referencedMinValueId, maxValueId, defaultValueId);
    }

    /// <inheritdoc />
    [JsonIgnore]
    public override DescriptorType DescriptorType => DescriptorType.StringSelection;
}
