/*
 * Holds one reply batch of boiler configuration entries plus a NextEntry flag that
 * HasFurtherEntries turns into a continue-or-stop answer. Equality and hashing cover the flag and
 * the Entries array reference, and ToString prints the flag followed by one line per entry.
 */
using System;
using System.Text;

namespace Communication.Legacy.ProtocolImpl;

internal struct BoilerConfigurationEntryBatchReply : IListEntry, IEquatable<BoilerConfigurationEntryBatchReply>
{
    public NextEntry NextEntry;
    public BoilerConfigurationEntry[] Entries;

    #region Implementation of IListEntry

    /// <inheritdoc />
    public bool HasFurtherEntries()
    {
        return NextEntry == NextEntry.Yes;
    }

    #endregion

    public bool Equals(BoilerConfigurationEntryBatchReply other)
    {
        // The static object.Equals compares the arrays by reference, so two batches holding equal
        // entries in separate arrays are not equal, while two null arrays count as equal.
        return NextEntry == other.NextEntry && Equals(Entries, other.Entries);
    }

    public override bool Equals(object obj)
    {
        return obj is BoilerConfigurationEntryBatchReply other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine((int)NextEntry, Entries);
    }

    public static bool operator ==(BoilerConfigurationEntryBatchReply left, BoilerConfigurationEntryBatchReply right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(BoilerConfigurationEntryBatchReply left, BoilerConfigurationEntryBatchReply right)
    {
        return !left.Equals(right);
    }

    #region Overrides of Object

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{nameof(NextEntry)}={NextEntry}");
        if (Entries != null)
        {
            foreach (var entry in Entries)
            {
                sb.AppendLine(entry.ToString());
            }
        }

        return sb.ToString();
    }

    #endregion
}
