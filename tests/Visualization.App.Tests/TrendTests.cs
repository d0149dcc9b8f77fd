/*
 * Tests the trend system from a live source down to the loader service. One test opens a
 * connection to a locally started controller server through the data source manager and waits for
 * its recording lines to gain values. Other tests build an imported source, a statistic item and a
 * statistics view model directly. The loader tests share the private Source class, which notes the
 * end of every range read from it, and a helper that builds a loader, attaches a no-op observer
 * and subscribes it to value "v1". xUnit builds a new class instance for each test and disposes it
 * afterwards, so each test gets its own server.
 */
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Trend.Db.Dao;
using Trend.Db.Dao.Core;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.IO.Import;
using Common.Data;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Values.Service;
using Visualization.App.Model.Components;
using Visualization.App.Model.TrendSystem.Service;
using Visualization.App.Model.TrendSystem.Service.Callbacks;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.TrendSystem.Service.Subscription;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.App.Model.TrendSystem.Statistics;
using Visualization.App.ViewModel.SubContent.TrendSystem;
using LegacyController;
using Xunit;

namespace Visualization.App.Tests;

/// <summary>
/// Live trend recording of a source opened to the legacy controller stand-in. (The CSV export and its import back
/// do not run here: the trend line configuration they write and read holds a WPF colour, whose assembly Linux lacks.)
/// </summary>
public class TrendTests : IDisposable
{
    /// <summary>
    /// Only the live source test calls Start on it, but every test disposes it.
    /// </summary>
    private readonly LegacyControllerServer _controller = new();

    public void Dispose() => _controller.Dispose();

    [Fact]
    public async Task LiveSource_IsRecordedIntoItsTrend()
    {
        var manager = AppServices.Get<IDataSourceManager>();
        // The address or arguments returned by Start are turned into connection arguments by
        // LiveSourceTests.Arguments, so the manager connects to this test's server.
        var result = await manager.OpenConnectionAsync(LiveSourceTests.Arguments(_controller.Start()), AppServices.Get<ILanguageManager>(), null);
        // The result code is the failure message, so a failed connection shows why it failed.
        Assert.True(result.WasSuccessful, result.ResultCode.ToString());
        result.NotifyConnectionTabAdded();
        string sourceId = result.DataSourceInfo.SourceId;
        // The finally block closes the source even when an assertion throws, so the next test does
        // not find it still open.
        try
        {
            var source = AppServices.AutoExport.Sources[sourceId];
            var lineIds = source.GetTrendLines(TrendLineFilter.Recording).Select(x => x.ValueId).ToList();
            Assert.NotEmpty(lineIds);

            // Reads the whole available range again on each call, so repeated polling sees values
            // recorded since the last call, flattened to their value IDs.
            IReadOnlyList<string> Recorded()
            {
                var range = source.AvailableDataRange;
                return source.GetData(range.Start, range.End, lineIds, false, false).Entries.SelectMany(x => x.Values).Select(x => x.Id).ToList();
            }

            // Passes once any one recording line has a value; it does not wait for all of them.
            Assert.True(await AppServices.WaitUntilAsync(() => Recorded().Any(lineIds.Contains)));
            // The trend model, asked by the source's ConstantSourceId, must report the same number
            // of recording lines as the source itself.
            Assert.Equal(lineIds.Count, AppServices.Get<ITrendModel>().GetTrendLines(source.ConstantSourceId, TrendLineFilter.Recording).Count);
        }
        finally
        {
            await manager.CloseDataSourceAsync(sourceId, true, true);
        }
    }

    [Fact]
    public void ImportedSource_VisibleTrendLines_LeaveOutTheValuesItsEvaluatorHides()
    {
        // This descriptor gets Service read permission. The other gets none, so only this one
        // should be dropped from the visible lines.
        var hidden = new FloatValueDescriptor("hidden", 1);
        ((IValueDescriptorWritable)hidden).ReadPermission = Permission.Service;
        var lines = new List<ITrendLine> { new TrendLine("import", new FloatValueDescriptor("shown", 1), default), new TrendLine("import", hidden, default) };
        // A temporary LiteDB store, so the test leaves no database file behind.
        var dao = TrendDaoFactory.CreateForImport(new LiteDbConnectionString { IsTemporary = true }, DbFileMode.Temporary);
        var info = new ImportedDataSourceInfo("import", ImportedDataSourceInfo.Category.TrendRecording, DateTime.Now, DateTime.Now, "trend.csv", null);
        var statistics = new TrendValueStatistics(new Dictionary<string, TrendValueStatisticItem>());
        // Built from an import result with an empty UI structure, because only the trend lines and
        // the evaluator matter here.
        using var source = new ImportedTrendDataSource(TrendImportResult.FromSuccess(info, dao, new UiStructure("", [], null, "", null, DateTime.Now), lines, statistics, null));

        Assert.Equal(["shown"], source.GetTrendLines(TrendLineFilter.OnlyVisible).Select(x => x.ValueId));
    }

