/*
 * Carries one text entry of a string-parameter texts list reply, keyed by a list id and a value
 * id. Next only feeds HasFurtherEntries and is excluded from serialization, equality and hashing.
 */
using System;
using System.Text.Json.Serialization;

namespace Communication.Legacy.ProtocolImpl;

[Serializable]
internal struct StringParameterTextsListEntryReply : IListEntry, IEquatable<StringParameterTextsListEntryReply>
{
    [NonSerialized] // not needed for equals
    [JsonIgnore]
    public NextEntry Next;

    public ushort ListId;
    public ushort ValueId;
    public string Text;

    /// <inheritdoc />
    public bool HasFurtherEntries()
    {
        return Next == NextEntry.Yes;
    }

    /// <inheritdoc />
    public bool Equals(StringParameterTextsListEntryReply other)
    {
        // The ids are checked first, so mismatching entries return before any string work. Then
        // two null texts are equal, a single null is unequal, and otherwise the text is compared
        // ordinally.
        if (ListId != other.ListId || ValueId != other.ValueId)
        {
            return false;
        }

        if (Text == null && other.Text == null)
        {
            return true;
        }

        return Text != null && other.Text != null && Text.Equals(other.Text, StringComparison.Ordinal);
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        return obj is StringParameterTextsListEntryReply other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        return HashCode.Combine(ListId, ValueId, Text);
    }
}
