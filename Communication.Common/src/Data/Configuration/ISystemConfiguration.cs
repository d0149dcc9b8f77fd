using Common;

namespace Communication.Common.Data.Configuration;

/// <summary>
/// A system configuration read from or written to a controller or file (IBN, CFG or IBN zip
/// package).
/// </summary>
public interface ISystemConfiguration
{
    ConfigurationType Type { get; }

    /// <summary>
    /// The controller type the configuration was taken from, when known.
    /// </summary>
    BoilerControllerType? SourceControllerType { get; }

    /// <summary>
    /// The parts name the same kind in different ways; these are aliases.
    /// </summary>
    enum ConfigurationType
    {
        Ibn,
        Cfg,
        Ibnz,
        ComponentsOnly,

        IbnConfiguration = Ibn,
        LegacyIbn = Ibn,
        CfgConfiguration = Cfg,
        IbnZipArchive = Ibnz,
        Package = Ibnz
    }
}
