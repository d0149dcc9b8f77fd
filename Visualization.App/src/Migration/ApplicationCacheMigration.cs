/*
 * Moves the connection cache from version-named directories to directories named by the new cache
 * key ID, as a single run driven by Migrate. Migrate first copies the connections database and the
 * connection cache tree into a backup directory. It then drops or repairs the stored connection
 * history entries, builds a plan that maps each old directory to a new path or to null for
 * deletion, and moves the directories. The history entries, read through the
 * IConnectionEntriesModel registered in SimpleIoc, feed both the cleanup and
 * CacheKeyMigrationHelper, so the cleanup has to run before the plan is built. Finally, cached
 * system schemas and trend configurations in the new directories are reloaded, and each failing
 * step maps to its own exit code.
 */
namespace Visualization.App.Migration
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Runtime.CompilerServices;
    using global::System.Text;
    using global::System.Threading.Tasks;
    using global::Common;
    using global::Common.Util;
    using global::Communication.Legacy;
    using global::Communication.Legacy.ProtocolImpl;
    using global::GalaSoft.MvvmLight.Ioc;
    using global::log4net;
    using global::Logging;
    using global::Visualization.App.Model.Common.ImportExport;
    using global::Visualization.App.Model.Connections;
    using global::Visualization.App.Model.Connections.Dao;
    using global::Visualization.App.Model.SystemSchema.IO;
    using global::Visualization.App.Model.TrendSystem.Config.Dao;
    using Version = global::Communication.Common.Data.Version;

    /// <remarks>
    /// <para>
    /// This migration checks if connection history entries already have the new format
    /// and migrates all data of path format type 1 to format type 2:
    /// </para>
    /// <para>
    /// The storage format of cache directories was changed in step 2:
    /// Firstly, cache directories for connections to controllers of type SPS4000 C70/C80 was relocated to the connection type root directory.
    /// Secondly, if the concerned controller software version does not allow retrieving the ManufacturerId (also know as 'boiler number'),
    /// the boiler ID of the device could no loger be used as directory name and is replaced by the boiler number.
    /// </para>
    /// <para>
    /// This migration can be performed with a command line instruction at app startup with the desired migration id.
    /// </para>
    /// </remarks>
    internal class ApplicationCacheMigration
    {
        /// <summary>
        /// Migration ID that ApplicationMigrationLogic compares against the command-line arguments
        /// to select this migration.
        /// </summary>
        public const string ID = "Migration_2023_11_ApplicationCache";

        /// <summary>
        /// Exit codes returned by Migrate; each nonzero value names the step that stopped the run,
        /// and ApplicationMigrationLogic returns it at once without running later migrations.
        /// </summary>
        private const int EXIT_CODE_SUCCESS = 0;
        private const int EXIT_CODE_UNKNOWN_ERROR = 1;
        private const int EXIT_CODE_BACKUP_FAILED = 2;
        private const int EXIT_CODE_CONN_ENTRIES_CLEANUP_FAILED = 3;
        private const int EXIT_CODE_MIGRATIONS_FAILED = 4;

        private readonly ILog _logger = Logger.UseCase("CacheMigration", false);
        private readonly string _rootCacheDirectory;
        /// <summary>
        /// Root cache directory combined with the connection sub-directory; old version directories
        /// sit one level below it, boiler directories two levels below, and new cache directories
        /// directly below it.
        /// </summary>
        private readonly string _connectionCacheDirectory;
        private readonly string _backupDirectory;

        /// <summary>
        /// All three arguments must be non-empty; an empty string raises ArgumentNullException just
        /// as null does. The connection cache path is built once, e.g. root '/cache' with
        /// sub-directory 'Conn' gives '/cache/Conn'.
        /// </summary>
        public ApplicationCacheMigration(string rootCacheDir, string connectionCacheSubDir, string backupDirectory)
        {
            if (string.IsNullOrEmpty(rootCacheDir))
            {
                throw new ArgumentNullException(nameof(rootCacheDir), "Root cache directory was null or empty!");
            }

            if (string.IsNullOrEmpty(connectionCacheSubDir))
            {
                throw new ArgumentNullException(nameof(connectionCacheSubDir), "Connection cache directory was null or empty!");
            }

            if (string.IsNullOrEmpty(backupDirectory))
            {
                throw new ArgumentNullException(nameof(backupDirectory), "Backup cache directory was null or empty!");
            }

            this._rootCacheDirectory = rootCacheDir;
            this._connectionCacheDirectory = Path.Combine(rootCacheDir, connectionCacheSubDir);
            this._backupDirectory = backupDirectory;
        }

        /// <summary>
        /// Runs the steps in a fixed order and returns at the first failing step with that step's
        /// exit code. A missing connection cache directory counts as nothing to do and returns
        /// success. Any unexpected exception gives EXIT_CODE_UNKNOWN_ERROR, and the SimpleIoc
        /// registration made at the start is removed in the finally block on every path, so it does
        /// not outlive this run.
        /// </summary>
        public int Migrate()
        {
            this._logger.Info($"[{nameof(this.Migrate)}]");

            try
            {
                // DropOrUpdateAllInvalidConnectionEntries and CacheKeyMigrationHelper both resolve
                // the model from SimpleIoc, so it must be registered before either of them runs.
                SimpleIoc.Default.Register<IConnectionEntriesModel>(() => new ConnectionEntriesModel());

                if (!Directory.Exists(this._connectionCacheDirectory))
                {
                    this._logger.Warn($"[{nameof(this.Migrate)}] Aborting since directory not found: {this._connectionCacheDirectory}");
                    return EXIT_CODE_SUCCESS;
                }

                var databasePath = Path.Combine(this._rootCacheDirectory, "connections.db");
                // The backup is taken before any entry is deleted or any directory is moved, so
                // when it fails nothing has been changed yet.
                if (!this.CreateBackup(this._connectionCacheDirectory, this._backupDirectory, databasePath))
                {
                    return EXIT_CODE_BACKUP_FAILED;
                }

                // Cleanup must come before the plan: the plan looks up new cache keys from the
                // history entries, and only after cleanup are their manufacturer IDs repaired and
                // their invalid entries removed.
                if (!this.DropOrUpdateAllInvalidConnectionEntries())
                {
                    return EXIT_CODE_CONN_ENTRIES_CLEANUP_FAILED;
                }

                // Plan lookups run while helper caching is still disabled, so each lookup reads
                // the history entries afresh.
                var directoryMigrationPlan = this.GetDirectoryMigrationPlan();
                if (!this.MigrateCacheDirectories(directoryMigrationPlan))
                {
                    return EXIT_CODE_MIGRATIONS_FAILED;
                }

                // Caching is switched on only after the directories have been moved; any helper
                // lookup made from here on reuses the first non-empty entry list the helper reads.
                CacheKeyMigrationHelper.EnableCachingForMigration();
                // Entries mapped to null were deleted, so only real target directories are handed
                // to the schema and trend passes.
                var newCacheDirs = directoryMigrationPlan.Values.SkipNull().ToList();

                // The asynchronous schema pass runs on the thread pool and is waited for, which
                // keeps Migrate synchronous; errors are logged per directory inside the pass and
                // do not change the exit code.
                Task
                    .Run(async () => { await this.TryMigrateSystemSchemas(newCacheDirs); })
                    .GetAwaiter().GetResult();
                this.TryMigrateTrendConfigurations(newCacheDirs);

                return EXIT_CODE_SUCCESS;
            }
            catch (Exception e)
            {
                this._logger.Error($"[{nameof(this.Migrate)}] An exception occurred: {e.Message}", e);
                return EXIT_CODE_UNKNOWN_ERROR;
            }
            finally
            {
                SimpleIoc.Default.Unregister<IConnectionEntriesModel>();
            }
        }

        /// <summary>
        /// Copies the extra files flat into the backup directory, then copies the contents of the
        /// source directory into the same directory. For example, root/connections.db becomes
        /// backup/connections.db, and root/Conn/1-2-0-5/4711/x becomes backup/1-2-0-5/4711/x. A
        /// backup directory that already exists is only logged and reused, with its files
        /// overwritten. Any exception yields false, which Migrate turns into
        /// EXIT_CODE_BACKUP_FAILED.
        /// </summary>
        private bool CreateBackup(string directory, string backupDirectory, params string[] additionalFiles)
        {
            this._logger.Info($"[{nameof(this.CreateBackup)}]");

            try
            {
                if (Directory.Exists(backupDirectory))
                {
                    this._logger.Warn($"[{nameof(this.CreateBackup)}] Backup directory not empty: {backupDirectory}");
                }
                else
                {
                    this._logger.Info($"[{nameof(this.CreateBackup)}] Creating backup directory: {backupDirectory}");
                }

                // CopyFiles also creates the backup directory, which CopyDirectoryRecursive relies
                // on because it creates only the sub-directories below its target.
                this.CopyFiles(backupDirectory, additionalFiles);

                // backup cache directory
                this.CopyDirectoryRecursive(directory, backupDirectory);

                return true;
            }
            catch (Exception e)
            {
                this._logger.Error($"[{nameof(this.CreateBackup)}] An exception occurred: {e.Message}", e);
                return false;
            }
        }

        /// <summary>
        /// Recursively copies the content of a source directory to a target directory.
        /// </summary>
        /// <remarks>
        /// The directory tree structure is recreated for target path.
        /// Already existing directories and files are overwritten (if source file is newer).
        /// If an error occurs while accessing directories or files in the source path, some files
        /// might no be copied to the target directory.
        /// </remarks>
        /// <param name="sourcePath">Directory to be copied.</param>
        /// <param name="targetPath">Destination directory.</param>
        /// <param name="caller">Name of calling method.</param>
        private void CopyDirectoryRecursive(string sourcePath, string targetPath, [CallerMemberName] string caller = null)
        {
            // A missing source is logged and skipped rather than thrown, so callers treat it as
            // success.
            if (!Directory.Exists(sourcePath))
            {
                this._logger.Warn($"[{caller}] Directory to copy not found: {sourcePath}");
                return;
            }

            // recreate directory tree in target path
            var subDirectories = Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories);
            foreach (var dir in subDirectories)
            {
                // The target path is found by replacing the source prefix in the text, e.g. source
                // 'src' and target 'dst' turn 'src/a/b' into 'dst/a/b'.
                var newDirectoryInTargetPath = dir.Replace(sourcePath, targetPath);
                this._logger.Info($"[{caller}] Create directory: {newDirectoryInTargetPath}");
                DirectoryUtil.TryCreateDirectoryWithPermissions(newDirectoryInTargetPath, out _);
                // Success is checked by existence rather than by the out value; a failure throws,
                // which aborts the whole copy and is handled by the caller.
                if (!Directory.Exists(newDirectoryInTargetPath))
                {
                    throw new DirectoryNotFoundException($"Failed to create directory: {newDirectoryInTargetPath}");
                }
            }

            // copy all files from source paths to target paths and overwrite if files exists in target path
            var sourceFiles = Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories);
            foreach (var sourceFile in sourceFiles)
            {
                string targetFile = sourceFile.Replace(sourcePath, targetPath);
                this._logger.Info($"[{caller}] Copy file to: {targetFile}");
                // Existing target files are replaced whatever their age, so running the copy again
                // overwrites earlier results.
                File.Copy(sourceFile, targetFile, true);
            }
        }

        /// <summary>
        /// Copies a collection of files to a specified backup directory.
        /// </summary>
        /// <remarks>
        /// If a source file is missing, it is skipped (and a warning is logged).
        /// All other copy errors will log a warning but not be reported!
        /// </remarks>
        /// <param name="backupDirectory">Directory to copy</param>
        /// <param name="sourcePaths">File paths to copy.</param>
        /// <param name="caller">Calling method name.</param>
        private void CopyFiles(string backupDirectory, string[] sourcePaths, [CallerMemberName] string caller = null)
        {
            // The create call is checked by existence; throwing here aborts the backup before any
            // file is copied.
            DirectoryUtil.TryCreateDirectoryWithPermissions(backupDirectory, out _);
            if (!Directory.Exists(backupDirectory))
            {
                throw new DirectoryNotFoundException($"Failed to create directory: {backupDirectory}");
            }

            foreach (var filePath in sourcePaths)
            {
                if (!File.Exists(filePath))
                {
                    this._logger.Warn($"[{caller}] File to copy not found: {filePath}");
                    continue;
                }

                // copy file from source to backup directory
                var fileName = Path.GetFileName(filePath);
                var newFilePath = Path.Combine(backupDirectory, fileName);
                this._logger.Info($"[{caller}] Copy file to: {newFilePath}");
                File.Copy(filePath, newFilePath, true);
            }
        }

        /// <summary>
        /// Reads all history entries newest first and logs them. It then deletes each entry whose
        /// cache key is null, equals a default CacheKey, names a different controller type than the
        /// entry, or whose type is Unknown. Kept Legacy entries that the version mapping places in
        /// either of the two checked device types get their manufacturer ID replaced by the boiler
        /// number and are saved. A failed delete is only logged; the method returns false only when
        /// an exception escapes, which Migrate maps to EXIT_CODE_CONN_ENTRIES_CLEANUP_FAILED.
        /// </summary>
        private bool DropOrUpdateAllInvalidConnectionEntries()
        {
            try
            {
                var connectionEntriesModel = SimpleIoc.Default.GetInstance<IConnectionEntriesModel>();
                // The list is materialized, so deleting and updating entries inside the loop does
                // not change the sequence being iterated.
                var allEntries = connectionEntriesModel
                    .GetHistoryEntries()
                    .OrderByDescending(x => x.LastUsed)
                    .ToList();

                var sb = new StringBuilder();
                sb.AppendLine($"{nameof(this.DropOrUpdateAllInvalidConnectionEntries)} Found {allEntries.Count} entries:");
                foreach (var entry in allEntries)
                {
                    sb.AppendLine(FormatConnectionEntry(entry));
                }
                sb.AppendLine("-----------------------------------------------------");
                this._logger.Info(sb.ToString());
                sb.Clear();

                // delete all entries without valid cache key
                var invalidCacheKey = new CacheKey();
                var entriesWithValidCacheKeys = new List<ConnectionEntry>();
                foreach (var entry in allEntries)
                {
                    var cacheKey = entry.CacheKey;
                    if (cacheKey == null ||
                        cacheKey == invalidCacheKey ||
                        entry.BoilerControllerType != cacheKey.ControllerType ||
                        entry.BoilerControllerType == BoilerControllerType.Unknown)
                    {
                        this._logger.Info($"[{nameof(this.DropOrUpdateAllInvalidConnectionEntries)}] Deleting entry: {FormatConnectionEntry(entry)}");
                        var success = connectionEntriesModel.DeleteEntry(entry);
                        if (!success)
                        {
                            this._logger.Error($"[{nameof(this.DropOrUpdateAllInvalidConnectionEntries)}] Failed to delete entry with ID: {entry.Id}");
                        }
                        continue;
                    }

                    var cacheKeyVersion = new Version(cacheKey.VersionMajor, cacheKey.VersionMinor, cacheKey.VersionBuild, cacheKey.VersionRevision);
                    var controllerIdIsSet = LegacyProtocolDefinitions.IsIdBasedProtocol(cacheKey.ControllerType, cacheKeyVersion);
                    var hasSps4000C70 = cacheKey.ControllerType == BoilerControllerType.Legacy
                                        && LegacySoftwareVersionDeviceTypesMapping.IsSps4000C70(cacheKeyVersion);
                    var hasSps4000C80 = cacheKey.ControllerType == BoilerControllerType.Legacy
                                        && LegacySoftwareVersionDeviceTypesMapping.IsSps4000C80(cacheKeyVersion);

                    // in some combinations the manufacturer ID has never been set correctly, fix this here
                    // see migration step 2 in class comment
                    if ((hasSps4000C70 || hasSps4000C80) &&
                        (!controllerIdIsSet || cacheKey.ManufacturerId <= 0))
                    {
                        // The repair also applies when the protocol is ID-based but the stored ID
                        // is zero or negative. Example: a matching key with ManufacturerId 0 and
                        // BoilerNumber 4711 is saved with ManufacturerId 4711.
                        Logger.Default().Info($"[CacheKeyMigrationHelper] Updating manufacturer ID for entry '{entry.Id:D4}': {entry.CacheKey.ManufacturerId} --> {cacheKey.BoilerNumber}");
                        entry.CacheKey.ManufacturerId = cacheKey.BoilerNumber; // boiler number is the fix
                        // A true result from AddOrUpdateEntry is logged as an insert; either way
                        // the repaired entry is kept in the list.
                        if (connectionEntriesModel.AddOrUpdateEntry(entry))
                        {
                            Logger.Default().Info("[CacheKeyMigrationHelper] Entry was added and not just updated.");
                        }
                    }

                    // Only kept entries reach the summary log below; deleted ones are skipped by
                    // the continue above.
                    entriesWithValidCacheKeys.Add(entry);
                }

                // sorting is necessary, since .OrderByDescending is lazy evaluated
                // after storing new values and line following the loop
                var sortedValues = entriesWithValidCacheKeys
                    .OrderByDescending(x => x.LastUsed)
                    .ToList();

                sb.AppendLine($"{nameof(this.DropOrUpdateAllInvalidConnectionEntries)} {sortedValues.Count} valid entries:");
                foreach (var entry in sortedValues)
                {
                    sb.AppendLine(FormatConnectionEntry(entry));
                }
                sb.AppendLine("-----------------------------------------------------");
                this._logger.Info(sb.ToString());
                sb.Clear();

                return true;
            }
            catch (Exception e)
            {
                this._logger.Error($"[{nameof(this.DropOrUpdateAllInvalidConnectionEntries)}] An exception occurred: {e.Message}", e);
                return false;
            }
        }

        /// <summary>
        /// Handles each plan entry on its own. A null target deletes the old directory. Otherwise
        /// the target is created, the old contents are copied, and only then is the old directory
        /// deleted, so a failed copy leaves the original in place. Delete errors are swallowed and
        /// still count as success. For example, three entries with one failing copy log Success=2,
        /// Failure=1 and return false, which gives EXIT_CODE_MIGRATIONS_FAILED.
        /// </summary>
        private bool MigrateCacheDirectories(IReadOnlyDictionary<string, string> migrationPlan)
        {
            var total = migrationPlan.Count;
            var success = 0;
            foreach (var (oldCacheDir, newCacheDir) in migrationPlan)
            {
                try
                {
                    if (newCacheDir == null)
                    {
                        // deleteEmptyParent also removes a version directory once its last boiler
                        // directory is gone.
                        this.DeleteDirectoryCatchExceptions(oldCacheDir, deleteEmptyParent: true);
                    }
                    else
                    {
                        this._logger.Info($"[{nameof(this.MigrateCacheDirectories)}] Migrating directory:\n" +
                                          $"Old cache dir: {oldCacheDir}\n" +
                                          $"New cache dir: {newCacheDir}");

                        // The target root must exist, because CopyDirectoryRecursive only creates
                        // directories below it.
                        DirectoryUtil.TryCreateDirectoryWithPermissions(newCacheDir, out _);
                        this.CopyDirectoryRecursive(oldCacheDir, newCacheDir);
                        this.DeleteDirectoryCatchExceptions(oldCacheDir, deleteEmptyParent: true);
                    }

                    success++;
                }
                catch (Exception e)
                {
                    this._logger.Error($"[{nameof(this.MigrateCacheDirectories)}] Failed to migrate directory '{oldCacheDir}': {e.Message}", e);
                }
            }

            this._logger.Info($"[{nameof(this.MigrateCacheDirectories)}] Success={success}, Failure={total - success}");
            // True when no entry threw; an empty plan also returns true.
            return total - success == 0;
        }

        /// <summary>
        /// Scans the cache directory and checks already existing sub directories if they
        /// need to migrated to the new directory format (see class comment).
        /// </summary>
        /// <returns>A dictionary containing pairs of migration path combinations.</returns>
        private IReadOnlyDictionary<string, string> GetDirectoryMigrationPlan()
        {
            // Maps each old directory to its new path, or to null for deletion; keys are full
            // paths, so a directory appears at most once in the plan.
            var migrationPlan = new Dictionary<string, string>();
            if (!Directory.Exists(this._connectionCacheDirectory))
            {
                this._logger.Warn($"[{nameof(this.GetDirectoryMigrationPlan)}] Directory not found: {this._connectionCacheDirectory}");
                return migrationPlan;
            }

            // Only the first level below the connection cache is checked for version-named
            // directories; directories whose names do not parse as a version are left untouched.
            foreach (var connTypeDir in Directory.GetDirectories(this._connectionCacheDirectory))
            {
                if (!TryParseVersionFromDirectoryName(new DirectoryInfo(connTypeDir).Name, out var controllerSoftwareVersion))
                {
                    this._logger.Debug($"[{nameof(this.GetDirectoryMigrationPlan)}] No migration needed: {connTypeDir}");
                    continue;
                }

                // A directory named 0-0-0-0 is scheduled for deletion as a whole, contents
                // included, and its children are not examined.
                if (controllerSoftwareVersion == Version.ZeroVersion)
                {
                    // (probably) an erroneously created empty directory was found, delete it later
                    migrationPlan[connTypeDir] = null;
                    continue;
                }

                // Each child of a version directory must be named by a numeric boiler ID; a
                // non-numeric child is left out of the plan and stays where it is.
                foreach (string boilerCacheDir in Directory.GetDirectories(connTypeDir))
                {
                    long boilerId;
                    if (!long.TryParse(new DirectoryInfo(boilerCacheDir).Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out boilerId))
                    {
                        this._logger.Warn($"[{nameof(this.GetDirectoryMigrationPlan)}] Cannot parse boiler ID from directory: {boilerCacheDir}");
                        continue;
                    }

                    if (CacheKeyMigrationHelper.TryGetCacheKeyForLegacy(boilerId, controllerSoftwareVersion, out var newCacheKey))
                    {
                        migrationPlan[boilerCacheDir] = Path.Combine(this._connectionCacheDirectory, newCacheKey.GetIdString());
                    }
                    else
                    {
                        this._logger.Warn($"[{nameof(this.GetDirectoryMigrationPlan)}] Cannot migrate directory (not enough information): {boilerCacheDir}");
                        migrationPlan[boilerCacheDir] = null;
                    }
                }
            }

            var sb = new StringBuilder("Migration Plan: ");
            sb.AppendLine();
            foreach (var (oldCacheDir, newCacheDir) in migrationPlan)
            {
                // Old paths are padded to 80 characters so the arrows line up in the log;
                // deletions are shown as [delete].
                sb.AppendFormat(oldCacheDir.PadRight(80));
                sb.Append(" --> ");
                sb.AppendLine(newCacheDir ?? "[delete]");
            }

            this._logger.Info($"[{nameof(this.GetDirectoryMigrationPlan)}] {sb}");
            return migrationPlan;
        }

        private static bool TryParseVersionFromDirectoryName(string directoryName, out Version version)
        {
            // version must be formatted '{VersionMajor}-{VersionMinor}-{VersionBuild}-{VersionRevision}'
            version = null;
            if (string.IsNullOrEmpty(directoryName))
            {
                return false;
            }

            var versionStrings = directoryName.Split('-', StringSplitOptions.RemoveEmptyEntries);
            if (versionStrings.Length != 4)
            {
                return false;
            }

            if (!int.TryParse(versionStrings[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var major)) return false;
            if (!int.TryParse(versionStrings[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minor)) return false;
            if (!int.TryParse(versionStrings[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var build)) return false;
            if (!int.TryParse(versionStrings[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var revision)) return false;

            version = new Version(major, minor, build, revision);
            return true;
        }

        /// <summary>
        /// Deletes the directory tree and, when asked, climbs upward, removing each parent left
        /// with no files and no sub-directories, until it reaches the first non-empty one. For
        /// example, deleting Conn/1-2-0-5/4711 when it was the only child also removes
        /// Conn/1-2-0-5, and the climb stops at Conn if Conn still holds other directories. Any
        /// exception is logged as a warning and swallowed, so callers cannot tell whether the
        /// delete worked.
        /// </summary>
        private void DeleteDirectoryCatchExceptions(string directory, bool deleteEmptyParent = false, [CallerMemberName] string caller = null)
        {
            // Blank paths are ignored rather than passed to Directory.Delete.
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            this._logger.Info($"[{caller}] Deleting directory: {directory}");
            try
            {
                Directory.Delete(directory, recursive: true);

                if (!deleteEmptyParent)
                {
                    return;
                }

                // check if directories are empty afterwards and delete them as well
                DirectoryInfo parentDirectoryInfo;
                do
                {
                    parentDirectoryInfo = Directory.GetParent(directory);
                    if (parentDirectoryInfo != null &&
                        parentDirectoryInfo.GetFiles().Length == 0 &&
                        parentDirectoryInfo.GetDirectories().Length == 0)
                    {
                        // The next iteration looks at the parent of the directory just removed.
                        directory = parentDirectoryInfo.FullName;
                        this._logger.Info($"[{caller}] Deleting directory: {directory}");
                        Directory.Delete(directory);
                    }
                    else
                    {
                        // Clearing the reference ends the loop at the first parent that is not
                        // empty.
                        parentDirectoryInfo = null;
                    }
                }
                while (parentDirectoryInfo != null);
            }
            catch (Exception e)
            {
                this._logger.Warn($"[{caller}]: {e.Message}");
            }
        }

        /// <summary>
        /// Opens caching directories check for a system schema file and deserializes it.
        /// The loading routine ensures that the correct (store) device ID property is set.
        /// </summary>
        /// <remarks>
        /// Potentially existing system schemas will be found for this developmental directories:
        /// '.../IXDALIN/[ENV]/[VERSION] Cache/Conn/...'
        /// </remarks>
        /// <param name="directories">Directories containing cached system schemas.</param>
        private async Task TryMigrateSystemSchemas(IEnumerable<string> directories)
        {
            // Errors are caught per directory, so one unreadable schema does not stop the others,
            // and nothing is reported back to Migrate.
            foreach (var directory in directories)
            {
                try
                {
                    // Only files directly inside the directory are checked, and the schema file
                    // name is matched case-insensitively.
                    var files = Directory.GetFiles(directory);
                    foreach (string filePath in files)
                    {
                        string fileName = Path.GetFileName(filePath);
                        if ("Schema.csch".Equals(fileName, StringComparison.OrdinalIgnoreCase))
                        {
                            var deserializer = new SystemSchemaXmlDeserializer();
                            // Only the first tuple item is used; loading the file is itself the
                            // migration step, and a successful load is only logged.
                            var result = (await deserializer.DeserializeSchemaAsync(filePath, true, true)).Item1;
                            if (result.WasSuccessful)
                            {
                                this._logger.Info($"[{nameof(this.TryMigrateSystemSchemas)}] {result.ResultCode}: {filePath}");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    this._logger.Error($"[{nameof(this.TryMigrateSystemSchemas)}] {e.Message}", e);
                }
            }
        }

        /// <summary>
        /// Searches for existing trend file configuration files and loads them to update the device ID
        /// and the file format version.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Potentially existing trend file configurations will be found for these development directories:
        /// '.../IXDALIN/[ENV]/[VERSION] Cache/Conn/[SOFTWARE_VERSION>]/[CONTROLLER_ID]/Trend/Trend_[...].tcfg'
        /// '.../IXDALIN/[ENV]/[VERSION] Cache/Conn/[MANUFACTURER_ID]/Trend/Trend_[...].tcfg'
        /// </para>
        /// </remarks>
        private void TryMigrateTrendConfigurations(IEnumerable<string> directories)
        {
            // Each cache directory's Trend sub-folder is scanned; directories without one are
            // skipped, and errors are caught per cache directory.
            foreach (var cacheDir in directories)
            {
                try
                {
                    var trendCacheDir = Path.Combine(cacheDir, "Trend");
                    if (!Directory.Exists(trendCacheDir))
                    {
                        continue;
                    }

                    var files = Directory.GetFiles(trendCacheDir);
                    foreach (string filePath in files)
                    {
                        if (filePath.EndsWith(".tcfg", StringComparison.InvariantCultureIgnoreCase))
                        {
                            this._logger.Info($"[{nameof(this.TryMigrateTrendConfigurations)}] {filePath}");
                            // Opening the file through the DAO and checkpointing it is the
                            // migration step; the using declaration disposes the DAO before the
                            // next file is opened.
                            using var dao = new TrendTabsConfigurationDao(new LiteDbConnectionString(filePath, false, true));
                            dao.Checkpoint();
                        }
                    }
                }
                catch (Exception e)
                {
                    this._logger.Error($"[{nameof(this.TryMigrateTrendConfigurations)}] {e.Message}", e);
                }
            }
        }

        /// <summary>
        /// Renders an entry as one fixed-width log line. The Id has four digits (7 becomes 0007),
        /// the name is left-aligned in 50 characters, and the controller type is a three-digit
        /// number. The manufacturer ID and boiler number are right-aligned in 9 characters, or
        /// shown as 'null' when there is no cache key. A null entry gives an empty string.
        /// </summary>
        private static string FormatConnectionEntry(ConnectionEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }

            return $"{nameof(entry.Id)}='{entry.Id:D4}', " +
                   $"{nameof(entry.DeviceName)}='{entry.DeviceName ?? string.Empty,-50}', " +
                   $"{nameof(entry.BoilerControllerType)}={(int)entry.BoilerControllerType:D3}, " +
                   $"{nameof(entry.CacheKey.ManufacturerId)}={(entry.CacheKey == null ? "null" : entry.CacheKey.ManufacturerId.ToString()),9}, " +
                   $"{nameof(entry.CacheKey.BoilerNumber)}={(entry.CacheKey == null ? "null" : entry.CacheKey.BoilerNumber.ToString()),9}, " +
                   $"{nameof(entry.ConnectionSettings.ConnectionType)}={(int)entry.ConnectionSettings.ConnectionType}, " +
                   $"{nameof(entry.LastUsed)}={entry.LastUsed:g}";
        }
    }
}
