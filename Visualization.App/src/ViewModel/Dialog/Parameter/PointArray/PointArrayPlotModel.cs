/*
 * Builds an OxyPlot model for editing a curve of points. Setup takes the axis captions, units,
 * limits and step widths from the descriptor and the value, then adds two fixed linear axes and a
 * selectable line series. Update fills that series with numbered points, and
 * UpdateAllowedEditRange stores the range points may move in and shades it behind them. Key moves
 * and mouse drags both end in MovePointWithinBounds, which clamps the move and raises
 * DataPointMoved. The point the series reports as selected is kept here and is what a drag moves.
 * Setup has to run before Update, moving or dragging do anything, and Dispose removes the event
 * handlers this model added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using GalaSoft.MvvmLight.Ioc;
using OxyPlot;
using OxyPlot.Axes;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Helper.OxyPlot;

#pragma warning disable CS0618 // the element mouse events of OxyPlot are obsolete but still raised

namespace Visualization.App.ViewModel.Dialog.Parameter.PointArray;

/// <summary>
/// The plot of an edited point array (a curve): its axes from the descriptor, the points as a
/// selectable series, the range the points may be moved in (shaded), and moving a point by the
/// keys or by dragging it.
/// </summary>
internal class PointArrayPlotModel : ViewResolvingPlotModel, IDisposable
{
    private const uint POINT_SERIES_COLOR = 0xFF1F6FB2u;
    private const uint ALLOWED_EDIT_RANGE_COLOR = 0x1487AD27u;
    /// <summary>
    /// Screen distance in pixels between the press and the selected point's marker within which a
    /// left press starts a drag.
    /// </summary>
    private const double DRAG_TOLERANCE_PX = 10;

    /// <summary>
    /// Created by the first UpdateAllowedEditRange and then reused, so repeated calls move one
    /// rectangle instead of stacking new ones.
    /// </summary>
    private CustomClippingRectangleAnnotation? _allowedEditRangeAnnotation;
    /// <summary>
    /// Set by OnDataPointSelected; null when the series reports an item that is not an
    /// AnnotatedDataPoint.
    /// </summary>
    private AnnotatedDataPoint? _selectedPoint;
    /// <summary>
    /// True from a press accepted in OnMouseDown until the next mouse up.
    /// </summary>
    private bool _isDragging;

    public PointArrayPlotModel()
    {
        MouseDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseUp += OnMouseUp;
    }

    /// <summary>
    /// Forwarded from the point series, with the series as sender.
    /// </summary>
    public event EventHandler<DataPointSelectionEventArgs>? DataPointSelected;

    /// <summary>
    /// Carries the distance actually moved after clamping, which can be smaller than requested or
    /// zero.
    /// </summary>
    public event EventHandler<DataPointMovedEventArgs>? DataPointMoved;

    public LinearAxis? HorizontalAxis { get; private set; }

    public LinearAxis? VerticalAxis { get; private set; }

    public string HorizontalAxisUnit { get; private set; } = string.Empty;

    public string VerticalAxisUnit { get; private set; } = string.Empty;

    /// <summary>
    /// Replaced in Setup only when the value carries a step width; drags are rounded to these
    /// steps.
    /// </summary>
    public double HorizontalStepWidth { get; set; } = 1;

    public double VerticalStepWidth { get; set; } = 1;

    /// <summary>
    /// Null until Setup has called SetupSeries.
    /// </summary>
    public SelectableLineSeries? PointSeries { get; private set; }

    /// <summary>The range the points may be moved in, in data coordinates (Top is the lower Y).</summary>
    public OxyRect AllowedPointSeriesRange { get; private set; } = OxyRect.Everything;

    /// <summary>The bounds of <see cref="AllowedPointSeriesRange"/>; null until the range is set.</summary>
    protected EditRange? AllowedEditRangeRect { get; private set; }

    /// <summary>Builds the axes and the series from the descriptor and the value.</summary>
    public virtual void Setup(PointArrayValueDescriptor valueDescriptor, PointArrayValue value, CacheKey cacheKey)
    {
        // A missing text id gives an empty unit, caption or label.
        HorizontalAxisUnit = GetText(valueDescriptor.XAxisUnitTextId, cacheKey);
        VerticalAxisUnit = GetText(valueDescriptor.YAxisUnitTextId, cacheKey);
        // GetValueOrDefault keeps the current width (1 at first) when the value has none.
        HorizontalStepWidth = value.XAxisStepWidth.GetValueOrDefault(HorizontalStepWidth);
        VerticalStepWidth = value.YAxisStepWidth.GetValueOrDefault(VerticalStepWidth);

        Title = GetText(valueDescriptor.CaptionTextId, cacheKey);
        // A null increment becomes a NaN major step in CreateAxis, which leaves the tick spacing
        // to OxyPlot.
        HorizontalAxis = CreateAxis(AxisPosition.Bottom, GetText(valueDescriptor.XAxisLabelTextId, cacheKey), HorizontalAxisUnit,
                                    valueDescriptor.GetXAxisMin(value), valueDescriptor.GetXAxisMax(value), value.XAxisIncrement);
        VerticalAxis = CreateAxis(AxisPosition.Left, GetText(valueDescriptor.YAxisLabelTextId, cacheKey), VerticalAxisUnit,
                                  valueDescriptor.GetYAxisMin(value), valueDescriptor.GetYAxisMax(value), value.YAxisIncrement);
        Axes.Add(HorizontalAxis);
        Axes.Add(VerticalAxis);

        // Virtual, so a subclass can set up other or further series.
        SetupSeries();
    }

    /// <summary>Shows the points of <paramref name="value"/>.</summary>
    public virtual void Update(PointArrayValue value)
    {
        // Before Setup there is no series to fill.
        if (PointSeries == null)
        {
            return;
        }

        // Each call builds new point objects labelled from 1: the third point of the array is
        // labelled "3".
        PointSeries.ItemsSource = value.Value
                                       .Select((point, index) => new AnnotatedDataPoint(point.X, point.Y,
                                                                                        (index + 1).ToString(CultureInfo.InvariantCulture)))
                                       .ToList();
        // True makes the series read its ItemsSource again.
        InvalidatePlot(true);
    }

    /// <summary>
    /// Moves <paramref name="selectedPoint"/> by dx/dy, but not out of the allowed range.
    /// </summary>
    public virtual void MovePoint(AnnotatedDataPoint? selectedPoint, double dx, double dy)
    {
        if (selectedPoint == null)
        {
            return;
        }

        // Without a range set, AllowedPointSeriesRange is OxyRect.Everything, so only a point's
        // own limits apply.
        MovePointWithinBounds(selectedPoint, dx, dy, AllowedPointSeriesRange);
    }

    /// <summary>
    /// Sets the range the points may be moved in; with <paramref name="expand"/> the axes grow so
    /// the whole range is visible.
    /// </summary>
    public void UpdateAllowedEditRange(bool expand, double horizontalAxisMin, double verticalAxisMin,
                                       double horizontalAxisMax, double verticalAxisMax)
    {
        // With minimum (0, 10) and maximum (100, 50) the rectangle has Left 0, Top 10, Right 100
        // and Bottom 50, which MovePointWithinBounds reads as minX, minY, maxX and maxY.
        AllowedEditRangeRect = new EditRange(horizontalAxisMin, verticalAxisMin, horizontalAxisMax, verticalAxisMax);
        AllowedPointSeriesRange = OxyRect.Create(horizontalAxisMin, verticalAxisMin, horizontalAxisMax, verticalAxisMax);

        // ExpandAxis only widens: an axis from 0 to 80 and a range up to 100 give an axis maximum
        // of 100.
        if (expand)
        {
            ExpandAxis(HorizontalAxis, horizontalAxisMin, horizontalAxisMax);
            ExpandAxis(VerticalAxis, verticalAxisMin, verticalAxisMax);
        }

        if (_allowedEditRangeAnnotation == null)
        {
            // BelowSeries draws the shading behind the line and markers.
            _allowedEditRangeAnnotation = new CustomClippingRectangleAnnotation
            {
                Fill = OxyColor.FromUInt32(ALLOWED_EDIT_RANGE_COLOR),
                Layer = global::OxyPlot.Annotations.AnnotationLayer.BelowSeries,
                ClippingArea = null,
            };
            Annotations.Add(_allowedEditRangeAnnotation);
        }

        _allowedEditRangeAnnotation.MinimumX = horizontalAxisMin;
        _allowedEditRangeAnnotation.MaximumX = horizontalAxisMax;
        _allowedEditRangeAnnotation.MinimumY = verticalAxisMin;
        _allowedEditRangeAnnotation.MaximumY = verticalAxisMax;
        // False only redraws; the series data is unchanged.
        InvalidatePlot(false);
    }

    /// <summary>
    /// Only unsubscribes; the axes, series and annotation stay in the model.
    /// </summary>
    public virtual void Dispose()
    {
        MouseDown -= OnMouseDown;
        MouseMove -= OnMouseMove;
        MouseUp -= OnMouseUp;

        if (PointSeries != null)
        {
            PointSeries.DataPointSelected -= OnDataPointSelected;
        }
    }

    protected virtual void SetupSeries()
    {
        // CanTrackerInterpolatePoints false keeps the tracker on real points instead of positions
        // between them.
        PointSeries = new SelectableLineSeries
        {
            Title = Title,
            Color = OxyColor.FromUInt32(POINT_SERIES_COLOR),
            MarkerType = MarkerType.Circle,
            MarkerSize = 5,
            MarkerFill = OxyColor.FromUInt32(POINT_SERIES_COLOR),
            CanTrackerInterpolatePoints = false,
            IsDataPointSelectable = true,
            MarkerSizeSelectedPoint = 8,
            ItemsSource = new List<AnnotatedDataPoint>(),
        };
        PointSeries.DataPointSelected += OnDataPointSelected;
        Series.Add(PointSeries);
    }

    protected virtual void OnDataPointSelected(object? sender, DataPointSelectionEventArgs e)
    {
        _selectedPoint = e.SelectedItem as AnnotatedDataPoint;
        DataPointSelected?.Invoke(sender, e);
    }

    /// <summary>
    /// Zero before Setup or when ItemsSource is not a list of AnnotatedDataPoint.
    /// </summary>
    protected int GetPointsCount()
    {
        return PointSeries?.ItemsSource is IList<AnnotatedDataPoint> points ? points.Count : 0;
    }

    /// <summary>The point at <paramref name="index"/>, counted from the last one with <paramref name="fromEnd"/>.</summary>
    protected DataPoint GetPointAt(int index, bool fromEnd = false)
    {
        if (PointSeries?.ItemsSource is not IList<AnnotatedDataPoint> points)
        {
            throw new InvalidOperationException("The plot has no points.");
        }

        // With five points, index 0 from the end gives points[4] and index 1 gives points[3].
        return points[fromEnd ? points.Count - 1 - index : index].GetDataPoint();
    }

    /// <summary>
    /// Moves the point by dx/dy, clamped to <paramref name="bounds"/> and to the point's own
    /// limits, and tells the listeners how far it moved.
    /// </summary>
    protected void MovePointWithinBounds(AnnotatedDataPoint point, double dx, double dy, OxyRect bounds)
    {
        double minX = bounds.Left, maxX = bounds.Right, minY = bounds.Top, maxY = bounds.Bottom;
        // A point with its own limits is held to where those and the bounds overlap.
        if (point is LimitedAnnotatedDataPoint limited)
        {
            minX = Math.Max(minX, limited.MinX);
            maxX = Math.Min(maxX, limited.MaxX);
            minY = Math.Max(minY, limited.MinY);
            maxY = Math.Min(maxY, limited.MaxY);
        }

        // Math.Max keeps Math.Clamp from throwing when the limits cross; the point is then pinned
        // to minX. Example: X 40, dx 15, bounds 0 to 50 gives newX 50 and movedX 10.
        double newX = Math.Clamp(point.X + dx, minX, Math.Max(minX, maxX));
        double newY = Math.Clamp(point.Y + dy, minY, Math.Max(minY, maxY));
        double movedX = newX - point.X;
        double movedY = newY - point.Y;
        point.X = newX;
        point.Y = newY;

        // Raised even when the clamped move is zero.
        DataPointMoved?.Invoke(this, new DataPointMovedEventArgs(point, movedX, movedY));
    }

    private static LinearAxis CreateAxis(AxisPosition position, string title, string unit, double minimum, double maximum, double? majorStep)
    {
        // Pan and zoom are off, so the axes keep the limits set here and in ExpandAxis.
        return new LinearAxis
        {
            Position = position,
            Title = title,
            Unit = unit,
            Minimum = minimum,
            Maximum = maximum,
            MajorStep = majorStep ?? double.NaN,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.Dot,
            IsPanEnabled = false,
            IsZoomEnabled = false,
        };
    }

    private static void ExpandAxis(LinearAxis? axis, double min, double max)
    {
        if (axis == null)
        {
            return;
        }

        // A NaN limit, which OxyPlot treats as automatic, takes the range value directly.
        axis.Minimum = double.IsNaN(axis.Minimum) ? min : Math.Min(axis.Minimum, min);
        axis.Maximum = double.IsNaN(axis.Maximum) ? max : Math.Max(axis.Maximum, max);
    }

    private static string GetText(ITextId? textId, CacheKey cacheKey)
    {
        if (textId == null)
        {
            return string.Empty;
        }

        // Resolved through the ILanguageManager registered in SimpleIoc, with the cache key of the
        // value's source.
        return SimpleIoc.Default.GetInstance<ILanguageManager>().GetString(textId, cacheKey);
    }

    #region Dragging the selected point

    private void OnMouseDown(object? sender, OxyMouseDownEventArgs e)
    {
        // A click on a point selects it (in its series) before this runs; a drag starts only on
        // the selected point.
        AnnotatedDataPoint? point = _selectedPoint;
        // Transform maps the point's data coordinates to screen pixels so the distance compares
        // with DRAG_TOLERANCE_PX.
        if (e.ChangedButton != OxyMouseButton.Left || point == null || HorizontalAxis == null || VerticalAxis == null
            || HorizontalAxis.Transform(point.X, point.Y, VerticalAxis).DistanceTo(e.Position) > DRAG_TOLERANCE_PX)
        {
            return;
        }

        // Handled stops the press from being processed further once a drag starts.
        _isDragging = true;
        e.Handled = true;
    }

    private void OnMouseMove(object? sender, OxyMouseEventArgs e)
    {
        AnnotatedDataPoint? point = _selectedPoint;
        if (!_isDragging || point == null)
        {
            return;
        }

        // The axes are set here because OnMouseDown starts a drag only when both exist.
        DataPoint target = Axis.InverseTransform(e.Position, HorizontalAxis!, VerticalAxis!);
        // The point moves in whole steps, as with the keys.
        double dx = Math.Round((target.X - point.X) / HorizontalStepWidth) * HorizontalStepWidth;
        // With a step of 0.5 and the pointer 1.3 right of the point, 2.6 rounds to 3, so dx is
        // 1.5.
        double dy = Math.Round((target.Y - point.Y) / VerticalStepWidth) * VerticalStepWidth;
        // Pointer moves under half a step move nothing and raise no event.
        if (dx != 0 || dy != 0)
        {
            MovePoint(point, dx, dy);
            // MovePoint changed the point's X and Y in place, so the series data is refreshed.
            InvalidatePlot(true);
        }

        e.Handled = true;
    }

    private void OnMouseUp(object? sender, OxyMouseEventArgs e)
    {
        // Ends any drag on any button; the selection stays.
        _isDragging = false;
    }

    #endregion

    /// <summary>The bounds of the allowed edit range.</summary>
    protected sealed record EditRange(double MinX, double MinY, double MaxX, double MaxY);
}
