/*
 * Runs the migrations requested on the command line when the app is started with --migration. The
 * constructor creates a fresh timestamped migration directory under the cache root and sends
 * logging into it. Migrate then parses the IDs that follow --migration and runs them in the given
 * order, each with its backup in Conn.backup inside that directory. The first known migration that
 * returns a nonzero code ends the run with that code.
 */
namespace Visualization.App.Migration
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.IO;
    using global::System.Linq;
    using global::Common.Util;
    using global::Communication.Common.Caching;
    using global::log4net;
    using global::Logging;
    using global::Visualization.App.Model.Common.Initializing;

    internal sealed class ApplicationMigrationLogic
    {
        private const string MIGRATION_ARG = "--migration";

        private string _migrationDir;
        private ILog _logger;

        public ApplicationMigrationLogic()
        {
            this.Setup();
        }

        /// <summary>
        /// True when any argument equals --migration after trimming; a null array and null elements
        /// are tolerated.
        /// </summary>
        public static bool IsMigrationRequested(string[] args)
        {
            return args?.Any(x => x?.Trim() == MIGRATION_ARG) == true;
        }

        /// <summary>
        /// Performs the migration with <paramref name="args"/>.
        /// </summary>
        /// <returns>The EXIT CODE of the migration tool.</returns>
        public int Migrate(string[] args)
        {
            var ids = ParseCommandLineArgs(args);
            if (ids.Count == 0)
            {
                // abort if no migration was requested
                return 0;
            }

            // Holds the code of the last processed ID. An unknown ID sets int.MinValue, which is
            // logged but does not stop the loop, so a known ID followed by an unknown one returns
            // int.MinValue, while the reverse order returns 0 when the known migration succeeds.
            var returnValue = 0;
            // execute migrations in given order
            foreach (var id in ids)
            {
                this._logger.Info($"[{nameof(this.Migrate)}] Requested migration: {id}");
                switch (id)
                {
                    case ApplicationCacheMigration.ID:
                        {
                            var migration = new ApplicationCacheMigration(
                                CacheDirectoryUtil.CacheRootDir,
                                "Conn",
                                Path.Combine(this._migrationDir, "Conn.backup"));
                            returnValue = migration.Migrate();

                            break;
                        }

                    case "Migration_2024_06_NxG_to_LTC5000":
                        {
                            var migration = new NxgToLtc5000Migration(
                                CacheDirectoryUtil.CacheRootDir,
                                "Conn",
                                Path.Combine(this._migrationDir, "Conn.backup"));
                            returnValue = migration.Migrate();

                            break;
                        }

                    default:
                        {
                            this._logger.Warn($"[{nameof(this.Migrate)}] Unknown migration ID: {id}");
                            returnValue = int.MinValue;

                            break;
                        }
                }

                // A known migration that returns nonzero stops the run, so later IDs are not run
                // after a failed step.
                if (returnValue != 0 && returnValue != int.MinValue)
                {
                    this._logger.Error($"[{nameof(this.Migrate)}] Migration with ID '{id}' returned exit code {returnValue}");
                    return returnValue;
                }
            }

            this._logger.Info($"Exiting with exit code {returnValue}");
            return returnValue;
        }

        /// <summary>
        /// Common setup for migration visualization.
        /// </summary>
        private void Setup()
        {
            // set log4net log file to separate migration directory
            this._migrationDir = Path.Combine(CacheDirectoryUtil.CacheRootDir, $"Migration_{DateTime.Now:yyMMdd_HHmm}");
            // If the minute-based name is already taken, seconds are added to the name and the
            // check is repeated until an unused name is found.
            while (Directory.Exists(this._migrationDir))
            {
                this._migrationDir = Path.Combine(CacheDirectoryUtil.CacheRootDir, $"Migration_{DateTime.Now:yyMMdd_HHmmss}");
            }

            Directory.CreateDirectory(this._migrationDir);

            // if 'AppInitializer.Setup(...)' is not called, hex string conversions may throw exceptions
            AppInitializer.LoadCodePages();

            // disable threaded file appender and set log path
            Logger.DoUseThreadedFileAppender = false;
            // The logger for this class is created only after the appender and log path settings
            // are in place.
            Logger.LogPath = this._migrationDir;
            this._logger = Logger.UseCase("MigrationLogic", false);
            Logger.Default().Info($"Migration Setup");
        }

        /// <summary>
        /// Collects the non-blank arguments after --migration, up to the next argument that starts
        /// with '-'. For example, '--migration A B --x C' gives [A, B]; arguments before
        /// --migration are ignored.
        /// </summary>
        private static IReadOnlyList<string> ParseCommandLineArgs(string[] args)
        {
            var list = new List<string>();
            var wasMigrationArgument = false;
            foreach (string arg in args)
            {
                var trimmed = arg?.Trim() ?? string.Empty;

                if (trimmed == MIGRATION_ARG)
                {
                    wasMigrationArgument = true;
                    continue;
                }

                if (!wasMigrationArgument)
                {
                    continue;
                }

                if (trimmed.StartsWith("-", StringComparison.OrdinalIgnoreCase))
                {
                    // next argument started, no more migration ids to be parsed
                    break;
                }

                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    list.Add(trimmed);
                }
            }

            return list;
        }
    }
}
