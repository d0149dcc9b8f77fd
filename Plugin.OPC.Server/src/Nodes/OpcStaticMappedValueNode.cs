/*
 * Analog placeholder node with a fixed position that can be bound at runtime to another variable
 * node. ApplyAssignment copies display name, description, unit and precision from the matched
 * node, takes the instrument range from a configuration entry, records the assigned value id and
 * sets status Good. Reset returns the node to an unbound BadWaitingForInitialData state. Both
 * methods update the StaticOpcNodeMetaInfo held in Tag, so the node must carry that tag type, as
 * CreateStaticNodes sets it.
 */
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Logging;
using Opc.UaFx;
using Plugin.OPC.Server.Configuration;
using Plugin.OPC.Server.Util;

namespace Plugin.OPC.Server.Nodes
{
    /// <summary>
    ///     Represents an OPC value node that can mapped to an actual PLC control in the WebVisu.
    /// </summary>
    internal class OpcStaticMappedValueNode : OpcAnalogItemNode
    {
        /// <summary>
        /// Every constructor only forwards to the base and records Position; the factory passes the
        /// 1-based index here.
        /// </summary>
        public OpcStaticMappedValueNode(OpcName name, int position) : base(name)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(OpcName name, object value, int position) : base(name, value)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(OpcName name, OpcNodeId id, int position) : base(name, id)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(OpcName name, OpcNodeId id, object value, int position) : base(name, id, value)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(IOpcNode parent, OpcName name, int position) : base(parent, name)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(IOpcNode parent, OpcName name, object value, int position) : base(parent,
            name, value)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(IOpcNode parent, OpcName name, OpcNodeId id, int position) : base(parent, name,
            id)
        {
            Position = position;
        }

        public OpcStaticMappedValueNode(IOpcNode parent, OpcName name, OpcNodeId id, object value, int position) :
            base(parent, name, id, value)
        {
            Position = position;
        }

        /// <summary>
        /// Position is fixed at construction. ValueId and HasAssignedValue change only through
        /// ApplyAssignment and Reset.
        /// </summary>
        public int Position { get; }
        public string? ValueId { get; private set; }

        /// <summary>
        ///     Check if this value node is assigned to an actual controller value node.
        /// </summary>
        public bool HasAssignedValue { get; private set; }

        #region OPC Properties Modification

        /// <summary>
        /// Clears the binding and every copied property, and the display name falls back to the
        /// node's own Name. The Tag cast at the end throws if the tag is not a
        /// StaticOpcNodeMetaInfo.
        /// </summary>
        public void Reset()
        {
            HasAssignedValue = false;
            ValueId = null;
            Status.Update(OpcStatusCode.BadWaitingForInitialData);
            Value = null;
            InstrumentRange = null;
            DisplayName = Name.Value;
            Description = string.Empty;
            EngineeringUnit = null;
            ValuePrecision = 0;
            DataType = OpcDataType.Empty;

            ((StaticOpcNodeMetaInfo)Tag).UpdateValueDescriptor(null);
        }

        public void ApplyAssignment(StaticNodeConfigurationEntry configEntry, OpcVariableNode matchingNode)
        {
            // A null matching node is logged and the node is reset instead of an exception being
            // thrown.
            if (matchingNode == null)
            {
                Logger.Default()
                    .Error($"[{nameof(OpcStaticMappedValueNode)}.{nameof(ApplyAssignment)}] Argument was null. Resetting node.");
                Reset();
                return;
            }

            var descriptor = (matchingNode.Tag as OpcNodeMetaInfo)?.ValueDescriptor;
            // A missing descriptor is only logged; the assignment continues and stores null as the
            // descriptor.
            if (descriptor == null)
            {
                Logger.Default()
                    .Error(
                        $"[{nameof(OpcStaticMappedValueNode)}.{nameof(ApplyAssignment)}] Value descriptor was null!");
            }

            ((StaticOpcNodeMetaInfo)Tag).UpdateValueDescriptor(descriptor);

            DisplayName = matchingNode.DisplayName;
            Description = matchingNode.Description;
            // The data type is set to Float whatever the source node's type is, in line with
            // DoForceFloat being set on StaticOpcNodeMetaInfo.
            DataType = OpcDataType.Float;

            // Only analog source nodes supply unit and precision; for other nodes both are cleared
            // so no values remain from an earlier assignment.
            if (matchingNode is OpcAnalogItemNode analogValueItemNode)
            {
                EngineeringUnit = analogValueItemNode.EngineeringUnit;
                ValuePrecision = analogValueItemNode.ValuePrecision;
            }
            else
            {
                EngineeringUnit = null;
                ValuePrecision = 0;
            }

            // An inverted range is logged and the range is cleared, while equal bounds are
            // accepted. For example, min 10 and max 5 give no instrument range.
            if (configEntry.InstrumentRangeMin > configEntry.InstrumentRangeMax)
            {
                Logger.Default()
                    .Error(
                        $"[{nameof(OpcStaticMappedValueNode)}.{nameof(ApplyAssignment)}] Instrument range min was bigger than max.\n{configEntry}");
                InstrumentRange = null;
            }
            else
            {
                InstrumentRange = new OpcValueRange(configEntry.InstrumentRangeMax, configEntry.InstrumentRangeMin);
            }

            ValueId = configEntry.AssignedValueId;
            HasAssignedValue = true;
            // The status switches to Good only after all properties and the value id have been
            // set.
            Status.Update(OpcStatusCode.Good);
        }

        #endregion

        public override string ToString()
            => $"{{ {nameof(HasAssignedValue)}={HasAssignedValue}; {nameof(DisplayName)}={DisplayName}}}";
    }
}
