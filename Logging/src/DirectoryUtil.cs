using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Logging
{
    /// <summary>
    /// Creates directories that every local account may modify, so processes of different privilege
    /// can share the log folder.
    /// </summary>
    public static class DirectoryUtil
    {
        public static string GetTemporaryFileDirectory()
        {
            return Path.Combine(Path.GetTempPath(), "Belsavia");
        }

        /// <summary>
        /// The form most callers use: <paramref name="created"/> tells whether this call created the directory.
        /// </summary>
        public static bool TryCreateDirectoryWithPermissions(string absolutePath, out bool created, bool doSuppressLogging = false)
        {
            created = absolutePath != null && !Directory.Exists(absolutePath);
            var result = TryCreateDirectoryWithPermissions(absolutePath, in doSuppressLogging);
            created &= Directory.Exists(absolutePath);
            return result;
        }

        /// <summary>
        /// Returns false on null input or on any failure; an existing directory counts as success
        /// and its permissions are left unchanged.
        /// </summary>
        public static bool TryCreateDirectoryWithPermissions(string absolutePath, in bool doSuppressLogging = false)
        {
            if (absolutePath == null)
            {
                return false;
            }

            if (Directory.Exists(absolutePath))
            {
                return true;
            }

            try
            {
                // get the missing dir to set correct permissions
                var firstMissingDir = GetFirstMissingSubDirectory(absolutePath);

                // create directory doesn't always fail if the directory already exists (partial-trust environments?) but the DirectoryInfo call will confirm the state

                if (Directory.CreateDirectory(absolutePath).Exists)
                {
                    if (!doSuppressLogging)
                        Logger.Default().Debug($"The directories '{absolutePath}' were created");
                }
                else
                    throw new DirectoryNotFoundException("Failed to create directory: " + absolutePath);

                // try to set the permissions (the missing directory without leaf, e. g for "foo\bar" set permissions for "foo")

                if (!SetDirectoryPermissions(firstMissingDir, in doSuppressLogging))
                {
                    if (!doSuppressLogging)
                        Logger.Default().Warn($"Failed to set permissions for directory '{absolutePath}'");

                    // The directory exists at this point but may not be writable by other
                    // accounts, so the caller can still create it by other means.
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                if (!doSuppressLogging)
                    Logger.Default().Error($"Failed to create directory '{absolutePath}': {e.Message}");

                return false;
            }
        }

        /// <summary>
        /// Grants the world SID Modify rights, inherited by subfolders and files. Logs through the
        /// default logger unless suppressed, except the null case, which always logs.
        /// </summary>
        private static bool SetDirectoryPermissions(DirectoryInfo info, in bool doSuppressLogging)
        {
            if (info == null)
            {
                Logger.Default().Warn($"[{nameof(SetDirectoryPermissions)}] Directory info was null.");

                return false;
            }

            try
            {
                var security = info.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);

                // this allows everybody on the local workstation to modify the directory

                security.AddAccessRule(
                    new FileSystemAccessRule(
                        new SecurityIdentifier(
                            WellKnownSidType.WorldSid, null),
                        FileSystemRights.Modify,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));

                info.SetAccessControl(security);
            }
            catch (Exception e)
            {
                if (!doSuppressLogging)
                    Logger.Default().Error("Failed to set directory permissions", e);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks up from the leaf and returns the topmost missing ancestor. For "C:\a\b\c" with
        /// only "C:\a" present, it returns "C:\a\b". Returns null if the path already exists.
        /// </summary>
        private static DirectoryInfo GetFirstMissingSubDirectory(string directoryPath)
        {
            DirectoryInfo missingDir = null;
            var directory = new DirectoryInfo(directoryPath);

            // iterate all directories from the bottom to the root

            while (directory != null && !directory.Exists)
            {
                // Permissions are set on this directory because its inheritance flags carry them
                // down to the new leaf.
                missingDir = directory;
                directory = directory.Parent;
            }

            // return the last missing directory

            return missingDir;
        }
    }
}
