/*
 * Holds an immutable record of one machine event: the machine ID, the event code and when it
 * happened. MachineEventNode reports it and encodes it into text.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Plugin.OPC.Server.DataTypes
{
    internal readonly struct MachineEvent
    {
        public MachineEvent(string machineId, MachineEventCode eventCode, DateTime timestamp)
        {
            MachineId = machineId;
            EventCode = eventCode;
            Timestamp = timestamp;
        }

        public string MachineId { get; }

        // ReSharper disable once MemberCanBePrivate.Global
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Local")]
        public MachineEventCode EventCode { get; }

        // ReSharper disable once MemberCanBePrivate.Global
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Local")]
        public DateTime Timestamp { get; }

        /// <summary>
        /// The "f" format gives the full date with a short time in the current culture, so the text
        /// differs from one locale to another.
        /// </summary>
        public override string ToString()
        {
            return $"Machine {MachineId}: {EventCode} (occurred at {Timestamp:f})";
        }
    }
}
