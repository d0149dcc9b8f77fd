/*
 * Payloads for setting a digital output by Id, and replies that carry the resulting digital
 * output, digital input or manual-operation value.
 */
namespace Communication.Legacy.ProtocolImpl;

internal struct SetDigitalOutputCall
{
    public ushort Id;
    public DigitalOutputValue Value;
}

internal struct SetDigitalOutputReply
{
    public DigitalOutputValue Value;
}

internal struct SetDigitalInputReply
{
    public DigitalInputValue Value;
}

internal struct SetManualOperationReply
{
    public DigitalManualOperationValue Value;
}
