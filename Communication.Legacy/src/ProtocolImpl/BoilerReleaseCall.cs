namespace Communication.Legacy.ProtocolImpl;

internal struct SetBoilerReleaseCall
{
    public BoilerReleaseCode Code;
}

internal struct SetBoilerReleaseReply
{
    public BoilerReleaseCode Code;
}

/// <remarks>
/// Undocumented and undefined stuff previously occurring...
/// EMX_0080602454  SPM-02-01-AN SW07 HW07
/// EMX_0080602455  GBU-04-03-AN SW10 HW07
/// EMX_0080735270 HRK-04-00-SW02
/// EMX_0080343001  <= Params list v3.1 states these exist (with StringParam 'PP29: Code brennerfreigabe' )
/// EMX_0080602454
/// EMX_0080602455
///
/// Old statement:
/// //d 16257 - ?
/// //d 16129 - wird eingetragen, aber alles bleibt grau
/// //d 16128/16256 - führt angeblich sofort zur Freigabe des Brenners
/// 16128|16256/16257|16129:	BrennerFreigabeCode (brennerfreigabecode)
/// At least it is know that 0x0000 is used as a reset and the regular value is mostly 0x0055
/// (which is on/off I guess?...)?
/// </remarks>
internal enum BoilerReleaseCode : ushort
{
    /// <summary>
    /// Uhknown (a default)
    /// </summary>
    Unknown = 65535,

    /// <summary>
    /// Seems to be a reset to the inactive state or something...
    /// </summary>
    ReleaseInactive1 = 0x0000, // = 0

    /// <summary>
    /// Regular inactive value (e.g. initial when this was not a boiler)
    /// </summary>
    ReleaseInactive2 = 0x0055, // = 85

    // ON Variants (LSB) (some)
    ReleaseActiveBoilerReleased = 0x5501,
    ReleaseActiveBoilerNotReleased = 0x5500
}
