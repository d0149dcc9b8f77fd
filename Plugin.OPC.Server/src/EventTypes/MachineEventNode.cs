/*
 * Defines an OPC event node that publishes machine events such as a machine being added or
 * removed, or static nodes being updated. Each constructor calls Initialize, which sets
 * placeholder event fields and adds the Encoded and EventCode property children. ReportEvent fills
 * every event field from a MachineEvent under a lock, raises the event and applies the changes.
 * The event ID is the event code as four big-endian bytes. A compact semicolon-separated string of
 * timestamp, code and machine ID is also published.
 */
using System;
using System.Globalization;
using Logging;
using Plugin.OPC.Server.DataTypes;
using Plugin.OPC.Server.Nodes;
using Opc.UaFx;

namespace Plugin.OPC.Server.EventTypes
{
    internal class MachineEventNode : OpcEventNode
    {
        // Microseconds should not be used as OPC UA .NET does not retain it.
        private const string MACHINE_EVENT_FORMAT_STRING = "{0:dd.MM.yyyy HH:mm:ss.fff};{1:D3};{2}";
        /// <summary>
        /// Serializes reports, because each one writes shared fields of this single node before
        /// raising the event.
        /// </summary>
        private readonly object _reportLock = new();

        public MachineEventNode(OpcName name) : base(name)
        {
            Initialize();
        }

        public MachineEventNode(OpcName name, OpcNodeId id) : base(name, id)
        {
            Initialize();
        }

        public MachineEventNode(IOpcNode parent, OpcName name) : base(parent, name)
        {
            Initialize();
        }

        public MachineEventNode(IOpcNode parent, OpcName name, OpcNodeId id) : base(parent, name, id)
        {
            Initialize();
        }

        public OpcPropertyNode<string> Encoded { get; private set; } = null!;

        public OpcPropertyNode<MachineEventCode> EventCode { get; private set; } = null!;

        /// <summary>
        /// Undefined events are dropped before anything is changed. The receive time is taken
        /// before waiting for the lock, so it reflects arrival rather than when the lock was
        /// acquired.
        /// </summary>
        public void ReportEvent(MachineEvent machineEvent, OpcConnectionNode? sourceNode, OpcContext context)
        {
            if (machineEvent.EventCode == MachineEventCode.Undefined)
            {
                return;
            }

            var receiveTime = DateTime.Now;
            lock (_reportLock)
            {
                Logger.Default().Info($"[{nameof(MachineEventNode)}.{nameof(ReportEvent)}] {machineEvent}");

                // The bytes are reversed on little-endian machines, so the ID is always
                // big-endian: code 5 becomes 00 00 00 05.
                var eventId = BitConverter.GetBytes((int)machineEvent.EventCode);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(eventId);
                }
                EventId = eventId;
                // A null source node leaves the event without a source node ID.
                SourceNodeId = sourceNode?.Id;

                Time = machineEvent.Timestamp;
                ReceiveTime = receiveTime;
                Message = GetMessage(machineEvent);
                Severity = GetSeverity(machineEvent.EventCode);
                Encoded.Value = EncodeToString(machineEvent);
                EventCode.Value = machineEvent.EventCode;

                // The event is raised only after every field and property has been set.
                // ApplyChanges then publishes the new values of the node and its children.
                ReportEvent(context);
                ApplyChanges(context, true);
            }
        }

        private void Initialize()
        {
            // Four zero bytes, matching the width of the IDs that ReportEvent produces.
            EventId = new byte[4];
            Message = "Initial state";
            Severity = (OpcEventSeverity)1;

            // The placeholder encodes an Undefined event with an empty machine ID, so its code
            // part is "000".
            var initialValue = EncodeToString(new MachineEvent("", MachineEventCode.Undefined, DateTime.UtcNow));
            Encoded = new OpcPropertyNode<string>(this, "Encoded", "")
            {
                Description = "This node contains the most important event properties encoded into a single string "
                              + "with the following format: " +
                              "<timestamp>;<event_code>;<machine_id>",
                DataType = OpcDataType.String,
                Value = initialValue
            };
            EventCode = new OpcPropertyNode<MachineEventCode>(this, "EventCode", MachineEventCode.Undefined)
            {
                Description = "This node contains the application (Alribex Visualization) specific event code.",
            };

            AddChild(OpcContext.Empty, Encoded);
            AddChild(OpcContext.Empty, EventCode);
        }

        private static string GetMessage(MachineEvent machineEvent)
        {
            var machineId = machineEvent.MachineId;
            // Named codes get fixed texts; any other code falls back to MachineEvent.ToString, so
            // the machine ID appears twice in the message.
            var eventCode = machineEvent.EventCode switch
            {
                MachineEventCode.MachineAdded => "The machine was added.",
                MachineEventCode.MachineRemoved => "The machine was removed.",
                MachineEventCode.StaticNodesUpdated => "The static nodes were updated.",
                _ => machineEvent.ToString()
            };

            return $"Machine event for '{machineId}': {eventCode}";
        }

        private static OpcEventSeverity GetSeverity(MachineEventCode eventCode)
        {
            // Undefined gives 0 and every other code gives 500. ReportEvent never passes
            // Undefined, so reported events always get 500.
            if (eventCode == MachineEventCode.Undefined)
            {
                return 0;
            }

            return (OpcEventSeverity)500;
        }

        private static string EncodeToString(MachineEvent machineEvent)
        {
            var timestamp = machineEvent.Timestamp;
            var eventCode = (int)machineEvent.EventCode;
            var machineId = machineEvent.MachineId;

            // InvariantCulture keeps the separators and digits the same whatever the server's
            // locale.
            return string.Format(CultureInfo.InvariantCulture, MACHINE_EVENT_FORMAT_STRING, timestamp, eventCode, machineId);
        }
    }
}
