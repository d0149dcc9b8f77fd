/*
 * Stores trend tab settings, per-tab trend line configurations and per-source access timestamps in
 * one LiteDB database, and upgrades older database layouts when it is opened for writing. The
 * constructor opens the database and, unless it is read-only, runs the chained migrations before
 * returning. Tab and access records live in two fixed collections that are opened lazily. Each
 * tab's line configurations sit in their own collection, reached through a cached
 * TrendTabConfigLineCollection wrapper. Dropping a tab or deleting a source touches both the fixed
 * collections and the per-tab ones. Dispose closes the database and, for temporary databases,
 * deletes its files.
 */
namespace Visualization.App.Model.TrendSystem.Config.Dao
{
	#region

	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using global::Common.Util;
	using global::Communication.Common.Caching;
	using global::LiteDB;
	using global::Visualization.App.Migration;
	using log4net;
	using Logging;
	using Tabs;
	using Util;

	#endregion

	/// <summary>
	/// Owns the LiteDatabase it opens, so callers must dispose it to release the file and, for
	/// temporary databases, to remove it.
	/// </summary>
	internal sealed class TrendTabsConfigurationDao : IDisposable, ITrendTabsConfigurationDao
	{
		/// <summary>
		/// Names of the two fixed collections; per-tab line configuration collections are named
		/// with a "tab_" prefix instead.
		/// </summary>
		private const string COLLECTION_NAME_ACCESS_INFO = "access";
		private const string COLLECTION_NAME_TABS = "tabs";

		/// <summary>
		/// Schema version kept in the database's UserVersion. A database at a lower non-zero
		/// version is migrated step by step up to this value, so raising it needs a matching
		/// MigrateToVersion step in SetVersionAndMigrateIfNecessary.
		/// </summary>
		private const int USER_VERSION = 5;

		/// <summary>
		/// _isTemporary makes Dispose delete the database files; _isReadOnly skips migration,
		/// checkpoint tuning and index creation.
		/// </summary>
		private readonly bool _isTemporary;
		private readonly bool _isReadOnly;

		private readonly ILiteDatabase _database;
		/// <summary>
		/// Opened lazily by the private getters below and cleared by Dispose.
		/// </summary>
		private ILiteCollection<TrendTabInfo> _tabInfoCollection;
		private ILiteCollection<AccessInfo> _accessInfoCollection;
		/// <summary>
		/// Cache of per-tab line configuration wrappers keyed by tab ID, guarded by
		/// _lineConfigurationsLock; entries are created on first use and removed by DropTab.
		/// </summary>
		private readonly Dictionary<int, TrendTabConfigLineCollection> _lineConfigurations;
		private readonly object _lineConfigurationsLock = new object();
		private bool _disposed;

		private readonly ILog _logger = Logger.Default();

		/// <summary>
		/// Taken from the connection string; Dispose uses it to delete the files of a temporary
		/// database.
		/// </summary>
		public string FileName { get; }

		public TrendTabsConfigurationDao(LiteDbConnectionString connectionString)
		{
			_database = new LiteDatabase(connectionString.ToString());
			// Enums are stored as their integer values rather than their names, so stored
			// documents depend on the enum numbers.
			_database.Mapper.EnumAsInteger = true;
			_isTemporary = connectionString.IsTemporary;
			_isReadOnly = connectionString.IsReadOnly;
			FileName = connectionString.FileName;

			_lineConfigurations = new Dictionary<int, TrendTabConfigLineCollection>();

			// A read-only database is used as found: no version check, no migration, and the
			// checkpoint size keeps its default.
			if (_isReadOnly)
				return;

			// Throws if a migration step reports failure, so construction fails rather than
			// returning a DAO over an older layout; steps already committed stay in the file.
			SetVersionAndMigrateIfNecessary();

			// Set database checkpoint size (WAL)
			_database.CheckpointSize = 5;
		}

		public IEnumerable<TrendTabInfo> GetTabInfos()
		{
			var infos = GetTabInfoCollection().FindAll();
			return infos;
		}

		public TrendTabInfo GetTabInfo(int tabId)
		{
			// FindById returns null when no tab with that ID is stored.
			var info = GetTabInfoCollection().FindById(tabId);
			return info;
		}

