/*
 * Defines an OPC data type that pairs an on/off state with a value mode, with a parameterless form
 * and a form that sets both fields.
 */
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
    [OpcDataType("ns=2;s=Digital")]
    [OpcDataTypeEncoding("ns=2;s=Digital.Binary", Type = OpcEncodingType.Binary)]
    public class Digital
    {
        public bool IsTurnedOn { get; set; }

        public ValueMode Mode { get; set; }

        public Digital()
        {
        }

        public Digital(bool isTurnedOn, ValueMode mode)
        {
            IsTurnedOn = isTurnedOn;
            Mode = mode;
        }
    }
}
