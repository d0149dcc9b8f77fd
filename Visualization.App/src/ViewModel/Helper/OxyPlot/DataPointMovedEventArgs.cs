/*
 * Carries a moved annotated data point together with the X and Y offsets the caller supplies for
 * that move.
 */
namespace Visualization.App.ViewModel.Helper.OxyPlot;

internal class DataPointMovedEventArgs
{
    public DataPointMovedEventArgs(AnnotatedDataPoint point, double deltaX, double deltaY)
    {
        DataPoint = point;
        DeltaX = deltaX;
        DeltaY = deltaY;
    }

    public AnnotatedDataPoint DataPoint { get; }

    public double DeltaX { get; }

    public double DeltaY { get; }
}
