namespace Communication.Legacy.ProtocolImpl;

/// <summary>
/// Flags: one bit per event, e.g. 0x03 is Arrived together with Ack. Unknown is 0, meaning no bit
/// set.
/// </summary>
internal enum ErrorEvent : byte
{
    /// <remarks>
    /// Should be '0' but we don't make it 16 bits,
    /// because otherwise the other flags are not 2^nth
    /// </remarks>
    Unknown = 0,
    Arrived = 1 << 0,
    Ack = 1 << 1,
    Gone = 1 << 2,
    NotUsed1 = 1 << 3,
    NotUsed2 = 1 << 4,
    NotUsed3 = 1 << 5,
    NotUsed4 = 1 << 6,
    NotUsed5 = 1 << 7
}

/// <summary>
/// Describes what can be seen in the name
/// </summary>
/// <remarks>
/// Extracted from old software naming conventions -
/// Not necessarily matching with SPS4000 UK's tech doc
/// </remarks>
public enum SetCounterMode : byte
{
    /// <summary>
    /// Seems to be a default
    /// </summary>
    Undefined = 0x00,

    /// <summary>
    /// This is "internal", i.e. on the SPS 4000 UK
    /// </summary>
    /// <remarks>Delivered in UK SW as default</remarks>
    IgnitionStarts = 0x01,

    CollectorOperatingHours = 0x02,

    FirePreservationCounter = 0x03,

    /// <summary>
    /// Despite being a counter mode, this value clears the error buffer rather than writing a
    /// count.
    /// </summary>
    DeleteErrorBuffer = 0x04,

    /// <summary>
    /// This is "internal", i.e. on the SPS 4000 UK
    /// </summary>
    OperatingHours = 0x05,

    /// <summary>
    /// Normal write
    /// </summary>
    CounterArrayValue = 0x06,

    PelletsLevel = 0x07
}
