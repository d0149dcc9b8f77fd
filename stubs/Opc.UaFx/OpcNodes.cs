// Stand-in for Opc.UaFx's node classes: an in-memory node tree (parents, children, notifiers) with
// variable values and status codes. Changes are visible at once, so ApplyChanges has nothing to do.
using System.Collections.Generic;

namespace Opc.UaFx
{
    public interface IOpcNodeInfo
    {
        OpcNodeId Id { get; }

        OpcName Name { get; }
    }

    public interface IOpcNode : IOpcNodeInfo
    {
        string? SymbolicName { get; }

        IOpcNode? Parent { get; }

        string? DisplayName { get; set; }

        string? Description { get; set; }

        object? Tag { get; set; }

        OpcAttributeWriteAccess WriteAccess { get; set; }

        OpcAttributeWriteAccess UserWriteAccess { get; set; }

        IEnumerable<IOpcNode> Children();

        IEnumerable<IOpcNode> Children(OpcContext context);

        void AddNotifier(OpcContext context, IOpcNode node);

        void RemoveNotifier(OpcContext context, IOpcNode node);

        void ApplyChanges(OpcContext context, bool all = false);
    }

    /// <summary>
    /// A node of the tree. A node made with a parent is added to that parent's children; its id is the
    /// path of names from the top node, in its name's namespace or else its parent's.
    /// </summary>
    public abstract class OpcNode : IOpcNode
    {
        private readonly List<IOpcNode> _children = new List<IOpcNode>();
        private readonly List<IOpcNode> _notifiers = new List<IOpcNode>();

        protected OpcNode(IOpcNode? parent, OpcName name, OpcNodeId? id = null)
        {
            Name = name;
            int namespaceIndex = name.NamespaceIndex ?? parent?.Id.NamespaceIndex ?? 0;
            string path = parent == null ? name.Value ?? string.Empty : $"{parent.Id.ValueAsString}/{name.Value}";
            Id = id ?? new OpcNodeId(path, namespaceIndex);
            DisplayName = name.Value;
            (parent as OpcNode)?.AddChild(OpcContext.Empty, this);
        }

        public OpcNodeId Id { get; }

        public OpcName Name { get; }

        public string? SymbolicName => Name.Value;

        public IOpcNode? Parent { get; private set; }

        public string? DisplayName { get; set; }

        public string? Description { get; set; }

        public object? Tag { get; set; }

        public OpcAttributeWriteAccess WriteAccess { get; set; }

        public OpcAttributeWriteAccess UserWriteAccess { get; set; }

        public IEnumerable<IOpcNode> Children()
        {
            lock (_children)
            {
                return _children.ToArray();
            }
        }

        public IEnumerable<IOpcNode> Children(OpcContext context) => Children();

        public void AddChild(OpcContext context, IOpcNode node)
        {
            lock (_children)
            {
                if (!_children.Contains(node))
                {
                    _children.Add(node);
                }
            }

            if (node is OpcNode child)
            {
                child.Parent = this;
            }
        }

        public void RemoveChild(OpcContext context, IOpcNode node)
        {
            bool removed;
            lock (_children)
            {
                removed = _children.Remove(node);
            }

            if (removed && node is OpcNode child && child.Parent == this)
            {
                child.Parent = null;
            }
        }

        /// <summary>
        /// The notifier list is only stored and never read in this stub, so adding a notifier has
        /// no further effect, unlike the SDK, where events reported by the added node also reach
        /// clients subscribed to this node.
        /// </summary>
        public void AddNotifier(OpcContext context, IOpcNode node)
        {
            lock (_notifiers)
            {
                if (!_notifiers.Contains(node))
                {
                    _notifiers.Add(node);
                }
            }
        }

        public void RemoveNotifier(OpcContext context, IOpcNode node)
        {
            lock (_notifiers)
            {
                _notifiers.Remove(node);
            }
        }

        public void ApplyChanges(OpcContext context, bool all = false)
        {
        }
    }

