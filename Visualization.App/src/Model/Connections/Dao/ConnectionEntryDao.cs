/*
 * Stores the connection history and per-device settings of controllers in an encrypted LiteDB file
 * and upgrades older file layouts to the current one. A static constructor registers global BSON
 * mappings for network address types, and each instance opens the file and binds two collections.
 * Connection entries link to device settings through a database reference, so reads resolve that
 * reference with Include before filtering on the controller type. MigratePendingChanges should run
 * once, before any instance is opened, so that the stored user version is brought up to
 * USER_VERSION by applying each numbered migration step in order.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Communication.Common.Caching;
using log4net;
using Logging;
using BoilerControllerType = Common.BoilerControllerType;

namespace Visualization.App.Model.Connections.Dao
{
    /// <summary>
    /// Provides access to the saved connection history and other settings of already connected controllers.
    /// After the <see cref="ConnectionEntry"/> no longer needs to be available, call the <see cref="Dispose"/> method to release the database connection.
    /// </summary>
    internal class ConnectionEntryDao : IDisposable
    {
        /// <summary>
        /// Name of the collection holding ConnectionEntry documents; the version-four migration
        /// writes the split legacy entries into it.
        /// </summary>
        private const string COLLECTION_NAME_CONNECTION_HISTORY = "ConnectionHistory";
        /// <summary>
        /// Serves both as the device-settings collection name and as the field name in a connection
        /// entry that holds the database reference to its settings; the migration relies on the two
        /// being the same.
        /// </summary>
        internal const string COLLECTION_NAME_DEVICE_SETTINGS = "DeviceSettings";

        /// <summary>
        /// Represents the current version of the the database.
        /// </summary>
        private const int USER_VERSION = 4;

        private readonly ILog _logger = Logger.Default();
        /// <summary>
        /// Opened in the constructor and set to null once the instance is disposed.
        /// </summary>
        private LiteDatabase _database;
        /// <summary>
        /// Typed view over COLLECTION_NAME_CONNECTION_HISTORY; only the public constructor sets it,
        /// so instances built for migration leave it null.
        /// </summary>
        private ILiteCollection<ConnectionEntry> _connectionHistoryCollection;
        private ILiteCollection<DeviceSettings> _deviceSettingsCollection;
        private bool _disposed;

        /// <summary>
        /// The full path of the database file.
        /// </summary>
        public string DatabaseFile { get; }

        /// <summary>
        /// Runs once per process before the first instance is created, so every document read or
        /// written here already sees these mappings; because they go into BsonMapper.Global, they
        /// also apply to any other LiteDB use in the process.
        /// </summary>
        static ConnectionEntryDao()
        {
            // An IPEndPoint is stored as a subdocument. AddressFamily is written but not read
            // back, because IPAddress.Parse derives the family from the address text.
            BsonMapper.Global.RegisterType(
                ipEndPoint => new BsonDocument
                {
                    { "AddressFamily", ipEndPoint.AddressFamily.ToString() },
                    { "Address", ipEndPoint.Address.ToString() },
                    { "Port", ipEndPoint.Port }
                },
                bson => new IPEndPoint(IPAddress.Parse(bson["Address"].AsString), bson["Port"].AsInt32));

            BsonMapper.Global.RegisterType(
                ipAddress => new BsonDocument
                {
                    { "Address", ipAddress.ToString() }
                },
                bson => IPAddress.Parse(bson["Address"].AsString));

            // PhysicalAddress.ToString yields bare hex digits without separators, which
            // PhysicalAddress.Parse accepts when the value is read back.
            BsonMapper.Global.RegisterType(
                physicalAddress => new BsonDocument
                {
                    { "Address", physicalAddress.ToString() }
                },
                bson =>
                {
                    string str = bson["Address"];

                    // An empty or whitespace address maps to null instead of being parsed, so a
                    // document holding a blank value still loads.
                    return string.IsNullOrWhiteSpace(str) ? null : PhysicalAddress.Parse(str);
                });

            // Enums are stored as their integer values; this matters for the BoilerControllerType
            // comparisons in the queries below.
            BsonMapper.Global.EnumAsInteger = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionEntryDao"/> class with a connection to the specified database.
        /// </summary>
        /// <param name="filePath">The path and name to the database file.</param>
        public ConnectionEntryDao(string filePath, bool isReadOnly)
        {
            this.DatabaseFile = filePath;
            // The read-only flag becomes "True" or "False" in the connection string. Shared
            // connection mode lets several instances open the same file.
            this._database = new LiteDatabase($"Filename={this.DatabaseFile}; Connection=shared; Collation=en-US/None; ReadOnly={isReadOnly.ToString()}; Password=<database-password>");

            // Both collections are bound up front, so the typed collection names exist from the
            // first operation on.
            this._connectionHistoryCollection = this._database.GetCollection<ConnectionEntry>(COLLECTION_NAME_CONNECTION_HISTORY, BsonAutoId.ObjectId);
            this._deviceSettingsCollection = this._database.GetCollection<DeviceSettings>(COLLECTION_NAME_DEVICE_SETTINGS, BsonAutoId.ObjectId);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionEntryDao"/> class with a connection to the specified database.
        /// </summary>
        /// <param name="filePath">The path and name to the database file.</param>
        private ConnectionEntryDao(string filePath)
        {
            this.DatabaseFile = filePath;
            // Always opened writable, because migration has to change documents and the user
            // version.
            this._database = new LiteDatabase($"Filename={this.DatabaseFile}; Connection=shared; Collation=en-US/None; ReadOnly={false.ToString()}; Password=<database-password>");

            //No ILiteCollection here to avoid re-migration loop
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="ConnectionEntryDao"/> class.
        /// </summary>
        ~ConnectionEntryDao()
        {
            // Passes false, so the finalizer only marks the instance disposed and leaves the
            // database object alone.
            this.Dispose(false);
        }
        
        /// <summary>
        /// Migrates the data idepentendly from <see cref="ConnectionEntryDao"/> instances.
        /// This methods assumes that no other <see cref="ConnectionEntryDao"/> is pointing to the <paramref name="filePath"/>.
        /// This essentially simulates the constructor call of the new and old file name at the same time to transfer potentially missing data to the latest version.
        /// </summary>
        /// <param name="filePath">The path and name to the database file.</param>
        public static void MigratePendingChanges(string filePath)
        {
            // Checked before the temporary instance opens the file, because opening a writable
            // LiteDatabase creates a missing file, which would then look like an existing one.
            bool isNewFile = !File.Exists(filePath);

            // Uses the private constructor, so no typed collections are bound while the raw legacy
            // documents are rewritten. The using block closes the file again before any normal
            // instance opens it.
            using (ConnectionEntryDao tempInstance = new ConnectionEntryDao(filePath))
            {
                // Errors inside the migration are logged and swallowed there, so only a failure to
                // open the file can escape this method.
                tempInstance.SetVersionAndMigrateIfNecessary(isNewFile);
            }
        }

        /// <summary>
        /// Gets a single connection entry.
        /// </summary>
        /// <param name="entryId">The id of the entry to get.</param>
        /// <returns>The connection entry, or <c>null</c> if not present.</returns>
        public ConnectionEntry GetEntry(long entryId)
        {
            // Include resolves the DeviceSettings reference, so the returned entry carries its
            // settings instead of an empty reference.
            return this._connectionHistoryCollection.Include(x => x.DeviceSettings)
                                                    .FindById(entryId);
        }


        #region --------------------- Connection Entries ------------------

        /// <summary>
        /// Updates or inserts a connection entry.
        /// </summary>
        /// <param name="entry">The entry to add.</param>
        /// <returns><c>true</c> if the update or insert was successful, <c>false</c> if not.</returns>
        public bool UpdateOrInsertConnectionEntry(ConnectionEntry entry)
        {
            // BeginTrans returns false when this thread is already inside a transaction; in that
            // case the outer owner commits or rolls back, and this method does neither.
            bool useTransaction = this._database.BeginTrans();
            bool result = false;

            try
            {
                // Device settings are upserted first so they have an id before the entry that
                // references them is written.
                this._deviceSettingsCollection.Upsert(entry.DeviceSettings);
                this._connectionHistoryCollection.Upsert(entry);

                if (useTransaction)
                {
                    this._database.Commit();
                }

                // Reached only when both upserts succeed; any exception leaves result false
                // instead of propagating.
                result = true;
            }
            catch (Exception e)
            {
                this._logger.Error(e);

                if (useTransaction)
                {
                    // Undoes a settings upsert that succeeded before the entry upsert failed, so
                    // no half-written pair is left behind.
                    this._database.Rollback();
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the recent connection entry history.
        /// </summary>
        /// <param name="limit">Maximum amount of entries to get</param>
        /// <returns>The <see cref="ConnectionEntry"/>'s.</returns>
        public IReadOnlyList<ConnectionEntry> GetHistoryEntries(int limit = Int32.MaxValue)
        {
            try
            {
                // Include must come before Query so the Where clause can read BoilerControllerType
                // from the referenced settings. Results are sorted newest first, and the default
                // limit of Int32.MaxValue effectively returns every matching entry.
                return this._connectionHistoryCollection.Include(x => x.DeviceSettings)
                    .Query()
                    //filter for sucessfull connections; otherwhise if the password for a second account was wrong, the connection would be displayed in both or even changed to the wrong one on the next autoconnect
                    .Where(entry => entry.DeviceSettings.BoilerControllerType != BoilerControllerType.NoDevice) //Avoid to show "undefined device" in the connection list
                    .OrderByDescending(entry => entry.LastUsed)
                    .Limit(limit)
                    .ToList()
                    .AsReadOnly();
            }
            catch (Exception e)
            {
                // The error is logged and then rethrown, so callers still see the failure.
                Logger.Default().Error(e);
                throw;
            }
        }

        /// <summary>
        /// Gets all <see cref="ConnectionEntry"/> to be autostarted.
        /// The result is ordered by the time of the last usage from oldest to most recent, s.t. newer entries overwrite older settings.
        /// </summary>
        /// <returns>The <see cref="ConnectionEntry"/>'s.</returns>
        public IReadOnlyList<ConnectionEntry> GetAllAutostartEntries()
        {
            try
            {
                // Sorted oldest first, so a caller that applies the settings in this order ends
                // with the values of the most recently used entry.
                return this._connectionHistoryCollection.Include(x => x.DeviceSettings)
                    .Query()
                    .Where(entry => entry.IsAutostart)
                    .Where(entry => entry.DeviceSettings.BoilerControllerType != BoilerControllerType.NoDevice) //Avoid to show "undefined device" in the connection list
                    .OrderBy(entry => entry.LastUsed, Query.Ascending)
                    .ToList()
                    .AsReadOnly();
            }
            catch (Exception e)
            {
                Logger.Default().Error(e);
                throw;
            }
        }

        /// <summary>
        /// Gets all controllers that are marked as favorite
        /// </summary>
        /// <returns>The <see cref="ConnectionEntry"/>'s with the <see cref="ConnectionEntry.IsFavorite"/> set to <c>true</c>.</returns>
        public IReadOnlyList<ConnectionEntry> GetAllFavoriteEntries()
        {
            // Unlike the other list queries, this one has no try/catch, so exceptions reach the
            // caller without being logged here.
            return this._connectionHistoryCollection.Include(x => x.DeviceSettings)
                .Query()
                .Where(entry => entry.IsFavorite)
                .Where(entry => entry.DeviceSettings.BoilerControllerType != BoilerControllerType.NoDevice) //Avoid to show "undefined device" in the connection list
                .OrderByDescending(entry => entry.LastUsed)
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// Deletes a connection entry.
        /// </summary>
        /// <param name="connectionEntry">The connection entry.</param>
        /// <returns>True if the connection entry is removed, false if not.</returns>
        public bool DeleteEntry(ConnectionEntry connectionEntry)
        {
            // A null entry is reported as not deleted instead of raising an exception.
            if (connectionEntry == null)
            {
                return false;
            }

            // The settings id is read before the entry is deleted, so it is still available for
            // the check for other references below.
            long connectionSettingsId = connectionEntry.DeviceSettings.Id;

            // If the entry is not found, nothing else is removed.
            if (!this._connectionHistoryCollection.Delete(connectionEntry.Id))
            {
                return false;
            }

            // ReSharper disable once AccessToModifiedClosure
            if (!this._connectionHistoryCollection.Include(x => x.DeviceSettings)
                    .Exists(x => x.DeviceSettings.Id == connectionSettingsId))
            {
                // Settings can be shared by several entries, so they are deleted only once the
                // last entry referencing them is gone.
                this._deviceSettingsCollection.Delete(connectionSettingsId);
            }

            return true;
        }

        /// <summary>
        /// Deletes a device settings.
        /// </summary>
        /// <param name="deviceSettings">The device settings.</param>
        /// <returns>True if the device settings have been successfully deleted, false otherwise.</returns>
        public bool DeleteEntry(DeviceSettings deviceSettings)
        {
            if (deviceSettings == null)
            {
                return false;
            }

            // Deletes only the settings document; any connection entries that still reference it
            // are left unchanged.
            return this._deviceSettingsCollection.Delete(deviceSettings.Id);
        }

        /// <summary>
        /// Gets a device settings entry for the specified CacheKey.
        /// </summary>
        /// <param name="cacheKey">The cache key.</param>
        /// <returns>The device settings entry if present, otherwise <code>null</code>.</returns>
        public DeviceSettings GetDeviceSettings(Communication.Common.Caching.CacheKey cacheKey)
        {
            // The database query narrows the candidates by controller type; the cache-key
            // comparison then runs in memory, because the stored key must first be converted with
            // ToConnectionCacheKey.
            return this._deviceSettingsCollection.Find(
                    x => x.BoilerControllerType == cacheKey.ControllerType)
                .FirstOrDefault(
                    x =>
                    {
                        var x1 = CacheKey.ToConnectionCacheKey(x.CacheKey);

                        // A stored key that converts to null never matches, so such records are
                        // skipped instead of failing.
                        return x1 != null && x1.Equals(cacheKey);
                    });
        }

        #endregion

        #region -------------------------- Database Version Handling ------------------

        /// <summary>
        /// Runs only through MigratePendingChanges. It never throws: any exception is logged and
        /// the file keeps whatever version the last completed step wrote.
        /// </summary>
        private void SetVersionAndMigrateIfNecessary(bool isNewFile)
        {
            try
            {
                // A brand-new file has no legacy data, so it is stamped with USER_VERSION directly
                // and no migration step runs.
                if (isNewFile)
                {
                    //Make sure that we do not set the user version of the database connection with the previous connection
                    this._database.Commit();

                    //Set the current version
                    this._database.UserVersion = USER_VERSION;

                    //Make sure this graceful change is transfered if anything goes wrong afterwards
                    this._database.Commit();

                    //Normalize the file going forward
                    this._database.Checkpoint();

                    // Returns before the version comparison, so the migration methods never run on
                    // a fresh file.
                    return;
                }

                //Get the current stored version:
                int version = this._database.UserVersion;

                //Stop if the file is latest version
                if (version == USER_VERSION)
                {
                    return;
                }

                //Log the migration
                this._logger.Info($"Connection entry DAO version (v{version}) not matching with the implementation (v{USER_VERSION}). Starting migration process.");

                //Abort migration for version changes not handled here
                if (version > USER_VERSION)
                {
                    //We cannot assume to handle any aggregated data from newer versions correctly this the feature might behave differently
                    this._logger.Warn("Reading connection entry DAO with a higher version than supported. This might lead to unwanted side effects! Aborting migration.");

                    // Newer files are read as they are, without any downgrade.
                    return;
                }
                else
                {
                    // Each check uses the version read at the start, so the steps run in sequence.
                    // For example, a file at version 1 runs steps two, three and four, while a
                    // file at version 3 runs only step four.
                    if (version < 2)
                    {
                        this.MigrateToVersionTwo();
                    }

                    if (version < 3)
                    {
                        this.MigrateToVersionThree();
                    }

                    if (version < 4)
                    {
                        this.MigrateToVersionFour();
                    }
                }
            }
            catch (Exception e)
            {
                this._logger.Error($"[{nameof(ConnectionEntryDao)}.{nameof(SetVersionAndMigrateIfNecessary)}] Failed", e);
            }
        }

        /// <summary>
        /// Rewrites the legacy "Connections" documents in place as raw BSON, without the typed
        /// model.
        /// </summary>
        private void MigrateToVersionTwo()
        {
            const int toVersion = 2;
            int fromVersion = this._database.UserVersion;
            // Set just before Checkpoint, so the catch block can tell a checkpoint failure, where
            // the data is already committed, from an earlier failure that needs a rollback.
            bool checkpoint = false;

            try
            {
                this._logger.Info($"Connection entry DAO migration from v{fromVersion} to v{toVersion}");

                // A false result means an outer transaction is already open on this thread; the
                // migration then logs a warning and carries on inside it.
                if (!this._database.BeginTrans())
                {
                    this._logger.Warn($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. The thread was already in a transaction.");
                }

                this._logger.Info($"Connection entry DAO migration from v{fromVersion} to v{toVersion} -> Dropping obsolete data.");

                int processed = 0;
                int epFieldsDropped = 0;
                int fbFieldsDropped = 0;
                int bdFieldsDropped = 0;
                int serializeErrors = 0;

                // Filled into documents that have no CacheKey, with every field set to -1; this
                // guarantees that step four later finds a CacheKey and does not discard the entry.
                CacheKey defaultCacheKey = new CacheKey
                                           {
                                               BoilerNumber = -1,
                                               VersionMajor = -1,
                                               VersionMinor = -1,
                                               VersionBuild = -1,
                                               VersionRevision = -1
                                           };

                ILiteCollection<BsonDocument> collection = this._database.GetCollection("Connections", BsonAutoId.ObjectId);
                // Materialized with ToList before any update, so documents are not changed while a
                // cursor over the same collection is still open.
                List<BsonDocument> allEntries = collection.FindAll().ToList();

                foreach (BsonDocument entry in allEntries)
                {
                    processed++;

                    bool update = false;

                    // Remove returns true only when the field existed, so the counters and the
                    // update flag reflect real changes.
                    if (entry.Remove("EndPoint"))
                    {
                        epFieldsDropped++;
                        update = true;
                    }

                    if (entry.Remove("FromDatabase"))
                    {
                        fbFieldsDropped++;
                        update = true;
                    }

                    if (entry.Remove("Baudrate"))
                    {
                        bdFieldsDropped++;
                        update = true;
                    }

                    if (!entry.ContainsKey("CacheKey"))
                    {
                        entry.Add("CacheKey", BsonMapper.Global.ToDocument(defaultCacheKey));
                        update = true;
                    }

                    // Only changed documents are written back. An update that returns false is
                    // counted as a serialization error and does not stop the loop.
                    if (update && !collection.Update(entry))
                    {
                        serializeErrors++;
                    }
                }

                if (!this._database.Commit())
                {
                    this._logger.Warn($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. The transaction was not committed.");
                }

                // The version is written only after the commit, so a failure earlier leaves the
                // old version and the step runs again the next time.
                this._database.UserVersion = toVersion;

                this._logger.Info($"Migration finished: Processed={processed}; " +
                                  $"DroppedFields=({epFieldsDropped}/{fbFieldsDropped}/{bdFieldsDropped}) (EP/DB/BD); " +
                                  $"SerializeErrors={serializeErrors}");

                checkpoint = true;

                // Flushes the committed changes into the data file.
                this._database.Checkpoint();
            }
            catch (Exception e)
            {
                if (checkpoint)
                {
                    this._logger.Error($"Connection entry DAO migration from v{fromVersion} to v{toVersion} failed to create checkpoint.", e);
                }
                else
                {
                    this._logger.Error($"Connection entry DAO migration from v{fromVersion} to v{toVersion} failed.", e);

                    // The rollback has its own try/catch so that a second failure is logged and
                    // does not escape the migration.
                    try
                    {
                        if (!this._database.Rollback())
                        {
                            this._logger.Error($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. Failed to rollback.");
                        }
                    }
                    catch (Exception e2)
                    {
                        this._logger.Error($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. Failed to rollback.", e2);
                    }
                }
            }
        }

        /// <summary>
        /// Works on the same legacy "Connections" documents as step two, removing IsHistory and
        /// converting saved login credentials.
        /// </summary>
        private void MigrateToVersionThree()
        {
            const int toVersion = 3;
            int fromVersion = this._database.UserVersion;
            bool checkpoint = false;

            try
            {
                this._logger.Info($"Connection entry DAO migration from v{fromVersion} to v{toVersion}");

                if (!this._database.BeginTrans())
                {
                    this._logger.Warn($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. The thread was already in a transaction.");
                }

                this._logger.Info($"Connection entry DAO migration from v{fromVersion} to v{toVersion} -> Dropping obsolete data and migrating saved credentials.");

                int processed = 0;
                int hfFieldsDropped = 0;
                int cpFieldsDropped = 0;
                int serializeErrors = 0;
                int credentialsMigrated = 0;

                ILiteCollection<BsonDocument> collection = this._database.GetCollection("Connections", BsonAutoId.ObjectId);
                List<BsonDocument> allEntries = collection.FindAll().ToList();

                foreach (BsonDocument entry in allEntries)
                {
                    processed++;

                    bool update = false;

                    if (entry.Remove("IsHistory"))
                    {
                        update = true;
                        hfFieldsDropped++;
                    }

                    // Only the UserCode of the old LoginCredentials subdocument is carried over;
                    // the null check covers a LoginCredentials value that is not a document.
                    if (entry.ContainsKey("LoginCredentials"))
                    {
                        BsonDocument lc = entry["LoginCredentials"].AsDocument;

                        if (lc != null && lc.ContainsKey("UserCode"))
                        {
                            // An existing Credentials field is kept. For example, an entry that
                            // already has Credentials and also an old LoginCredentials loses only
                            // the old field.
                            if (!entry.ContainsKey("Credentials"))
                            {
                                Credentials credentials = new Credentials(lc["UserCode"].AsInt32);

                                entry.Add("Credentials", BsonMapper.Global.ToDocument(credentials));

                                credentialsMigrated++;
                                update = true;
                            }
                        }

                        // Removed whether or not credentials were converted, so no
                        // LoginCredentials field is left after this step.
                        if (entry.Remove("LoginCredentials"))
                        {
                            cpFieldsDropped++;
                            update = true;
                        }
                    }

                    // As in step two, a failed update is counted as a serialization error and the
                    // loop continues.
                    if (update && !collection.Update(entry))
                    {
                        serializeErrors++;
                    }
                }

                if (!this._database.Commit())
                {
                    this._logger.Warn($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. The transaction was not committed.");
                }

                // Set after the commit, so a step that fails before this point is attempted again
                // on the next start.
                this._database.UserVersion = toVersion;

                this._logger.Info($"Migration finished: Processed={processed}; " +
                                  $"DroppedFields={hfFieldsDropped}/{cpFieldsDropped} (HF/CP); " +
                                  $"Migrated={credentialsMigrated}; " +
                                  $"SerializeErrors={serializeErrors}");

                checkpoint = true;

                this._database.Checkpoint();
            }
            catch (Exception e)
            {
                if (checkpoint)
                {
                    this._logger.Error($"Connection entry DAO migration from v{fromVersion} to v{toVersion} failed to create checkpoint.", e);
                }
                else
                {
                    this._logger.Error($"Connection entry DAO migration from v{fromVersion} to v{toVersion} failed.", e);

                    try
                    {
                        if (!this._database.Rollback())
                        {
                            this._logger.Error($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. Failed to rollback.");
                        }
                    }
                    catch (Exception e2)
                    {
                        this._logger.Error($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. Failed to rollback.", e2);
                    }
                }
            }
        }

        /// <summary>
        /// Splits each flat legacy document into a connection entry with a nested
        /// ConnectionSettings subdocument and a database reference to a shared DeviceSettings
        /// document. The source documents are only read, not removed.
        /// </summary>
        private void MigrateToVersionFour()
        {
            const int toVersion = 4;
            int fromVersion = this._database.UserVersion;
            bool checkpoint = false;

            try
            {
                this._logger.Info($"Connection entry DAO migration from v{fromVersion} to v{toVersion}");

                if (!this._database.BeginTrans())
                {
                    this._logger.Warn($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. The thread was already in a transaction.");
                }

                int processed = 0;
                int newDeviceSettings = 0;
                int migrated = 0;
                int serializeErrors = 0;

                ILiteCollection<BsonDocument> sourceCollection = this._database.GetCollection("Connections", BsonAutoId.ObjectId);
                // The new collections are opened with Int64 automatic ids, so every inserted
                // document gets a fresh numeric id.
                ILiteCollection<BsonDocument> collection = this._database.GetCollection(COLLECTION_NAME_CONNECTION_HISTORY, BsonAutoId.Int64);
                ILiteCollection<BsonDocument> deviceSettingsCollection = this._database.GetCollection(COLLECTION_NAME_DEVICE_SETTINGS, BsonAutoId.Int64);

                // Sorted newest LastUsed first, and documents without LastUsed sort as the Unix
                // epoch, so they come last. The first document seen for a cache key therefore
                // supplies that key's device fields.
                List<BsonDocument> allEntries = [.. sourceCollection.FindAll().OrderByDescending(x => x.Keys.Contains("LastUsed") ? x["LastUsed"].AsDateTime : DateTime.UnixEpoch)];
                // Maps the string form of a CacheKey value to the id of the settings document
                // already inserted for it, so entries that share a key share one settings
                // document.
                Dictionary<string, BsonValue> createdSettings = [];

                foreach (BsonDocument entry in allEntries)
                {
                    // Each document is handled in its own try, so one bad document is counted and
                    // logged without aborting the rest.
                    try
                    {
                        processed++;

                        // Documents without a CacheKey are dropped and not migrated; after step
                        // two this covers only documents whose update failed there.
                        if (!entry.ContainsKey("CacheKey"))
                        {
                            this._logger.Warn($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. Discard entry since it does not contain a CacheKey property.");
                            continue;
                        }

                        Dictionary<string, BsonValue> connectionSettings = [];
                        Dictionary<string, BsonValue> deviceSettings = [];
                        Dictionary<string, BsonValue> connectionEntry = [];

                        // Sorts each field into one of the three target documents by name.
                        foreach (var (key, value) in entry)
                        {
                            switch (key)
                            {
                                // ConnectionSettings
                                case "ConnectionType":
                                case "Address":
                                case "Port":
                                case "DirectEthernetType":
                                case "DirectEthernetNetmask":
                                case "SerialPort":
                                    connectionSettings[key] = value;
                                    break;

                                // DeviceSettings
                                case "IsCustomDeviceName":
                                case "DeviceName":
                                case "BoilerControllerType":
                                case "CacheKey":
                                    deviceSettings[key] = value;
                                    break;

                                // ConnectionEntry
                                case "IsFavorite":
                                case "Permission":
                                case "LastUsed":
                                case "IsAutostart":
                                case "Credentials":
                                    connectionEntry[key] = value;
                                    break;
                                // The legacy id is dropped; the new documents receive ids on
                                // insert.
                                case "_id":
                                    // Do not migrate
                                    break;
                                default:
                                    // Unknown fields are logged and left out of the migrated
                                    // documents.
                                    this._logger.Warn($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. Unknown document key: {key}");
                                    break;
                            }
                        }

                        // For example, if a newer and an older entry share one CacheKey, the newer
                        // one inserts the settings and records their id, and the older one finds
                        // that id and only adds its connection entry, so its device fields are not
                        // used.
                        if (!deviceSettings.TryGetValue("CacheKey", out var cacheKey) ||
                            !createdSettings.TryGetValue(cacheKey.ToString(), out var deviceSettingsId))
                        {
                            BsonDocument settings = new(deviceSettings);

                            deviceSettingsId = deviceSettingsCollection.Insert(settings);
                            // The CacheKey lookup cannot fail here, because documents without that
                            // field were skipped above.
                            createdSettings[cacheKey.ToString()] = deviceSettingsId;
                            newDeviceSettings++;
                        }

                        connectionEntry["ConnectionSettings"] = new BsonDocument(connectionSettings);
                        // Stored under the DeviceSettings field name, which is what Include(x =>
                        // x.DeviceSettings) resolves when the typed collection reads the entry
                        // back.
                        connectionEntry[COLLECTION_NAME_DEVICE_SETTINGS] = BsonValue.DbRef(deviceSettingsId, COLLECTION_NAME_DEVICE_SETTINGS);

                        collection.Insert(new BsonDocument(connectionEntry));
                        migrated++;
                    }
                    catch (Exception e)
                    {
                        serializeErrors++;
                        this._logger.Error($"Connection entry DAO migration from v{fromVersion} to v{toVersion}: {e}", e);
                    }
                }

                // All inserts are committed together; a false result means an outer transaction
                // stays in charge, so the data may not be on disk yet.
                if (!this._database.Commit())
                {
                    this._logger.Warn($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. The transaction was not committed.");
                }

                // Marks the file as current even if some documents were counted as serialization
                // errors.
                this._database.UserVersion = toVersion;

                this._logger.Info($"Migration finished: Processed={processed}; " +
                                  $"Migrated={migrated}; " +
                                  $"DeviceSettings={newDeviceSettings}; " +
                                  $"SerializeErrors={serializeErrors}");

                checkpoint = true;
                // Failures from here on are logged as checkpoint failures and do not trigger a
                // rollback.
                this._database.Checkpoint();
            }
            catch (Exception e)
            {
                if (checkpoint)
                {
                    this._logger.Error($"Connection entry DAO migration from v{fromVersion} to v{toVersion} failed to create checkpoint.", e);
                }
                else
                {
                    this._logger.Error($"Connection entry DAO migration from v{fromVersion} to v{toVersion} failed.", e);

                    try
                    {
                        // Undoes the inserts into the new collections after a failure before the
                        // commit.
                        if (!this._database.Rollback())
                        {
                            this._logger.Error($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. Failed to rollback.");
                        }
                    }
                    catch (Exception e2)
                    {
                        this._logger.Error($"Connection entry DAO migration from v{fromVersion} to v{toVersion}. Failed to rollback.", e2);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Follows the dispose pattern: managed resources are released only when called from
        /// Dispose, and repeated calls do nothing because of the _disposed flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                // The null-conditional call is there because a disposed instance has already set
                // the database to null.
                this._database?.Dispose();
                this._database = null;

                // The collections are cleared together with the database, because they belong to
                // the connection that was just closed.
                this._connectionHistoryCollection = null;
                this._deviceSettingsCollection = null;
            }

            this._disposed = true;
        }

        /// <summary>
        /// Releases all resources used by this class.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Skips the finalizer, since the resources have already been released.
            GC.SuppressFinalize(this);
        }
    }
}
