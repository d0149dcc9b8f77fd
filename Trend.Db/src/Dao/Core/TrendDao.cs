using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Common.Data;
using Common.Util;
using LiteDB;
using log4net;
using Trend.Db.Poco;
using Trend.Db.Util;

namespace Trend.Db.Dao.Core
{
	/// <summary>
	///     Internal <see cref="ITrendDao"/> implementation. Has to be built and setup with the <see cref="TrendDaoBuilder"/>.
	///     Exposes the public <see cref="IReadOnlyTrendDao"/> interface for querying and the internal <see cref="ITrendDao"/>
	///     interface for managing the data.<para/>
	///     The internally used <see cref="LiteDB.LiteDatabase"/> instance (plus the collections/tables) can be either opened
	///     in normal mode (<see cref="DbFileMode.Create"/> and <see cref="DbFileMode.Open"/>) or in import mode (<see cref="DbFileMode.CreateNew"/>).
	///     The import mode is optimized for the case that the size of the (trend) data set given by the start and
	///     end date is known beforehand which is the case when the data series (with known start and end date) shall be imported
	///     into the database. E.g. this could be used to convert a set of CSV data from the file system directly into the database. <b>The open mode is not supported
	///     because it provides no performance benefit over the normal <see cref="DbFileMode.Open"/> use.</b><para/>
	///     The general workflow:<para/>
	///     1. Instantiate a new <see cref="TrendDaoBuilder"/> and pass the appropriate settings, e.g. <see cref="IDbFileOptions.FilePath"/>.
	///     2. Call the <see cref="TrendDaoBuilder.Build"/> method which opens the underlying LiteDB database connection.<para/>
	///     3. Call <see cref="BulkImportEntries"/> - as often as necessary to add the necessary amount of data to be imported
	///     into the database.<para/>
	///     4. Dispose/end the database connection after the import is finished. (Otherwise the pending write memory 
	/// cache 
	///     in this class won't be written to the database.)<para/>
	///     <br/>- Or -<para/>
	///  3. Exchange the current <see cref="TrendDao"/> with a new one which has the <see cref="DbFileMode.Open"/> mode.<para/>
	///  4. Call <see cref="GetTrendData"/> to retrieve trend data for the specified date range.<para/>
	/// </summary>
	internal sealed class TrendDao : ITrendDao, IReadOnlyTrendDao, ILiteDbTrendDaoImpl
	{
		/// <summary>
		/// Step size of the outward search used with includeBefore or includeAfter. With the
		/// default SearchExtraRangeIfRequested of 240000 ms, windows of 60000 ms are queried, so
		/// each side needs at most four windows.
		/// </summary>
		private const int EXTRA_SEARCH_RANGE_MS_PER_ITERATION = 60 * 1000; //60 K
		/// <summary>
		/// Number of cache entries that WriteCacheToDiskIfApplicable leaves behind. A chunk is
		/// written only if more than this many entries would remain: if the utility asks for 50
		/// entries per page, 60 cached entries stay in memory and 61 lead to a write of 50.
		/// </summary>
		private const int KEEP_IN_MEMORY_CACHE_THRESHOLD = 10;
		/// <summary>
		/// Compared with EndTimestamp in AddValueEntries to tell an unset end from a real one. Also
		/// the lower bound below which BulkImportEntries' min and max are ignored.
		/// </summary>
		private static readonly long UNIX_EPOCH_MS = DateTime.UnixEpoch.ToUnixMs();

		/// <summary>
		/// Maximum distance in milliseconds that the includeBefore/includeAfter query searches
		/// beyond the requested range for IDs that have no value at its edges.
		/// </summary>
		public int SearchExtraRangeIfRequested { get; set; } = 1000 * 60 * 4; //4min
		private readonly ILog _logger = Logging.Logger.Default();

		private LiteDbConnectionString _connectionString;
		private LiteDatabase _database;
		private ILiteCollection<TrendErrorEntry> _dbErrorLog;
		private ILiteCollection<TrendValuesPage> _dbValuePages;
		private ILiteCollection<TrendConnectionEvent> _dbConnectionEvents;
		private ILiteCollection<TrendIdMappingInfo> _idMappings;

		/// <summary>
		/// Pending value entries not yet written to pages. Every read and change is made while
		/// holding _memoryCacheLock.
		/// </summary>
		private List<TrendValuesEntry> _memoryCache;
		private object _memoryCacheLock;
		/// <summary>
		/// Two-step page writer state. PageStart means the next write creates a page. PageUpdate
		/// means the next write appends to the page with id _updatePageId, after which the state
		/// returns to PageStart.
		/// </summary>
		private PageState _pageState;
		private long _updatePageId = 0;

		/// <summary>
		/// Set once in the constructor. Import mode leaves the cache out of queries and logs
		/// warnings on the live-write paths.
		/// </summary>
		private readonly bool _isImport;
		private bool _disposed = false;

		/// <summary>
		/// Replaced as a whole by EnsureIdMapping rather than changed in place, so code holding the
		/// old reference keeps a complete map.
		/// </summary>
		private BidirectionalMap<string, ushort> _idMap;
		private TrendDbSerializationUtil _serializationUtil;

		/// <summary>
		/// Raised while size-limit handling runs. It pauses cache writes in
		/// WriteCacheToDiskIfApplicable until FreeSpace or the handler's finally block clears it.
		/// </summary>
		private bool _isFileSizeLimitReached;
		private bool _isFileSizeLimitHandlingInProgress;
		private ISizeLimitReachedHandler _fileSizeLimitReachedHandler;

		internal TrendDao(bool isImport) => _isImport = isImport;

		/// <summary>
		/// Unix milliseconds of the oldest and newest known entries, whether stored or cached. The
		/// range updates treat 0 as unset.
		/// </summary>
		public long StartTimestamp { get; private set; }
		public long EndTimestamp { get; private set; }

		/// <summary>
		///     Should the underlying file/database be deleted when the <see cref="TrendDao.Dispose"/> method is called.<para/>
		///     Default value: <see cref="LiteDbConnectionString.IsTemporary"/>  
		/// </summary>
		public bool DeleteOnDispose { get; set; }

		public string DatabaseFile { get; private set; }

		/// <inheritdoc />
		public void EnsureIndex()
		{
			if (_disposed)
				return;

			// LiteDB keeps an existing index of the same expression, so only missing ones are
			// created.
			_dbValuePages.EnsureIndex(x => x.MinTimestamp);
			_dbValuePages.EnsureIndex(x => x.MaxTimestamp);
			_dbErrorLog.EnsureIndex(x => x.Timestamp);
			_dbConnectionEvents.EnsureIndex(x => x.Timestamp);
		}

		/// <summary>
		/// Only ever raises the limit. The megabyte value becomes bytes (200 gives 209715200) and
		/// is applied only when larger than the current LiteDB limit; the return value says whether
		/// it changed.
		/// </summary>
		public bool UpdateSizeLimit(long sizeInMb)
		{
			if (_disposed || _database.LimitSize >= (sizeInMb * 1024 * 1024))
				return false;

			_database.LimitSize = sizeInMb * 1024 * 1024;
			return true;
		}

