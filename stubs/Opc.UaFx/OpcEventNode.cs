// Stand-in for Opc.UaFx's OpcEventNode: reporting an event keeps a snapshot of it with the owner of the
// context it was reported in (node manager or server), where a subscribed client would have received it.
using System.Collections.Generic;
using System.Linq;

namespace Opc.UaFx
{
    public class OpcEventNode : OpcObjectNode
    {
        public OpcEventNode(OpcName name) : base(name)
        {
        }

        public OpcEventNode(OpcName name, OpcNodeId id) : base(name, id)
        {
        }

        public OpcEventNode(IOpcNode parent, OpcName name) : base(parent, name)
        {
        }

        public OpcEventNode(IOpcNode parent, OpcName name, OpcNodeId id) : base(parent, name, id)
        {
        }

        public byte[]? EventId { get; set; }

        public OpcNodeId? SourceNodeId { get; set; }

        public string? SourceName { get; set; }

        public DateTime Time { get; set; }

        public DateTime ReceiveTime { get; set; }

        public string? Message { get; set; }

        public OpcEventSeverity Severity { get; set; }

        public void ReportEvent(OpcContext context)
        {
            ReportEventFrom(context, null);
        }

        /// <summary>
        /// Reports the event as raised by the given node (the event's own source when null).
        /// </summary>
        public void ReportEventFrom(OpcContext context, IOpcNode? node)
        {
            List<OpcReportedEvent>? events = context?.ReportedEvents;
            if (events == null)
            {
                return;
            }

            var properties = Children().OfType<OpcVariableNode>().ToDictionary(x => x.Name.Value ?? string.Empty, x => x.Value);
            var reported = new OpcReportedEvent(Name.Value, node?.Id ?? SourceNodeId, SourceName, Message, Severity, Time, properties);
            lock (events)
            {
                events.Add(reported);
            }
        }
    }

    /// <summary>
    /// Stand-in only: what an event carried when it was reported (its property nodes' values by name).
    /// </summary>
    public sealed record OpcReportedEvent(string? EventName, OpcNodeId? SourceNodeId, string? SourceName, string? Message,
                                          OpcEventSeverity Severity, DateTime Time, IReadOnlyDictionary<string, object?> Properties);
}
