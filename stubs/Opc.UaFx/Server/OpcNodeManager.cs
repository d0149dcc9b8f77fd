// Stand-in for Opc.UaFx.Server's OpcNodeManager: the address space of one namespace, kept in memory.
using System.Collections.Generic;

namespace Opc.UaFx.Server
{
    /// <summary>
    /// Holds the nodes added to it (and, once its server starts, the ones CreateNodes makes) and the
    /// events reported in its SystemContext.
    /// </summary>
    public class OpcNodeManager : IDisposable
    {
        private readonly List<IOpcNode> _nodes = new List<IOpcNode>();
        private readonly List<OpcReportedEvent> _reportedEvents = new List<OpcReportedEvent>();

        public OpcNodeManager(string defaultNamespaceUri, params string[] additionalNamespaceUris)
        {
            // Index 0 is the OPC UA namespace and 1 the server's own, so a manager's namespace is 2.
            DefaultNamespace = new OpcNamespace(defaultNamespaceUri, 2);
            SystemContext = new OpcContext(_reportedEvents);
        }

        public OpcNamespace DefaultNamespace { get; }

        public OpcContext SystemContext { get; }

        public IEnumerable<IOpcNode> Nodes
        {
            get
            {
                lock (_nodes)
                {
                    return _nodes.ToArray();
                }
            }
        }

        /// <summary>
        /// Stand-in only: the events reported in SystemContext, oldest first.
        /// </summary>
        public IReadOnlyList<OpcReportedEvent> ReportedEvents
        {
            get
            {
                lock (_reportedEvents)
                {
                    return _reportedEvents.ToArray();
                }
            }
        }

        public void AddNode(IOpcNode node)
        {
            lock (_nodes)
            {
                if (!_nodes.Contains(node))
                {
                    _nodes.Add(node);
                }
            }
        }

        public void RemoveNode(IOpcNode node)
        {
            RemoveNode(SystemContext, node);
        }

        /// <summary>
        /// Takes the node, with its subtree, out of the address space: out of this manager and off its parent.
        /// </summary>
        public void RemoveNode(OpcContext context, IOpcNode node)
        {
            lock (_nodes)
            {
                _nodes.Remove(node);
            }

            (node.Parent as OpcNode)?.RemoveChild(context, node);
        }

        protected virtual IEnumerable<IOpcNode> CreateNodes(OpcNodeReferenceCollection references)
        {
            yield break;
        }

        protected virtual bool IsNodeAccessible(OpcContext context, OpcNodeId viewId, IOpcNodeInfo node)
        {
            return true;
        }

        /// <summary>
        /// Called by the server on start: adds the nodes CreateNodes makes.
        /// </summary>
        internal void Initialize()
        {
            var references = new OpcNodeReferenceCollection();
            foreach (IOpcNode node in CreateNodes(references))
            {
                AddNode(node);
            }
        }

        public void Dispose()
        {
            lock (_nodes)
            {
                _nodes.Clear();
            }
        }
    }

    /// <summary>
    /// References from a manager's nodes to nodes elsewhere (e.g. under the Objects folder).
    /// </summary>
    public sealed class OpcNodeReferenceCollection
    {
        private readonly List<(IOpcNode Node, OpcNodeId TargetId)> _references = new List<(IOpcNode, OpcNodeId)>();

        public void Add(IOpcNode node, OpcNodeId targetId)
        {
            _references.Add((node, targetId));
        }
    }
}
