/*
 * Serves an Opc.UaFx address space that holds the plugin's custom data type nodes and one root
 * folder under the standard Objects folder. Callers attach and detach connection nodes at runtime,
 * and the root folder is re-applied after each such change. When clients browse, a node is visible
 * according to the OpcNodeMetaInfo stored in its Tag.
 */
using Common.Util;
using Opc.UaFx;
using Opc.UaFx.Server;
using Plugin.OPC.Server.Nodes;

namespace Plugin.OPC.Server.Manager
{
    internal class NodeManager : OpcNodeManager, IPluginNodeManager
    {
        private readonly OpcFolderNode _rootNode;

        /// <summary>
        /// The namespace is built from the lowercased root name, so two root names that differ only
        /// in case produce the same namespace string.
        /// </summary>
        public NodeManager(string rootName) : base($"http://opc.visu/{rootName.ToLower()}", Array.Empty<string>())
        {
            _rootNode = new OpcFolderNode(DefaultNamespace.GetName(rootName));
        }

        public OpcFolderNode GetRootNode()
        {
            return _rootNode;
        }

        public void AddConnectionNode(OpcConnectionNode connectionNode)
        {
            // A null node is ignored rather than rejected.
            if (connectionNode == null) return;

            AddNode(connectionNode);
            // Changes are applied on the root folder after each addition or removal so the server
            // context picks up the new structure.
            _rootNode.ApplyChanges(SystemContext, true);
        }

        public void RemoveConnectionNode(OpcConnectionNode? connectionNode)
        {
            if (connectionNode == null) return;

            // The node's children are deleted before the node itself is removed from the manager.
            connectionNode.DeleteChildrenNodes(true);
            RemoveNode(connectionNode);
            _rootNode.ApplyChanges(SystemContext, true);
        }

        public void RemoveOpcNode(IOpcNode node)
        {
            if (node == null) return;

            RemoveNode(SystemContext, node);
        }

        public IEnumerable<OpcConnectionNode> GetConnectionNodes()
        {
            // Nodes that are not OpcConnectionNode cast to null and are dropped by SkipNull.
            return Nodes.Select(x => x as OpcConnectionNode).SkipNull();
        }

        protected override IEnumerable<IOpcNode> CreateNodes(OpcNodeReferenceCollection references)
        {
            foreach (var node in OpcNodeFactory.GetCustomDataTypeNodes())
            {
                yield return node;
            }

            // The data type nodes are yielded first; this reference then hangs the root folder
            // under the server's Objects folder.
            references.Add(_rootNode, OpcObjectTypes.ObjectsFolder);
            yield return _rootNode;
        }

        protected override bool IsNodeAccessible(OpcContext context, OpcNodeId viewId, IOpcNodeInfo node)
        {
            // A node tagged with OpcNodeMetaInfo is accessible only when its IsVisible flag is
            // set; any other node falls back to the default check.
            if (node is IOpcNode opcNode)
            {
                if (opcNode.Tag is OpcNodeMetaInfo metaInfo)
                {
                    return metaInfo.IsVisible;
                }
            }

            return base.IsNodeAccessible(context, viewId, node);
        }
    }
}
