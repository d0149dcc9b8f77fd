/*
 * Payloads to read one heating-time entry by Id, and to write that Id's entry as four phases.
 */
namespace Communication.Legacy.ProtocolImpl;

internal struct HeatingTimeListEntryByIdCall
{
    public ushort Id;
}

internal struct SetHeatingTimeCall
{
    public ushort Id;
    public HeatingTimePhase Phase1;
    public HeatingTimePhase Phase2;
    public HeatingTimePhase Phase3;
    public HeatingTimePhase Phase4;
}
