namespace Common.Util;

/// <summary>
/// File name and path helpers.
/// </summary>
public static class FileUtils
{
    /// <summary>
    /// Returns <paramref name="path"/> when no file or folder has that name yet; otherwise the first
    /// free name of the form "name (n).ext", e.g. "export (1).csv".
    /// </summary>
    public static string NextAvailableFilename(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return path;
        }

        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var i = 1; ; i++)
        {
            var candidate = Path.Combine(directory, $"{name} ({i}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>The absolute path of the folder holding <paramref name="filePath"/>.</summary>
    public static string GetAbsolutePathOnly(string filePath)
    {
        return Path.GetDirectoryName(Path.GetFullPath(filePath));
    }

    /// <summary>
    /// True for a rooted path that names a file and holds no invalid characters. The file need not
    /// exist.
    /// </summary>
    public static bool IsValidFilePath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || filePath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return false;
        }

        try
        {
            var fileName = Path.GetFileName(filePath);
            return Path.IsPathRooted(filePath)
                   && !string.IsNullOrWhiteSpace(fileName)
                   && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                   && Path.GetFullPath(filePath).Length > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
