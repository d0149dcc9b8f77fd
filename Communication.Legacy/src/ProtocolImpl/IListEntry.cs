/*
 * List-entry replies implement this; HasFurtherEntries tells a reader whether to request another
 * entry.
 */
namespace Communication.Legacy.ProtocolImpl;

internal interface IListEntry
{
    bool HasFurtherEntries();
}
