/*
 * Bit flags for what happened to an error log entry, with aliases for the names other parts use.
 */
using System;

namespace Communication.Common.Api.Requests.Errors
{
    [Flags]
    public enum ErrorLogEventFlags
    {
        None = 0x00,
        Created = 0x01,
        Acknowledged = 0x02,
        Solved = 0x04,
        Deleted = 0x08,

        // Names the controller protocols and other parts use for the flags above
        Occurred = Created,
        ErrorOccurred = Created,
        Occurrence = Created,
        New = Created,
        Arrived = Created,
        Add = Created,
        Present = Created,
        Gone = Solved,
        ErrorGone = Solved,
        Resolved = Solved,
        Remove = Solved,
        End = Solved,
        /// <summary>
        /// Combines two bits, 0x04 | 0x02 = 0x06, so HasFlag(Solved) and HasFlag(Acknowledged) are
        /// both true for it.
        /// </summary>
        EndConfirmed = Solved | Acknowledged
    }
}
