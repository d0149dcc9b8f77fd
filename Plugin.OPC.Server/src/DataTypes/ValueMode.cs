using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
    /// <summary>
    /// Protocol type: whether a digital output runs automatically or is switched by hand. Numeric values
    /// are part of the wire encoding.
    /// </summary>
    [OpcDataType("ns=2;s=ValueMode")]
    [OpcDataTypeEncoding("ns=2;s=ValueMode.Binary", Type = OpcEncodingType.Binary)]
    public enum ValueMode
    {
        Unknown = 0,
        Automatic = 1,
        Manual = 2
    }
}
