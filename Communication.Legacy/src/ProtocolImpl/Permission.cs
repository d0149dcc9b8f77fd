namespace Communication.Legacy.ProtocolImpl;

/// <summary>
/// Levels rise from Customer 0x01 to DeveloperOption2 0x07; 0x08 is not defined. All is 0 and is
/// therefore the default.
/// </summary>
internal enum Permission : byte
{
    /// <summary>Makes for a fix default (in debt of "unknown")…</summary>
    All = 0x00,

    /// <summary>Typical user (while using RBE?)</summary>
    Customer = 0x01,
    CustomerInfo = 0x02,
    Expert = 0x03,
    Service = 0x04,
    ServicePlus = 0x05,
    DeveloperOption1 = 0x06,
    DeveloperOption2 = 0x07,
    /// <summary>Nobody is author (of side effects of...)</summary>
    Nobody = 0x09
}