		/// <summary>
		/// Synchronized locks on this instance, so concurrent callers, including the unknown-ID
		/// callback, build new mappings one after another and cannot hand out the same internal ID
		/// twice.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void EnsureIdMapping(IEnumerable<string> ids)
		{
			if (_disposed)
				return;

			// Duplicates and IDs already in the map are dropped first, so repeated or known IDs
			// add nothing.
			List<string> notMappedIds = ids.Distinct().Where(x => !_idMap.Forward.TryGet(x, out _)).Distinct()
				.ToList();
			if (notMappedIds.IsEmpty())
				return;

			// Works on a copy so readers of _idMap keep a complete map until the swap below.
			BidirectionalMap<string, ushort> newMapping = new BidirectionalMap<string, ushort>();
			foreach ((string valueId, ushort internalId) in _idMap.Forward.AsDictionary())
				newMapping.Add(valueId, internalId);

			// Picks the lowest internal ID not yet taken, starting at 1. For example, with 1, 2
			// and 4 taken, the next two new IDs get 3 and then 5. Zero is never handed out.
			Func<ushort> internalIdFactory = () =>
			{
				ushort id = 1;
				while (newMapping.Reverse.TryGet(id, out _))
					id++;
				return id;
			};

			foreach (string valueId in notMappedIds)
			{
				ushort internalId = internalIdFactory();
				newMapping.Add(valueId, internalId);
			}

			// Every mapping, old and new, is upserted, so the stored collection ends up matching
			// the in-memory map.
			List<TrendIdMappingInfo> mappingInfos = newMapping.Reverse.AsDictionary().Select(x => new TrendIdMappingInfo()
			{
				InternalId = x.Key,
				ValueId = x.Value
			}).ToList();

			Interlocked.Exchange(ref _idMap, newMapping);

			// The serialization utility gets the new map right after the swap, so entries carrying
			// the new IDs can be encoded.
			_serializationUtil.UpdateIdMapping(newMapping);

			// The number of newly inserted documents is compared with the number of new IDs; a
			// mismatch is only logged.
			var inserted = UpsertMappingIdsToDatabase(mappingInfos);
			if (inserted != 0)
				_logger.Debug($"[{nameof(TrendDao)}.{nameof(EnsureIdMapping)}] Inserted {inserted} new ID mappings.");
			if (inserted != notMappedIds.Count)
			{
				_logger.Error(
					$"[{nameof(TrendDao)}.{nameof(EnsureIdMapping)}] Inserted {inserted} new ID mappings although {notMappedIds.Count} were expected. This can be valid if previous IDs are reused.");
			}
		}

		/// <summary>
		///     New errors are always appended to the end of the log.<para/>
		///     Subsequent errors can be inserted out of order.
		/// </summary>
		/// <param name="errorEntry"></param>
		public void AddBoilerErrorEntry(TrendErrorEntry errorEntry)
		{
			if (_disposed)
				return;

			// The insert goes through RetryOnSizeLimitReached, which runs the size-limit handler
			// between attempts.
			RetryOnSizeLimitReached(() => { _dbErrorLog.Insert(errorEntry); });
		}

		/// <summary>
		///     Query the error entries within the given range.
		/// </summary>
		/// <param name="startTimestamp"></param>
		/// <param name="endTimestamp"></param>
		/// <returns>List of entries returned by the query.</returns>
		public IEnumerable<TrendErrorEntry> GetErrorEntries(long startTimestamp, long endTimestamp)
		{
			if (_disposed)
				return Enumerable.Empty<TrendErrorEntry>();

			if (startTimestamp > endTimestamp)
				throw new ArgumentOutOfRangeException(nameof(startTimestamp),
					"Start timestamp can't be bigger than the end timestamp!");

			// Both bounds are inclusive. A disposed instance gets an empty sequence instead of an
			// exception.
			return _dbErrorLog.Find(x => x.Timestamp >= startTimestamp && x.Timestamp <= endTimestamp);
		}

		public void AddConnectionEventEntry(TrendConnectionEvent eventEntry)
		{
			if (_disposed)
				return;

			RetryOnSizeLimitReached(() => { _dbConnectionEvents.Insert(eventEntry); });
		}

		public IEnumerable<TrendConnectionEvent> GetConnectionEvents(long startTimestamp, long endTimestamp)
		{
			if (_disposed)
				return Enumerable.Empty<TrendConnectionEvent>();

			if (startTimestamp > endTimestamp)
				throw new ArgumentOutOfRangeException(nameof(startTimestamp),
					"Start timestamp can't be bigger than the end timestamp!");

			return _dbConnectionEvents.Find(x => x.Timestamp >= startTimestamp && x.Timestamp <= endTimestamp);
		}

		/// <summary>
		///     Add several <see cref="TrendValuesEntry"/>s with different timestamps.
		/// </summary>
		/// <param name="entries"></param>
		/// <exception cref="ArgumentNullException"><paramref name="entries"/> was null.</exception>
		public void AddValueEntries(IEnumerable<TrendValuesEntry> entries)
		{
			if (_disposed)
				return;

			if (_isImport)
			{
				_logger.Warn(
					"Used method which is intended for live trend data sources in import mode.");
			}

			if (entries == null)
				throw new ArgumentNullException(nameof(entries));

			// minTimestamp is gathered inside the filter while ToList runs. It therefore covers
			// every entry, including those dropped for having no values.
			long minTimestamp = long.MaxValue;
			var entryList = entries.Where(x =>
			{
				if (x.Timestamp < minTimestamp)
					minTimestamp = x.Timestamp;
				return x.Values.Count != 0;
			}).ToList();
			// Only entries holding at least one value are kept. An input with none returns without
			// touching the cache.
			if (entryList.Count == 0)
			{
				_logger.Warn("Tried to add empty value entries!");
				return;
			}

			try
			{
				lock (_memoryCacheLock)
				{
					// Entries at or before the current end may overlap cached or stored data, so
					// each of them is merged by timestamp; later ones are appended. For example,
					// with end 5000 and entries at 4800 and 5200, 4800 is merged and 5200 is
					// appended. An unset end skips merging.
					if ((EndTimestamp != UNIX_EPOCH_MS) && (minTimestamp <= EndTimestamp))
					{
						for (int i = 0; i < entryList.Count; i++)
						{
							var entry = entryList[i];
							//check if updated values are within the not yet flushed memory cache
							if (entry.Timestamp <= EndTimestamp)
							{
								ResolveMergeConflict(entry);
								continue;
							}
							_memoryCache.Add(entry);
						}
					}
					else
						_memoryCache.AddRange(entryList);

					// The range is widened before the write, so StartTimestamp and EndTimestamp
					// also cover entries still in the cache.
					UpdateAvailableRangeTimestamps(entryList);

					// Runs inside the lock, so no other writer changes the cache between the merge
					// and the chunked write.
					WriteCacheToDiskIfApplicable();
				}
			}
			catch (LiteException ex)
			{
				// Size-limit and code-110 failures are handled here and not passed on to the
				// caller.
				HandleLiteExceptionOnInsert(ex);
			}
		}

		/// <summary>
		///     Query the database and returns the trend data for the given parameters.
		/// </summary>
		/// <param name="startTimestamp">Includes the timestamp.</param>
		/// <param name="endTimestamp">Includes the timestamp.</param>
		/// <param name="includeBefore">Try to return the last entry (contains values) before the start timestamp.</param>
		/// <param name="includeAfter">Try to return the first entry (contains values) after the end timestamp.</param>
		/// <param name="valueIds">The attribute IDs used to filter the returned <see cref="TrendValue"/>s within the <see cref="TrendValuesEntry"/>s.</param>
		/// <returns></returns>
		public TrendDataBlock GetTrendData(long startTimestamp, long endTimestamp, bool includeBefore, bool includeAfter, IReadOnlyList<string> valueIds)
		{
			if (_disposed)
				throw new ObjectDisposedException("Database is already disposed.");
			if (startTimestamp > endTimestamp)
				throw new ArgumentOutOfRangeException(nameof(startTimestamp), "Start timestamp can't be bigger than the end timestamp!");

			// Errors and events always use the plain range. includeBefore and includeAfter affect
			// value entries only.
			var errors = GetErrorEntries(startTimestamp, endTimestamp).ToList();
			var events = GetConnectionEvents(startTimestamp, endTimestamp).ToList();

			IReadOnlyList<TrendValuesEntry> valueEntries;
			// The extended overload is used only when a neighbouring value is requested, because
			// it runs extra queries while holding the cache lock.
			if (includeBefore || includeAfter)
				valueEntries = GetValueEntriesInternal(startTimestamp, endTimestamp, valueIds, includeBefore, includeAfter);
			else
				valueEntries = GetValueEntriesInternal(startTimestamp, endTimestamp, valueIds);

			return new TrendDataBlock(valueEntries, errors, events);
		}

