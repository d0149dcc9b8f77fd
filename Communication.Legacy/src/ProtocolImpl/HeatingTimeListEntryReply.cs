/*
 * Describes a heating time list entry, made of an ID and four phases, each with an enabled flag
 * and start and end times counted in total minutes.
 */
using System;

namespace Communication.Legacy.ProtocolImpl
{
    internal struct HeatingTimePhase
    {
        public bool IsEnabled;
        public int StartTotalMinutes;
        public int EndTotalMinutes;

        public override string ToString()
        {
            // Splits total minutes into hours and minutes without zero padding, so a start of 485
            // prints as "8:5".
            int s = StartTotalMinutes / 60;
            int m = StartTotalMinutes % 60;

            int e = EndTotalMinutes / 60;
            int em = EndTotalMinutes % 60;

            return $"{s}:{m} - {e}:{em} {(this.IsEnabled ? "(ENABLED)" : "(disabled)")}";
        }
    }

    internal struct HeatingTimeListEntryReply : IListEntry
    {
        public NextEntry Next;

        public UInt16 Id;

        public HeatingTimePhase Phase1;

        public HeatingTimePhase Phase2;

        public HeatingTimePhase Phase3;

        public HeatingTimePhase Phase4;

        /// <summary>
        /// Only NextEntry.Yes counts as further entries.
        /// </summary>
        public bool HasFurtherEntries() => this.Next == NextEntry.Yes;
    }
}
