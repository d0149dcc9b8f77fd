namespace Communication.Common.Values;

/// <summary>
/// Whether an output runs automatically (under firmware control) or was set by hand, or is forced.
/// </summary>
public enum ValueMode
{
    Unknown = 0,
    Undefined = Unknown,
    Automatic,
    Auto = Automatic,
    FirmwareControl = Automatic,
    Manual,
    ManualOverride = Manual,
    ModeForcePattern,
}
