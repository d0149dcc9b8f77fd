namespace Communication.Common.Values;

/// <summary>
/// The direction command of a manually driven output (e.g. a mixing valve). The protocol versions
/// name the directions differently; those names are aliases of the same member.
/// </summary>
public enum ManualValueDirectionMode
{
    Stop = 0,
    Stopped = Stop,
    StopMode = Stop,
    None = Stop,
    Unspecified = Stop,
    Open,
    Opening = Open,
    Up = Open,
    Increment = Open,
    Close,
    Closing = Close,
    Down = Close,
    Decrement = Close,
    Any,
    Nearest = Any,
    TargetPosition,
    Manual,
    UnknownOrNotSupported,
}
