namespace Communication.Legacy.ProtocolImpl;

internal struct BoilerRemoteControlCall
{
    public BoilerOnOff OnOff;
}

internal struct BoilerRemoteControlReply
{
    public BoilerOnOff SystemState;
}

/// <summary>
/// Userfacing (typical) states of the boiler
/// </summary>
/// <remarks>
/// This is a definition based on the LMU-/I920 Look-Ups.
/// Also possible w.r.t. the ErrorEvent format: BoilerOperationState.BackdraftProtection1 (Zugsicherheitseinrichtung 1 wirkt)
/// </remarks>
internal enum BoilerOnOff : ushort
{
    Unknown = 0,
    Automatic = 1 << 8,
    Off = 2 << 8
}
