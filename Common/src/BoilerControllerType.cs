namespace Common;

/// <summary>
/// The controller families the program talks to. The parts name them in several spellings; each
/// spelling below is an alias of the controller its callers treat it as (cache-key prefix, protocol,
/// display name, or the position in the parallel LTC3200/SPS4000/LTC5000/DEVSTUB switches).
/// </summary>
public enum BoilerControllerType
{
    Unknown,
    LTC3200,
    SPS4000,
    LTC5000,
    DEVSTUB,

    // "undefined device" in the connection history
    NoDevice = Unknown,

    // Legacy serial protocol, 3200 family ("S/P/H 3200", prefix LTC3200, no SPS config list)
    Ltc3200 = LTC3200,
    SPH = LTC3200,
    Sph3000 = LTC3200,
    Ltc3000 = LTC3200,
    MGK2 = LTC3200,
    Cnc40 = LTC3200,
    SingleBoiler = LTC3200,
    Direct = LTC3200,
    Valberel = LTC3200,
    E = LTC3200,
    MCC = LTC3200,
    Pma33 = LTC3200,
    Smartrix = LTC3200,
    Bc4000 = LTC3200,
    AseaBrownBoveriOs8 = LTC3200,
    Saphir = LTC3200,
    S7_200 = LTC3200,
    LegacyK = LTC3200,
    vitocal = LTC3200,

    // Legacy serial protocol, SPS 4000 family (prefixes SPS4000/SPS4000PP65, C70/C80/PP65 versions,
    // free-text pump controller mode)
    Sps4000 = SPS4000,
    SPS = SPS4000,
    Ltc3400 = SPS4000,
    Dev3 = SPS4000,
    P4 = SPS4000,
    Idgas2 = SPS4000,
    UltratronicController = SPS4000,
    InstallerPcService = SPS4000,
    OLD_HOYER_CONTROLLER = SPS4000,
    ProductionSps = SPS4000,
    Legacy = SPS4000,
    Ems = SPS4000,
    EMS = SPS4000,
    K = SPS4000,
    PMU400 = SPS4000,
    OduV1 = SPS4000,
    Ibo1 = SPS4000,
    SiemensLogoC200 = SPS4000,
    Sigma = SPS4000,
    S7_300_400 = SPS4000,
    LegacyB = SPS4000,
    vitodens = SPS4000,

    // REST controller ("LTC 5000", prefix LTC5000, licence login, .ibnz files)
    Ltc5000 = LTC5000,
    LTC = LTC5000,
    Bmu = LTC5000,
    greenAPiV2 = LTC5000,
    ControlModule = LTC5000,
    SCU_EVO = LTC5000,
    GTC = LTC5000,
    OduV2 = LTC5000,
    Opsc = LTC5000,
    Manufacturer = LTC5000,
    Tagui = LTC5000,
    PhoenixMC12 = LTC5000,
    StreamingDesk = LTC5000,
    Ipo2Controller = LTC5000,
    B3 = LTC5000,
    CompactControl = LTC5000,
    Unified = LTC5000,
    Unity = LTC5000,
    AseaBrownBoveriHf8 = LTC5000,
    Energos = LTC5000,
    Daldero = LTC5000,
    LonWorks = LTC5000,
    v2_8 = LTC5000,

    // Development stub ("Dev Stub", prefix Stub)
    DevStub = DEVSTUB,
    Stub = DEVSTUB,
    Development = DEVSTUB,
    Simulation = DEVSTUB,
    Simulator = DEVSTUB,
    Siemens = DEVSTUB,
}

public static class BoilerControllerTypeExtensions
{
    /// <summary>
    /// The controllers served by the legacy (serial protocol) client of Communication.Legacy; the
    /// others use the REST client.
    /// </summary>
    public static bool IsLegacyType(this BoilerControllerType type)
    {
        return type is BoilerControllerType.LTC3200 or BoilerControllerType.SPS4000;
    }
}