		/// <summary>
		///     Write all values from the write intermediate cache to the database.
		/// </summary>
		public void FlushCache()
		{
			if (_disposed)
				return;

			try
			{
				lock (_memoryCacheLock)
				{
					// An empty cache returns without a checkpoint.
					if (_memoryCache.Count == 0)
						return;

					if (_isImport)
					{
						_logger.Warn("Data was added in bulk import after specifying that the last entry " +
						             "was already added.");
					}

					// The whole cache goes into one write, whatever its size, and Checkpoint then
					// moves LiteDB's log into the data file.
					WriteValueEntriesToDisk(_memoryCache);
					_memoryCache.Clear();
					_database.Checkpoint();
				}
			}
			catch (LiteException ex)
			{
				HandleLiteExceptionOnInsert(ex);
			}
		}

		public void UpdateEndTimeStampIfNewer(DateTime timestamp)
		{
			// Only moves the end forward and leaves the cache alone. The includeAfter search
			// clamps to this value.
			long unixTimeMs = timestamp.ToUnixMs();
			if (unixTimeMs > EndTimestamp)
				EndTimestamp = unixTimeMs;
		}

		/// <summary>
		///     Intended for bulk import of larger chunks of data. Intended as an alternative to <see cref="AddValueEntries"/> when the
		///     full range of the data set is known and the source data is already available.
		/// </summary>
		/// <param name="entries"></param>
		/// <param name="last">
		///     Write all pending memory cache values into the database.
		///     <paramref name="entries"/> are appended to the pending items.
		/// </param>
		public void BulkImportEntries(IEnumerable<TrendValuesEntry> entries, bool last = false)
		{
			if (_disposed)
				return;

			// Outside import mode the entries take the live path through the cache.
			if (!_isImport)
			{
				_logger.Error(
					"Used method which is intended for imported trend data sources in live mode. Memory cache items will " +
					"not be returned while querying the data.");
				AddValueEntries(entries);
				return;
			}

			// Pages are gathered under the lock and inserted after it is released.
			var pagesToInsert = new List<TrendValuesPage>(100);
			long min = long.MaxValue;
			long max = long.MinValue;

			lock (_memoryCacheLock)
			{
				// New entries join any remainder from an earlier call, so a page can hold entries
				// from several calls.
				_memoryCache.AddRange(entries);

				while (true)
				{
					// Each pass cuts one page from the front. Its bounds are its first and last
					// entry, so entries must arrive in ascending order for the bounds to cover
					// them. For example, a 20-entry remainder plus 100 new entries, at 50 per
					// page, gives two pages and leaves 20 in memory.
					int numberOfEntriesToWrite = TrendDbSerializationUtil.GetNumberOfEntriesToWrite(_memoryCache);
					if (numberOfEntriesToWrite <= 0)
						break;

					var pageEntries = new List<TrendValuesEntry>(_memoryCache.Take(numberOfEntriesToWrite));
					long min2 = pageEntries[0].Timestamp;
					long max2 = pageEntries[pageEntries.Count - 1].Timestamp;
					if (min2 < min)
						min = min2;
					if (max2 > max)
						max = max2;
					pagesToInsert.Add(new TrendValuesPage()
					{
						Entries = pageEntries,
						MinTimestamp = min2,
						MaxTimestamp = max2
					});
					_memoryCache.RemoveRange(0, numberOfEntriesToWrite);
				}

				// Only a call with last writes a partial page. Without one, the remainder waits
				// for FlushCache during Dispose.
				if (last && _memoryCache.Count > 0)
				{
					//last data will be written after page loop
					long min2 = _memoryCache[0].Timestamp;
					long max2 = _memoryCache[_memoryCache.Count - 1].Timestamp;
					if (min2 < min)
						min = min2;
					if (max2 > max)
						max = max2;

					pagesToInsert.Add(new TrendValuesPage()
					{
						Entries = _memoryCache.ToList(),
						MinTimestamp = min2,
						MaxTimestamp = max2
					});
					_memoryCache.Clear();
				}
			}

			// Bulk insert in batches of 5000, then the range is widened by the overall min and max
			// of the new pages.
			_dbValuePages.InsertBulk(pagesToInsert, 5000);
			UpdateAvailableRangeTimestamps(min, max);
		}

		internal void Initialize(LiteDbConnectionString connectionString, DbFileMode mode,
			bool createIndex, long maxSizeInBytes = -1,
			ISizeLimitReachedHandler sizeLimitReachedHandler = null)
		{
			// A size limit requires a handler, and this is checked before anything is opened.
			if (maxSizeInBytes != -1)
			{
				_fileSizeLimitReachedHandler = sizeLimitReachedHandler ??
				                               throw new ArgumentNullException(nameof(sizeLimitReachedHandler),
					                               "You need to specify a callback instance to handle situations " +
					                               "where the file size limit has been reached.");
			}

			_connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
			// DeleteOnDispose starts from the connection string's temporary flag and can be
			// changed afterwards.
			DeleteOnDispose = connectionString.IsTemporary;
			DatabaseFile = connectionString.FileName;

			// Order matters. The collections must exist before the ID map loads from id_mappings,
			// and the mapper registration must be in place before any page is read.
			CheckFileExist(connectionString.FileName, mode);
			OpenDatabaseFile(connectionString, maxSizeInBytes);

			SetVersionAndMigrateIfNecessary();

			InitializeLiteDbCollections();
			SetupSerializationUtilAndIdMapping();

			if (createIndex)
				EnsureIndex();

			// The cache and its lock are created only now; members that lock it fail before
			// Initialize has run.
			_pageState = PageState.PageStart;
			_memoryCache = new List<TrendValuesEntry>();
			_memoryCacheLock = new object();

			// An existing file takes its range from the lowest page minimum and the highest page
			// maximum. An empty file leaves both at 0.
			if (_dbValuePages.Count() > 0)
			{
				StartTimestamp = _dbValuePages.Min(x => x.MinTimestamp);
				EndTimestamp = _dbValuePages.Max(x => x.MaxTimestamp);
			}
		}


		/// <summary>
		/// Closes and reopens the LiteDB file with the same size limit. The new database gets a new
		/// BsonMapper, so collections, ID map and type registration are all rebuilt.
		/// </summary>
		void ILiteDbTrendDaoImpl.ReopenDatabaseFile()
		{
			string filename = !string.IsNullOrWhiteSpace(_connectionString?.FileName)
				? Path.GetFileName(_connectionString.FileName)
				: string.Empty;
			Logging.Logger.Default().Debug($"[{nameof(TrendDao)}.{nameof(ILiteDbTrendDaoImpl.ReopenDatabaseFile)}] {filename}");

			bool reopenOnFileLimitError = false;
			// Each retry raises the limit one more megabyte above its value at entry. With 100 MB,
			// the attempts use 101 MB, then 102 MB, until checkpoint and disposal succeed.
			long previousLimitSize = _database.LimitSize;
			int limitIncrementMb = 0;
			do
			{
				try
				{
					if (reopenOnFileLimitError)
					{
						reopenOnFileLimitError = false;
						Logging.Logger.Default().Fatal($"[{nameof(TrendDao)}.{nameof(ILiteDbTrendDaoImpl.ReopenDatabaseFile)}] File size limitation " +
						                               $"caused a problem. Increasing the original file size limit by {limitIncrementMb} MB.");
						_database.LimitSize = previousLimitSize + (1024 * 1024 * limitIncrementMb);
					}

					// The checkpoint before disposal writes the log into the data file. This step
					// and the disposal are where the size limit can be hit.
					_database.Checkpoint();
					long oldLimitSize = _database.LimitSize;
					DisposeLiteDbResources();
					OpenDatabaseFile(_connectionString, oldLimitSize);
					InitializeLiteDbCollections();
					SetupSerializationUtilAndIdMapping();

					// TrimExcess only shrinks the cache list's capacity; its entries stay.
					lock (_memoryCacheLock)
					{
						if (_memoryCache != null)
							_memoryCache.TrimExcess();
					}
				}
				catch (LiteException ex)
				{
					if (IsSizeLimitReachedException(ex))
					{
						Logging.Logger.Default().Fatal("[TrendDao.ReopenDatabaseFile] Size limit was reached during commiting log " +
						                               "file or disposal.", ex);
						reopenOnFileLimitError = true;
						limitIncrementMb++;
					}
					else if (ex.Message.Contains("Pragma LIMIT_SIZE", StringComparison.OrdinalIgnoreCase))
					{
						Logging.Logger.Default()
							.Error("[TrendDao.ReopenDatabaseFile] Increased size limit was not accepted.");
						reopenOnFileLimitError = true;
						limitIncrementMb++;
					}
					else
					{
						// Any other LiteException ends the loop and propagates.
						Logging.Logger.Default().Fatal($"[{nameof(TrendDao)}.{nameof(ILiteDbTrendDaoImpl.ReopenDatabaseFile)}] Failed to re-open " +
						                               $"the database file! Code: {ex.ErrorCode}", ex);
						throw;
					}
				}
				catch (Exception ex)
				{
					// A failure that is not from LiteDB logs whether the file still exists before
					// rethrowing.
					Logging.Logger.Default().Fatal("[TrendDao.ReopenDatabaseFile] Failed to re-open the database file!", ex);
					if (!string.IsNullOrWhiteSpace(_connectionString?.FileName) && File.Exists(_connectionString.FileName))
						Logging.Logger.Default().Debug("[TrendDao.ReopenDatabaseFile] File exists!");
					else
						Logging.Logger.Default().Fatal($"[{nameof(TrendDao)}.{nameof(ILiteDbTrendDaoImpl.ReopenDatabaseFile)}] File does not exist: {filename}");
					throw;
				}
			} while (reopenOnFileLimitError);
		}