		/// <summary>
		/// LiteDB's Upsert returns true when it inserts a new document and false when it updates an
		/// existing one, so false here does not mean failure.
		/// </summary>
		public bool UpsertTabInfo(TrendTabInfo info)
		{
			var result = GetTabInfoCollection().Upsert(info);
			return result;
		}

		/// <summary>
		/// Returns false and leaves line configurations untouched when no tab with that ID exists;
		/// otherwise it removes the tab record, its cached wrapper and its line configuration
		/// collection.
		/// </summary>
		public bool DropTab(int tabId)
		{
			var result = GetTabInfoCollection().Delete(tabId);
			if (!result)
				return false;

			// Remove linear configuration collection.
			lock (_lineConfigurationsLock)
			{
				// With the cached wrapper gone, a later call for the same ID builds a new wrapper
				// through GetLineConfigurationsCollection.
				_lineConfigurations.Remove(tabId);
				// Shrinks the dictionary's capacity to at least the remaining count plus one; for
				// example, three entries left gives room for four.
				_lineConfigurations.TrimExcess(_lineConfigurations.Count + 1);
			}

			// Drop trend line configurations collection.
			var trendLineConfigCollectionName = TrendTabConfigLineCollection.GetCollectionName(tabId);
			_database.Commit(); // Make sure to commit pending transactions or `DropCollection()` might brick. 
			var anyChanges = _database.DropCollection(trendLineConfigCollectionName);
			// A missing collection only logs a warning; the tab record is already deleted, so the
			// method still returns true.
			if (!anyChanges)
				Logger.Default().Warn($"[{nameof(TrendTabsConfigurationDao)}.{nameof(DropTab)}] No trend line configurations collection found.");

			return true;
		}

		public IEnumerable<AccessInfo> GetAccessInfos()
		{
			var infos = GetAccessInfoCollection().FindAll();
			return infos;
		}

		/// <summary>
		/// Each ID is looked up by its stored key field: a missing one is inserted, an existing one
		/// gets the new timestamp. Duplicate IDs in the input end up as one record, because the
		/// second lookup finds the record that the first pass inserted.
		/// </summary>
		public void UpsertAccessInfos(IEnumerable<string> sourceIds, DateTime timestamp)
		{
			var collection = GetAccessInfoCollection();
			// Stored as Unix milliseconds, the same form the v3 and v4 migrations use when they
			// create access infos.
			var timestampMs = DateTimeEx.ToUnixMs(timestamp);
			foreach (var sourceId in sourceIds)
			{
				var info = collection.FindOne(Query.EQ("key", sourceId));
				if (info == null)
				{
					info = new AccessInfo(sourceId, timestampMs);
					collection.Insert(info);
				}
				else
				{
					info.Timestamp = timestampMs;
					collection.Update(info);
				}
			}
		}

		/// <summary>
		/// Deletes by document ID; a null argument returns false without touching the database.
		/// </summary>
		public bool DeleteAccessInfo(AccessInfo info)
		{
			if (info == null)
				return false;
			
			var accessInfoCollection = GetAccessInfoCollection();
			var result = accessInfoCollection.Delete(info.Id);
			return result;
		}

		/// <summary>
		/// This overload and the ones below delegate to the per-tab wrapper, which is created and
		/// cached on the first call for that tab ID.
		/// </summary>
		public IEnumerable<TrendLineConfiguration> GetTrendLineConfigurations(int tabId)
		{
			return GetLineConfigurationsCollection(tabId).GetLineConfigs();
		}

		public IEnumerable<TrendLineConfiguration> GetTrendLineConfigurations(int tabId, string sourceId, bool onlySelected = false)
		{
			return GetLineConfigurationsCollection(tabId).GetLineConfigs(sourceId, onlySelected);
		}

		public IEnumerable<TrendLineConfiguration> GetTrendLineConfigurations(int tabId, IEnumerable<string> sourceIds, bool onlySelected = false)
		{
			return GetLineConfigurationsCollection(tabId).GetLineConfigs(sourceIds, onlySelected);
		}

		public IEnumerable<TrendLineConfiguration> GetTrendLineConfigurationsByValueId(int tabId, string valueId)
		{
			return GetLineConfigurationsCollection(tabId).GetLineConfigsByValueId(valueId);
		}

		public int UpsertTrendLineConfigurations(int tabId, IEnumerable<TrendLineConfiguration> lineConfigurations)
		{
			var result = GetLineConfigurationsCollection(tabId).UpsertLineConfigs(lineConfigurations);
			return result;
		}

