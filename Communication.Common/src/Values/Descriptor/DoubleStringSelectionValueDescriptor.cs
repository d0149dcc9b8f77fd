/*
 * Extends the string selection descriptor with a second option table keyed by int, kept beside the
 * first table that the base class receives. Every constructor hands the id, the first table and
 * the bound and default arguments to the base. It then stores the second table and throws
 * ArgumentNullException if that table is null. Constructors whose min or max is a referenced value
 * id are private and are reached through three static factories, one for each mix of fixed and
 * referenced bounds.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Communication.Common.Data;
using Communication.Common.Data.Text;

namespace Communication.Common.Values.Descriptor;

/// <summary>
/// Describes a integer value with two possible string options.
/// </summary>
[Serializable]
public class DoubleStringSelectionValueDescriptor : StringSelectionValueDescriptor
{
    /// <summary>
    /// Set once by a constructor and never null afterwards; the base never receives this table, so
    /// nothing passed to it refers to these options.
    /// </summary>
    public IReadOnlyDictionary<int, StringSelectionOption> SecondPossibleValues { get; }

    /// <summary>
    /// Used for JSON; the base gets no min, max or default arguments here.
    /// </summary>
    [JsonConstructor]
    public DoubleStringSelectionValueDescriptor(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> possibleValues,
        IReadOnlyDictionary<int, StringSelectionOption> secondPossibleValues)
        : base(id, possibleValues)
    {
        // This check runs only after the base constructor has finished, so a null second table
        // fails after the first table was already passed on.
        SecondPossibleValues = secondPossibleValues ?? throw new ArgumentNullException(nameof(secondPossibleValues));
    }

    /// <summary>
    /// Min, max and default are passed as integer ids to the base, together with the first table
    /// only.
    /// </summary>
    public DoubleStringSelectionValueDescriptor(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> firstPossibleValues,
        IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds,
        int minValueId,
        int maxValueId,
        int defaultValueId)
        : base(id, firstPossibleValues, minValueId, maxValueId, defaultValueId)
    {
        SecondPossibleValues = secondOptionsTextIds ?? throw new ArgumentNullException(nameof(secondOptionsTextIds));
    }

    /// <summary>
    /// Both bounds are string ids of other values; this constructor is reached through
    /// CreateWithReferencedMinMaxValue.
    /// </summary>
    private DoubleStringSelectionValueDescriptor(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> firstPossibleValues,
        IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds,
        string referencedMinValueId,
        string referencedMaxValueId,
        int defaultValueId)
        : base(id, firstPossibleValues, referencedMinValueId, referencedMaxValueId, defaultValueId)
    {
        SecondPossibleValues = secondOptionsTextIds ?? throw new ArgumentNullException(nameof(secondOptionsTextIds));
    }

    /// <summary>
    /// Fixed integer min with a referenced max; reached through CreateWithReferencedMaxValue.
    /// </summary>
    private DoubleStringSelectionValueDescriptor(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> firstPossibleValues,
        IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds,
        int minValueId,
        string referencedMaxValueId,
        int defaultValueId)
        : base(id, firstPossibleValues, minValueId, referencedMaxValueId, defaultValueId)
    {
        SecondPossibleValues = secondOptionsTextIds ?? throw new ArgumentNullException(nameof(secondOptionsTextIds));
    }

    /// <summary>
    /// Referenced min with a fixed integer max; reached through CreateWithReferencedMinValue.
    /// </summary>
    private DoubleStringSelectionValueDescriptor(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> firstPossibleValues,
        IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds,
        string referencedMinValueId,
        int maxValueId,
        int defaultValueId)
        : base(id, firstPossibleValues, referencedMinValueId, maxValueId, defaultValueId)
    {
        SecondPossibleValues = secondOptionsTextIds ?? throw new ArgumentNullException(nameof(secondOptionsTextIds));
    }

    public static DoubleStringSelectionValueDescriptor CreateWithReferencedMinMaxValue(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> firstOptionsTextIds,
        IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds,
        string referencedMinValueId,
        string referencedMaxValueId,
        int defaultValueId)
    {
        return new DoubleStringSelectionValueDescriptor(id, firstOptionsTextIds, secondOptionsTextIds, referencedMinValueId, referencedMaxValueId, defaultValueId);
    }

    /// <summary>
    /// The factory name says which bound is referenced: here min stays an integer id and only max
    /// is a string value id, for example minValueId 0 with a referencedMaxValueId naming another
    /// value.
    /// </summary>
    public static DoubleStringSelectionValueDescriptor CreateWithReferencedMaxValue(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> firstOptionsTextIds,
        IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds,
        int minValueId,
        string referencedMaxValueId,
        int defaultValueId)
    {
        return new DoubleStringSelectionValueDescriptor(id, firstOptionsTextIds, secondOptionsTextIds, minValueId, referencedMaxValueId, defaultValueId);
    }

    public static DoubleStringSelectionValueDescriptor CreateWithReferencedMinValue(
        string id,
        IReadOnlyDictionary<int, StringSelectionOption> firstOptionsTextIds,
        IReadOnlyDictionary<int, StringSelectionOption> secondOptionsTextIds,
        string referencedMinValueId,
        int maxValueId,
        int defaultValueId)
    {
        return new DoubleStringSelectionValueDescriptor(id, firstOptionsTextIds, secondOptionsTextIds, referencedMinValueId, maxValueId, defaultValueId);
    }
}