		/// <summary>
		/// Either error code 105 or the message prefix counts as the size limit being reached. This
		/// decides retries and handler calls in the insert paths and in ReopenDatabaseFile.
		/// </summary>
		private bool IsSizeLimitReachedException(LiteException liteException)
		{
			int errCode = liteException.ErrorCode;
			return (105 == errCode) ||
			       liteException.Message.StartsWith("Maximum data file size has been reached:", StringComparison.OrdinalIgnoreCase);
		}

		private void OpenDatabaseFile(LiteDbConnectionString connectionString, long maxSizeInBytes = -1)
		{
			DatabaseFile = connectionString.FileName;

			// Each database gets its own BsonMapper, so the TrendValuesEntry registration, which
			// calls this instance's serialization utility, stays local.
			// SetupSerializationUtilAndIdMapping logs a fatal error if the global mapper is in
			// use.
			var mapper = new BsonMapper();
			_database = new LiteDatabase(connectionString.ToString(), mapper);
			_database.CheckpointSize = 128;
			// Passing -1 keeps LiteDB's default limit.
			if (maxSizeInBytes != -1)
				_database.LimitSize = maxSizeInBytes;
		}

		private void CheckFileExist(string filePath, DbFileMode mode)
		{
			// Open needs an existing file, and CreateNew needs an absent one. Create removes an
			// existing file through DeleteDatabase. Every other combination passes.
			bool fileExists = File.Exists(filePath);
			switch (mode)
			{
				case DbFileMode.Open when !fileExists:
					throw new FileNotFoundException($"Specified database file not found! FileMode: {nameof(DbFileMode.Open)}");
				case DbFileMode.CreateNew when fileExists:
					throw new IOException($"Could not create database file. It already exists! FileMode: {nameof(DbFileMode.CreateNew)}");
				case DbFileMode.Create when fileExists:
					DeleteDatabase(filePath);
					break;
			}
		}

		private void InitializeLiteDbCollections()
		{
			// These names are the stored table names. FetchEntryRangeForValues queries rec by name
			// in SQL, so the two must match.
			_dbValuePages = _database.GetCollection<TrendValuesPage>("rec", BsonAutoId.ObjectId);
			_dbErrorLog = _database.GetCollection<TrendErrorEntry>("errors", BsonAutoId.ObjectId);
			_dbConnectionEvents = _database.GetCollection<TrendConnectionEvent>("conn_events", BsonAutoId.ObjectId);
			_idMappings = _database.GetCollection<TrendIdMappingInfo>("id_mappings", BsonAutoId.ObjectId);
		}

		private void DisposeLiteDbResources()
		{
			// The collection handles are cleared before the database is disposed, so nothing keeps
			// using them. Exceptions from the disposal reach the caller.
			_dbValuePages = null;
			_dbErrorLog = null;
			_dbConnectionEvents = null;
			_idMappings = null;

			_database.Dispose();
			_database = null;
		}

		private void SetupSerializationUtilAndIdMapping()
		{
			// Rebuilt from the stored collection on every open, so the map reflects what is on
			// disk.
			_idMap = new BidirectionalMap<string, ushort>(_idMappings.Count());
			foreach (var mapping in _idMappings.FindAll())
				_idMap.Add(mapping.ValueId, mapping.InternalId);

			// Detaches the old utility's callback, so a replaced instance no longer adds mappings
			// through this object.
			if (_serializationUtil != null)
				_serializationUtil.OnUnknownInternalIdCallback = null;
			
			_serializationUtil = new TrendDbSerializationUtil(_idMap);
			_serializationUtil.OnUnknownInternalIdCallback = OnUnknownIdMappingCallback;

			if (_database.Mapper == BsonMapper.Global)
			{
				_logger.Fatal(
					"Initialized trend data base using the global BSON mapper! The internal ID mapping will fail!");
			}

			// From here on, every TrendValuesEntry written or read through this mapper is
			// compressed or decompressed by the current utility, including the entries held inside
			// pages.
			_database.Mapper.RegisterType<TrendValuesEntry>(entry => _serializationUtil.SerializeAndCompressTrendValueEntry(entry), 
				bsonEntry => _serializationUtil.DeserializeCompressedTrendValueEntry(bsonEntry));
		}

		/// <summary>
		/// Assigned as the serialization utility's callback. It returns an internal ID for
		/// actualId, or ushort.MaxValue for empty input or on failure.
		/// </summary>
		private ushort OnUnknownIdMappingCallback(string actualId)
		{
			if (string.IsNullOrEmpty(actualId))
				return ushort.MaxValue;

			_logger.Warn($"[{nameof(TrendDao)}.{nameof(OnUnknownIdMappingCallback)}] Adding new ID mapping for '{actualId}'.");

			// An ID that is already registered gets its existing internal ID back.
			var possiblyAllExistingIds = _idMap.Forward.AsDictionary().Keys.ToList();
			if (possiblyAllExistingIds.Contains(actualId))
			{
				_logger.Error(
					$"[{nameof(TrendDao)}.{nameof(OnUnknownIdMappingCallback)}] ID already registered.");
				if (_idMap.Forward.TryGet(actualId, out var id))
					return id;
				return ushort.MaxValue;
			}

			// Passes all known IDs plus the new one. EnsureIdMapping drops the known ones, so only
			// actualId is added.
			var extendedIds = possiblyAllExistingIds.Concat(actualId.Yield());
			EnsureIdMapping(extendedIds);

			if (_idMap.Forward.TryGet(actualId, out var newId))
				return newId;

			_logger.Fatal(
				$"[{nameof(TrendDao)}.{nameof(OnUnknownIdMappingCallback)}] Setting up the new ID mapping failed.");
			return ushort.MaxValue;
		}

		/// <summary>
		/// inserted keeps the count from the last attempt that returned. A failed attempt leaves it
		/// as it was.
		/// </summary>
		private int UpsertMappingIdsToDatabase(IReadOnlyList<TrendIdMappingInfo> mappingInfos)
		{
			int inserted = 0;
			RetryOnSizeLimitReached(() =>
			{
				inserted = _idMappings.Upsert(mappingInfos);
			});
			return inserted;
		}

		private void ResolveMergeConflict(TrendValuesEntry toMergeEntry)
		{
			// Chooses the target for an entry at or before EndTimestamp: a page if it is older
			// than the oldest cached entry (or the cache is empty) and not newer than the highest
			// page maximum, otherwise the cache. With oldest cached 1000 and pages up to 900, an
			// entry at 850 goes to a page and one at 950 goes to the cache.
			long minCache = 0; //oldest
			if (_memoryCache.Count != 0) minCache = _memoryCache[0].Timestamp;

		    bool isWithinDb = false;
			if (minCache == 0 || minCache > toMergeEntry.Timestamp)
			{
				// Count and Max query the database once per merged entry.
				if (_dbValuePages.Count() > 0)
				{
					long maxDb = _dbValuePages.Max(x => x.MaxTimestamp); //latest
					if (toMergeEntry.Timestamp <= maxDb)
						isWithinDb = true;
				}
			}

			if (isWithinDb)
			{
				ResolveMergeConflictInDatabase(toMergeEntry);
				return;
			}

			ResolveMergeConflictInMemoryCache(toMergeEntry);
		}

