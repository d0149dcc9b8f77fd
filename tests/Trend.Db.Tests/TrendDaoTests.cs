/*
 * Tests the trend store by building a TrendDao on a temporary LiteDB database, writing to it and
 * reading back. Each fact creates the dao through TrendDaoFactory (live data with a size limit and
 * handler, or import) or constructs it directly. It then maps the ids "t1" and "s1" and writes
 * entries one second apart from T0. Each entry carries a numeric value and a string value.
 * FreeOnceHandler records the cut it requests, so the size-limit fact can check what was trimmed.
 * The periodic-reopen fact reads the private _database field through reflection to see that the
 * database was reopened.
 */
using System.Reflection;
using Common.Util;
using Trend.Db.Dao;
using Trend.Db.Dao.Core;
using Trend.Db.Dao.Decorator;
using Trend.Db.Poco;
using Xunit;

namespace Trend.Db.Tests;

/// <summary>
/// The trend store as the app drives it: live recording, CSV-style import, the size-limit handler
/// and the periodic reopen, each on a temporary LiteDB file.
/// </summary>
public class TrendDaoTests
{
    /// <summary>
    /// Base timestamp in Unix milliseconds; FromMs turns a value of this kind back into a DateTime.
    /// </summary>
    private const long T0 = 1_700_000_000_000;
    /// <summary>
    /// Mapped before any write and also used as the query filter.
    /// </summary>
    private static readonly string[] Ids = { "t1", "s1" };

    private static LiteDbConnectionString TempDb() => new() { IsTemporary = true, IsReadOnly = false };

    private static DateTime FromMs(long ms) => DateTime.UnixEpoch.AddMilliseconds(ms);

    /// <summary>
    /// Entry(i) lies at T0 + i seconds, with "t1" set to i and "s1" set to i and "v"+i. For
    /// example, Entry(100) has timestamp T0+100000 and the text "v100".
    /// </summary>
    private static TrendValuesEntry Entry(int i)
    {
        long ts = T0 + i * 1000L;
        return new TrendValuesEntry(ts, new List<TrendValue> { new TrendValue("t1", i, ts), new TrendStringValue("s1", i, ts, "v" + i) });
    }

    /// <summary>
    /// Entries(600, 400) covers i = 600 to 999.
    /// </summary>
    private static List<TrendValuesEntry> Entries(int from, int count) => Enumerable.Range(from, count).Select(Entry).ToList();

    private static TrendErrorEntry Error(long ts) => new()
    {
        Timestamp = ts, ErrorId = 42, Description = "pressure", Type = TrendErrorEntry.ErrorType.Alarm, Event = TrendErrorEntry.ErrorEvent.Appeared
    };

    private static TrendConnectionEvent Event(long ts) => new() { Timestamp = ts, Event = TrendConnectionEvent.ConnectionEvent.ConnectionLost };

    [Fact]
    public void LiveRecording_QueriesReturnWhatWasWritten()
    {
        using var dao = TrendDaoFactory.CreateForLiveData(TempDb(), 100, new FreeOnceHandler());
        dao.EnsureIdMapping(Ids);
        // Error and connection events are written between the two value batches, so they share the
        // store with cached values.
        dao.AddValueEntries(Entries(0, 600));
        dao.AddBoilerErrorEntry(Error(T0 + 5000));
        dao.AddConnectionEventEntry(Event(T0 + 6000));
        dao.AddValueEntries(Entries(600, 400));
        // Flushes cached entries before the reads below.
        dao.FlushCache();

        // Both bounds are inclusive: T0+100000 to T0+899000 yields the 800 entries i = 100 to 899.
        var block = dao.GetTrendData(T0 + 100_000, T0 + 899_000, false, false, Ids);
        Assert.Equal(Enumerable.Range(100, 800).Select(i => T0 + i * 1000L), block.Entries.Select(x => x.Timestamp));
        var s1 = Assert.IsType<TrendStringValue>(block.Entries[0].Values.Single(x => x.Id == "s1"));
        Assert.Equal("v100", s1.StringValue);
        Assert.Equal(100f, block.Entries[0].Values.Single(x => x.Id == "t1").Value);
        // Filtering on "t1" alone must drop the "s1" value from every entry.
        Assert.All(dao.GetTrendData(T0, T0 + 10_000, false, false, new[] { "t1" }).Entries, x => Assert.Equal("t1", Assert.Single(x.Values).Id));
        // The range spans the first and last written entries, i = 0 and i = 999.
        Assert.Equal((T0, T0 + 999_000), (dao.StartTimestamp, dao.EndTimestamp));

        var error = Assert.Single(dao.GetErrorEntries(T0, T0 + 10_000));
        Assert.Equal((42, "pressure", TrendErrorEntry.ErrorType.Alarm), (error.ErrorId, error.Description, error.Type));
        // Starting one millisecond after the error at T0+5000 excludes it.
        Assert.Empty(dao.GetErrorEntries(T0 + 5001, T0 + 10_000));
        Assert.Equal(T0 + 6000, Assert.Single(dao.GetConnectionEvents(T0, T0 + 10_000)).Timestamp);
    }

