/*
 * Checks for, deletes and creates .lnk shortcut files inside a Windows special folder. Each method
 * builds the same path from the folder's resolved location plus the name and extension, so a
 * shortcut created by one method is found and removed by the others.
 */
using System;
using System.IO;

namespace Common.Shortcut;

public static class ShortcutManager
{
    private const string SHORTCUT_FILE_EXTENSION = ".lnk";

    public static bool DoesShortcutExist(Environment.SpecialFolder specialFolder, string name)
    {
        return File.Exists(Path.Combine(Environment.GetFolderPath(specialFolder), name + SHORTCUT_FILE_EXTENSION));
    }

    public static void RemoveShortcutFromDirectory(Environment.SpecialFolder specialFolder, string name)
    {
        string filePath = Path.Combine(Environment.GetFolderPath(specialFolder), name + SHORTCUT_FILE_EXTENSION);
        // Deleting only when the file exists makes removing an absent shortcut a no-op.
        if (File.Exists(filePath))
        {
            Logging.Logger.Default().Info($"Deleting application shortcut: {filePath}");
            File.Delete(filePath);
        }
    }

    public static void AddShortcutToDirectory(
        Environment.SpecialFolder specialFolder,
        string executableFilePath,
        string name,
        string arguments)
    {

        // The shell link object gets its target and optional arguments, then is written to disk
        // through its IPersistFile view.
        var shortcut = (IShellLink)new ShellLink();
        shortcut.SetPath(executableFilePath);
        if (!string.IsNullOrEmpty(arguments))
            shortcut.SetArguments(arguments);
        var iPersistFile = (System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut;

        string shortcutTargetFilePath = Path.Combine(Environment.GetFolderPath(specialFolder), name + SHORTCUT_FILE_EXTENSION);
        Logging.Logger.Default().Info($"Creating application shortcut: {shortcutTargetFilePath}");

        iPersistFile.Save(shortcutTargetFilePath, false);
    }
}
