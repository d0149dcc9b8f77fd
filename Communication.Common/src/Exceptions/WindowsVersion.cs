namespace Communication.Common.Exceptions;

/// <summary>
/// Windows release the app runs on, oldest first, so releases compare by age. NONE (not Windows,
/// or a release not listed) ranks above all, so it never counts as outdated.
/// </summary>
public enum WindowsVersion
{
    WINDOWS_XP_V1,
    WINDOWS_XP_V2,
    WINDOWS_VISTA,
    WINDOWS_7,
    WINDOWS_8,
    WINDOWS_8_1,
    WINDOWS_10,
    NONE,

    Win8 = WINDOWS_8
}
