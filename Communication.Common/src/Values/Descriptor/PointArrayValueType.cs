namespace Communication.Common.Values.Descriptor;

/// <summary>
/// How a point array is shown.
/// </summary>
public enum PointArrayValueType
{
    Curve = 0,
    HeatingCurve,
    Heatcurve = HeatingCurve,
    List,
    BarChart,
}
