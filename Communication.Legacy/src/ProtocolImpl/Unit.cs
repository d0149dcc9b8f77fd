namespace Communication.Legacy.ProtocolImpl;

/// <summary>
/// Measurement units by number. Unknown is 0 and None is 1, so a default-initialized Unit means
/// unknown, not unitless.
/// </summary>
internal enum Unit
{
    Unknown = 0,
    None = 1,
    RoundsPerMinute = 2,
    Microsecond = 3,
    Pascal = 4,
    Minute = 5,
    Millivolt = 6,
    Meter = 7,
    DegreeCelsius = 8,
    Degree = 9,
    Millibar = 10,
    Millisecond = 11,
    Kilowatt = 12,
    Hertz = 13,
    MeterPerSecond = 14,
    Percent = 15
}