    [Fact]
    public void Statistic_StartedWithAnUndefinedValue_AveragesTheLaterValues()
    {
        long start = DateTimeEx.ToUnixMs(DateTime.Now);
        // The first value is NaN. After two updates of 4 the expected average is (4 + 4) / 2 = 4.0
        // and minimum and maximum are both 4. This means the NaN start must not enter any of the
        // three.
        var statistic = new TrendValueStatisticItemUpdatable("value-1", new TrendLineValue(start, float.NaN, false));

        statistic.Update(new TrendLineValue(start + 1000, 4, false));
        statistic.Update(new TrendLineValue(start + 2000, 4, false));

        Assert.Equal((4.0, 4f, 4f), (statistic.Average, statistic.Minimum.Value, statistic.Maximum.Value));
    }

    [Fact]
    public void StatisticsUpdate_WithANewMinimum_NotifiesTheMinimum()
    {
        // Only the side effect of resolving the language manager is wanted; the instance is
        // discarded before the view model is built.
        _ = AppServices.Get<ILanguageManager>();
        var statistic = new TrendLineStatisticViewModel(null, null, null, new TrendLine("source", new FloatValueDescriptor("flow", 1), default));
        var maximum = new TrendLineValue(2000, 9f, false);
        // The first update sets a baseline of minimum 1 and maximum 9. The handler is attached
        // afterwards, so only notifications from the second update are collected.
        statistic.UpdateStatistics(new TrendValueStatisticItem("flow", 5f, maximum, new TrendLineValue(1000, 1f, false)));
        var changed = new List<string>();
        statistic.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // The same maximum instance is passed again and only the minimum moves, from 1 to 2. So
        // MinValueString must be raised and MaxValueString must not.
        statistic.UpdateStatistics(new TrendValueStatisticItem("flow", 5f, maximum, new TrendLineValue(3000, 2f, false)));

        Assert.Contains(nameof(TrendLineStatisticViewModel.MinValueString), changed);
        Assert.DoesNotContain(nameof(TrendLineStatisticViewModel.MaxValueString), changed);
    }

    [Fact]
    public async Task LoaderService_PannedAtTheSameZoom_LoadsTheNewlyVisibleRange()
    {
        var start = new DateTime(2024, 1, 1, 12, 0, 0);
        // Data is available from five minutes before the start to one hour after it.
        var source = new Source(new TimeStampRange(start.AddMinutes(-5), start.AddHours(1)));
        using var service = StartLoaderSubscribedToV1(source, new TimeStampRange(start, start.AddMinutes(10)));

        service.RequestData(new TimeStampRange(start, start.AddMinutes(10)));
        Assert.True(await AppServices.WaitUntilAsync(() => source.LoadedEnds.Any(x => x >= start.AddMinutes(10))));
        // The view is panned by five minutes while keeping the same ten minute width. A later read
        // must then reach the new end at fifteen minutes.
        service.RequestData(new TimeStampRange(start.AddMinutes(5), start.AddMinutes(15)));

        Assert.True(await AppServices.WaitUntilAsync(() => source.LoadedEnds.Any(x => x >= start.AddMinutes(15))));
    }

    [Fact]
    public async Task LoaderService_SourceRecordedForHours_IsLoadedUpToTheVisibleEnd()
    {
        var start = new DateTime(2024, 1, 1, 12, 0, 0);
        // Three hours of data end right at the visible end. A read must still reach ten minutes
        // after the start.
        var source = new Source(new TimeStampRange(start.AddHours(-3), start.AddMinutes(10)));
        using var service = StartLoaderSubscribedToV1(source, new TimeStampRange(start, start.AddMinutes(10)));

        service.RequestData(new TimeStampRange(start, start.AddMinutes(10)));

        Assert.True(await AppServices.WaitUntilAsync(() => source.LoadedEnds.Any(x => x >= start.AddMinutes(10))));
    }

