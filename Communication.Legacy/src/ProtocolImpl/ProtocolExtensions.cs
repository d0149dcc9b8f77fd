using System.Collections.Concurrent;
using System.Reflection;

namespace Communication.Legacy.ProtocolImpl;

/// <summary>
/// Helpers on the protocol enums.
/// </summary>
internal static class ProtocolExtensions
{
    private static readonly ConcurrentDictionary<MenuEntryDisplayType, bool> ObsoleteDisplayTypes = new();

    /// <summary>
    /// True for display types marked [Obsolete]: the controller may still send them, but they are
    /// no longer shown.
    /// </summary>
    public static bool IsObsolete(this MenuEntryDisplayType type)
    {
        return ObsoleteDisplayTypes.GetOrAdd(type, t =>
            typeof(MenuEntryDisplayType).GetField(t.ToString(), BindingFlags.Public | BindingFlags.Static)?.GetCustomAttribute<ObsoleteAttribute>() != null);
    }

    public static bool IsFlagSet(this VisualizationStatusFlag value, VisualizationStatusFlag flag)
    {
        return (value & flag) == flag;
    }

    /// <summary>
    /// The known single flags set in the value (Unknown, being 0, is never among them).
    /// </summary>
    public static IEnumerable<AreaTypeFlags> GetFlags(this AreaTypeFlags value)
    {
        return Enum.GetValues<AreaTypeFlags>().Where(flag => flag != AreaTypeFlags.Unknown && value.HasFlag(flag));
    }
}
