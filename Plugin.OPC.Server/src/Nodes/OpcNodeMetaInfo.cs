/*
 * Metadata stored in an OPC node's Tag: the descriptor the node was built from, a visibility flag
 * that the node manager checks while browsing, and a force-float flag. The subclasses add the
 * target weekday for schedule child nodes, or a descriptor that static placeholders can replace.
 */
using Communication.Common.Values;

namespace Plugin.OPC.Server.Nodes
{
    internal class OpcNodeMetaInfo
    {
        public IValueDescriptor ValueDescriptor { get; protected set; }

        /// <summary>
        /// Nodes are visible unless a caller clears this flag.
        /// </summary>
        public bool IsVisible { get; set; } = true;

        public bool DoForceFloat { get; protected set; }

        public OpcNodeMetaInfo(IValueDescriptor valueDescriptor)
        {
            ValueDescriptor = valueDescriptor ?? throw new ArgumentNullException(nameof(valueDescriptor));
        }

        // Parameterless constructor for inheritance
        protected OpcNodeMetaInfo()
        {
        }
    }

    internal sealed class OpcNodeMetaInfoTimeSchedule : OpcNodeMetaInfo
    {
        public DayOfWeek TargetDay { get; }

        public OpcNodeMetaInfoTimeSchedule(IValueDescriptor valueDescriptor, DayOfWeek targetDay) : base(valueDescriptor)
        {
            TargetDay = targetDay;
        }
    }

    internal sealed class StaticOpcNodeMetaInfo : OpcNodeMetaInfo
    {
        public StaticOpcNodeMetaInfo()
        {
            IsVisible = true;
            DoForceFloat = true;
        }

        public void UpdateValueDescriptor(IValueDescriptor? valueDescriptor)
        {
            // Accepts null, which Reset passes to clear the mapping, so ValueDescriptor can then
            // be null despite its declared type.
            ValueDescriptor = valueDescriptor!;
        }
    }
}
