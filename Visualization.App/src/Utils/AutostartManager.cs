using System;
using System.Reflection;
using Common.Shortcut;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Microsoft.Win32;
using Visualization.App.Model.Connections;

namespace Visualization.App.Utils
{
    internal static class AutostartManager
    {
        // OpenSubKey/CreateSubKey is case insensitive -> no need to differentiate spelling here
        private const string AUTOSTART_REGISTRY_SUB_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string AUTOSTART_REGISTRY_APP_NAME = @"Belsavia Visualization";
        private const string AUTOSTART_ARGUMENTS = @" --autostart";
        private const string OBSOLETE_SHORTCUT_NAME = "BelsaviaVisu";


        /// <summary>
        /// Restores the autostart registry configuration from the configured autostart entries.
        /// </summary>
        public static void RestoreAutostartConfiguration()
        {
            // Autostart is wanted as soon as at least one connection entry is marked for
            // autostart.
            var entries = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>().GetAutostartEntries();
            var shouldBeEnabled = entries.Count > 0;
            var handleOk = HandleAutostart(shouldBeEnabled);
            if(!handleOk)
            {
                Logger.Default().Error($"[{nameof(AutostartManager)}.{nameof(RestoreAutostartConfiguration)}] Failed to restore autostart configuration.");
            }

            // The shortcut cleanup runs whether or not the registry update succeeded.
            TryDeleteObsoleteAutostartShortcut();
        }

        /// <summary>
        /// Enables/Disables autostart in registry.
        /// </summary>
        /// <param name="shouldBeEnabled">Enable or disable autostart.</param>
        /// <returns>Returns whether modification of registry key was successful or not.</returns>
        public static bool HandleAutostart(bool shouldBeEnabled)
        {
            // The registry is only written when the current state differs from the requested one.
            var isEnabled = IsAutostartRegistryKeyConfigured();
            if(shouldBeEnabled && !isEnabled)
            {
                return AddAutostartRegistryKey();
            }

            // Returns true when nothing needs changing. The value is removed only when disabling
            // while it is configured.
            return !(!shouldBeEnabled & isEnabled) || RemoveAutostartRegistryKey();
        }


        #region helpers

        private static string GetApplicationFilePath()
        {
            // The entry assembly location may name a .dll. Replacing the extension with .exe
            // points the registry at the launcher with the same base name.
            var appLocation = Assembly.GetEntryAssembly().Location;
            var appDir = System.IO.Path.GetDirectoryName(appLocation);

            var fileName = System.IO.Path.GetFileNameWithoutExtension(appLocation) + ".exe";

            return System.IO.Path.Combine(appDir, fileName);
        }

        /// <summary>
        /// Returns the path to the executable for the registry key.
        /// </summary>
        /// <returns>Returns the path as string.</returns>
        private static string GetApplicationAutostartPath()
        {
            var appPath = GetApplicationFilePath();
            // Quoting keeps a path containing spaces as a single token ahead of the arguments. For
            // example: "C:\Program Files\App\App.exe" --autostart.
            if(!appPath.StartsWith("\"", StringComparison.Ordinal))
            {
                appPath = "\"" + appPath + "\"";
            }
            return appPath + AUTOSTART_ARGUMENTS;
        }

        /// <summary>
        /// Helper function to determine if component is configured in windows for autostart.
        /// </summary>
        /// <returns>Returns true if the autostart is enabled.</returns>
        private static bool IsAutostartRegistryKeyConfigured()
        {
            try
            {
                var appPath = GetApplicationAutostartPath();

                // If the Run key is missing, the following access throws; the exception is logged
                // and reported as not configured.
                using(var key = Registry.CurrentUser.OpenSubKey(AUTOSTART_REGISTRY_SUB_KEY, false))
                {
                    var keyValue = key.GetValue(AUTOSTART_REGISTRY_APP_NAME)?.ToString();
                    // Exact string comparison, so a value with another path or other arguments
                    // counts as not configured and gets overwritten.
                    return keyValue == appPath;
                }
            }
            catch(Exception ex)
            {
                Logger.Default().Error($"[{nameof(AutostartManager)}.{nameof(IsAutostartRegistryKeyConfigured)}] Failed to check registry key.", ex);
                return false;
            }
        }

        /// <summary>
        /// Adds the autostart registry key for the current application.
        /// </summary>
        /// <returns>Returns true if adding the key succeeded.</returns>
        private static bool AddAutostartRegistryKey()
        {
            try
            {
                var appPath = GetApplicationAutostartPath();

                using (var key = Registry.CurrentUser.OpenSubKey(AUTOSTART_REGISTRY_SUB_KEY, true))
                {
                    // SetValue replaces any existing value under the same name.
                    key.SetValue(AUTOSTART_REGISTRY_APP_NAME, appPath);
                    return true;
                }
            }
            catch(Exception ex)
            {
                Logger.Default().Error($"[{nameof(AutostartManager)}.{nameof(AddAutostartRegistryKey)}] Failed to add registry key.", ex);
                return false;
            }
        }


        /// <summary>
        /// Removes the autostart registry key for current application.
        /// </summary>
        /// <returns>Returns true if removing the key succeeded.</returns>
        private static bool RemoveAutostartRegistryKey()
        {
            try
            {
                using(var key = Registry.CurrentUser.OpenSubKey(AUTOSTART_REGISTRY_SUB_KEY, true))
                {
                    // Only reached after the check found the value present.
                    key.DeleteValue(AUTOSTART_REGISTRY_APP_NAME);
                    return true;
                }
            }
            catch(Exception ex)
            {
                Logger.Default().Error($"[{nameof(AutostartManager)}.{nameof(RemoveAutostartRegistryKey)}] Failed to remove registry key.", ex);
                return false;
            }
        }

        /// <summary>
        /// As we now use registry key also for autostart cleanup old shortcut is necessary.
        /// </summary>
        private static void TryDeleteObsoleteAutostartShortcut()
        {
            try
            {
                if(ShortcutManager.DoesShortcutExist(Environment.SpecialFolder.Startup, OBSOLETE_SHORTCUT_NAME))
                {
                    ShortcutManager.RemoveShortcutFromDirectory(Environment.SpecialFolder.Startup, OBSOLETE_SHORTCUT_NAME);
                }
            }
            catch(Exception ex)
            {
                Logger.Default().Error($"[{nameof(AutostartManager)}.{nameof(TryDeleteObsoleteAutostartShortcut)}] Failed to cleanup obsolete shortcut.", ex);
            }
        }

        #endregion
    }
}
