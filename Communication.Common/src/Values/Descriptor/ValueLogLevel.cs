namespace Communication.Common.Values.Descriptor;

/// <summary>
/// The level at which changes of a value are logged.
/// </summary>
public enum ValueLogLevel
{
    Trace = 0,
    Debug,
    Info,
    Warning,
    Error,
    Critical,
}