		/// <summary>
		/// Returns the wrapper's result from ApplyConfigurations; targetSourceId and fullApply are
		/// passed through unchanged.
		/// </summary>
		public int ApplyTrendLineConfigurations(int tabId, IEnumerable<TrendLineConfiguration> configurations, string targetSourceId, bool fullApply = false)
		{
			var result = GetLineConfigurationsCollection(tabId).ApplyConfigurations(configurations, targetSourceId, fullApply);
			return result;
		}

		/// <summary>
		/// Removes a source's line configurations from every tab collection and its access info.
		/// The returned count covers only the removed line configurations; the access info deletion
		/// is not counted.
		/// </summary>
		public int DeleteConfigurationsForSource(string sourceId)
		{
			var anyChanges = 0;

			// Tabs are found from collection names rather than from the tabs collection, so a line
			// configuration collection is cleaned even when its tab record is missing.
			var tabCollections = _database.GetCollectionNames().Where(x => x.StartsWith("tab_", StringComparison.Ordinal));
			foreach (var collection in tabCollections)
			{
				// Strips the four-character prefix; for example, "tab_07" yields "07" and tab ID
				// 7. A name such as the pre-v3 "tab_configurations" fails to parse, so it is
				// logged and skipped.
				var tabIdStr = collection[4..];
				if (!int.TryParse(tabIdStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tabId))
				{
					Logger.Default().Fatal($"[{nameof(TrendTabsConfigurationDao)}.{nameof(DeleteConfigurationsForSource)}] Failed to parse tab ID ({tabIdStr})");
					continue;
				}

				// Builds and caches a wrapper for each tab visited if none exists yet.
				var configCollection = GetLineConfigurationsCollection(tabId);
				anyChanges += configCollection.DeleteLineConfigs(sourceId);
			}

			// Access info.
			var accessInfoCollection = GetAccessInfoCollection();
			// Uses the same key-field query as UpsertAccessInfos.
			var accessInfo = accessInfoCollection.FindOne(Query.EQ("key", sourceId));
			if (accessInfo != null)
				accessInfoCollection.Delete(accessInfo.Id);

			return anyChanges;
		}

		public void Checkpoint()
		{
			// Writes LiteDB's log into the data file; each migration calls the same method after
			// committing.
			_database.Checkpoint();
		}

		/// <summary>
		/// Opened on first use and reused afterwards. The unique TabId index is ensured only on a
		/// writable database, since a read-only one cannot write it.
		/// </summary>
		private ILiteCollection<TrendTabInfo> GetTabInfoCollection()
		{
			if (_tabInfoCollection != null)
				return _tabInfoCollection;

			_tabInfoCollection = _database.GetCollection<TrendTabInfo>(COLLECTION_NAME_TABS);
			if (!_isReadOnly)
				_tabInfoCollection.EnsureIndex(x => x.TabId, unique: true);

			return _tabInfoCollection;
		}

		/// <summary>
		/// Opened on first use and reused afterwards; no index is ensured here.
		/// </summary>
		private ILiteCollection<AccessInfo> GetAccessInfoCollection()
		{
			if (_accessInfoCollection != null)
				return _accessInfoCollection;

			_accessInfoCollection = _database.GetCollection<AccessInfo>(COLLECTION_NAME_ACCESS_INFO);
			return _accessInfoCollection;
		}

		/// <summary>
		/// Returns the cached wrapper for a tab or creates one, telling it whether the database is
		/// writable.
		/// </summary>
		private TrendTabConfigLineCollection GetLineConfigurationsCollection(int tabId)
		{
			lock (_lineConfigurationsLock)
			{
				if (_lineConfigurations.TryGetValue(tabId, out var collection))
					return collection;
			}

			// The lock is held only for the lookup and for the store, not while the wrapper is
			// built. The store overwrites any entry added for the same tab in between.
			var newCollection = new TrendTabConfigLineCollection(_database, tabId, !_isReadOnly);

			lock (_lineConfigurationsLock)
			{
				_lineConfigurations[tabId] = newCollection;
				return newCollection;
			}
		}

