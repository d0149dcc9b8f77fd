namespace Visualization.App.ViewModel.SubContent.TrendSystem;

/// <summary>
/// Highlights one trend line of the chart.
/// </summary>
internal interface ITrendLineHighlighter
{
    void HighlightTrendLine(string lineId, bool doHighlight);
}
