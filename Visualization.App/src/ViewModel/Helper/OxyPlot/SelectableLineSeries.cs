/*
 * Extends a clippable line series so that one data point can be marked as selected, either by a
 * mouse click or by SelectAt. The mark is drawn by a private companion series that holds only that
 * point. The companion is created on the first selection and added to the same plot model. It is
 * restyled from the parent's selected-point marker properties whenever one of them changes, and it
 * is removed from the model when the selection is cleared. Selecting updates CurrentSelectedItem
 * and raises DataPointSelected; clearing an existing selection raises it with DataPoint.Undefined.
 */
using OxyPlot;
using OxyPlot.Series;

namespace Visualization.App.ViewModel.Helper.OxyPlot;

internal class SelectableLineSeries : CustomClippingLineSeries
{
    /// <summary>
    /// The companion series drawing the selected point. It is null while nothing is selected, and
    /// every selection path creates or reuses it.
    /// </summary>
    private SelectedLineSeries? _extraLineSeries;

    private bool _backingFieldIsDataPointSelectable;

    private OxyColor _markerFillSelectedPoint;

    private double _markerSizeSelectedPoint;

    private ScreenPoint[] _markerOutlineSelectedPoint;

    private int _markerResolutionSelectedPoint;

    private OxyColor _markerStrokeSelectedPoint;

    private double _markerStrokeThicknessSelectedPoint;

    private MarkerType _markerTypeSelectedPoint = MarkerType.Circle;

    /// <summary>
    /// Copies the base marker settings once at construction, so later changes to the base markers
    /// do not carry over to the selection marker; only the fill differs, as red. No companion
    /// exists yet, so the setters' restyle calls do nothing here.
    /// </summary>
    public SelectableLineSeries()
    {
        MarkerSizeSelectedPoint = MarkerSize;
        MarkerFillSelectedPoint = OxyColors.Red;
        MarkerOutlineSelectedPoint = MarkerOutline;
        MarkerResolutionSelectedPoint = MarkerResolution;
        MarkerStrokeSelectedPoint = MarkerStroke;
        MarkerStrokeThicknessSelectedPoint = MarkerStrokeThickness;
        MarkerTypeSelectedPoint = MarkerType;

        MouseDown += OnMouseDown;
    }

    public bool IsDataPointSelectable
    {
        get => _backingFieldIsDataPointSelectable;
        set
        {
            // Repeated assignments of the same value do nothing, so they neither clear the
            // selection nor raise the event.
            if (_backingFieldIsDataPointSelectable == value) return;

            _backingFieldIsDataPointSelectable = value;
            // Turning selection off removes any visible selection and raises DataPointSelected
            // with an undefined point.
            if (!value) ClearCurrentSelection(PlotModel);
        }
    }

    public object? CurrentSelectedItem { get; private set; }

    public OxyColor MarkerFillSelectedPoint
    {
        get => _markerFillSelectedPoint;
        set
        {
            _markerFillSelectedPoint = value;
            _extraLineSeries?.UpdateVisualProperties(this, true);
        }
    }

    public double MarkerSizeSelectedPoint
    {
        get => _markerSizeSelectedPoint;
        set
        {
            _markerSizeSelectedPoint = value;
            _extraLineSeries?.UpdateVisualProperties(this, true);
        }
    }

    public ScreenPoint[] MarkerOutlineSelectedPoint
    {
        get => _markerOutlineSelectedPoint;
        set
        {
            _markerOutlineSelectedPoint = value;
            _extraLineSeries?.UpdateVisualProperties(this, true);
        }
    }

    public int MarkerResolutionSelectedPoint
    {
        get => _markerResolutionSelectedPoint;
        set
        {
            _markerResolutionSelectedPoint = value;
            _extraLineSeries?.UpdateVisualProperties(this, true);
        }
    }

    public OxyColor MarkerStrokeSelectedPoint
    {
        get => _markerStrokeSelectedPoint;
        set
        {
            _markerStrokeSelectedPoint = value;
            _extraLineSeries?.UpdateVisualProperties(this, true);
        }
    }

    public double MarkerStrokeThicknessSelectedPoint
    {
        get => _markerStrokeThicknessSelectedPoint;
        set
        {
            _markerStrokeThicknessSelectedPoint = value;
            _extraLineSeries?.UpdateVisualProperties(this, true);
        }
    }

    public MarkerType MarkerTypeSelectedPoint
    {
        get => _markerTypeSelectedPoint;
        set
        {
            // None is ignored, which keeps the selected point's marker visible.
            if (value == MarkerType.None) return;
            _markerTypeSelectedPoint = value;
            _extraLineSeries?.UpdateVisualProperties(this, true);
        }
    }

    public event EventHandler<DataPointSelectionEventArgs>? DataPointSelected;

