/*
 * Converts a long Windows path to its short form through the kernel32 GetShortPathName call, asked
 * twice: first with an empty buffer for the needed size, then with a buffer of that size.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Common.Util;

public static class PathUtil
{
    private const int MAX_SHORT_PATH_LENGTH = 260;

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern uint GetShortPathName(string lpszLongPath, char[] lpszShortPath, uint cchBuffer);

    public static string GetShortPath(string longPath)
    {
        // Null or empty input, and paths of at most 260 characters without the \\?\ prefix, are
        // returned unchanged.
        if (string.IsNullOrEmpty(longPath) || (longPath.Length <= MAX_SHORT_PATH_LENGTH && !longPath.StartsWith("\\\\?\\")))
            return longPath;

        // Trim to avoid problems.
        var sanitizedPath = longPath.TrimEnd(' ', '.');

        // Only an existing file or directory can be shortened, so a missing path fails before any
        // native call.
        if (!File.Exists(sanitizedPath) && !Directory.Exists(sanitizedPath))
            throw new FileNotFoundException("Path not found.", sanitizedPath);

        // First call to get the required buffer size.
        uint requiredSize = GetShortPathName(sanitizedPath, Array.Empty<char>(), 0);
        if (requiredSize == 0)
        {
            int errorCode = Marshal.GetLastWin32Error();
            throw new IOException($"Failed to get buffer size (Error: 0x{errorCode:X8})");
        }

        // Allocate buffer and call again to get the actual short path.
        char[] shortPathBuffer = new char[requiredSize];
        uint result = GetShortPathName(sanitizedPath, shortPathBuffer, (uint)shortPathBuffer.Length);
        if (result == 0)
        {
            int errorCode = Marshal.GetLastWin32Error();
            throw new IOException($"Failed to resolve short path (Error: 0x{errorCode:X8})");
        }

        // The second call returns the count of characters written, without the terminating null,
        // so only those are kept.
        string shortPath = new string(shortPathBuffer, 0, (int)result);

        // Remove the \\?\ long path prefix if present (internal to Windows).
        if (shortPath.StartsWith("\\\\?\\"))
            shortPath = shortPath[4..];

        return shortPath;
    }
}
