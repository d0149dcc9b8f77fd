/*
 * Supplies the fallback log directory: a fixed two-level subfolder under the current user's
 * Documents folder, used by Logger.LogPath.
 */
using System;
using System.IO;

namespace Logging
{
    public static class LoggingDefaults
    {
        private const string LOGGING_SUB_DIRS = @"Belsavia\Logs";

        public static string DefaultLogDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            LOGGING_SUB_DIRS);
    }
}
