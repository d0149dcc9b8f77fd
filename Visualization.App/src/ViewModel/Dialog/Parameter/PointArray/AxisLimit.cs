namespace Visualization.App.ViewModel.Dialog.Parameter.PointArray
{
    /// <summary>
    /// One of the four limits of the editable range of a point array plot.
    /// </summary>
    public enum AxisLimit
    {
        HorizontalMin,
        HorizontalMax,
        VerticalMin,
        VerticalMax,
    }
}
