using Common;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy;

/// <summary>
/// SPS 4000 hardware generations told apart by software version: PP65 from 30, C70 from 40,
/// C80 from 50 (major version).
/// </summary>
public static class LegacySoftwareVersionDeviceTypesMapping
{
    public static readonly Version VERSION_PP65_MIN = new(30, 0, 0);
    public static readonly Version VERSION_C70_MIN = new(40, 0, 0);
    public static readonly Version VERSION_C80_MIN = new(50, 0, 0);

    public static bool IsSps4000Pp65(Version version) => version >= VERSION_PP65_MIN && version < VERSION_C70_MIN;

    public static bool IsSps4000C70(Version version) => version >= VERSION_C70_MIN && version < VERSION_C80_MIN;

    public static bool IsSps4000C80(Version version) => version >= VERSION_C80_MIN;
}

/// <summary>
/// Protocol variants by controller type and software version.
/// </summary>
public static class LegacyProtocolDefinitions
{
    /// <summary>
    /// SPS 4000 software after 40.34 addresses parameters by absolute ids (limits, customer data);
    /// older software and the LTC 3200 use list offsets.
    /// </summary>
    public static readonly Version MIN_VERSION_ID_BASED_PROTOCOL = new(40, 35, 0);

    public static bool IsIdBasedProtocol(BoilerControllerType controllerType, Version version)
    {
        return controllerType == BoilerControllerType.Sps4000 && version >= MIN_VERSION_ID_BASED_PROTOCOL;
    }
}

/// <summary>
/// Timing shared by the request retries.
/// </summary>
internal static class ApiDefinitions
{
    /// <summary>
    /// Wait before retry number <paramref name="attempt"/> (1-based): 200, 400, 800 ms, at most 2 s.
    /// </summary>
    public static int GetRetryBackoffTime(int attempt)
    {
        return Math.Min(100 << Math.Clamp(attempt, 1, 5), 2000);
    }
}

/// <summary>
/// Ids of the internal tasks the client queues through its connection proxy.
/// </summary>
internal static class InternalTask
{
    public const int CheckForUpdatedConfiguration = 1;
    public const int NotifyErrorDuplicates = 2;
    public const int RoutineRequestsForControllers = 3;
}
