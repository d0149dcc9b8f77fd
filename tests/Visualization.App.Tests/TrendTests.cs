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
using Visualization.App.Model.TrendSystem.Source;
using Visualization.App.Model.TrendSystem.Service.Data;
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
    private readonly LegacyControllerServer _controller = new();

    public void Dispose() => _controller.Dispose();

    [Fact]
    public async Task LiveSource_IsRecordedIntoItsTrend()
    {
        var manager = AppServices.Get<IDataSourceManager>();
        var result = await manager.OpenConnectionAsync(LiveSourceTests.Arguments(_controller.Start()), AppServices.Get<ILanguageManager>(), null);
        Assert.True(result.WasSuccessful, result.ResultCode.ToString());
        result.NotifyConnectionTabAdded();
        string sourceId = result.DataSourceInfo.SourceId;
        try
        {
            var source = AppServices.AutoExport.Sources[sourceId];
            var lineIds = source.GetTrendLines(TrendLineFilter.Recording).Select(x => x.ValueId).ToList();
            Assert.NotEmpty(lineIds);

            IReadOnlyList<string> Recorded()
            {
                var range = source.AvailableDataRange;
                return source.GetData(range.Start, range.End, lineIds, false, false).Entries.SelectMany(x => x.Values).Select(x => x.Id).ToList();
            }

            Assert.True(await AppServices.WaitUntilAsync(() => Recorded().Any(lineIds.Contains)));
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
        var hidden = new FloatValueDescriptor("hidden", 1);
        ((IValueDescriptorWritable)hidden).ReadPermission = Permission.Service;
        var lines = new List<ITrendLine> { new TrendLine("import", new FloatValueDescriptor("shown", 1), default), new TrendLine("import", hidden, default) };
        var dao = TrendDaoFactory.CreateForImport(new LiteDbConnectionString { IsTemporary = true }, DbFileMode.Temporary);
        var info = new ImportedDataSourceInfo("import", ImportedDataSourceInfo.Category.TrendRecording, DateTime.Now, DateTime.Now, "trend.csv", null);
        var statistics = new TrendValueStatistics(new Dictionary<string, TrendValueStatisticItem>());
        using var source = new ImportedTrendDataSource(TrendImportResult.FromSuccess(info, dao, new UiStructure("", [], null, "", null, DateTime.Now), lines, statistics, null));

        Assert.Equal(["shown"], source.GetTrendLines(TrendLineFilter.OnlyVisible).Select(x => x.ValueId));
    }

    [Fact]
    public void Statistic_StartedWithAnUndefinedValue_AveragesTheLaterValues()
    {
        long start = DateTimeEx.ToUnixMs(DateTime.Now);
        var statistic = new TrendValueStatisticItemUpdatable("value-1", new TrendLineValue(start, float.NaN, false));

        statistic.Update(new TrendLineValue(start + 1000, 4, false));
        statistic.Update(new TrendLineValue(start + 2000, 4, false));

        Assert.Equal((4.0, 4f, 4f), (statistic.Average, statistic.Minimum.Value, statistic.Maximum.Value));
    }

    [Fact]
    public void StatisticsUpdate_WithANewMinimum_NotifiesTheMinimum()
    {
        _ = AppServices.Get<ILanguageManager>();
        var statistic = new TrendLineStatisticViewModel(null, null, null, new TrendLine("source", new FloatValueDescriptor("flow", 1), default));
        var maximum = new TrendLineValue(2000, 9f, false);
        statistic.UpdateStatistics(new TrendValueStatisticItem("flow", 5f, maximum, new TrendLineValue(1000, 1f, false)));
        var changed = new List<string>();
        statistic.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        statistic.UpdateStatistics(new TrendValueStatisticItem("flow", 5f, maximum, new TrendLineValue(3000, 2f, false)));

        Assert.Contains(nameof(TrendLineStatisticViewModel.MinValueString), changed);
        Assert.DoesNotContain(nameof(TrendLineStatisticViewModel.MaxValueString), changed);
    }
}
