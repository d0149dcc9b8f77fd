namespace Communication.Legacy.Resources;

/// <summary>
/// Unit texts for controllers that code the unit as a single character.
/// </summary>
internal static class LegacyUnits
{
    public const string UNIT_REVOLUTIONS_PER_MINUTE = "rpm";
    public const string UNIT_MINUTES = "min";
    public const string UNIT_METER_PER_SECOND = "m/s";
    public const string UNIT_MILLI_VOLTS = "mV";
    public const string UNIT_MICRO_SECONDS = "µs";
    public const string UNIT_DEGREES_CELCIUS = "°C";
    public const string UNIT_PASCAL = "Pa";
}

/// <summary>
/// Message texts of this part.
/// </summary>
internal static class Strings
{
    public const string DefaultExceptionMsg = "An unexpected internal state was reached.";
}
