namespace Communication.Legacy.ProtocolImpl;

internal struct SetDefaultValuesCall
{
    public ResetMethod Method;
}

internal struct SetDefaultValuesReply
{
    public ResetMethod Method;
    public bool WasAccepted;
}

/// <summary>
/// ID in the PPs: 1865, 1793; in LMU 514; in I920 536
/// </summary>
internal enum ResetMethod : ushort
{
    /// <summary>
    /// Not available: This is not a thing acc. to the I920…
    /// </summary>
    Unknown = 0x0000,

    /// <summary>
    ///  Available as Enum in LMU I920: MATERIAL_DEFAULT_VALUES_ID
    /// </summary>
    MaterialDefaultValues = 0x0293,

    /// <summary>
    /// Available as Enum in LMU I920: BOILER_DEFAULT_VALUES_ID
    /// </summary>
    BoilerDefaultValues = 0x0312,

    /// <summary>
    /// This is definitely not the same as the old style "Factory Reset"
    /// and not applicable anywhere else acc. to the I920:
    /// "Due to internal memory overflows, read the eeprom values into the ram memory again...
    /// ... Material transfer value (0x02)…"
    /// </summary>
    EepromReset = 0x561,

    /// <summary>
    /// Possibly old...; Available as Enum in LMU I920: FAKTORY_RESET_ID
    /// </summary>
    FactoryReset = 1378
}
