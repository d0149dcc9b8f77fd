/*
 * Describes one entry of an error list reply, with error number, area flags, status, timestamp,
 * text and a marker saying whether more entries follow.
 */
using System;

namespace Communication.Legacy.ProtocolImpl
{
    internal struct ErrorListEntryReply : IListEntry
    {
        public NextEntry Next;

        //< error #

        public Int16 ErrorNr;

        public AreaTypeFlags AreaTypeFlags;

        public ErrorEvent Status;

        // <> error occurred timestamp
        public DateTime ErrorTimeStamp;

        // <> error text

        public String ErrorText;

        /// <summary>
        /// Because this is a struct, it returns a modified copy and leaves the receiver's timestamp
        /// unchanged; the result must be used.
        /// </summary>
        public ErrorListEntryReply ManipulateTimestamp(DateTime timestamp)
        {
            var ret = this;
            ret.ErrorTimeStamp = timestamp;
            return ret;
        }

        /// <summary>
        /// Only NextEntry.Yes means more entries follow, and any other value ends the list.
        /// </summary>
        public bool HasFurtherEntries() => this.Next == NextEntry.Yes;

        public override string ToString()
        {
            return $"{nameof(ErrorListEntryReply)}: {nameof(this.Next)}={this.Next}, {nameof(this.ErrorNr)}={this.ErrorNr}, {nameof(this.AreaTypeFlags)}={this.AreaTypeFlags}"+
                $"{nameof(this.Status)}={this.Status}"+
                $"{nameof(this.ErrorTimeStamp)}={this.ErrorTimeStamp}"+
                $"{nameof(this.ErrorText)}={this.ErrorText}";
        }
    }
}