    public abstract class OpcInstanceNode : OpcNode
    {
        protected OpcInstanceNode(IOpcNode? parent, OpcName name, OpcNodeId? id = null) : base(parent, name, id)
        {
        }
    }

    public class OpcObjectNode : OpcInstanceNode
    {
        public OpcObjectNode(OpcName name) : base(null, name)
        {
        }

        public OpcObjectNode(OpcName name, OpcNodeId id) : base(null, name, id)
        {
        }

        public OpcObjectNode(IOpcNode parent, OpcName name) : base(parent, name)
        {
        }

        public OpcObjectNode(IOpcNode parent, OpcName name, OpcNodeId id) : base(parent, name, id)
        {
        }
    }

    public class OpcFolderNode : OpcObjectNode
    {
        public OpcFolderNode(OpcName name) : base(name)
        {
        }

        public OpcFolderNode(IOpcNode parent, OpcName name) : base(parent, name)
        {
        }
    }

    /// <summary>
    /// A node holding a value with its data type, source timestamp and status.
    /// </summary>
    public abstract class OpcVariableNode : OpcInstanceNode
    {
        protected OpcVariableNode(IOpcNode? parent, OpcName name, OpcNodeId? id, object? value) : base(parent, name, id)
        {
            Value = value;
        }

        public object? Value { get; set; }

        public OpcDataType DataType { get; set; }

        public DateTime? Timestamp { get; set; }

        public OpcStatus Status { get; } = new OpcStatus();
    }

    /// <summary>
    /// A typed variable; it starts with the type's default value.
    /// </summary>
    public class OpcDataVariableNode<T> : OpcVariableNode
    {
        public OpcDataVariableNode(IOpcNode parent, OpcName name) : base(parent, name, null, default(T))
        {
        }
    }

    public class OpcAnalogItemNode : OpcVariableNode
    {
        public OpcAnalogItemNode(OpcName name) : base(null, name, null, null)
        {
        }

        public OpcAnalogItemNode(OpcName name, object value) : base(null, name, null, value)
        {
        }

        public OpcAnalogItemNode(OpcName name, OpcNodeId id) : base(null, name, id, null)
        {
        }

        public OpcAnalogItemNode(OpcName name, OpcNodeId id, object value) : base(null, name, id, value)
        {
        }

        public OpcAnalogItemNode(IOpcNode parent, OpcName name) : base(parent, name, null, null)
        {
        }

        public OpcAnalogItemNode(IOpcNode parent, OpcName name, object value) : base(parent, name, null, value)
        {
        }

        public OpcAnalogItemNode(IOpcNode parent, OpcName name, OpcNodeId id) : base(parent, name, id, null)
        {
        }

        public OpcAnalogItemNode(IOpcNode parent, OpcName name, OpcNodeId id, object value) : base(parent, name, id, value)
        {
        }

        public OpcValueRange? InstrumentRange { get; set; }

        public OpcEngineeringUnitInfo? EngineeringUnit { get; set; }

        public double ValuePrecision { get; set; }
    }

    /// <summary>
    /// A typed analog item; it starts with the type's default value.
    /// </summary>
    public class OpcAnalogItemNode<T> : OpcAnalogItemNode
    {
        public OpcAnalogItemNode(IOpcNode parent, OpcName name) : base(parent, name, default(T)!)
        {
        }
    }

    /// <summary>
    /// A typed property of its parent node.
    /// </summary>
    public class OpcPropertyNode<T> : OpcVariableNode
    {
        public OpcPropertyNode(IOpcNode parent, OpcName name) : base(parent, name, null, default(T))
        {
        }

        public OpcPropertyNode(IOpcNode parent, OpcName name, T value) : base(parent, name, null, value)
        {
        }

        public new T Value
        {
            get { return base.Value is T value ? value : default!; }
            set { base.Value = value; }
        }
    }

    /// <summary>
    /// Declares the .NET type T (a class or enum marked with OpcDataType, or an event node class) as a type node.
    /// </summary>
    public class OpcDataTypeNode<T> : OpcNode
    {
        public OpcDataTypeNode() : base(null, typeof(T).Name)
        {
        }
    }
}
