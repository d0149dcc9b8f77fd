/*
 * Copies template files shipped in a Templates folder beside the running assembly into a
 * per-application folder under the user's Documents. It does this only when the version numbers
 * stored in the two places' version files differ. TryCopyTemplates reads both version files and
 * replaces the installed one with the delivered one. It then calls CopyData once for schema
 * templates and once for trend templates; each call resolves both paths and hands them to
 * CopyFilesRecursively. Failures are logged rather than thrown.
 */
using System;
using System.IO;
using System.Reflection;

namespace Common.Templates;

public static class TemplateSynchronizer
{
    private const string SOLUTION_TEMPLATE_FOLDER = "Templates";
    private const string DOCUMENT_BELSAVIA_FOLDER = "Belsavia";
    private const string VERSION_FILE_NAME = ".version";

    private const string SCHEMA_TEMPLATES_SOURCE_NAME = "Schema";
    private const string TREND_TEMPLATES_SOURCE_NAME = "Trend";

    /// <summary>
    /// Mirrors the whole tree under sourcePath into targetPath and overwrites existing files; a
    /// missing source only logs a warning.
    /// </summary>
    private static void CopyFilesRecursively(string sourcePath, string targetPath)
    {
        Logging.Logger.Default().Info("Starting to copy the template files...");

        if (!Directory.Exists(targetPath))
            Logging.DirectoryUtil.TryCreateDirectoryWithPermissions(targetPath);

        if (!Directory.Exists(sourcePath))
        {
            Logging.Logger.Default().Warn($"Source directory '{sourcePath}' does not exist. Cannot copy any templates.");
            return;
        }

        // All directories are created before any file is copied, so each File.Copy finds its
        // target folder already in place.
        foreach (string directoryPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
        {
            // Target paths come from swapping the source root for the target root, e.g. with
            // source X\Schema and target Y\S1, the folder X\Schema\Sub becomes Y\S1\Sub.
            string targetDirectoryPath = directoryPath.Replace(sourcePath, targetPath, StringComparison.Ordinal);
            Logging.Logger.Default().Info($"Creating directory {targetDirectoryPath}");
            Logging.DirectoryUtil.TryCreateDirectoryWithPermissions(targetDirectoryPath);
        }

        foreach (string sourceFilePath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
        {
            string targetFilePath = sourceFilePath.Replace(sourcePath, targetPath, StringComparison.Ordinal);
            // A failed copy is logged and the loop moves on to the next file.
            try
            {
                Logging.Logger.Default().Info($"Creating file {targetFilePath}");
                File.Copy(sourceFilePath, targetFilePath, true);
            }
            catch (System.Exception ex)
            {
                Logging.Logger.Default().Error($"Could not copy file {sourceFilePath} to {targetFilePath}", ex);
            }
        }

        Logging.Logger.Default().Info("Finished to copy the files");
    }

    private static string AssemblyDirectory
    {
        get
        {
            // CodeBase is a file URI; taking its path and unescaping it turns, for example, %20
            // back into a space before the directory part is taken.
            var builder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(builder.Path))!;
        }
    }

    /// <summary>
    /// The source is the assembly folder plus Templates plus sourceSubFolder; the target is
    /// Documents plus the fixed folder constant plus templateFolderName plus targetSubFolder.
    /// </summary>
    private static void CopyData(string templateFolderName, string sourceSubFolder, string targetSubFolder)
    {
        string sourcePath = Path.Combine(
            AssemblyDirectory,
            SOLUTION_TEMPLATE_FOLDER,
            sourceSubFolder);

        string templatePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            DOCUMENT_BELSAVIA_FOLDER,
            templateFolderName,
            targetSubFolder);

        CopyFilesRecursively(sourcePath, templatePath);
    }