		private void ResolveMergeConflictInDatabase(TrendValuesEntry toMergeEntry)
		{
			// Live pages begin one millisecond after the previous page maximum, so their ranges
			// abut and a timestamp up to the highest maximum normally finds its page. If none is
			// found, the entry is dropped with an error.
			var page = _dbValuePages.FindOne(x => x.MinTimestamp <= toMergeEntry.Timestamp && x.MaxTimestamp >= toMergeEntry.Timestamp);
			if (page == null)
			{
				_logger.Error(
					"Tried to update trend values in database and did not find any values page to update. Discarding " +
					"the value...");
				return;
			}

			var affectedEntry = page.Entries.FirstOrDefault(x => x.Timestamp == toMergeEntry.Timestamp);
			// A missing timestamp is appended to the end of the page's list, not sorted in.
			if (affectedEntry == null)
			{
				//if the affected entry does not exist anymore - just add it back
				page.Entries.Add(toMergeEntry);
			}
			else
			{
				// The value lists are concatenated, so an ID present in both keeps both values.
				// The new entry replaces the old one at the same index.
				var merged = new List<TrendValue>(affectedEntry.Values.Count + toMergeEntry.Values.Count);
				merged.AddRange(affectedEntry.Values);
				merged.AddRange(toMergeEntry.Values);
				var mergedBundle = new TrendValuesEntry(affectedEntry.Timestamp, merged);

				int affectedIndex = page.Entries.FindIndex(x => x.Timestamp == affectedEntry.Timestamp);
				if (affectedIndex < 0)
					_logger.Error("Did not find affected entry during trend DB update.");
				else
				{
					page.Entries.RemoveAt(affectedIndex);
					page.Entries.Insert(affectedIndex, mergedBundle);
				}
			}

			if (!_dbValuePages.Update(page))
				_logger.Error("Failed to update values page!");
		}

		private void ResolveMergeConflictInMemoryCache(TrendValuesEntry toMergeEntry)
		{
			bool merged = false;
			// Walks from newest to oldest. An equal timestamp merges values, a newer one is
			// appended, otherwise the entry goes right after the first older entry, and with none
			// older it goes to the front. With cache 10, 20, 30: 25 lands between 20 and 30, 20
			// merges at index 1, and 5 goes to index 0.
			int index = _memoryCache.Count - 1;
			for (int i = index; !merged && i >= 0; i--)
			{
				var tmp = _memoryCache[i];
				long localTs = tmp.Timestamp;
				long newTs = toMergeEntry.Timestamp;

				if (localTs == newTs)
				{
					var merged2 = new List<TrendValue>(tmp.Values.Count + toMergeEntry.Values.Count);
					merged2.AddRange(tmp.Values);
					merged2.AddRange(toMergeEntry.Values);
					//create new item, because same timestamp can be concurrently processed by other threads where the memory index would match
					var mergedBundle = new TrendValuesEntry(localTs, merged2);
					_memoryCache[i] = mergedBundle;
					merged = true;
				}
				else if (i == index && newTs > localTs)
				{
					//highest index but still cannot merge -> needs to be the newest item
					_memoryCache.Add(toMergeEntry);
					// The range is widened whenever the entry is added rather than merged.
					UpdateAvailableRangeTimestamps(toMergeEntry);
					merged = true;
				}
				else if (localTs < toMergeEntry.Timestamp)
				{
					if (i + 1 < _memoryCache.Count)
						_memoryCache.Insert(i + 1, toMergeEntry);
					else
						_memoryCache.Add(toMergeEntry);
					UpdateAvailableRangeTimestamps(toMergeEntry);
					merged = true;
				}
			}

			if (!merged)
			{
				_memoryCache.Insert(0, toMergeEntry);
				UpdateAvailableRangeTimestamps(toMergeEntry);
			}
		}

		private void HandleLiteExceptionOnInsert(LiteException liteException)
		{
			if (IsSizeLimitReachedException(liteException))
			{
				_logger.Warn(liteException.Message);
				HandleFileSizeLimitReached();
			}

			// need to handle the 110 error as well because a write collides with
			// an add. the add can have a bigger timestamp than the write. when
			// this happens we just lost that value, because the write fails. but
			// when the add fails we at least have the write action
			// by repeating the write for every add that failed we ensure to get
			// everything into the database
			// otherwise the updated old data is missing (especially setpoint
			// updates) and the export can't be regenerated exactly
			if (110 == liteException.ErrorCode)
			{
				lock (_memoryCacheLock)
				{
					// The cache is emptied before re-routing, so each entry is placed against
					// pages and the entries already re-added. Those not newer than the highest
					// page maximum are merged into pages, and the rest rebuild the cache.
					var memCopy = _memoryCache.ToList();
					_memoryCache.Clear();
					foreach (var entry in memCopy)
						ResolveMergeConflict(entry);
				}
			}
		}

		private void UpdateAvailableRangeTimestamps(TrendValuesEntry entry)
		{
			// StartTimestamp 0 counts as unset, so the first entry always sets it.
			if (entry.Timestamp < StartTimestamp || StartTimestamp == 0)
				StartTimestamp = entry.Timestamp;
			if (entry.Timestamp > EndTimestamp)
				EndTimestamp = entry.Timestamp;
		}

		private void UpdateAvailableRangeTimestamps(long min, long max)
		{
			// Used by BulkImportEntries. A bound below UNIX_EPOCH_MS is ignored, and 0 in either
			// property counts as unset.
			if (min >= UNIX_EPOCH_MS)
			{
				if (min < StartTimestamp || StartTimestamp == 0)
					StartTimestamp = min;
			}

			if (max >= UNIX_EPOCH_MS)
			{
				if (max > EndTimestamp || EndTimestamp == 0)
					EndTimestamp = max;
			}
		}

		private void UpdateAvailableRangeTimestamps(IReadOnlyCollection<TrendValuesEntry> entries)
		{
			// An empty collection leaves the range unchanged.
			if (entries.Count == 0)
				return;

			long min = entries.Min(x => x.Timestamp);
			long max = entries.Max(x => x.Timestamp);

			if (min < StartTimestamp || StartTimestamp == 0)
				StartTimestamp = min;
			if (max > EndTimestamp || EndTimestamp == 0)
				EndTimestamp = max;
		}

		private void SetVersionAndMigrateIfNecessary()
		{
			int version = _database.UserVersion;
			// Only version 0, the value of a fresh file, is stamped as 1. Any other version is
			// logged and opened as it is, with no migration.
			if (version == 1)
				return;
			if (version == 0)
				_database.UserVersion = 1;
			else
			{
				_logger.Info($"Loaded trend database with other version. Version: {version}, current: {1}");
			}
		}

		private IReadOnlyList<TrendValuesEntry> GetValueEntriesInternal(long startTimestamp, long endTimestamp, IReadOnlyList<string> valueIds)
		{
			if (startTimestamp > endTimestamp)
				throw new ArgumentOutOfRangeException(nameof(startTimestamp), "Start timestamp can't be bigger than the end timestamp!");

			List<TrendValuesEntry> entriesInMemory;
			// Import mode leaves the cache out. In live mode, if the oldest cached entry is at or
			// before start, the whole range counts as cached and the database is not queried.
			// Otherwise database entries come first, followed by cached ones.
			if (_isImport)
				entriesInMemory = new List<TrendValuesEntry>(0);
			else
			{
				bool lastEntryFound = false;
				lock (_memoryCacheLock)
				{
					if (_memoryCache.Count != 0)
					{
						// add cached items to result
						long min = _memoryCache.Min(x => x.Timestamp);
						if (min <= startTimestamp)
							lastEntryFound = true;
					}

					entriesInMemory = _memoryCache.Where(x => x.Timestamp >= startTimestamp && x.Timestamp <= endTimestamp)
						.Select(x => x.GetFilteredEntry(valueIds))
						.Where(x => x != null)
						.ToList();
				}

				if (lastEntryFound)
					return entriesInMemory;
			}

			return FetchEntryRangeForValues(startTimestamp, endTimestamp, valueIds).Concat(entriesInMemory).ToList();
		}

