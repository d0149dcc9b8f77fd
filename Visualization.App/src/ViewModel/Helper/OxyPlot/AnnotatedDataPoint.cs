using OxyPlot;

namespace Visualization.App.ViewModel.Helper.OxyPlot;

/// <summary>
/// A named, movable point of an edited point array plot. Compared by reference, so the plot can
/// tell its points apart even when two lie on the same spot.
/// </summary>
internal class AnnotatedDataPoint : IDataPointProvider
{
    public AnnotatedDataPoint(double x, double y, string name)
    {
        X = x;
        Y = y;
        Name = name;
    }

    public double X { get; set; }

    public double Y { get; set; }

    public string Name { get; }

    /// <summary>What the point stands for (e.g. the descriptor of the value a limit point edits).</summary>
    public object? Tag { get; set; }

    public DataPoint GetDataPoint() => new(X, Y);
}