    [Fact]
    public void CsvImport_BulkEntriesAreQueryableAndEndTimestampIsRaised()
    {
        using var dao = TrendDaoFactory.CreateForImport(TempDb(), DbFileMode.Temporary);
        dao.EnsureIdMapping(Ids);
        var entries = Entries(0, 3000);
        // The first 2000 entries are imported with the flag false and the rest with the default,
        // so both paths must be queryable together.
        dao.BulkImportEntries(entries.Take(2000), false);
        dao.BulkImportEntries(entries.Skip(2000));
        // The last entry is at T0+2999000, so this later time raises the end to T0+3500000. The
        // call with T0 below leaves the end unchanged.
        dao.UpdateEndTimeStampIfNewer(FromMs(T0 + 3_500_000));
        dao.UpdateEndTimeStampIfNewer(FromMs(T0));
        dao.EnsureIndex();
        dao.FlushCache();

        Assert.Equal((T0, T0 + 3_500_000), (dao.StartTimestamp, dao.EndTimestamp));
        var block = dao.GetTrendData(dao.StartTimestamp, dao.EndTimestamp, false, false, Ids);
        Assert.Equal(entries.Select(x => x.Timestamp), block.Entries.Select(x => x.Timestamp));
    }

    [Fact]
    public void SizeLimit_HandlerIsCalledAndFreeingSpaceTrimsOnlyOlderEntries()
    {
        var handler = new FreeOnceHandler();
        // A limit of 1 makes the handler fire after few writes.
        using var dao = TrendDaoFactory.CreateForLiveData(TempDb(), 1, handler);
        dao.EnsureIdMapping(Ids);
        // Ten days is 864,000,000 ms after T0.
        long late = T0 + (long)TimeSpan.FromDays(10).TotalMilliseconds;
        dao.AddBoilerErrorEntry(Error(T0 + 1));
        dao.AddBoilerErrorEntry(Error(late));
        dao.AddConnectionEventEntry(Event(T0 + 1));
        dao.AddConnectionEventEntry(Event(late));

        // Writes batches of 100 until the handler has cut, giving up after 200,000 entries.
        for (int i = 0; handler.Cut == 0 && i < 200_000; i += 100)
            dao.AddValueEntries(Entries(i, 100));

        Assert.NotEqual(0, handler.Cut);
        // The start moved past the first error and event, but not beyond the requested cut.
        Assert.InRange(dao.StartTimestamp, T0 + 1, handler.Cut);
        Assert.Empty(dao.GetTrendData(T0, dao.StartTimestamp - 1, false, false, Ids).Entries);
        Assert.NotEmpty(dao.GetTrendData(dao.StartTimestamp, dao.EndTimestamp, false, false, Ids).Entries);
        // Only the late error and connection event survive; those at T0+1 were trimmed with the
        // values.
        Assert.Equal(late, Assert.Single(dao.GetErrorEntries(T0, late)).Timestamp);
        Assert.Equal(late, Assert.Single(dao.GetConnectionEvents(T0, late)).Timestamp);
    }

    [Fact]
    public void PeriodicReopen_KeepsRecordedData()
    {
        // Constructed directly so the test keeps a reference for reading its private field.
        var dao = new TrendDao(false);
        dao.Initialize(TempDb(), DbFileMode.Temporary, createIndex: true);
        using var decorator = new PeriodicDisposeDecorator(dao, new SizeLimitReachedHandlerCollection(), TimeSpan.FromSeconds(1), TimeSpan.Zero);
        decorator.EnsureIdMapping(Ids);
        decorator.AddValueEntries(Entries(0, 500));
        decorator.AddBoilerErrorEntry(Error(T0 + 5000));

        // If the field is renamed, GetField returns null and the next line throws despite the
        // null-forgiving operator.
        var database = typeof(TrendDao).GetField("_database", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var before = database.GetValue(dao);
        // A different _database object means the decorator reopened the store; the test waits up
        // to 10 s for it.
        Assert.True(SpinWait.SpinUntil(() => database.GetValue(dao) != before, TimeSpan.FromSeconds(10)));

        decorator.AddValueEntries(Entries(500, 500));
        decorator.FlushCache();
        // All 1000 entries must be present, the 500 written before the reopen and the 500 written
        // after it.
        Assert.Equal(1000, decorator.GetTrendData(T0, T0 + 999_000, false, false, Ids).Entries.Count);
        Assert.Single(decorator.GetErrorEntries(T0, T0 + 10_000));
    }

    [Fact]
    public void Dispose_WritesTheCachedEntries()
    {
        // A named file lets a second dao open the same database after the first is disposed.
        var file = LiteDbConnectionString.GetTemporaryFilePath();
        var dao = new TrendDao(false);
        dao.Initialize(new LiteDbConnectionString(file, false), DbFileMode.CreateNew, createIndex: true);
        dao.EnsureIdMapping(Ids);
        dao.AddValueEntries(Entries(0, 10));
        // Disposed without FlushCache, so the ten entries must be written by Dispose itself.
        dao.Dispose();

        using var reopened = new TrendDao(false);
        reopened.Initialize(new LiteDbConnectionString(file, false), DbFileMode.Open, createIndex: true);
        // Removes the file when the reopened dao is disposed.
        reopened.DeleteOnDispose = true;
        Assert.Equal(10, reopened.GetTrendData(T0, T0 + 9_000, false, false, Ids).Entries.Count);
    }

    /// <summary>Frees space up to the middle of the recorded range, on the first call only.</summary>
    private sealed class FreeOnceHandler : ISizeLimitReachedHandler
    {
        /// <summary>
        /// In Unix milliseconds; 0 means the handler has not fired yet.
        /// </summary>
        public long Cut { get; private set; }

        public void OnTrendDaoSizeLimitReached(Common.Data.TimeStampRange availableRange, IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction)
        {
            // Later calls do nothing, so space is freed at most once.
            if (Cut != 0)
                return;
            // For a start of T0 and an end of T0+1000000, the cut is T0+500000.
            Cut = (instance.StartTimestamp + instance.EndTimestamp) / 2;
            freeSpaceAction(FromMs(Cut));
        }
    }
}
