/*
 * Payloads to set a digital input or a manual-operation variable by Id, and the analog output
 * reply with its mode and percentage.
 */
namespace Communication.Legacy.ProtocolImpl;

internal struct SetDigitalInputCall
{
    public ushort Id;
    public DigitalInputValue Value;
}

internal struct SetManualOperationCall
{
    public ushort Id;
    public DigitalManualOperationValue Value;
}

internal struct SetAnalogOutputReply
{
    public bool IsAutomaticMode;
    public byte ValuePercentage;
}