		/// <summary>
		/// Brings the stored UserVersion up to USER_VERSION. Version 0 marks a fresh database and
		/// is simply stamped with the current version. An older version runs every later step in
		/// order, and each step sets its own version; for example, version 3 runs the v4 step and
		/// then the v5 step. A version above USER_VERSION matches no step and is left unchanged.
		/// </summary>
		private void SetVersionAndMigrateIfNecessary()
		{
			var version = _database.UserVersion;
			if (version == USER_VERSION)
				return;

			// New database: just set the current version.
			if (version == 0)
			{
				_database.UserVersion = USER_VERSION;
				return;
			}

			_logger.Info($"Loaded trend configuration database with other version. Version: {version}, current: {USER_VERSION}");

			if (version < 2 && !MigrateToVersionTwo())
				throw new Exception("Trend tab configuration migration to v2 failed!");

			if (version < 3 && !MigrateToVersionThree())
				throw new Exception("Trend tab configuration migration to v3 failed!");

			if (version < 4 && !MigrateToVersionFour())
				throw new Exception("Trend tab configuration migration to v4 failed!");

			if (version < 5 && !MigrateToVersionFive())
				throw new Exception("Trend tab configuration migration to v5 failed!");
		}

		/// <summary>
		/// Works on raw BsonDocuments in the pre-v3 tab_configurations collection, where each tab
		/// embeds its line configurations as an array. Missing Y axis bounds get defaults of -10
		/// and 110. Each line's scaling fields are always set, which overwrites any existing
		/// values.
		/// </summary>
		private bool MigrateToVersionTwo()
		{
			var version = _database.UserVersion;

			// Rollback needed on error?
			var hasStartedTransaction = false;

			try
			{
				_logger.Info($"Trendline configuration DAO migration from v{version} to v2");

				// Begin db transaction to ensure integrity.
				var success = _database.BeginTrans();
				if (!success)
					_logger.Warn($"Trendline configuration DAO migration from v{version} to v2. The thread was already in a transaction.");

				// Add default values.
				_logger.Info($"Trendline configuration DAO migration from v{version} to v2 -> Setting default values for scaling config.");
				var numberOfLineConfigurations = 0;
				var numberOfTabs = 0;
				var numberOfUpdatedTabs = 0;
				var trendTabSource = _database.GetCollection("tab_configurations");
				// ToList loads every document before any update, so the loop does not enumerate a
				// collection it is writing to.
				foreach (var doc in trendTabSource.FindAll().ToList())
				{
					if (!doc.ContainsKey("YAxisLow"))
						doc["YAxisLow"] = -10.0;
					if (!doc.ContainsKey("YAxisHigh"))
						doc["YAxisHigh"] = 110.0;

					numberOfTabs++;
					var lines = doc["LineConfigurations"];
					foreach (var lineConfigurations in lines.AsArray)
					{
						lineConfigurations["ValueAt0"] = 0.0;
						lineConfigurations["ValueAt100"] = 100.0;
						lineConfigurations["Offset"] = 0.0;
						numberOfLineConfigurations++;
					}

					// A failed update only logs an error; the migration still commits and reports
					// success.
					var updateSuccess = trendTabSource.Update(doc);
					if (updateSuccess)
						numberOfUpdatedTabs++;
					else
						_logger.Error($"Trendline configuration DAO migration from v{version} to v2 -> Could not update tab configuration.");
				}

				// Commit and set user version.
				success = _database.Commit();
				if (success)
					_logger.Info($"Trendline configuration DAO migration from v{version} to v2 -> The transaction was committed.");

				// The version is set only after the commit, so an exception before this line
				// leaves the database at its earlier version and takes the rollback path.
				_database.UserVersion = 2;

				// Log results.
				_logger.Info($"Migration finished: LineConfigs={numberOfLineConfigurations}; " +
				             $"TotalTabs={numberOfTabs}; " +
				             $"UpdatedTabs={numberOfUpdatedTabs}");
				// From here on the migration counts as done. An exception from Checkpoint is
				// logged as a checkpoint failure and returns false without a rollback, which still
				// makes the caller throw.
				hasStartedTransaction = true;
				_database.Checkpoint();

				return true;
			}
			catch (Exception ex)
			{
				// A rollback error is itself logged and swallowed, so the method still returns
				// false.
				if (hasStartedTransaction)
				{
					_logger.Error($"Trendline configuration DAO migration from v{version} to v2 -> failed to create checkpoint.", ex);
					return false;
				}

				_logger.Error($"Trendline configuration DAO migration from v{version} to v2 -> failed.", ex);

				try
				{
					var success = _database.Rollback();
					if (!success)
						_logger.Error($"Trendline configuration DAO migration from v{version} to v2 -> Failed to rollback.");
				}
				catch (Exception rollbackException)
				{
					_logger.Error($"Trendline configuration DAO migration from v{version} to v2 -> Failed to rollback.", rollbackException);
				}

				return false;
			}
		}

