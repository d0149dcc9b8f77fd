namespace Visualization.App.ViewModel.Dialog.Parameter.PointArray
{
    /// <summary>
    /// The direction in which the selected point of a point array is moved.
    /// </summary>
    public enum Direction
    {
        Up,
        Down,
        Left,
        Right,
    }
}
