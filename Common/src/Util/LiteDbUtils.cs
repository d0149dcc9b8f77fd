namespace Common.Util;

public static class LiteDbUtils
{
    /// <summary>
    /// Delete lite db database files, i.e. the given database file and its log file, as they are useless
    /// without each other.
    /// </summary>
    public static void DeleteDatabaseFiles(string filePath)
    {
        // Each file is checked separately, so a missing database does not stop the log from being
        // deleted.
        if (System.IO.File.Exists(filePath))
            System.IO.File.Delete(filePath);

        if (System.IO.File.Exists(GetLogFilePath(filePath)))
            System.IO.File.Delete(GetLogFilePath(filePath));
    }

    /// <summary>
    /// Example: "C:\data\app.db" gives "C:\data\app-log.db". With no directory part, only the bare
    /// log file name is returned.
    /// </summary>
    private static string GetLogFilePath(string filePath)
    {
        var dir = System.IO.Path.GetDirectoryName(filePath);
        var name = System.IO.Path.GetFileNameWithoutExtension(filePath);
        var ext = System.IO.Path.GetExtension(filePath);
        var logFileName = $"{name}-log{ext}";
        return dir != null ? System.IO.Path.Combine(dir, logFileName) : logFileName;
    }
}
