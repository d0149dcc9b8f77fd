/*
 * Request and reply payloads for reading or setting the operating mode of one heating circuit,
 * chosen by circuit number.
 */
namespace Communication.Legacy.ProtocolImpl;

internal struct HeatingCircuitStateCall
{
    public byte CircuitNr;
}

internal struct SetHeatingCircuitStateCall
{
    public byte CircuitNr;
    public HeatingCircuitState State;
}

internal struct HeatingCircuitStateReply
{
    public byte CircuitNr;
    public bool ChangeWasAttempted;
    public HeatingCircuitState State;
}

/// <summary>
/// Unknown is 255 rather than 0 because 0 already means Off. A default-initialized field therefore
/// reads as Off, not Unknown.
/// </summary>
internal enum HeatingCircuitState : byte
{
    Unknown = 255,
    Off = 0,
    Automatic = 1,
    ExtraHeating = 2,
    Lowering = 3,
    PermaLowering = 4,
    Party = 5,
    PermaPartyViaFra = 6,
    HolidayProgram = 7,
    WarmUpProgramActive = 8,
    External = 9,
    ChimneySweepActive = 10,
    OffViaFra = 11,
    PermaLoweringViaFra = 12,
    AutoViaThermostat = 13
}