		/// <summary>
		/// Moves each embedded tab from tab_configurations into the tabs collection as a
		/// TrendTabInfo, and moves its lines into the tab's own line configuration collection. It
		/// then records one access info per distinct source ID and drops the old collection.
		/// </summary>
		private bool MigrateToVersionThree()
		{
			var version = _database.UserVersion;

			// Rollback needed on error?
			var hasStartedTransaction = false;

			try
			{
				_logger.Info($"Trendline configuration DAO migration from v{version} to v3");

				// Begin db transaction to ensure integrity.
				var success = _database.BeginTrans();
				if (!success)
					_logger.Warn($"Trendline configuration DAO migration from v{version} to v3. The thread was already in a transaction.");

				_logger.Info($"Trendline configuration DAO migration from v{version} to v3 -> Migrating trend line configurations.");
				var accessKeys = new HashSet<string>();
				var numberOfLineConfigurations = 0;
				var numberOfTabs = 0;
				var numberOfUpdatedTabs = 0;
				var trendTabSource = _database.GetCollection("tab_configurations");
				foreach (var doc in trendTabSource.FindAll().ToList())
				{
					numberOfTabs++;
					var tabId = doc["_id"].AsInt32;
					var multiSourceEnabled = doc["IsMultiSourceEnabled"].AsBoolean;
					var yAxisLow = doc["YAxisLow"].AsDouble;
					var yAxisHigh = doc["YAxisHigh"].AsDouble;

					// The tab name is the only field checked for presence; a missing or empty name
					// gets the default tab name.
					var tabName = doc.ContainsKey("TabName") ? doc["TabName"].AsString : null;
					if (string.IsNullOrEmpty(tabName))
						tabName = TrendConfigurationUtil.GetDefaultTabName();

					var tabInfo = new TrendTabInfo
					{
						TabId = tabId,
						IsMultiSourceEnabled = multiSourceEnabled,
						TabName = tabName,
						YAxisLow = yAxisLow,
						YAxisHigh = yAxisHigh
					};

					// Add tab to new collection.
					var tabInfoCollection = GetTabInfoCollection();
					tabInfoCollection.Upsert(tabInfo);

					// Add trend line configurations.
					var lines = doc["LineConfigurations"].AsArray;
					// The wrapper created here is cached, so later calls for this tab reuse it.
					var newLineConfigsCollection = GetLineConfigurationsCollection(tabId);
					foreach (var line in lines)
					{
						var valueId = line["_id"].AsString;
						var sourceId = line["SourceId"].AsString;
						var isEnabled = line["IsEnabled"].AsBoolean;
						var isSelected = line["IsSelected"].AsBoolean;
						var offset = line["Offset"].AsDouble;
						var valueAt0 = line["ValueAt0"].AsDouble;
						var valueAt100 = line["ValueAt100"].AsDouble;
						var lineThickness = line["LineThickness"].AsDouble;
						var lineColorHex = line["LineColorHex"].AsString;
						var isAxisVisible = line["IsAxisVisible"].AsBoolean;

						var newConfig = new TrendLineConfiguration
						{
							ValueId = valueId,
							SourceId = sourceId,
							IsEnabled = isEnabled,
							IsSelected = isSelected,
							Offset = offset,
							ValueAt0 = valueAt0,
							ValueAt100 = valueAt100,
							LineThickness = lineThickness,
							LineColorHex = lineColorHex,
							IsAxisVisible = isAxisVisible
						};

						// Insert into database collection.
						newLineConfigsCollection.UpsertLineConfigs(new[] { newConfig });
						// The set keeps each source ID once, however many tabs or lines use it, so
						// each source gets a single access info below.
						accessKeys.Add(sourceId);
						numberOfLineConfigurations++;
					}

					numberOfUpdatedTabs++;
				}

				// Add access infos to access collection.
				_logger.Info($"Trendline configuration DAO migration from v{version} to v3 -> Initializing access info collection.");
				var accessInfoCollection = GetAccessInfoCollection();
				// All migrated sources share one timestamp, taken at migration time and stored in
				// Unix milliseconds.
				var timestampMs = DateTimeEx.ToUnixMs(DateTime.Now);
				foreach (var key in accessKeys)
				{
					var info = new AccessInfo(key, timestampMs);
					accessInfoCollection.Upsert(info);
				}

				// Commit and drop loose ends preventing v2.
				_logger.Info($"Trendline configuration DAO migration from v{version} to v3 -> Dropping obsolete data.");
				// Commits before dropping, the same step DropTab takes before DropCollection.
				success = _database.Commit();
				if (success)
					_logger.Info($"Trendline configuration DAO migration from v{version} to v3 -> The transaction was committed before drop.");

				_database.DropCollection("tab_configurations");

				// Commit and set user version.
				success = _database.Commit();
				if (success)
					_logger.Info($"Trendline configuration DAO migration from v{version} to v3 -> The transaction was committed.");

				// Set only after both commits; the checkpoint handling that follows matches
				// MigrateToVersionTwo.
				_database.UserVersion = 3;

				// Log results.
				_logger.Info($"Migration finished: LineConfigs={numberOfLineConfigurations}; " +
				             $"TotalTabs={numberOfTabs}; " +
				             $"UpdatedTabs={numberOfUpdatedTabs}");
				hasStartedTransaction = true;
				_database.Checkpoint();

				return true;
			}
			catch (Exception ex)
			{
				if (hasStartedTransaction)
				{
					_logger.Error($"Trendline configuration DAO migration from v{version} to v3 -> failed to create checkpoint.", ex);
					return false;
				}

				_logger.Error($"Trendline configuration DAO migration from v{version} to v3 -> failed.", ex);

				try
				{
					var success = _database.Rollback();
					if (!success)
						_logger.Error($"Trendline configuration DAO migration from v{version} to v3 -> Failed to rollback.");
				}
				catch (Exception rollbackException)
				{
					_logger.Error($"Trendline configuration DAO migration from v{version} to v3 -> Failed to rollback.", rollbackException);
				}

				return false;
			}
		}