    [Fact]
    public void LoaderService_Disposed_DetachesFromItsSources()
    {
        var source = new Source(new TimeStampRange(DateTime.Now.AddHours(-1), DateTime.Now));
        var service = StartLoaderSubscribedToV1(source, source.AvailableDataRange);
        // Subscribing through the helper must have attached a handler to the source's event.
        Assert.NotNull(source.NewTrendDataHandler);

        service.Dispose();

        Assert.Null(source.NewTrendDataHandler);
    }

    private static TrendDataLoaderService StartLoaderSubscribedToV1(Source source, TimeStampRange visibleRange)
    {
        // The source serves both as the main source and as the only member of the source list.
        var service = new TrendDataLoaderService(source, new[] { source }, visibleRange);
        service.SetObserver(new Observer());
        // Subscribes the single value "v1" under the source's ConstantSourceId "file".
        service.UpdateSubscription(new TrendSubscriptionChangeInfo(source.ConstantSourceId, TrendSubscriptionChangeInfo.SubscriptionMode.Subscribe, new[] { "v1" }));
        return service;
    }

    /// <summary>
    /// Ignores every callback; the loader only needs an observer to be set.
    /// </summary>
    private sealed class Observer : ITrendUpdatesObserver
    {
        public void OnTrendData(TrendDataEventArgs e) { }

        public void OnTrendStateChanged(TrendServiceStateChangedEventArgs args) { }

        public void OnTrendLoadingStateChanged(LoadingEventArgs args) { }
    }

    /// <summary>
    /// An imported source holding no values over the given range; it notes the end of each range read from it.
    /// </summary>
    private sealed class Source(TimeStampRange range) : ITrendDataSource
    {
        /// <summary>
        /// A public field backs the event, so tests can check whether any handler is still
        /// attached.
        /// </summary>
        public EventHandler<NewTrendDataEventArgs>? NewTrendDataHandler;

        /// <summary>
        /// A concurrent queue, so GetData can enqueue while a test polls it from WaitUntilAsync.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentQueue<DateTime> LoadedEnds { get; } = new();

        public AbstractDataSourceInfo DataSourceInfo { get; } =
            new ImportedDataSourceInfo("file", ImportedDataSourceInfo.Category.TrendRecording, DateTime.Now, DateTime.Now, "file.trend", null);

        public event EventHandler<NewTrendDataEventArgs> OnNewTrendData
        {
            add => NewTrendDataHandler += value;
            remove => NewTrendDataHandler -= value;
        }

        public event EventHandler<AvailableValuesChangedEventArgs>? OnAvailableValuesChanged;

        /// <summary>
        /// Rebuilt from the stored millisecond bounds on each read.
        /// </summary>
        public TimeStampRange AvailableDataRange => new(range.StartMs, range.EndMs);

        public string ConstantSourceId => "file";

        /// <summary>
        /// Throws if used; the loader tests expect never to reach it.
        /// </summary>
        public CacheKey CacheKey => throw new NotSupportedException();

        public TrendDataBlock GetData(DateTime startTimestamp, DateTime endTimestamp, IReadOnlyList<string> valueIds, bool fetchBefore, bool fetchAfter)
        {
            // Notes the requested end before returning, so the tests can see how far each read
            // reached.
            LoadedEnds.Enqueue(endTimestamp);
            // Returns a block whose parts are all null, standing for no values in the range.
            return new TrendDataBlock(null, null, null);
        }

        /// <summary>
        /// Returns no statistics object at all.
        /// </summary>
        public TrendValueStatistics GetStatisticsForAllData(IReadOnlyList<string> valueIds, in DateTime availableRangeEnd) => null;

        public IReadOnlyList<Component> GetComponents(TrendLineFilter mode) => throw new NotSupportedException();

        public IValueDataService GetValueDataService() => throw new NotSupportedException();

        public IReadOnlyList<ITrendLine> GetTrendLines(TrendLineFilter mode) => throw new NotSupportedException();

        public ITrendLine GetTrendline(string valueId) => throw new NotSupportedException();

        public IReadOnlyTrendDao GetDataAccessObject() => throw new NotSupportedException();

        public IValueVisibilityEvaluator GetComponentVisibilityEvaluator() => throw new NotSupportedException();

        public void Dispose() { }
    }
}
