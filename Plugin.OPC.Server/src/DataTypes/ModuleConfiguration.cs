/*
 * Defines an OPC data type that pairs a module number with a port number, with a parameterless
 * form and a form that sets both fields.
 */
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
    [OpcDataType("ns=2;s=ModuleConfiguration")]
    [OpcDataTypeEncoding("ns=2;s=ModuleConfiguration.Binary", Type = OpcEncodingType.Binary)]
    public class ModuleConfiguration
    {
        public int Module { get; set; }

        public int Port { get; set; }

        public ModuleConfiguration()
        {
        }

        public ModuleConfiguration(int module, int port)
        {
            Module = module;
            Port = port;
        }
    }
}