		/// <summary>
		/// Rewrites line configuration source IDs that start with "src_" into cache key ID strings,
		/// and leaves other IDs as they are. Lines whose ID cannot be mapped are not changed during
		/// the pass; after the commit they are deleted from every tab together with their access
		/// info. Access infos for mapped IDs are renamed or created.
		/// </summary>
		private bool MigrateToVersionFour()
		{
			var version = _database.UserVersion;

			// Rollback needed on error?
			var hasStartedTransaction = false;

			try
			{
				_logger.Info($"Trendline configuration DAO migration from v{version} to v4");

				// Begin db transaction to ensure integrity.
				var success = _database.BeginTrans();
				if (!success)
					_logger.Warn($"Trendline configuration DAO migration from v{version} to v4. The thread was already in a transaction.");

				_logger.Info($"Trendline configuration DAO migration from v{version} to v4 -> Migrating trend line configuration source IDs.");
				var numberOfLineConfigurations = 0;
				var numberOfUpdatedEntries = 0;
				var numberOfDroppedEntries = 0;
				var numberOfTabs = 0;
				var failedToMigrate = new HashSet<string>(); // Creating a new cache key is not idempotent, so once we fail, we fail for a reason.
				var oldToNewMap = new Dictionary<string, string>(); // Calling TryGetCacheKeyForLegacyFromTrendSourceId causes Recipe cache keys to shuffle.
				// Reads raw documents, so each tab ID comes from the document's _id field.
				var tabInfoCollection = _database.GetCollection(COLLECTION_NAME_TABS);
				foreach (var doc in tabInfoCollection.FindAll().ToList())
				{
					numberOfTabs++;
					var tabId = doc["_id"].AsInt32;

					// The tab ID is padded to at least two digits; for example, tab 7 gives
					// "tab_07" and tab 123 gives "tab_123".
					var collectionName = $"tab_{tabId:D2}";
					var trendLineConfigCollection = _database.GetCollection(collectionName);
					foreach (var config in trendLineConfigCollection.FindAll().ToList())
					{
						numberOfLineConfigurations++;

						// Fix source ID.
						var oldSourceId = config["src_id"].AsString;
						if (oldSourceId.StartsWith("src_", StringComparison.Ordinal) &&
						    !failedToMigrate.Contains(oldSourceId))
						{
							// Each old ID reaches the helper at most once: successes are
							// remembered in this map, and failures in failedToMigrate, which the
							// condition above already checks.
							if (!oldToNewMap.TryGetValue(oldSourceId, out var newSourceId))
							{
								if (!CacheKeyMigrationHelper.TryGetCacheKeyForLegacyFromTrendSourceId(oldSourceId, out var cacheKey))
								{
									_logger.Warn($"[{nameof(TrendTabsConfigurationDao)}.{nameof(MigrateToVersionFour)}] No matching cache key found for: {oldSourceId}");
									failedToMigrate.Add(oldSourceId);
									// Skips only this line. The ID is remembered, so its other
									// lines are skipped without another lookup, and all of them
									// are deleted after the commit.
									continue;
								}

								newSourceId = cacheKey.GetIdString();
								oldToNewMap[oldSourceId] = newSourceId;
							}

							config["src_id"] = newSourceId;

							// Update database.
							var anyChanges = trendLineConfigCollection.Update(config);
							if (anyChanges)
								numberOfUpdatedEntries++;
							else
								_logger.Error($"[{nameof(TrendTabsConfigurationDao)}.{nameof(MigrateToVersionFour)}] Failed to update document: {config}");

						}
					}
				}

				// Commit and drop configurations that could not be migrated.
				success = _database.Commit();
				if (success)
					_logger.Info($"Trendline configuration DAO migration from v{version} to v4 -> The transaction was committed before drop.");

				_logger.Info($"Trendline configuration DAO migration from v{version} to v4 -> Dropping obsolete configurations.");
				foreach (var sourceId in failedToMigrate)
				{
					// Runs after the commit and reuses DeleteConfigurationsForSource, which scans
					// every tab collection and also removes the source's access info.
					var droppedEntries = DeleteConfigurationsForSource(sourceId);
					if (droppedEntries <= 0)
						continue;

					_logger.Info($"Trendline configuration DAO migration from v{version} to v4 -> Dropped {droppedEntries} trend line configs for {sourceId}.");
					numberOfDroppedEntries += droppedEntries;
				}

				// Update access infos.
				var accessInfoCollection = _database.GetCollection<AccessInfo>(COLLECTION_NAME_ACCESS_INFO);
				// Loaded once into memory; each entry is then matched by its old key and updated
				// on its own.
				var accessInfos = accessInfoCollection.FindAll().ToList();
				foreach (var (oldId, newId) in oldToNewMap)
				{
					// Find relevant info.
					var info = accessInfos.FirstOrDefault(x => x.AccessKey == oldId);
					if (info != null)
					{
						info.AccessKey = newId;
						info.Timestamp = DateTimeEx.ToUnixMs(DateTime.Now);
						accessInfoCollection.Update(info);
					}
					else
					{
						accessInfoCollection.Insert(new AccessInfo(newId, DateTimeEx.ToUnixMs(DateTime.Now)));
					}
				}

				// Commit and set user version.
				success = _database.Commit();
				if (success)
					_logger.Info($"Trendline configuration DAO migration from v{version} to v4 -> The transaction was committed.");

				_database.UserVersion = 4;

				// Log results.
				_logger.Info($"Migration finished: LineConfigs={numberOfLineConfigurations}; " +
				             $"UpdatedEntries={numberOfUpdatedEntries}; " +
				             $"DroppedEntries={numberOfDroppedEntries}; " +
				             $"UpdatedTabs={numberOfTabs}");
				hasStartedTransaction = true;
				_database.Checkpoint();

				return true;
			}
			catch (Exception ex)
			{
				if (hasStartedTransaction)
				{
					_logger.Error($"Trendline configuration DAO migration from v{version} to v4 -> failed to create checkpoint.", ex);
					return false;
				}

				_logger.Error($"Trendline configuration DAO migration from v{version} to v4 -> failed.", ex);

				try
				{
					var success = _database.Rollback();
					if (!success)
						_logger.Error($"Trendline configuration DAO migration from v{version} to v4 -> Failed to rollback.");
				}
				catch (Exception rollbackException)
				{
					_logger.Error($"Trendline configuration DAO migration from v{version} to v4 -> Failed to rollback.", rollbackException);
				}

				return false;
			}
		}