		private IEnumerable<TrendValuesEntry> FetchEntryRangeForValues(long startTimestamp,
			long endTimestamp,
			IReadOnlyList<string> valueIds)
		{
			// The requested IDs are translated once and used to filter every page.
			ushort[] internalIds = _serializationUtil.GetInternalIds(valueIds);
			IEnumerable<TrendValuesEntry> finalResult = null;

			BsonDocument parameters = new BsonDocument(
				new Dictionary<string, BsonValue>(1)
				{
					{ "0", new BsonValue(startTimestamp) },
				});

			// Finds the largest page minimum at or before start, which is the page that can hold
			// start. Without this, a page beginning before start but reaching into the range would
			// be skipped. With page minima 0, 1000 and 2000 and start 1500, this yields 1000. If
			// no page qualifies, the parameter stays at start.
			using var recMinDataReader = _database.Execute("SELECT $.min FROM rec WHERE $.min <= @0 ORDER BY $.min DESC LIMIT 1;", parameters);
			if (recMinDataReader.Read())
				parameters["0"] = recMinDataReader["min"];

			// Reads pages from that minimum on, fetching only their minimum and entry array, and
			// stops at the first page beginning after end. The utility then filters entries by ID
			// and by the inclusive range. With end 1800, page 1000 is read and page 2000 stops the
			// loop.
			using var recDataReader = _database.Execute("SELECT $.min, ARRAY($.val[*]) FROM rec WHERE $.min >= @0;", parameters);
			while (recDataReader.Read())
			{
				var bsonDoc = recDataReader.Current.AsDocument;

				long timestamp = bsonDoc["min"].AsInt64;
				if (timestamp > endTimestamp)
					break;

				BsonArray bsonValueEntries = bsonDoc["val"].AsArray;

				var rangeEntryResult = _serializationUtil.DeserializeCompressedTrendValueEntries(bsonValueEntries,
					internalIds, startTimestamp, endTimestamp);
				// Page results are chained as pages are read. With no pages, the result is an
				// empty sequence.
				finalResult = (finalResult ?? Enumerable.Empty<TrendValuesEntry>()).Concat(rangeEntryResult ?? Enumerable.Empty<TrendValuesEntry>());
			}
			return finalResult ?? Enumerable.Empty<TrendValuesEntry>();
		}

		private IReadOnlyList<TrendValuesEntry> GetValueEntriesInternal(long startTimestamp,
			long endTimestamp,
			IReadOnlyList<string> valueIds,
			bool includeBefore, bool includeAfter)
		{
			if (startTimestamp > endTimestamp)
				throw new ArgumentOutOfRangeException(nameof(startTimestamp),
					"Start timestamp can't be bigger than the end timestamp!");

			var result = new List<TrendValuesEntry>();

			// idsForStart holds the IDs still lacking a value at or before start, and idsForEnd
			// those lacking one at or after end. IDs are removed as values are found, so the
			// search for an ID ends once it is covered.
			var idsForStart = new List<string>(valueIds);
			var idsForEnd = new List<string>(valueIds);

			List<TrendValuesEntry> finalResult;

			// The lock covers the cache reads and all database queries, so writers wait for the
			// whole query.
			lock (_memoryCacheLock)
			{
				if (!_isImport)
				{
					// find start entry and remove all matched ids to avoid double entrie
					var startTimestampEntry = _memoryCache.FirstOrDefault(x => x.Timestamp == startTimestamp);
					if (startTimestampEntry != null)
						idsForStart.RemoveAll(x => startTimestampEntry.Values.Any(v => v.Id == x));

					// get start
					if (includeBefore)
						foreach (var entry in _memoryCache.TakeWhile(x => x.Timestamp < startTimestamp).Reverse())
						{
							if (idsForStart.Count == 0)
								break;

							var tmp = entry.GetFilteredEntry(idsForStart);
							if (tmp != null)
							{

								idsForStart.RemoveAll(x => tmp.Values.Any(v => v.Id == x));
								result.Add(tmp);

							}
						}

					// The in-range part uses the full ID list and relies on cache order for
					// SkipWhile and TakeWhile.
					result.AddRange(_memoryCache.SkipWhile(x => x.Timestamp < startTimestamp)
						.TakeWhile(x => x.Timestamp <= endTimestamp).Select(x => x.GetFilteredEntry(valueIds))
						.Where(x => x != null));

					// seems like you cannot find the last timestamp anywhere else
					if (result.Count > 0 && result.Last().Timestamp == endTimestamp)
					{
						// IDs with a value exactly at end need no later neighbour.
						var lastEntry = result.Last();
						idsForEnd.RemoveAll(x => lastEntry.Values.Any(v => v.Id == x));
					}

					// get end
					if (includeAfter)
						foreach (var entry in _memoryCache.SkipWhile(x => x.Timestamp <= endTimestamp))
						{
							// Later cached entries are taken oldest first, so each ID gets its
							// earliest value after end. The loop stops once every ID is covered.
							if (idsForEnd.Count == 0)
								break;

							var tmp = entry.GetFilteredEntry(idsForEnd);
							if (tmp != null)
							{
								idsForEnd.RemoveAll(x => tmp.Values.Any(v => v.Id == x));
								result.Add(tmp);
							}
						}
				}

				// Database entries for the range are combined with the cache results. At this
				// point idsForStart and idsForEnd reflect only cache hits, so the extra searches
				// below cover the remaining IDs.
				finalResult = FetchEntryRangeForValues(startTimestamp, endTimestamp, valueIds).Concat(result).ToList();

				// get extra range
				if (includeBefore)
				{
					// Worked example: start 1000000, extra 240000, StartTimestamp 900000. minExtra
					// is clamped to 900000, and the windows are [940000, 1000000] and then
					// [880000, 940000]. After the second, searchTs is 880000, which is at or below
					// minExtra, so the loop ends.
					long searchTs = startTimestamp;
					int extra = SearchExtraRangeIfRequested;
					long minExtra = startTimestamp - extra;
					if (minExtra < StartTimestamp)
						minExtra = StartTimestamp;

					int extraSearchPerIterationMs = extra >
						EXTRA_SEARCH_RANGE_MS_PER_ITERATION
						? EXTRA_SEARCH_RANGE_MS_PER_ITERATION
						: extra;
					while (idsForStart.Count != 0 && searchTs > minExtra)
					{
						var res = FetchEntryRangeForValues(searchTs - extraSearchPerIterationMs, searchTs, idsForStart);
						if (res == null)
							break;

						foreach (var trendValuesEntry in res)
						{
							idsForStart.RemoveAll(x => trendValuesEntry.Values.Any(v => v.Id == x));
							finalResult.Insert(0, trendValuesEntry);
						}

						searchTs -= extraSearchPerIterationMs;
					}
				}

				if (includeAfter)
				{
					// Worked example: end 10000, extra 240000, EndTimestamp 100000. maxExtra is
					// clamped to 100000, and the windows are [10000, 70000] and then [70000,
					// 130000]. Only entries covering at least one still-missing ID are kept.
					long searchTs = endTimestamp;
					int extra = SearchExtraRangeIfRequested;
					long maxExtra = endTimestamp + extra;

					// don't search beyond our range
					if (maxExtra > EndTimestamp)
						maxExtra = EndTimestamp;

					int extraSearchPerIterationMs = extra >
						EXTRA_SEARCH_RANGE_MS_PER_ITERATION
						? EXTRA_SEARCH_RANGE_MS_PER_ITERATION
						: extra;
					while (idsForEnd.Count != 0 && searchTs < maxExtra)
					{
						var res = FetchEntryRangeForValues(searchTs, searchTs + extraSearchPerIterationMs, idsForEnd);
						if (res == null)
							break;

						foreach (var trendValuesEntry in res)
						{
							if (idsForEnd.RemoveAll(x => trendValuesEntry.Values.Any(v => v.Id == x)) > 0)
								finalResult.Insert(0, trendValuesEntry);
						}

						searchTs += extraSearchPerIterationMs;
					}
				}
			}

			// sort values by timestamp
			finalResult.Sort((x1, x2) => x1.Timestamp.CompareTo(x2.Timestamp));

			return finalResult;
		}


