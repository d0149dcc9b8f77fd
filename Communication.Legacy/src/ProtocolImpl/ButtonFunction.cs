namespace Communication.Legacy.ProtocolImpl;

internal struct TriggerMasterDisplayButtonCall
{
    public ButtonFunctionId Function;
}

internal struct TriggerMasterDisplayButtonReply
{
    public ButtonFunctionId Function;
}

/// <summary>
/// Defines IDs for certain functions for the master display user interface
/// </summary>
internal enum ButtonFunctionId : ushort
{
    Unknown = 0,
    ExtraHeating = 2,
    /// <summary>
    /// 0x0010 = 16 and 0x0400 = 1024 select nominal and partial load respectively.
    /// </summary>
    ChimneySweeperNominalLoad = 0x0010,
    ChimneySweeperPartialLoad = 0x0400,
    ServiceFunction = 0x0020,

    /// <summary>
    /// Revert to Automatic
    /// </summary>
    Automatic = 1 << 8,

    /// <summary>
    /// Switch off
    /// </summary>
    Off = 2 << 8
}
