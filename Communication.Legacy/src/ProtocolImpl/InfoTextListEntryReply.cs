/*
 * Carries one id-and-text entry of an info-text list reply; Next only tells HasFurtherEntries
 * whether more entries follow and is left out of serialization, equality and hashing.
 */
using System;
using System.Text.Json.Serialization;

namespace Communication.Legacy.ProtocolImpl;

[Serializable]
internal struct InfoTextListEntryReply : IListEntry, IEquatable<InfoTextListEntryReply>
{
    [NonSerialized] // not needed for equals
    [JsonIgnore]
    public NextEntry Next;

    public ushort Id;
    public string Text;

    /// <inheritdoc />
    public bool HasFurtherEntries()
    {
        return Next == NextEntry.Yes;
    }

    /// <inheritdoc />
    public bool Equals(InfoTextListEntryReply other)
    {
        // String == compares Text ordinally and treats two nulls as equal.
        return Id == other.Id && Text == other.Text;
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        return obj is InfoTextListEntryReply other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        return HashCode.Combine(Id, Text);
    }
}
