using Opc.UaFx;

namespace Plugin.OPC.Server.Manager
{
    /// <summary>
    /// What a connection node needs of the plug-in's node manager: taking its own nodes out of the
    /// address space.
    /// </summary>
    internal interface IPluginNodeManager
    {
        void RemoveOpcNode(IOpcNode node);
    }
}
