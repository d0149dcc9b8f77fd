/*
 * Describes a value picked from a keyed set of text options and stored as the option's int key.
 * PossibleValues maps each key to its StringSelectionOption, while the base holds the id and the
 * min, max and default keys. Each bound is either a fixed key or the id of another value. The
 * public constructors cover no bounds and fixed bounds, and the three static Create methods reach
 * the protected constructors for referenced bounds. The numeric getters turn a fixed bound key
 * into a double for callers that treat every descriptor as numeric.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Communication.Common.Data.Text;

namespace Communication.Common.Values.Descriptor;

[Serializable]
public class StringSelectionValueDescriptor : AbstractValueDescriptor<int>
{
    /// <summary>
    /// Keys are the int values the selection stores. The dictionary reference is kept as passed,
    /// and no constructor checks that the min, max or default key appears in it.
    /// </summary>
    public IReadOnlyDictionary<int, StringSelectionOption> PossibleValues { get; }

    /// <summary>
    /// Used by System.Text.Json when reading. Only the id goes to the base, so this constructor
    /// supplies no min, max or default key.
    /// </summary>
    [JsonConstructor]
    public StringSelectionValueDescriptor(string id,
                                          IReadOnlyDictionary<int, StringSelectionOption> possibleValues) :
        base(id)
    {
        PossibleValues = possibleValues;
    }

    /// <summary>
    /// All three keys are fixed here, for example min 0, max 3 and default 1 for a four-option map
    /// keyed 0 to 3.
    /// </summary>
    public StringSelectionValueDescriptor(string id,
                                          IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
                                          int minValueId,
                                          int maxValueId,
                                          int defaultValueId) :
        base(id, minValueId, maxValueId, defaultValueId)
    {
        PossibleValues = possibleValues;
    }

    /// <summary>
    /// Both bounds name other values by id while the default key stays fixed. Callers reach it
    /// through CreateWithReferencedMinMaxValue.
    /// </summary>
    protected StringSelectionValueDescriptor(string id,
                                             IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
                                             string referencedMinValueId,
                                             string referencedMaxValueId,
                                             int defaultValueId) :
        base(id, referencedMinValueId, referencedMaxValueId, defaultValueId)
    {
        PossibleValues = possibleValues;
    }

    /// <summary>
    /// Fixed minimum key with a referenced maximum. Reached through CreateWithReferencedMaxValue.
    /// </summary>
    protected StringSelectionValueDescriptor(string id,
                                             IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
                                             int minValueId,
                                             string referencedMaxValueId,
                                             int defaultValueId) :
        base(id, minValueId, referencedMaxValueId, defaultValueId)
    {
        PossibleValues = possibleValues;
    }

    /// <summary>
    /// Referenced minimum with a fixed maximum key. Reached through CreateWithReferencedMinValue.
    /// </summary>
    protected StringSelectionValueDescriptor(string id,
                                             IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
                                             string referencedMinValueId,
                                             int maxValueId,
                                             int defaultValueId) :
        base(id, referencedMinValueId, maxValueId, defaultValueId)
    {
        PossibleValues = possibleValues;
    }


    /// <summary>
    /// Factory for the case where both limits follow other values, since the matching constructor
    /// is protected. optionsTextIds becomes PossibleValues.
    /// </summary>
    public static StringSelectionValueDescriptor CreateWithReferencedMinMaxValue(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> optionsTextIds,
        string referencedMinValueId,
        string referencedMaxValueId,
        int defaultValueId)
    {
        return new StringSelectionValueDescriptor(id, optionsTextIds, referencedMinValueId, referencedMaxValueId,
                                                  defaultValueId);
    }

    public static StringSelectionValueDescriptor CreateWithReferencedMaxValue(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> optionsTextIds,
        int minValueId,
        string referencedMaxValueId,
        int defaultValueId)
    {
        return new StringSelectionValueDescriptor(id, optionsTextIds, minValueId, referencedMaxValueId, defaultValueId);
    }

    public static StringSelectionValueDescriptor CreateWithReferencedMinValue(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> optionsTextIds,
        string referencedMinValueId,
        int maxValueId,
        int defaultValueId)
    {
        return new StringSelectionValueDescriptor(id, optionsTextIds, referencedMinValueId, maxValueId, defaultValueId);
    }

    [JsonIgnore]
    public override DescriptorType DescriptorType
    {
        get => DescriptorType.StringSelection;
    }

    /// <summary>
    /// Gives the fixed minimum key as a double, so a min key of 2 yields 2.0. When the minimum is
    /// referenced or MinValue yields nothing, it returns false with NaN, so callers must check the
    /// result before using the number.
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
    /// Mirrors the minimum: a fixed max key of 7 gives 7.0, otherwise the result is false with NaN.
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