		/// <summary>
		///     Write from this instance's cache to the database
		/// </summary>
		private void WriteCacheToDiskIfApplicable()
		{
			// Called under the cache lock from AddValueEntries. While size-limit handling is
			// active, nothing is written and entries build up in the cache.
			if (_isImport)
			{
				_logger.Warn(
					"Used write trend value entries method which is intended for live data source in imported mode.");
			}

			if (_isFileSizeLimitReached)
				return;

			bool repeat = true;
			while (repeat)
			{
				int numberOfEntriesToWrite = TrendDbSerializationUtil.GetNumberOfEntriesToWrite(_memoryCache);
				if (numberOfEntriesToWrite <= 0)
					repeat = false;
				else if (numberOfEntriesToWrite + KEEP_IN_MEMORY_CACHE_THRESHOLD >= _memoryCache.Count)
					repeat = false;
				else
				{
					// Chunks always come from the front, which holds the oldest entries, and are
					// removed only after the write returns.
					WriteValueEntriesToDisk(_memoryCache.Take(numberOfEntriesToWrite));
					_memoryCache.RemoveRange(0, numberOfEntriesToWrite);
				}
			}
		}

		private void HandleFileSizeLimitReached()
		{
			// Skips re-entry while handling is in progress. The flags are set between Enter and
			// the handler call.
			if (_isFileSizeLimitHandlingInProgress) // possible if writing occurs on multiple threads
				return;

			try
			{
				_fileSizeLimitReachedHandler.OnTrendDaoSizeLimitReachedEnter();
				_isFileSizeLimitReached = true;
				_isFileSizeLimitHandlingInProgress = true;

				var timeStampRange = new TimeStampRange(StartTimestamp, EndTimestamp);
				// The handler receives the current range, this object, and FreeSpace as the
				// callback that deletes data.
				_fileSizeLimitReachedHandler.OnTrendDaoSizeLimitReached(timeStampRange, this, FreeSpace);
			}
			catch (Exception ex)
			{
				_logger.Fatal("Exception while handling file size limit reached.", ex);
			}
			finally
			{
				// The finally block clears both flags and calls Exit even if the handler throws.
				// Exceptions are only logged, so the calling write can retry.
				_isFileSizeLimitReached = false;
				_isFileSizeLimitHandlingInProgress = false;
				_fileSizeLimitReachedHandler.OnTrendDaoSizeLimitReachedExit();
			}
		}

		private void FreeSpace(DateTime untilTimestamp)
		{
			// untilTimestamp must lie after StartTimestamp, otherwise nothing is deleted and an
			// exception is thrown.
			long fromTimestamp = StartTimestamp;
			long toTimestamp = untilTimestamp.ToUnixMs();

			if (toTimestamp <= fromTimestamp)
				throw new Exception("Did not pass a valid timestamp for deletion!");

			try
			{
				DateTime dtStart = DateTime.Now;
				// Pages are removed first, and their last values are kept so each ID still has a
				// value at the new start. A failed checkpoint is only logged, so the kept values
				// are still written back.
				var lastValidValuesMap = TrimValueDataPages(toTimestamp);

				try
				{
					_database.Checkpoint();
				}
				catch (Exception ex)
				{
					_logger.Error($"[{nameof(TrendDao)}.{nameof(FreeSpace)}] Checkpoint after value data page cleanup failed.", ex);
				}

				// The new start is the timestamp of the carried-over entry. This needs at least
				// one kept value: with none, Max throws, and the exception is logged and rethrown
				// below.
				long actualFromTimestamp = TrimValueDataPagesInsertLastValid(lastValidValuesMap);
				StartTimestamp = actualFromTimestamp;

				TrimEvents(toTimestamp);

				var dtDelta = DateTime.Now.Subtract(dtStart);
				_logger.Debug($"[{nameof(TrendDao)}.{nameof(FreeSpace)}] Successful cleanup. Elapsed time: " +
				              $"{dtDelta.ToString("g", CultureInfo.InvariantCulture)}");

				// Clearing the flag lets cache writes resume.
				_isFileSizeLimitReached = false;
			}
			catch (Exception ex)
			{
				_logger.Fatal("Failed to free space", ex);
				throw;
			}
		}

		/// <summary>
		///     Each page contains the values for a certain time range.
		///     After this method the pages contain the values for the time range
		///     of last timestamp plus one (ms) to the end timestamp.
		/// </summary>
		/// <param name="maxDeleteTimestamp"></param>
		/// <returns></returns>
		private Dictionary<string, TrendValue> TrimValueDataPages(long maxDeleteTimestamp)
		{
			// Only whole pages whose maximum is at or below the limit are deleted; a page reaching
			// past it stays intact. For each ID, the value with the greatest TimeStampMs is kept,
			// so A at 100 and at 300 keeps 300.
			var lastValidValuesMap = new Dictionary<string, TrendValue>();

			// Filters on the stored field name max directly.
			var maxFilterExp = Query.LTE("max", new BsonValue(maxDeleteTimestamp));
			var trendValuesPages = _dbValuePages.Find(maxFilterExp);

			var deletablePageIds = new HashSet<long>();
			foreach (var page in trendValuesPages)
			{
				foreach (var tv in page.Entries.SelectMany(x => x.Values))
				{
					if (lastValidValuesMap.TryGetValue(tv.Id, out TrendValue tv2))
					{
						if (tv2.TimeStampMs < tv.TimeStampMs)
							lastValidValuesMap[tv.Id] = tv;
					}
					else lastValidValuesMap[tv.Id] = tv;
				}

				deletablePageIds.Add(page.Id);
			}

			if (deletablePageIds.Any())
			{
				var deletablePageBsonIds =
					deletablePageIds.Select(id => new BsonValue(id)).ToArray();
				int numOfDeletablePageIds = deletablePageBsonIds.Length;

				var deleteExpr = Query.In("_id", deletablePageBsonIds);
				// Deletes by the collected page ids. Partial or zero deletions are logged at
				// higher levels but do not stop the cleanup.
				int deleted = _dbValuePages.DeleteMany(deleteExpr);
				if (numOfDeletablePageIds == deleted)
					_logger.Info($"[{nameof(TrendDao)}.{nameof(TrimValueDataPages)}] Deleted {deleted} value data pages.");
				else if (deleted > 0)
					_logger.Error($"[{nameof(TrendDao)}.{nameof(TrimValueDataPages)}] Deleted {deleted}/{numOfDeletablePageIds} value data pages. {numOfDeletablePageIds - deleted} pages were not deleted!");
				else
					_logger.Fatal($"[{nameof(TrendDao)}.{nameof(TrimValueDataPages)}] Deleted 0/{numOfDeletablePageIds} value data pages. NO PAGES HAVE BEEN DELETED!");
			}
			else _logger.Warn($"[{nameof(TrendDao)}.{nameof(TrimValueDataPages)}] No value data pages to delete!");

			return lastValidValuesMap;
		}

		private long TrimValueDataPagesInsertLastValid(Dictionary<string, TrendValue> lastValidValuesMap)
		{
			// All kept values go into one entry stamped with the latest of their timestamps, each
			// value keeping its own TimeStampMs. For example, A at 300 and B at 250 give one entry
			// at 300 holding both.
			var lastValidValues = lastValidValuesMap.Values.ToList();
			lastValidValuesMap.Clear();

			long lastValidValuesTimestamp = lastValidValues.Select(x => x.TimeStampMs).Max();
			var lastValidValuesEntry = new TrendValuesEntry(lastValidValuesTimestamp, lastValidValues);
			// The page whose range holds the timestamp takes the carried-over entry.
			var page = _dbValuePages.FindOne(x => x.MinTimestamp <= lastValidValuesTimestamp &&
			                                      x.MaxTimestamp >= lastValidValuesTimestamp);
			if (page == null)
			{
				// With no page covering that timestamp, a new page is added holding only this
				// entry.
				_dbValuePages.Insert(new TrendValuesPage()
				{
					Entries = new List<TrendValuesEntry>() { lastValidValuesEntry },
					MinTimestamp = lastValidValuesTimestamp,
					MaxTimestamp = lastValidValuesTimestamp,
				});
			}
			else
			{
				var existing = page.Entries.FirstOrDefault(x => x.Timestamp == lastValidValuesTimestamp);
				// Appending and then sorting keeps the page's entries in timestamp order. An entry
				// already at that time merges the values instead.
				if (existing == null)
				{
					//require to append the last valid values to the end of the list!
					page.Entries.Add(lastValidValuesEntry);
					page.Entries.Sort((x1, x2) => x1.Timestamp.CompareTo(x2.Timestamp));
				}
				else existing.Merge(lastValidValuesEntry.Values);

				_dbValuePages.Update(page);
			}

			return lastValidValuesTimestamp;
		}

