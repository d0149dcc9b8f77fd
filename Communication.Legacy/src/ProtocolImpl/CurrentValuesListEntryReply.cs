/*
 * Carries one entry of a current-values list reply: scaling, decimal places, a unit held either as
 * a byte or as a string, and an id. Next only signals whether more entries follow; both
 * serializers skip it, and Equals and GetHashCode ignore it.
 */
using System;
using System.Text.Json.Serialization;
using Communication.Common.Data;

namespace Communication.Legacy.ProtocolImpl;

[Serializable]
internal struct CurrentValuesListEntryReply : IListEntry, IEquatable<CurrentValuesListEntryReply>
{
    [NonSerialized] // not needed for equals
    [JsonIgnore]
    public NextEntry Next;
    
    public short Scale;
    public short VisuScale;
    public byte DecimalPlaces;
    public Variant<byte,string> Unit;
    public ushort Id;

    /// <inheritdoc />
    public bool HasFurtherEntries()
    {
        return Next == NextEntry.Yes;
    }
    /// <inheritdoc />
    public bool Equals(CurrentValuesListEntryReply other)
    {
        byte unit = default;
        string unitString = string.Empty;
        // Each TryGet reports which alternative Unit holds; a null Unit skips both calls, leaving
        // both flags false and the locals at their initial values.
        bool gotUnitOp = Unit?.TryGet(out unit) ?? false;
        bool gotUnitStr = Unit?.TryGet(out unitString) ?? false;

        byte otherUnit = default;
        string otherUnitString = string.Empty;
        bool otherGotUnitOp = other.Unit?.TryGet(out otherUnit) ?? false;
        bool otherGotUnitStr = other.Unit?.TryGet(out otherUnitString) ?? false;
        // Two null strings match, a single null does not, and otherwise the text is compared
        // ordinally.
        bool unitStringsAreEqual = unitString == null && otherUnitString == null ||
                                   (unitString != null && otherUnitString != null &&
                                    unitString.Equals(otherUnitString, StringComparison.Ordinal));

        return Scale == other.Scale
               && VisuScale == other.VisuScale
               && DecimalPlaces == other.DecimalPlaces
               && gotUnitOp == otherGotUnitOp
               && gotUnitStr == otherGotUnitStr
               && unit == otherUnit
               && unitStringsAreEqual
               && Id == other.Id;
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        return obj is CurrentValuesListEntryReply other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Only which alternative Unit holds is hashed, not its value, which stays consistent with
        // Equals because equal entries hold the same alternative.
        return HashCode.Combine(Scale, VisuScale, DecimalPlaces, Unit?.IsOfType(typeof(byte)) ?? false, Unit?.IsOfType(typeof(string)) ?? false, Id);
    }
}
