/*
 * Carries a selected data point and optionally the source item behind it, which defaults to null
 * when not given.
 */
using OxyPlot;

namespace Visualization.App.ViewModel.Helper.OxyPlot;

internal class DataPointSelectionEventArgs : EventArgs
{
    public DataPointSelectionEventArgs(DataPoint dataPoint, object? selectedItem = null)
    {
        DataPoint = dataPoint;
        SelectedItem = selectedItem;
    }

    public DataPoint DataPoint { get; }

    public object? SelectedItem { get; }
}
