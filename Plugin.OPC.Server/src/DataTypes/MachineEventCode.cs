using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
    /// <summary>
    /// Protocol type: what happened to a machine (connection). The number is the event code in a machine
    /// event's EventId and its encoded string ("...;002;..." for MachineRemoved); Undefined is never reported.
    /// </summary>
    [OpcDataType("ns=2;s=MachineEventCode")]
    [OpcDataTypeEncoding("ns=2;s=MachineEventCode.Binary", Type = OpcEncodingType.Binary)]
    public enum MachineEventCode
    {
        Undefined = 0,
        MachineAdded = 1,
        MachineRemoved = 2,
        StaticNodesUpdated = 3
    }
}
