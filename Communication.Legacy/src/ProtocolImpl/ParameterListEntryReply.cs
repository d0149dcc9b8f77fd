/*
 * Carries one entry of a parameter list reply: an id, a unit held as a byte or a string, scaling
 * and decimal places, a raw value, minimum, maximum and default values, two limit ids and a
 * string-parameter flag. Both serializers skip Next and RawValue. RawValue still takes part in
 * Equals and GetHashCode, while Next does not.
 */
using System;
using System.Text.Json.Serialization;
using Communication.Common.Data;

namespace Communication.Legacy.ProtocolImpl;

[Serializable]
internal struct ParameterListEntryReply : IListEntry, IEquatable<ParameterListEntryReply>
{
    [NonSerialized] // not needed for equals
    [JsonIgnore]
    public NextEntry Next;

    public ushort Id;

    public Variant<byte, string> Unit;

    public byte DecimalPlaces;
    public short Scale;

    /// <summary>
    /// RawValue is not serialized, so a round-tripped entry holds its default, and it compares
    /// unequal to its source whenever the source's raw value differs from that default.
    /// </summary>
    [NonSerialized]
    [JsonIgnore]
    public ParameterValueRaw RawValue;
    public short MinValue;
    public short MaxValue;
    public short DefaultValue;

    public ushort LimitMinValueId;
    public ushort LimitMaxValueId;

    public bool IsStringParameter;

    /// <inheritdoc />
    public bool HasFurtherEntries()
    {
        return Next == NextEntry.Yes;
    }

    /// <inheritdoc />
    public bool Equals(ParameterListEntryReply other)
    {
        byte unit = default;
        string unitString = string.Empty;
        // Each TryGet flags which alternative Unit holds; when Unit is null, neither call runs and
        // both flags stay false.
        bool gotUnitOp = Unit?.TryGet(out unit) ?? false;
        bool gotUnitStr = Unit?.TryGet(out unitString) ?? false;

        byte otherUnit = default;
        string otherUnitString = string.Empty;
        bool otherGotUnitOp = other.Unit?.TryGet(out otherUnit) ?? false;
        bool otherGotUnitStr = other.Unit?.TryGet(out otherUnitString) ?? false;
        bool unitStringsAreEqual = unitString == null && otherUnitString == null ||
                                   (unitString != null && otherUnitString != null &&
                                    unitString.Equals(otherUnitString, StringComparison.Ordinal));

        return Id == other.Id
               && gotUnitOp == otherGotUnitOp
               && gotUnitStr == otherGotUnitStr
               && unit == otherUnit
               && unitStringsAreEqual
               && DecimalPlaces == other.DecimalPlaces
               && Scale == other.Scale
               && RawValue.Value == other.RawValue.Value
               && RawValue.StringValue == other.RawValue.StringValue
               && MinValue == other.MinValue
               && MaxValue == other.MaxValue
               && DefaultValue == other.DefaultValue
               && LimitMinValueId == other.LimitMinValueId
               && LimitMaxValueId == other.LimitMaxValueId
               && IsStringParameter == other.IsStringParameter;
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        return obj is ParameterListEntryReply other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(Id);
        // Only the alternative that Unit holds is hashed, not the unit value itself.
        hashCode.Add(Unit?.IsOfType(typeof(byte)) ?? false);
        hashCode.Add(Unit?.IsOfType(typeof(string)) ?? false);
        hashCode.Add(DecimalPlaces);
        hashCode.Add(Scale);
        hashCode.Add(RawValue);
        hashCode.Add(MinValue);
        hashCode.Add(MaxValue);
        hashCode.Add(DefaultValue);
        hashCode.Add(LimitMinValueId);
        hashCode.Add(LimitMaxValueId);
        hashCode.Add(RawValue.Value);
        // The null-conditional call turns a null StringValue into a null int?, which HashCode.Add
        // accepts.
        hashCode.Add(RawValue.StringValue?.GetHashCode(StringComparison.InvariantCulture));
        hashCode.Add(IsStringParameter);
        return hashCode.ToHashCode();
    }
}
