/*
 * Migrates a connection cache and related files to new names in one pass and returns a numeric
 * exit code. Migrate first checks that the connection cache directory exists. It then backs up the
 * root database file and the prefixed connection subdirectories, builds a rename plan from those
 * subdirectory names through CacheKey, and renames them. After that it renames the database file
 * and the trend templates folder, and finally opens each trend configuration file under the
 * renamed directories. The backup must come first because every later step moves things in place,
 * and a failed backup stops the run before any rename.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Communication.Common.Caching;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using Visualization.App.Model.Connections;
using Visualization.App.Model.Settings;
using Visualization.App.Model.TrendSystem.Config.Dao;

namespace Visualization.App.Migration;

internal class NxgToLtc5000Migration
{
    /// <summary>
    /// Task ID for migration. Ensures this migration is only applied once.
    /// </summary>
    public const string ID = "Migration_2024_06_NxG_to_LTC5000";

    /// <summary>
    /// Each failing stage maps to its own exit code, so the caller can tell which stage stopped the
    /// run; the value 3 is not used.
    /// </summary>
    private const int EXIT_CODE_SUCCESS = 0;
    private const int EXIT_CODE_UNKNOWN_ERROR = 1;
    private const int EXIT_CODE_BACKUP_FAILED = 2;
    private const int EXIT_CODE_MIGRATIONS_FAILED = 4;
    private const int EXIT_CODE_NXG_DB_MIGRATION_FAILED = 5;
    private const int EXIT_CODE_TREND_TEMPLATES_MIGRATION_FAILED = 6;
    private const int EXIT_CODE_TREND_CONFIGS_MIGRATION_FAILED = 7;

    private readonly string _rootCacheDirectory;
    private readonly string _connectionCacheDirectory;
    private readonly string _backupDirectory;
    private readonly ILog _logger = Logger.UseCase("NxgLtc5000Migration");

    /// <summary>
    /// Null or empty arguments both throw ArgumentNullException before any path is combined. The
    /// connection cache path is the root joined with the subfolder, e.g. C:\Cache and Connections
    /// give C:\Cache\Connections, while the backup directory is used exactly as given.
    /// </summary>
    public NxgToLtc5000Migration(string rootCacheDir, string connectionCacheSubDir, string backupDirectory)
    {
        if (string.IsNullOrEmpty(rootCacheDir))
        {
            throw new ArgumentNullException(nameof(rootCacheDir), $"Root cache directory was null or empty!");
        }

        if (string.IsNullOrEmpty(connectionCacheSubDir))
        {
            throw new ArgumentNullException(nameof(connectionCacheSubDir), $"Connection cache directory was null or empty!");
        }

        if (string.IsNullOrEmpty(backupDirectory))
        {
            throw new ArgumentNullException(nameof(backupDirectory), $"Backup cache directory was null or empty!");
        }

        _rootCacheDirectory = rootCacheDir;
        _connectionCacheDirectory = Path.Combine(rootCacheDir, connectionCacheSubDir);
        _backupDirectory = backupDirectory;
    }

    public int Migrate()
    {
        _logger.Info($"[{nameof(Migrate)}]");

        try
        {
            // With no connection cache there is nothing to migrate, so the method returns success
            // without creating a backup.
            if (!Directory.Exists(_connectionCacheDirectory))
            {
                _logger.Warn($"[{nameof(Migrate)}] Aborting since directory not found: {_connectionCacheDirectory}");
                return EXIT_CODE_SUCCESS;
            }

            // The database file is copied here, before MigrateNxgDb renames it, so the backup
            // keeps it under its old name.
            var nxgDbFile = Path.Combine(_rootCacheDirectory, "nxg.db");

            if(!CreateCacheBackup(_connectionCacheDirectory, _backupDirectory, nxgDbFile))
            {
                return EXIT_CODE_BACKUP_FAILED;
            }

            var migrationPlan = GetDirectoryMigrationPlan();

            if (!MigrateCacheDirectories(migrationPlan))
            {
                return EXIT_CODE_MIGRATIONS_FAILED;
            }

            if (!MigrateNxgDb())
            {
                return EXIT_CODE_NXG_DB_MIGRATION_FAILED;
            }

            if (!MigrateTrendTemplatesDirectory())
            {
                return EXIT_CODE_TREND_TEMPLATES_MIGRATION_FAILED;
            }

            if (!MigrateTrendConfigurations())
            {
                return EXIT_CODE_TREND_CONFIGS_MIGRATION_FAILED;
            }

            return EXIT_CODE_SUCCESS;
        }
        catch (Exception e)
        {
            // Any exception a stage does not handle ends the run with the unknown-error code.
            // GetDirectoryMigrationPlan has no catch of its own, so its exceptions also land here.
            _logger.Error($"[{nameof(Migrate)}] An exception occurred: {e.Message}", e);
            return EXIT_CODE_UNKNOWN_ERROR;
        }
        finally
        {
            // Runs on every exit path, including the early success return, and removes the
            // IConnectionEntriesModel registration from the default SimpleIoc container.
            SimpleIoc.Default.Unregister<IConnectionEntriesModel>();
        }
    }

    /// <summary>
    /// Copies the extra files flat into backupDirectory, then copies each subdirectory matching the
    /// prefix pattern into a folder of the same name there. Any exception is logged and returned as
    /// false, which makes Migrate stop with the backup-failed code.
    /// </summary>
    private bool CreateCacheBackup(string directory, string backupDirectory, params string[] additionalFiles)
    {
        _logger.Info($"[{nameof(CreateCacheBackup)}]");

        try
        {
            // An existing backup directory only triggers a warning. Its contents stay, and copies
            // with the same name overwrite them.
            if (Directory.Exists(backupDirectory))
            {
                _logger.Warn($"[{nameof(CreateCacheBackup)}] Backup directory not empty: {backupDirectory}");
            }
            else
            {
                _logger.Info($"[{nameof(CreateCacheBackup)}] Creating backup directory: {backupDirectory}");
            }

            CopyFiles(backupDirectory, additionalFiles);

            foreach(var sourceDir in Directory.GetDirectories(directory, "NxG_*"))
            {
                CopyDirectoryRecursive(sourceDir, Path.Combine(backupDirectory, Path.GetFileName(sourceDir)));
            }

            return true;
        }
        catch (Exception e)
        {
            _logger.Error($"[{nameof(CreateCacheBackup)}] An exception occurred: {e.Message}", e);
            return false;
        }
    }

    /// <summary>
    /// Creates every subdirectory first so that each File.Copy has its destination folder, then
    /// copies all files with overwrite. Destination paths come from text replacement: with source
    /// C:\C\A and target D:\B\A, the file C:\C\A\Trend\x.tcfg maps to D:\B\A\Trend\x.tcfg.
    /// CallerMemberName fills caller with the calling method's name for the log prefix.
    /// </summary>
    private void CopyDirectoryRecursive(string sourcePath, string targetPath, [System.Runtime.CompilerServices.CallerMemberName] string caller = default!)
    {
        if(!Directory.Exists(sourcePath))
        {
            _logger.Warn($"[{caller}] Directory to copy not found: {sourcePath}");
            return;
        }

        // The helper's success flag is discarded and the directory's existence is checked instead.
        // A missing directory throws, and CreateCacheBackup catches that and reports the backup as
        // failed.
        DirectoryUtil.TryCreateDirectoryWithPermissions(targetPath, out _);
        if (!Directory.Exists(targetPath))
        {
            throw new DirectoryNotFoundException($"Failed to create directory: {targetPath}");
        }

        //Create all of the directories
        foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
        {
            var newPath = dirPath.Replace(sourcePath, targetPath);
            _logger.Info($"[{caller}] Create directory: {newPath}");

            DirectoryUtil.TryCreateDirectoryWithPermissions(newPath, out _);

            if (!Directory.Exists(newPath))
            {
                throw new DirectoryNotFoundException($"Failed to create directory: {newPath}");
            }
        }

        //Copy all the files & Replaces any files with the same name
        foreach (string file in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
        {
            var destFile = file.Replace(sourcePath, targetPath);
            _logger.Info($"[{caller}] Copy file to: {destFile}");
            File.Copy(file, destFile, overwrite: true);
        }
    }

    /// <summary>
    /// Copies each source into backupDirectory under its file name alone. Missing files are warned
    /// about and skipped, so an absent database file does not fail the backup.
    /// </summary>
    private void CopyFiles(string backupDirectory, string[] sourcePaths, [System.Runtime.CompilerServices.CallerMemberName] string caller = default!)
    {
        DirectoryUtil.TryCreateDirectoryWithPermissions(backupDirectory, out _);
        if (!Directory.Exists(backupDirectory))
        {
            throw new DirectoryNotFoundException($"Failed to create directory: {backupDirectory}");
        }

        for (int i = 0; i < sourcePaths.Length; i++)
        {
            var sourceFile = sourcePaths[i];

            if (!File.Exists(sourceFile))
            {
                _logger.Warn($"[{caller}] File to copy not found: {sourceFile}");
                continue;
            }

            var fileName = Path.GetFileName(sourceFile);
            var destFile = Path.Combine(backupDirectory, fileName);

            _logger.Info($"[{caller}] Copy file to: {destFile}");
            File.Copy(sourceFile, destFile, overwrite: true);
        }
    }

    /// <summary>
    /// Moves each planned directory inside the connection cache from its old name to its new one. A
    /// missing old directory, or a move that throws (Directory.Move throws when the target exists),
    /// is logged and counted as a failure without stopping the loop. For example, three entries
    /// with one missing and one throwing log Success=1, Failure=2. The method returns true either
    /// way.
    /// </summary>
    private bool MigrateCacheDirectories(IReadOnlyDictionary<string, string> migrationPlan)
    {
        var nbrOfMigrations = migrationPlan.Count;
        var migrationsApplied = 0;

        foreach (var (oldIdString, newIdString) in migrationPlan)
        {
            try
            {
                var oldCacheDir = Path.Combine(_connectionCacheDirectory, oldIdString);
                var newCacheDir = Path.Combine(_connectionCacheDirectory, newIdString);

                if (!Directory.Exists(oldCacheDir))
                {
                    _logger.Warn($"[{nameof(MigrateCacheDirectories)}] Directory '{oldCacheDir}' does not exist.");
                    continue;
                }

                _logger.Info($"[{nameof(MigrateCacheDirectories)}] Renaming directory:\n" +
                             $"Old cache dir: {oldCacheDir}\n" +
                             $"New cache dir: {newCacheDir}");

                Directory.Move(oldCacheDir, newCacheDir);
                migrationsApplied++;
            }
            catch (Exception e)
            {
                _logger.Error($"[{nameof(MigrateCacheDirectories)}] Failed to migrate directory '{oldIdString}': {e.Message}", e);
            }
        }

        _logger.Info($"[{nameof(MigrateCacheDirectories)}] Success={migrationsApplied}, Failure={nbrOfMigrations - migrationsApplied}");
        return true;
    }

    /// <summary>
    /// Maps the old name to the new name for every cache subdirectory that has the prefix and that
    /// CacheKey.TryParseIdString accepts; the new name is the parsed key's GetIdString. A missing
    /// directory yields an empty map.
    /// </summary>
    private IReadOnlyDictionary<string, string> GetDirectoryMigrationPlan()
    {
        var migrationPlan = new Dictionary<string, string>();

        if (!Directory.Exists(_connectionCacheDirectory))
        {
            _logger.Warn($"[{nameof(GetDirectoryMigrationPlan)}] Directory not found: {_connectionCacheDirectory}");
            return migrationPlan;
        }

        foreach (var directory in Directory.GetDirectories(_connectionCacheDirectory))
        {
            var name = new DirectoryInfo(directory).Name;
            // name is passed by ref, so the dictionary key is whatever value TryParseIdString
            // leaves in it. MigrateCacheDirectories later combines that key with the cache path to
            // find the old folder. Because the indexer overwrites, duplicate keys keep only the
            // last mapping.
            if (name.StartsWith("NxG_") && CacheKey.TryParseIdString(ref name, out var newKey))
            {
                migrationPlan[name] = newKey.GetIdString();
            }
        }

        var sb = new StringBuilder("Migration Plan: ");
        sb.AppendLine();
        foreach(var (oldIdString, newIdString) in migrationPlan)
        {
            sb.AppendFormat(oldIdString);
            sb.Append(" --> ");
            sb.AppendLine(newIdString);
        }

        _logger.Info($"[{nameof(GetDirectoryMigrationPlan)}] {sb}");

        return migrationPlan;
    }

    /// <summary>
    /// A missing database file is treated as already migrated, so a rerun after a completed rename
    /// still succeeds. File.Move throws when the new name already exists; that exception, like any
    /// other, is logged and the method still returns true.
    /// </summary>
    private bool MigrateNxgDb()
    {
        try
        {
            string nxgDbFile = Path.Combine(_rootCacheDirectory, "nxg.db");
            if (!File.Exists(nxgDbFile))
            {
                //Assume that the file has already been renamed or was never present
                return true;
            }

            string ltc5000DbFile = Path.Combine(_rootCacheDirectory, "ltc5000.db");

            _logger.Info($"[{nameof(MigrateNxgDb)}] Rename '{nxgDbFile}' to '{ltc5000DbFile}'");
            File.Move(nxgDbFile, ltc5000DbFile);
            return true;
        }
        catch (Exception e)
        {
            _logger.Error($"[{nameof(MigrateNxgDb)}] Failed to rename the file", e);

            //If it fails, it's not critical for the app, so keep running
            return true;
        }
    }

    /// <summary>
    /// Rename the trend template folder from "NxG" to "LTC5000".
    /// </summary>
    /// <returns>True if the trend template directory move succeeded, otherwise false</returns>
    private bool MigrateTrendTemplatesDirectory()
    {
        try
        {
            // Settings are loaded into a fresh ApplicationSettings instance. If loading fails, the
            // exception is caught below and the templates folder is left unchanged.
            ApplicationSettings settings = new();
            if (!settings.LoadSettings())
            {
                throw new SettingsException("Failed to load settings!");
            }

            var trendTemplatesDir = settings.TrendSystemSettings.DefaultTrendConfigurationsDirectory;

            // Both folders live under the configured default trend configurations directory. Only
            // the old folder is moved, and if it is absent this step just logs.
            var oldTrendTemplateDir = Path.Combine(trendTemplatesDir, "NxG");
            var newTrendTemplateDir = Path.Combine(trendTemplatesDir, "LTC5000");

            if (Directory.Exists(oldTrendTemplateDir))
            {
                _logger.Info($"[{nameof(MigrateTrendTemplatesDirectory)}] Renaming directory:\n" +
                             $"Old trend templates dir: {oldTrendTemplateDir}\n" +
                             $"New trend templates dir: {newTrendTemplateDir}");

                Directory.Move(oldTrendTemplateDir, newTrendTemplateDir);
            }
            else
            {
                _logger.Info($"[{nameof(MigrateTrendTemplatesDirectory)}] Directory not found: {oldTrendTemplateDir}");
            }

            return true;
        }
        catch (Exception e)
        {
            // The failure is logged at Info level and reported as success, so Migrate continues.
            _logger.Info($"[{nameof(MigrateTrendTemplatesDirectory)}] Failed to rename trend templates directory: {e}");
            return true;
        }
    }

    /// <summary>
    /// Rename the data source name in the trend configuration files.
    /// </summary>
    /// <returns>True if the migration of trend configuration files succeeded, otherwise false</returns>
    private bool MigrateTrendConfigurations()
    {
        try
        {
            // This stage runs after the renames, so the directory listing below already sees the
            // new folder names.
            if (!Directory.Exists(_connectionCacheDirectory))
            {
                return true;
            }

            var directories = Directory.GetDirectories(_connectionCacheDirectory);

            TryMigrateTrendConfigurations(directories);

            return true;
        }
        catch (Exception e)
        {
            _logger.Info($"[{nameof(MigrateTrendConfigurations)}] Failed to migrate trend configurations: {e}");
            return true;
        }
    }

    /// <summary>
    /// Looks in each directory's Trend subfolder for .tcfg files, matched case-insensitively. Each
    /// file is opened through TrendTabsConfigurationDao, Checkpoint is called, and the DAO is
    /// disposed. An exception is caught per directory: the remaining files in that directory are
    /// skipped and the loop moves on to the next one.
    /// </summary>
    private void TryMigrateTrendConfigurations(IEnumerable<string> directories)
    {
        foreach (var dir in directories)
        {
            try
            {
                var configDir = Path.Combine(dir, "Trend");
                if (!Directory.Exists(configDir))
                {
                    continue;
                }

                var configFiles = Directory.GetFiles(configDir);
                foreach (var configFile in configFiles)
                {
                    if (!configFile.EndsWith(".tcfg", StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }

                    _logger.Info($"[{nameof(MigrateTrendConfigurations)}] {configFile}");

                    using (var dao = new TrendTabsConfigurationDao(new Common.Util.LiteDbConnectionString(configFile)))
                    {
                        dao.Checkpoint();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error($"[{nameof(MigrateTrendConfigurations)}] {e.Message}", e);
            }
        }
    }
}