    /// <summary>
    /// Returns null when the file is missing or its whole content doesn't parse as an integer;
    /// surrounding whitespace is allowed, so a file holding 3 followed by a line break yields 3.
    /// </summary>
    private static int? GetVersionOfTemplates(string filePath)
    {
        if (!File.Exists(filePath))
            return null;
        using var sr = new StreamReader(filePath);
        if (int.TryParse(sr.ReadToEnd(), out int templatesVersion))
            return templatesVersion;
        return null;
    }

    /// <summary>
    /// Copies the template files to the user's "Documents\Belsavia" directory.
    /// </summary>
    /// <param name="templateFolderName">Name of the template folder located in "Documents\Belsavia". E.g. For SmartSched: "S3", for Operation Assistant: "OAS" </param>
    /// <param name="schemaSubFolderName">Name of the target folder for the schema templates located in "Documents\Belsavia\{ <paramref name="templateFolderName"/> }". E.g. "Schema/HM_Standard_2/"</param>
    /// <param name="trendSubFolderName">Name of the target folder for the trend templates located in "Documents\Belsavia\{ <paramref name="templateFolderName"/> }". E.g. "Diagramm/HM_Standard_2/"</param>
    public static void TryCopyTemplates(string templateFolderName, string schemaSubFolderName, string trendSubFolderName)
    {
        var log = Logging.Logger.Default();
        try
        {
            log.Info("Started synchronization of templates...");

            // check if they are the same version or already newer
            string installedVersionFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                DOCUMENT_BELSAVIA_FOLDER,
                templateFolderName,
                VERSION_FILE_NAME);

            string deliveredVersionFilePath = Path.Combine(
                AssemblyDirectory,
                SOLUTION_TEMPLATE_FOLDER,
                VERSION_FILE_NAME);

            int? installedTemplatesVersion = GetVersionOfTemplates(installedVersionFilePath);
            int? deliveredTemplatesVersion = GetVersionOfTemplates(deliveredVersionFilePath);
            log.Info($"Templates version installed: {installedTemplatesVersion} - delivered version: {deliveredTemplatesVersion}");

            // Only inequality is tested, so an older delivered version also triggers the copy.
            // Installed 7 with delivered 6 copies, both 6 skips, and a missing or unreadable
            // installed file always copies.
            if (installedTemplatesVersion == null || deliveredTemplatesVersion != installedTemplatesVersion)
            {
                log.Info("Template versions differ. Update template files.");

                log.Info("Copy version file.");

                string templateFolder = Path.GetDirectoryName(installedVersionFilePath);
                if (!Directory.Exists(templateFolder))
                    Logging.DirectoryUtil.TryCreateDirectoryWithPermissions(templateFolder);

                if (File.Exists(installedVersionFilePath))
                {
                    // Windows will prevent deleting the file if the attribute hidden is set.
                    File.SetAttributes(installedVersionFilePath, FileAttributes.Normal);
                    File.Delete(installedVersionFilePath);
                }
                // The version file is written before the templates are copied, so the next run
                // compares against the new number regardless of how the individual file copies
                // went.
                File.Copy(deliveredVersionFilePath, installedVersionFilePath, true);

                try
                {
                    // Failing to hide the file only logs a warning, so the template copies below
                    // still run.
                    File.SetAttributes(installedVersionFilePath, FileAttributes.Hidden);
                }
                catch (System.Exception ex)
                {
                    log.Warn("Failed to set version file hidden attribute.", ex);
                }

                log.Info("Copy schema template files.");
                CopyData(templateFolderName, SCHEMA_TEMPLATES_SOURCE_NAME, schemaSubFolderName);

                log.Info("Copy trend template files.");
                CopyData(templateFolderName, TREND_TEMPLATES_SOURCE_NAME, trendSubFolderName);
            }
        }
        catch (System.Exception ex)
        {
            // Any exception from the steps above, such as File.Copy not finding the delivered
            // version file, ends the update here and is logged, not rethrown.
            log.Error("Failed to copy template files.", ex);
        }
        log.Info("Finished synchronization of templates");
    }
}
