using OxyPlot;

namespace Visualization.App.View.SubContent.TrendSystem.Tracker;

/// <summary>
/// The hover tracker of the trend plot. Where the pointer is over no series it reports an empty
/// hit result (position 0/0), which the plot wrapper reads as "no position" while the tracker
/// stays active; a null hit result (tracker hidden) still comes only when the hover ends.
/// </summary>
public class EmptyHitResultTracker : TrackerManipulator
{
    /// <summary>The distance in pixels within which the base tracker picks a series.</summary>
    private const double SERIES_HIT_DISTANCE = 20;

    public EmptyHitResultTracker(IPlotView plotView) : base(plotView)
    {
    }

    public override void Delta(OxyMouseEventArgs e)
    {
        base.Delta(e);

        PlotModel model = PlotView.ActualModel;
        if (model != null && model.GetSeriesFromPoint(e.Position, SERIES_HIT_DISTANCE) == null)
        {
            model.RaiseTrackerChanged(new TrackerHitResult());
        }
    }
}