		private void TrimEvents(long maxDeleteTimestamp)
		{
			// Rows are picked by their timestamp; _id is an auto number.
			var conEvents = _dbConnectionEvents
				.Find(Query.LTE("timestamp", new BsonValue(maxDeleteTimestamp)))
				.Select(x => new BsonValue(x.Id))
				.ToArray();

			if (conEvents.Any())
			{
				int numOfDeletable = conEvents.Length;
				int deleted = _dbConnectionEvents.DeleteMany(Query.In("_id", conEvents));
				if (numOfDeletable == deleted)
					_logger.Info($"[{nameof(TrendDao)}.{nameof(TrimEvents)}] Deleted {deleted} events (stage 0).");
				else if (deleted > 0)
					_logger.Error($"[{nameof(TrendDao)}.{nameof(TrimEvents)}] Deleted {deleted}/{numOfDeletable} events (stage 0). {numOfDeletable - deleted} events were not deleted!");
				else
					_logger.Fatal($"[{nameof(TrendDao)}.{nameof(TrimEvents)}] Deleted 0/{numOfDeletable} events (stage 0). NO EVENTS HAVE BEEN DELETED!");
			}

			var bsonIds = _dbErrorLog
				.Find(Query.LTE("timestamp", new BsonValue(maxDeleteTimestamp)))
				.Select(x => new BsonValue(x.Id))
				.ToArray();

			if (bsonIds.Any())
			{
				int numOfDeletable = bsonIds.Length;
				int deleted = _dbErrorLog.DeleteMany(Query.In("_id", bsonIds));
				if (numOfDeletable == deleted)
					_logger.Info($"[{nameof(TrendDao)}.{nameof(TrimEvents)}] Deleted {deleted} events (stage 1).");
				else if (deleted > 0)
					_logger.Error($"[{nameof(TrendDao)}.{nameof(TrimEvents)}] Deleted {deleted}/{numOfDeletable} events (stage 1). {numOfDeletable - deleted} events were not deleted!");
				else
					_logger.Fatal($"[{nameof(TrendDao)}.{nameof(TrimEvents)}] Deleted 0/{numOfDeletable} events (stage 1). NO EVENTS HAVE BEEN DELETED!");
			}
		}

		private void WriteValueEntriesToDisk(IEnumerable<TrendValuesEntry> writeToDiskEntries)
		{
			if (_isImport)
				_logger.Warn("Used write trend values entry method intended for live data sources in imported mode.");

			// A write either creates a page and remembers its id, or appends to that remembered
			// page and resets, so each page receives at most two writes.
			if (_pageState == PageState.PageStart)
			{
				var entries = writeToDiskEntries.ToList();
				long minTimestamp;
				// A new page begins one millisecond after the highest stored maximum, so page
				// ranges abut. With a stored maximum of 5000 and entries from 5100 to 5900, the
				// page covers 5001 to 5900. Without pages, it begins at the first entry.
				if (_dbValuePages.Count() > 0)
					minTimestamp = _dbValuePages.Max(x => x.MaxTimestamp) + 1;
				else
					minTimestamp = entries.Min(x => x.Timestamp);

				_updatePageId = _dbValuePages.Insert(new TrendValuesPage
				{
					MinTimestamp = minTimestamp,
					MaxTimestamp = entries.Max(x => x.Timestamp),
					Entries = entries
				});
				_pageState = PageState.PageUpdate;
			}
			else if (_pageState == PageState.PageUpdate)
			{
				var page = _dbValuePages.FindById(_updatePageId);
				// If the remembered page no longer exists, for example after FreeSpace deleted it,
				// a new page with its own bounds is inserted.
				if (page == null)
				{
					page = new TrendValuesPage
					{
						Entries = new List<TrendValuesEntry>(writeToDiskEntries)
					};
					page.MinTimestamp = page.Entries.Min(x => x.Timestamp);
					page.MaxTimestamp = page.Entries.Max(x => x.Timestamp);
					_dbValuePages.Insert(page);
				}
				else
				{
					page.Entries.AddRange(writeToDiskEntries);
					page.MinTimestamp = page.MinTimestamp;
					page.MaxTimestamp = page.Entries.Max(x => x.Timestamp);
					_dbValuePages.Update(page);
				}

				_pageState = PageState.PageStart;
				_updatePageId = 0;
			}
		}

		private void DeleteDatabase(string path)
		{
			// An empty path is ignored. Deletion errors are only logged, so Create mode carries on
			// opening the file.
			if (string.IsNullOrWhiteSpace(path))
				return;

			try
			{
				LiteDbUtils.DeleteDatabaseFiles(path);
			}
			catch (Exception ex)
			{
				_logger.Error("Failed to delete database log file '" + path + "'. Reason: " + ex.Message);
			}
		}

		/// <summary>
		/// maxTries counts all attempts, so the default of 5 allows four retries. After each
		/// size-limit failure the handler runs, and on the fifth failure the exception is rethrown.
		/// Other LiteExceptions and other exceptions are logged and rethrown at once. logTag
		/// defaults to the caller's member name.
		/// </summary>
		private void RetryOnSizeLimitReached(Action action, int maxTries = 5,
			[CallerMemberName] string logTag = null)
		{
			if (action == null)
				throw new ArgumentNullException(nameof(action));
			if (maxTries < 1)
				throw new ArgumentOutOfRangeException(nameof(maxTries), "Number of max tries has to be greater than 0!");

			bool repeat = true;
			int tryCount = 0;
			do
			{
				try
				{
					tryCount++;
					repeat = false;
					action.Invoke();
				}
				catch (LiteException ex)
				{
					if (IsSizeLimitReachedException(ex))
					{
						_logger.Warn($"[{nameof(TrendDao)}.{logTag}] Size limit reached: {ex.Message}");
						HandleFileSizeLimitReached();

						repeat = tryCount < maxTries;
					}
					else _logger.Error($"[{nameof(TrendDao)}.{logTag}] A LiteException occurred.", ex);

					if (!repeat)
						throw;
				}
				catch (Exception ex)
				{
					_logger.Error($"[{nameof(TrendDao)}.{logTag}] An exception occurred.", ex);
					throw;
				}
			} while (repeat);
		}

		public void Dispose()
		{
			if (_disposed)
				return;

			// The cache is flushed unless the file is going to be deleted; in that case cached
			// entries are simply dropped.
			if (!DeleteOnDispose)
			{
				try
				{
					FlushCache();
				}
				catch (Exception ex)
				{
					_logger.Error($"[{nameof(TrendDao)}.{nameof(Dispose)}] An error occurred during flushing.", ex);
				}
			}
			else
			{
				lock (_memoryCacheLock)
				{
					_memoryCache.Clear();
				}
			}

			// Set before the LiteDB resources are released, so later calls to the public members
			// return early.
			_disposed = true;

			if (_serializationUtil != null)
				_serializationUtil.OnUnknownInternalIdCallback = null;

			try
			{
				DisposeLiteDbResources();
			}
			catch (Exception ex)
			{
				_logger.Error($"[{nameof(TrendDao)}.{nameof(Dispose)}] An error occurred during disposal.", ex);
			}
			finally
			{
				_database = null;
			}

			// The files are removed only after the database has been closed.
			if (DeleteOnDispose)
				DeleteDatabase(DatabaseFile);
		}
	}
}