    /// <summary>
    ///     Selects the data point with the given index.
    /// </summary>
    /// <param name="index">The index.</param>
    public void SelectAt(int index)
    {
        object? selectedItem;
        DataPoint result;

        // With an items source, the index addresses the source items; otherwise it addresses
        // Points directly, where an out-of-range index throws.
        if (ItemsSource != null)
        {
            selectedItem = GetItem(index);

            // Try convert to IDataPointProvider
            if (selectedItem is IDataPointProvider dataPointProvider)
            {
                // Provider items take the IDataPointProvider overload, which stores the item in
                // the companion's ItemsSource instead of copying a DataPoint into Points.
                CurrentSelectedItem = selectedItem;
                UpdateSelectedSeries(PlotModel, dataPointProvider);
                DataPointSelected?.Invoke(this,
                    new DataPointSelectionEventArgs(dataPointProvider.GetDataPoint(), selectedItem));

                return;
            }

            // Plain DataPoint items are accepted as-is; any other item type is rejected before the
            // selection or event changes.
            if (selectedItem is DataPoint dataPoint)
                result = dataPoint;
            else
                throw new InvalidOperationException($"The item at index {index} does not provide a data point.");
        }
        else
        {
            selectedItem = null;
            result = Points[index];
        }

        CurrentSelectedItem = selectedItem;
        UpdateSelectedSeries(PlotModel, result);
        DataPointSelected?.Invoke(this, new DataPointSelectionEventArgs(result, selectedItem));
    }

    public void ClearCurrentSelection()
    {
        ClearCurrentSelection(PlotModel);
    }

    private void OnMouseDown(object? sender, OxyMouseDownEventArgs e)
    {
        // Clicks are ignored unless selection is enabled, and any existing selection stays as it
        // is.
        if (!IsDataPointSelectable) return;
        var series = sender as Series;
        if (series == null) return;

        var plotModel = series.PlotModel;
        // Passing false snaps to the nearest actual point rather than to an interpolated position
        // on the line.
        var trackerResult = series.GetNearestPoint(e.Position, false);
        var trackerResultItem = trackerResult.Item;

        if (trackerResultItem is IDataPointProvider dataPointProvider)
            UpdateSelectedSeries(plotModel, dataPointProvider);
        else
            // Source not given, build a DataPoint
            UpdateSelectedSeries(plotModel, trackerResult.DataPoint);

        // Stores the raw tracker item, which is null when the series has no items source.
        CurrentSelectedItem = trackerResultItem;
        DataPointSelected?.Invoke(this, new DataPointSelectionEventArgs(trackerResult.DataPoint, trackerResult.Item));
    }

    /// <summary>
    /// Reuses the companion when it exists and replaces its single point, so at most one point is
    /// ever marked. InvalidatePlot(true) makes the model pick up the changed data.
    /// </summary>
    private void UpdateSelectedSeries(PlotModel plotModel, DataPoint selectedPoint)
    {
        var lineSeries = _extraLineSeries;
        if (lineSeries == null)
        {
            lineSeries = new SelectedLineSeries(this);
            lineSeries.Points.Add(selectedPoint);
            plotModel.Series.Add(lineSeries);
            _extraLineSeries = lineSeries;
        }
        else
        {
            lineSeries.Points.Clear();
            lineSeries.Points.Add(selectedPoint);
        }

        plotModel.InvalidatePlot(true);
    }

    private void UpdateSelectedSeries(PlotModel plotModel, IDataPointProvider selectedPoint)
    {
        var lineSeries = _extraLineSeries;
        if (lineSeries == null)
        {
            // The List built here is what the else branch reuses; if a DataPoint selection
            // created the series first, ItemsSource is null and a new List is assigned.
            lineSeries = new SelectedLineSeries(this) { ItemsSource = new List<IDataPointProvider>(1) { selectedPoint } };
            plotModel.Series.Add(lineSeries);
            _extraLineSeries = lineSeries;
        }
        else
        {
            // If the companion was first created by the DataPoint overload, it has no list yet, so
            // one is assigned here.
            if (lineSeries.ItemsSource is List<IDataPointProvider> list)
            {
                list.Clear();
                list.Add(selectedPoint);
            }
            else
                lineSeries.ItemsSource = new List<IDataPointProvider>(1) { selectedPoint };
        }

        plotModel.InvalidatePlot(true);
    }

    private void ClearCurrentSelection(PlotModel plotModel)
    {
        // With no companion there is no selection, so the method returns without redrawing or
        // raising the event.
        if (_extraLineSeries != null)
        {
            plotModel.Series.Remove(_extraLineSeries);
            _extraLineSeries = null;
        }
        else
        {
            return;
        }

        plotModel.InvalidatePlot(true);
        CurrentSelectedItem = null;
        DataPointSelected?.Invoke(this, new DataPointSelectionEventArgs(DataPoint.Undefined));
    }

    /// <summary>
    /// Draws only the selected point, using the parent's selected-point marker properties and
    /// clipping area instead of the regular line style.
    /// </summary>
    private sealed class SelectedLineSeries : CustomClippingLineSeries
    {
        public SelectedLineSeries(SelectableLineSeries parent)
        {
            UpdateVisualProperties(parent);
        }

        public void UpdateVisualProperties(SelectableLineSeries parent, bool doInvalidatePlot = false)
        {
            MarkerSize = parent.MarkerSizeSelectedPoint;
            MarkerFill = parent.MarkerFillSelectedPoint;
            MarkerOutline = parent.MarkerOutlineSelectedPoint;
            MarkerResolution = parent.MarkerResolutionSelectedPoint;
            MarkerStroke = parent.MarkerStrokeSelectedPoint;
            MarkerStrokeThickness = parent.MarkerStrokeThicknessSelectedPoint;
            MarkerType = parent.MarkerTypeSelectedPoint;
            // The parent's clipping area is copied only when this method runs, so it is not
            // followed on later changes.
            ClippingArea = parent.ClippingArea;

            // False redraws the plot without reprocessing data, which is enough when only styling
            // has changed.
            if (doInvalidatePlot) parent.PlotModel.InvalidatePlot(false);
        }
    }
}
