/*
 * Builds messages for the SPS 4000 controller on top of AbstractMessageBuilder. It refuses a fixed
 * set of six commands whatever the software version. When Context says the manufacturer data
 * should be sent instead of the boiler id, it replaces the customer/boiler id payload with its own
 * layout.
 */
using System.Collections.Generic;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.State;

namespace Communication.Legacy.ProtocolImpl.MessageBuilder.Sps;

internal class Sps4000MessageBuilder : Common.AbstractMessageBuilder
{

    public Sps4000MessageBuilder(Context context) : base(context)
    {
    }

    /// <summary>
    /// No version check and no exception: exactly the six commands listed return false, and every
    /// other id, including ones added to the enum later, returns true.
    /// </summary>
    public override bool IsCommandSupported(MessageBuilderDefs.CommandId cmd)
    {
        switch (cmd)
        {
            case MessageBuilderDefs.CommandId.SetHeatingTime:
            case MessageBuilderDefs.CommandId.ExternalSubCommandAckError:
            case MessageBuilderDefs.CommandId.SetBoilerConfiguration:
            case MessageBuilderDefs.CommandId.GetErrorsNew:
            case MessageBuilderDefs.CommandId.GetInternalCounter:
            case MessageBuilderDefs.CommandId.ResetToDefaultValues:
                return false;
            default:
                return true;
        }
    }

    public override IReadOnlyList<byte> Build(SetCustomerAndBoilerIdsCall payload)
    {
        // The flag comes from the shared Context. When it is false, the message is built exactly
        // as the base class builds it.
        if (Context.IsSendingManufacturerInsteadBoilerId)
        {
            // The layout is a 0x55 lead byte followed by CustomerNumber and EquipmentNumberSap,
            // each in big-endian order via AppendBytes. The capacity 1 + 2*sizeof(uint) = 9 bytes
            // assumes both fields are 4-byte values.
            var sps40Payload = new List<byte>(1 + 2 * sizeof(uint))
                               .AppendBytes((byte)0x55)
                               .AppendBytes(payload.CustomerNumber)
                               .AppendBytes(payload.EquipmentNumberSap);
            // The payload goes out under the GetCustomerAndBoilerIds command id, and
            // BuildFullMessage wraps it into the complete message.
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetCustomerAndBoilerIds, sps40Payload);
        }
        else
            return base.Build(payload);
    }
}
