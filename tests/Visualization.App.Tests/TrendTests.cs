using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem;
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
}
