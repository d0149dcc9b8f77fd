/*
 * Carries one entry of a unit texts list reply, pairing a byte id with its text. Next only feeds
 * HasFurtherEntries and is left out of serialization, equality and hashing.
 */
using System;
using System.Text.Json.Serialization;

namespace Communication.Legacy.ProtocolImpl;

[Serializable]
internal struct UnitTextsListEntryReply : IListEntry, IEquatable<UnitTextsListEntryReply>
{
    [NonSerialized] // not needed for equals
    [JsonIgnore]
    public NextEntry Next;

    public byte Id;
    public string Text;

    /// <inheritdoc />
    public bool HasFurtherEntries()
    {
        return Next == NextEntry.Yes;
    }

    /// <inheritdoc />
    public bool Equals(UnitTextsListEntryReply other)
    {
        // String == gives an ordinal comparison in which two null texts are equal.
        return Id == other.Id && Text == other.Text;
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        return obj is UnitTextsListEntryReply other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        return HashCode.Combine(Id, Text);
    }
}
