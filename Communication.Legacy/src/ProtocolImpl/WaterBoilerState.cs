namespace Communication.Legacy.ProtocolImpl;

internal struct WaterBoilerStateCall
{
    /// <summary>
    /// Starting with 0; i.e. 0 is the first water boiler
    /// </summary>
    public byte BoilerNr;
}

internal struct SetWaterBoilerStateCall
{
    /// <summary>
    /// Starting with 0; i.e. 0 is the first water boiler
    /// </summary>
    public byte BoilerNr;
    public WaterBoilerState State;
}

internal struct WaterBoilerStateReply
{
    public bool WasChangeAttempted;
    public WaterBoilerState State;

    /// <summary>
    /// The reply carries the boiler number as int, while the calls use byte.
    /// </summary>
    public int BoilerNr;
}

/// <summary>
/// Unknown is 255; a default of 0 reads as Off.
/// </summary>
internal enum WaterBoilerState : byte
{
    Unknown = 255,
    Off = 0,
    Automatic = 1,
    ExtraLoading = 2,
    ExtraHeating = 3,
    HolidayProgram = 4
}
