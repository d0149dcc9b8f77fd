/*
 * Pairs each of four option menus with a next-level number and a config-codes index byte, and
 * collects the four next-level numbers into one array.
 */
namespace Communication.Legacy;

internal static class ConfigurationMenuDefinitions
{
    internal static class HeatingCircuitOptions
    {
        internal const int NEXT_LEVEL = 641;
        internal const byte CONFIG_CODES_INDEX = 4;
    }

    internal static class BufferOptions
    {
        internal const int NEXT_LEVEL = 651;
        internal const byte CONFIG_CODES_INDEX = 6;
    }

    internal static class BoilerOptions
    {
        internal const int NEXT_LEVEL = 631;
        internal const byte CONFIG_CODES_INDEX = 3;
    }

    internal static class SolarOptions
    {
        internal const int NEXT_LEVEL = 661;
        internal const byte CONFIG_CODES_INDEX = 7;
    }

    /// <summary>
    /// Builds a new array on each call, ordered Boiler, HeatingCircuit, Buffer, Solar, which gives
    /// 631, 641, 651, 661.
    /// </summary>
    internal static int[] GetNotIgnoredNextLevelsForOptionMenus()
    {
        return new[]
        { BoilerOptions.NEXT_LEVEL, HeatingCircuitOptions.NEXT_LEVEL,
            BufferOptions.NEXT_LEVEL, SolarOptions.NEXT_LEVEL };
    }
}