		/// <summary>
		/// Renames a source ID prefix in every line configuration of every tab; IDs without the
		/// prefix are left unchanged.
		/// </summary>
		private bool MigrateToVersionFive()
		{
			var version = _database.UserVersion;

			// Rollback needed on error?
			var hasStartedTransaction = false;

			try
			{
				_logger.Info($"Trendline configuration DAO migration from v{version} to v5");

				// Begin db transaction to ensure integrity.
				var success = _database.BeginTrans();
				if (!success)
					_logger.Warn($"Trendline configuration DAO migration from v{version} to v5. The thread was already in a transaction.");

				_logger.Info($"Trendline configuration DAO migration from v{version} to v5 -> Migrating trend line configuration source IDs.");
				var numberOfLineConfigurations = 0;
				var numberOfUpdatedEntries = 0;
				var numberOfTabs = 0;
				var tabInfoCollection = _database.GetCollection(COLLECTION_NAME_TABS);
				foreach (var doc in tabInfoCollection.FindAll().ToList())
				{
					numberOfTabs++;
					var tabId = doc["_id"].AsInt32;

					var collectionName = $"tab_{tabId:D2}";
					var trendLineConfigCollection = _database.GetCollection(collectionName);
					foreach (var config in trendLineConfigCollection.FindAll().ToList())
					{
						numberOfLineConfigurations++;

						// Fix source ID.
						var oldSourceId = config["src_id"].AsString;
						if (oldSourceId.StartsWith("NxG_", StringComparison.Ordinal))
						{
							// string.Replace swaps every occurrence of the old text, not only the
							// leading one, and compares ordinally.
							var newSourceId = oldSourceId.Replace("NxG_", "LTC5000_");
							config["src_id"] = newSourceId;

							// Update database.
							var anyChanges = trendLineConfigCollection.Update(config);
							if (anyChanges)
								numberOfUpdatedEntries++;
							else
								_logger.Error($"[{nameof(TrendTabsConfigurationDao)}.{nameof(MigrateToVersionFive)}] Failed to update document: {config}");
						}
					}
				}

				// Commit and set user version.
				success = _database.Commit();
				if (success)
					_logger.Info($"Trendline configuration DAO migration from v{version} to v5 -> The transaction was committed.");

				// Set only after the commit; the checkpoint handling that follows matches the
				// earlier steps.
				_database.UserVersion = 5;

				// Log results.
				_logger.Info($"Migration finished: LineConfigs={numberOfLineConfigurations}; " +
				             $"UpdatedEntries={numberOfUpdatedEntries}; " +
				             $"UpdatedTabs={numberOfTabs}");
				hasStartedTransaction = true;
				_database.Checkpoint();

				return true;
			}
			catch (Exception ex)
			{
				if (hasStartedTransaction)
				{
					_logger.Error($"Trendline configuration DAO migration from v{version} to v5 -> failed to create checkpoint.", ex);
					return false;
				}

				_logger.Error($"Trendline configuration DAO migration from v{version} to v5 -> failed.", ex);

				try
				{
					var success = _database.Rollback();
					if (!success)
						_logger.Error($"Trendline configuration DAO migration from v{version} to v5 -> Failed to rollback.");
				}
				catch (Exception rollbackException)
				{
					_logger.Error($"Trendline configuration DAO migration from v{version} to v5 -> Failed to rollback.", rollbackException);
				}

				return false;
			}
		}

		public void Dispose()
		{
			// After the first call, repeated calls return at once.
			if (_disposed)
				return;

			// Mark as disposed.
			_disposed = true;

			// Clean up engine and underlying resource.
			_tabInfoCollection = null; // Do this before closing connection.
			_accessInfoCollection = null; // Do this before closing connection.
			_database?.Dispose();

			// Dispose database file if required.
			if (_isTemporary)
			{
				try
				{
					// Deletion runs after the database is disposed, so the file handle is already
					// released; a deletion error is logged and not rethrown.
					LiteDbUtils.DeleteDatabaseFiles(FileName);
				}
				catch (Exception ex)
				{
					Logger.Default().Error("Failed to delete trend configuration db file.", ex);
				}
			}
		}
	}
}
