namespace Visualization.App.ViewModel.Helper.OxyPlot;

/// <summary>
/// A point that may only move within its own bounds (e.g. a heating curve limit); equal minimum
/// and maximum pin it on that axis.
/// </summary>
internal class LimitedAnnotatedDataPoint : AnnotatedDataPoint
{
    public LimitedAnnotatedDataPoint(double x, double y, string name)
        : base(x, y, name)
    {
    }

    public double MinX { get; init; } = double.NegativeInfinity;

    public double MaxX { get; init; } = double.PositiveInfinity;

    public double MinY { get; init; } = double.NegativeInfinity;

    public double MaxY { get; init; } = double.PositiveInfinity;

    public bool CanMoveLeft => X > MinX;

    public bool CanMoveRight => X < MaxX;

    public bool CanMoveUp => Y < MaxY;

    public bool CanMoveDown => Y > MinY;
}
