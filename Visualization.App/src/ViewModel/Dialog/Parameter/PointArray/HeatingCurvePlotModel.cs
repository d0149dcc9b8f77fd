/*
 * Draws and edits a heating curve made of draggable points, bounded by four limit points. Setup
 * and SetupSeries add two series. One is a computed line drawn under the editable points and shown
 * in the legend in their place. The other holds square markers for the limit points, plus their
 * text labels. Every move or update goes through MovePoint or Update, which clamp the move and
 * then rebuild the computed line in this order: VtMax, an extension of the first segment to the
 * range edge, the points, a second extended line that ends on the right edge, then AtMax. Moving a
 * limit point also shrinks the allowed edit range and runs each curve point through the move logic
 * again. Labels are re-anchored before every render, because they are pinned to the plot's left
 * and bottom edges.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Common.Util;
using log4net;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Visualization.App.ViewModel.Helper.OxyPlot;
using Communication.Common.Values.Descriptor;
using Communication.Common.Visualization;
using Communication.Common.Values.Concrete;
using Communication.Common.Caching;
using Logging;

namespace Visualization.App.ViewModel.Dialog.Parameter.PointArray;

internal class HeatingCurvePlotModel : PointArrayPlotModel
{
  /// <summary>
  /// Packed ARGB value passed to OxyColor.FromUInt32 for the fill and every stroke of the limit
  /// markers, both normal and selected.
  /// </summary>
  private const uint LIMIT_DATA_POINT_COLOR = 0xFF87AD27u;
  /// <summary>
  /// Fallback step widths used only when the value's XAxisStepWidth or YAxisStepWidth is null.
  /// </summary>
  private const double DEFAULT_STEP_WIDTH_HORIZONTAL_AXIS = 0.5;
  private const double DEFAULT_STEP_WIDTH_VERTICAL_AXIS = 0.5;
  /// <summary>
  /// Fallback major grid spacing used when the value gives no axis increment.
  /// </summary>
  private const double MAJOR_GRID_LINE_HORIZONTAL_AXIS = 10;
  private const double MAJOR_GRID_LINE_VERTICAL_AXIS = 15;

  /// <summary>
  /// Smallest Y gap kept between VtMin and VtMax when either is dragged; the next constant does the
  /// same on X for AtMin and AtMax.
  /// </summary>
  private const double VT_LIMITS_MIN_DISTANCE = 5;
  private const double AT_LIMITS_MIN_DISTANCE = 5;
  private const uint LIMIT_LABEL_FONT_COLOR = 0xFF313131u;

  /// <summary>
  /// The line actually drawn as the curve, rebuilt in UpdateCalculatedHeatingCurve from the limit
  /// points, the edge intersections and the editable points.
  /// </summary>
  private CustomClippingLineSeries _calculatedHeatingCurveSeries;

  /// <summary>
  /// Marker-only series for the limit points; its selection is kept exclusive with PointSeries.
  /// </summary>
  private SelectableLineSeries _limitDataPointsSeries;

  /// <summary>
  /// Any of these may be null; the code below guards each use.
  /// </summary>
  public AnnotatedDataPoint VtMax { get; }
  public AnnotatedDataPoint VtMin { get; }
  public AnnotatedDataPoint AtMax { get; }
  public AnnotatedDataPoint AtMin { get; }

  /// <summary>
  /// Labels for three limit points; AtMin gets none.
  /// </summary>
  private CustomClippingTextAnnotation _vtMaxTextAnnotation;
  private CustomClippingTextAnnotation _vtMinTextAnnotation;
  private CustomClippingTextAnnotation _atMaxTextAnnotation;

  public HeatingCurvePlotModel(AnnotatedDataPoint vtMin, AnnotatedDataPoint vtMax, AnnotatedDataPoint atMin,
                               AnnotatedDataPoint atMax)
  {
    VtMin = vtMin;
    VtMax = vtMax;
    AtMin = atMin;
    AtMax = atMax;
  }


  /// <summary>
  /// Runs the base setup first, then overrides the margin and axis spacing from the value, and adds
  /// the labels last, once HorizontalAxis and VerticalAxis are set.
  /// </summary>
  public override void Setup(PointArrayValueDescriptor valueDescriptor, PointArrayValue value,
                             CacheKey cacheKey)
  {
    base.Setup(valueDescriptor, value, cacheKey);

    // Widens only the left margin to 85; the VtMax and VtMin labels are anchored at the left edge
    // of PlotAndAxisArea with clipping off.
    PlotMargins = new OxyThickness(85, PlotMargins.Top, PlotMargins.Right, PlotMargins.Bottom);

    // A null step width falls back to the constant, so a value with no XAxisStepWidth gives 0.5.
    HorizontalStepWidth = value.XAxisStepWidth.GetValueOrDefault(DEFAULT_STEP_WIDTH_HORIZONTAL_AXIS);
    VerticalStepWidth = value.YAxisStepWidth.GetValueOrDefault(DEFAULT_STEP_WIDTH_VERTICAL_AXIS);

    // The null-forgiving operators mean a missing axis throws here rather than being skipped.
    HorizontalAxis!.MajorStep = value.XAxisIncrement.GetValueOrDefault(MAJOR_GRID_LINE_HORIZONTAL_AXIS);
    VerticalAxis!.MajorStep = value.YAxisIncrement.GetValueOrDefault(MAJOR_GRID_LINE_VERTICAL_AXIS);

    SetupLimitPointAnnotations();
  }


  /// <summary>
  /// Curve points are clamped against their neighbours, limit points against their partner and the
  /// axes, and any other point is moved as given. After any non-null selection the computed curve
  /// and labels are rebuilt, because both depend on every point.
  /// </summary>
  public override void MovePoint(AnnotatedDataPoint? selectedPoint, double horizontal, double vertical)
  {
    if (selectedPoint == null)
      return;

    // The neighbour rule needs at least two points and a list that holds the selection; otherwise
    // the limit-point check comes next.
    if (PointSeries!.ItemsSource is IList<AnnotatedDataPoint> dataPoints && dataPoints.Count > 1 &&
        dataPoints.Contains(selectedPoint))
    {
      CoerceMovePointSeriesItem(selectedPoint, dataPoints, ref horizontal, ref vertical);
      base.MovePoint(selectedPoint, horizontal, vertical);
    }
    else if (selectedPoint.Equals(VtMin) || selectedPoint.Equals(VtMax) || selectedPoint.Equals(AtMin) ||
             selectedPoint.Equals(AtMax))
    {
      // CoerceMoveLimitPoint needs the LimitedAnnotatedDataPoint type, so a limit point of any
      // other type aborts the move with an exception.
      if (selectedPoint is not LimitedAnnotatedDataPoint limitPoint)
        throw new Exception("The limit points should be of type LimitedAnnotatedDataPoint");

      CoerceMoveLimitPoint(limitPoint, horizontal, vertical);
    }
    else
    {
      base.MovePoint(selectedPoint, horizontal, vertical);
    }

    UpdateCalculatedHeatingCurve();
    UpdateLimitPointsLabelPositions();
  }


  /// <summary>
  /// New data from the base changes the first and last segments, so the curve and labels are
  /// derived again, as in MovePoint.
  /// </summary>
  public override void Update(PointArrayValue value)
  {
    base.Update(value);

    UpdateCalculatedHeatingCurve();
    UpdateLimitPointsLabelPositions();
  }


  public override void Dispose()
  {
    base.Dispose();

    // Removes the handler added in SetupSeries; the null check covers disposal before SetupSeries
    // has run.
    if (_limitDataPointsSeries is not null)
      _limitDataPointsSeries.DataPointSelected -= OnDataPointSelected;
  }

  protected override void SetupSeries()
  {
    base.SetupSeries();

    // PointSeries keeps its markers but leaves the legend; the computed series copies its title
    // and colour, so the legend shows one curve entry.
    PointSeries!.RenderInLegend = false;

    _calculatedHeatingCurveSeries = new CustomClippingLineSeries()
    {
      Title = PointSeries.Title,
      Color = PointSeries.Color,
      CanTrackerInterpolatePoints = PointSeries.CanTrackerInterpolatePoints,
      MarkerType = MarkerType.None,
      RenderInLegend = true,
      EdgeRenderingMode = EdgeRenderingMode.PreferSharpness
    };
    // Inserting at PointSeries' index places the computed line before it in Series, so the line is
    // drawn first and the editable markers sit on top.
    int psIndex = Series.IndexOf(PointSeries);

    Series.Insert(psIndex, _calculatedHeatingCurveSeries);

    // The line is transparent with zero thickness, so only the square markers show; a selected
    // marker grows from 5 to 9 and loses its fill.
    _limitDataPointsSeries = new SelectableLineSeries()
    {
      Color = OxyColors.Transparent,
      StrokeThickness = 0,
      CanTrackerInterpolatePoints = false,
      MarkerType = MarkerType.Square,
      MarkerSize = 5,
      MarkerFill = OxyColor.FromUInt32(LIMIT_DATA_POINT_COLOR),
      MarkerStroke = OxyColor.FromUInt32(LIMIT_DATA_POINT_COLOR),
      MarkerStrokeThickness = 1.5,
      RenderInLegend = false,
      IsDataPointSelectable = true,
      MarkerSizeSelectedPoint = 9,
      MarkerStrokeThicknessSelectedPoint = 1.5,
      MarkerStrokeSelectedPoint = OxyColor.FromUInt32(LIMIT_DATA_POINT_COLOR),
      MarkerFillSelectedPoint = OxyColors.Transparent,
      MarkerTypeSelectedPoint = MarkerType.Square,
    };
    // The override below clears the selection of whichever series did not raise the event.
    _limitDataPointsSeries.DataPointSelected += OnDataPointSelected;
    Series.Add(_limitDataPointsSeries);

    // The markers are filled before the first curve build.
    InitLimitPointsSeries();
    UpdateCalculatedHeatingCurve();
  }


  /// <summary>
  /// Keeps one selection across both selectable series. An undefined point is ignored; otherwise
  /// the base handles the event and the other series is cleared. For example, selecting VtMax drops
  /// any selected curve point.
  /// </summary>
  protected override void OnDataPointSelected(object? sender, DataPointSelectionEventArgs e)
  {
    var undef = DataPoint.Undefined;
    if (undef.Equals(e.DataPoint))
      return;

    base.OnDataPointSelected(sender, e);

    if (sender != PointSeries)
      PointSeries?.ClearCurrentSelection();

    if (sender != _limitDataPointsSeries)
      _limitDataPointsSeries?.ClearCurrentSelection();
  }


  /// <summary>
  /// Label anchors come from the current screen area converted to data coordinates, which changes
  /// with resizing, panning or zooming, so they are refreshed before each draw.
  /// </summary>
  protected override void RenderOverride(IRenderContext rc, OxyRect rect)
  {
    UpdateLimitPointsLabelPositions();

    base.RenderOverride(rc, rect);
  }


  /// <summary>
  /// The VtMax and VtMin texts are left-aligned and centred on their Y value. The AtMax text is
  /// bottom-aligned, so it sits above its anchor. Clipping is off so the texts can extend beyond
  /// the plot area.
  /// </summary>
  private void SetupLimitPointAnnotations()
  {
    if (VtMax != null)
    {
      _vtMaxTextAnnotation = new CustomClippingTextAnnotation()
      {
        Text = VtMax.Name,
        TextColor = OxyColor.FromUInt32(LIMIT_LABEL_FONT_COLOR),
        TextHorizontalAlignment = HorizontalAlignment.Left,
        TextVerticalAlignment = VerticalAlignment.Middle,
        Background = OxyColors.Transparent,
        Layer = AnnotationLayer.BelowSeries,
        StrokeThickness = 0,
        ClipByXAxis = false,
        ClipByYAxis = false,
        Padding = new OxyThickness(0),
      };
      Annotations.Add(_vtMaxTextAnnotation);
    }

    if (VtMin is not null)
    {
      _vtMinTextAnnotation = new CustomClippingTextAnnotation()
      {
        Text = VtMin.Name,
        TextColor = OxyColor.FromUInt32(LIMIT_LABEL_FONT_COLOR),
        TextHorizontalAlignment = HorizontalAlignment.Left,
        TextVerticalAlignment = VerticalAlignment.Middle,
        Background = OxyColors.Transparent,
        Layer = AnnotationLayer.BelowSeries,
        StrokeThickness = 0,
        ClipByXAxis = false,
        ClipByYAxis = false,
        Padding = new OxyThickness(0),
      };
      Annotations.Add(_vtMinTextAnnotation);
    }

    if (AtMax is not null)
    {
      _atMaxTextAnnotation = new CustomClippingTextAnnotation()
      {
        Text = AtMax.Name,
        TextColor = OxyColor.FromUInt32(LIMIT_LABEL_FONT_COLOR),
        TextVerticalAlignment = VerticalAlignment.Bottom,
        Background = OxyColors.Transparent,
        Layer = AnnotationLayer.BelowSeries,
        StrokeThickness = 0,
        ClipByXAxis = false,
        ClipByYAxis = false,
        Padding = new OxyThickness(0),
      };
      Annotations.Add(_atMaxTextAnnotation);
    }

    // Gives the labels an initial position; nothing changes if the axes or the area are not ready.
    UpdateLimitPointsLabelPositions();
  }


  /// <summary>
  /// AtMin gets no marker; TrimExcess only trims the list's capacity.
  /// </summary>
  private void InitLimitPointsSeries()
  {
    var points = new List<AnnotatedDataPoint>();
    points.AddRangeIfNotNull(VtMax, VtMin, AtMax);
    points.TrimExcess();

    _limitDataPointsSeries.ItemsSource = points;
  }


  /// <summary>
  /// Converts the bottom-left pixel of PlotAndAxisArea into data coordinates. The VtMax and VtMin
  /// labels take that X with their own Y, which pins them to the left edge. The AtMax label takes
  /// its own X with that Y, which pins it to the bottom edge.
  /// </summary>
  private void UpdateLimitPointsLabelPositions()
  {
    var x = HorizontalAxis;
    var y = VerticalAxis;

    if (x == null || y == null)
      return;

    var bottomLeft = Axis.InverseTransform(PlotAndAxisArea.BottomLeft, x, y);

    // An undefined conversion leaves the labels where they are, rather than giving them an
    // undefined position.
    if (!bottomLeft.IsDefined())
      return;

    if (_vtMaxTextAnnotation != null && VtMax != null)
      _vtMaxTextAnnotation.TextPosition = new DataPoint(bottomLeft.X, VtMax.Y);

    if (_vtMinTextAnnotation != null && VtMin != null)
      _vtMinTextAnnotation.TextPosition = new DataPoint(bottomLeft.X, VtMin.Y);

    if (_atMaxTextAnnotation != null && AtMax != null)
      _atMaxTextAnnotation.TextPosition = new DataPoint(AtMax.X, bottomLeft.Y);
  }


  /// <summary>
  /// The same list object is cleared and refilled each time, so the series keeps one ItemsSource.
  /// </summary>
  private void UpdateCalculatedHeatingCurve()
  {
    if (_calculatedHeatingCurveSeries is null)
      return;

    if (_calculatedHeatingCurveSeries.ItemsSource is List<DataPoint> dataPoints)
      dataPoints.Clear();
    else
    {
      dataPoints = [];
      _calculatedHeatingCurveSeries.ItemsSource = dataPoints;
    }

    // Both intersections read GetPointAt(0) and GetPointAt(1), so with fewer than two points the
    // curve stays empty.
    if (GetPointsCount() < 2)
      return;

    var vtMax = VtMax;
    if (vtMax != null)
      dataPoints.Add(vtMax.GetDataPoint());

    // A hit on the left edge means the extended first segment enters the range from the side, so
    // VtMax is dropped and the curve starts at that edge point.
    if (TryGetTopLeftIntersection(out var intersection, out bool isIntersectingWithYAxis))
    {
      if (isIntersectingWithYAxis)
        dataPoints.Clear();

      dataPoints.Add(intersection);
    }

    // Items may be providers or raw DataPoints; anything else is logged and left out.
    var items = PointSeries?.ItemsSource;
    if (items is not null)
    {
      foreach (var item in items)
      {
        if (item is IDataPointProvider provider)
          dataPoints.Add(provider.GetDataPoint());
        else if (item is DataPoint dataPoint)
          dataPoints.Add(dataPoint);
        else
          Logger.Default().Error($"[{nameof(HeatingCurvePlotModel)}.{nameof(UpdateCalculatedHeatingCurve)}] Unexpected type: {item?.GetType().Name}");
      }
    }


    // On a miss nothing is added, even though a fallback array comes back with false.
    if (TryGetBottomRightIntersection(out var intersections))
      dataPoints.AddRange(intersections);

    var atMax = AtMax;
    if (atMax != null)
      dataPoints.Add(atMax.GetDataPoint());
  }


  /// <summary>
  /// Extends the line through the first two points across AllowedPointSeriesRange inflated by 100
  /// on each side. It then tests that line against the Bottom edge (highest Y) and, failing that,
  /// the Left edge. Example: with Left -20, Right 20, Top 20 and Bottom 80, points (-10,60) and
  /// (0,50) give y = 50 - x. This line meets Y 80 at x -30, which is rejected, and meets x -20 at Y
  /// 70, so it returns (-20,70) with the flag set. Any exception is logged and counts as no hit.
  /// </summary>
  private bool TryGetTopLeftIntersection(out DataPoint intersection, out bool isIntersectingWithYAxis)
  {
    isIntersectingWithYAxis = false;

    try
    {
      var vertexP1 = GetPointAt(0);
      var vertexP2 = GetPointAt(1);

      (var line1P1, var line1P2) = GetExtendedLine(vertexP1, vertexP2, AllowedPointSeriesRange.Inflate(100, 100));
      vertexP1 = line1P1;
      vertexP2 = line1P2;

      var p1 = new DataPoint(AllowedPointSeriesRange.Left, AllowedPointSeriesRange.Bottom);
      var p2 = new DataPoint(AllowedPointSeriesRange.Right, AllowedPointSeriesRange.Bottom);

      if (TryGetIntersection(p1, p2, vertexP1, vertexP2, out var intersectionPoint))
      {
        // For axis-aligned edges TryGetIntersection checks only the other segment's span, so this
        // check keeps the point within the edge.
        if (intersectionPoint.X >= AllowedPointSeriesRange.Left && intersectionPoint.X <= AllowedPointSeriesRange.Right)
        {
          intersection = intersectionPoint;
          return true;
        }
      }

      var p3 = new DataPoint(AllowedPointSeriesRange.Left, AllowedPointSeriesRange.Top);
      var p4 = new DataPoint(AllowedPointSeriesRange.Left, AllowedPointSeriesRange.Bottom);

      if (TryGetIntersection(p3, p4, vertexP1, vertexP2, out intersectionPoint))
      {
        if (intersectionPoint.Y >= AllowedPointSeriesRange.Top && intersectionPoint.Y <= AllowedPointSeriesRange.Bottom)
        {
          intersection = intersectionPoint;
          isIntersectingWithYAxis = true;
          return true;
        }
      }

      intersection = DataPoint.Undefined;
      return false;
    }
    catch (Exception e)
    {
      Logger.Default().Error($"[{nameof(HeatingCurvePlotModel)}.{nameof(TryGetTopLeftIntersection)}] {e.Message}");

      intersection = DataPoint.Undefined;
      return false;
    }
  }


  /// <summary>
  /// Uses the pair from GetPointAt(0, true) and GetPointAt(1, true), tested against the Top edge
  /// (lowest Y) and then the Right edge. Each hit returns two points so the curve ends on the right
  /// edge.
  /// </summary>
  private bool TryGetBottomRightIntersection(out DataPoint[] intersection)
  {
    try
    {
      var vertexP1 = GetPointAt(0, true);
      var vertexP2 = GetPointAt(1, true);

      (var line1P1, var line1P2) = GetExtendedLine(vertexP1, vertexP2, AllowedPointSeriesRange.Inflate(100, 100));
      vertexP1 = line1P1;
      vertexP2 = line1P2;

      var p1 = new DataPoint(AllowedPointSeriesRange.Left, AllowedPointSeriesRange.Top);
      var p2 = new DataPoint(AllowedPointSeriesRange.Right, AllowedPointSeriesRange.Top);

      if (TryGetIntersection(p1, p2, vertexP1, vertexP2, out var intersectionPoint))
      {
        if (intersectionPoint.X >= AllowedPointSeriesRange.Left && intersectionPoint.X <= AllowedPointSeriesRange.Right)
        {
          // Top-edge hit: the curve then runs flat to the right edge. For example, a hit at
          // (12,20) with Right 20 gives (12,20) and (20,20).
          intersection = [
            intersectionPoint,
            new DataPoint(AllowedPointSeriesRange.Right, intersectionPoint.Y),
          ];
          return true;
        }
      }

      var p3 = new DataPoint(AllowedPointSeriesRange.Right, AllowedPointSeriesRange.Top);
      var p4 = new DataPoint(AllowedPointSeriesRange.Right, AllowedPointSeriesRange.Bottom);

      if (TryGetIntersection(p3, p4, vertexP1, vertexP2, out intersectionPoint))
      {
        if (intersectionPoint.Y >= AllowedPointSeriesRange.Top && intersectionPoint.Y <= AllowedPointSeriesRange.Bottom)
        {
          // Right-edge hit: the curve then runs down the right edge to its lowest Y.
          intersection = [
            intersectionPoint,
            new DataPoint(AllowedPointSeriesRange.Right, AllowedPointSeriesRange.Top),
          ];
          return true;
        }
      }

      intersection = [
        new DataPoint(AllowedPointSeriesRange.Right, AllowedPointSeriesRange.Top),
      ];
      return false;
    }
    catch (Exception e)
    {
      Logger.Default().Error($"[{nameof(HeatingCurvePlotModel)}.{nameof(TryGetBottomRightIntersection)}] {e.Message}");

      intersection = [];
      return false;
    }
  }


  /// <summary>
  /// Clips the infinite line through p1 and p2 to border, so a short segment can be tested against
  /// distant edges. Vertical and horizontal lines are handled directly; other lines use
  /// slope-intercept form. If the line crosses the border fewer than two times, the method throws.
  /// </summary>
  private static (DataPoint start, DataPoint end) GetExtendedLine(DataPoint p1, DataPoint p2, OxyRect border)
  {
    // Identical points are returned as they are; TryGetIntersection then rejects them for having
    // no direction.
    if (p1.Equals(p2))
      return (p1, p2);

    double x1 = p1.X;
    double y1 = p1.Y;
    double x2 = p2.X;
    double y2 = p2.Y;

    // Only exactly equal coordinates pass this test, which also keeps the slope division below
    // from dividing by zero.
    if (Math.Abs(x1 - x2) < double.Epsilon)
      return (new DataPoint(x1, border.Top), new DataPoint(x1, border.Bottom));
    if (Math.Abs(y1 - y2) < double.Epsilon)
      return (new DataPoint(border.Left, y1), new DataPoint(border.Right, y1));

    // Example: (0,50) and (10,40) give slope -1 and intercept 50. With Left -120, Right 120, Top
    // -80 and Bottom 180, the left and right edges are hit at (-120,170) and (120,-70). The Y
    // edges are crossed at x -130 and 130, outside the border, so the first two points are
    // returned.
    var slope = (y2 - y1) / (x2 - x1);
    var yIntercept = y1 - (slope * x1);

    var leftIntersection = (slope * border.Left) + yIntercept;
    DataPoint? leftIntersectionPoint = null;
    if (leftIntersection >= border.Top && leftIntersection <= border.Bottom)
      leftIntersectionPoint = new DataPoint(border.Left, leftIntersection);

    var rightIntersection = (slope * border.Right) + yIntercept;
    DataPoint? rightIntersectionPoint = null;
    if (rightIntersection >= border.Top && rightIntersection <= border.Bottom)
      rightIntersectionPoint = new DataPoint(border.Right, rightIntersection);

    // Here "top" is the edge at border.Bottom (larger Y) and "bottom" is the edge at border.Top.
    var topIntersection = (border.Bottom - yIntercept) / slope;
    DataPoint? topIntersectionPoint = null;
    if (topIntersection >= border.Left && topIntersection <= border.Right)
      topIntersectionPoint = new DataPoint(topIntersection, border.Bottom);

    var bottomIntersection = (border.Top - yIntercept) / slope;
    DataPoint? bottomIntersectionPoint = null;
    if (bottomIntersection >= border.Left && bottomIntersection <= border.Right)
      bottomIntersectionPoint = new DataPoint(bottomIntersection, border.Top);


    List<DataPoint> intersections = [];
    if (leftIntersectionPoint.HasValue)
      intersections.Add(leftIntersectionPoint.Value);
    if (rightIntersectionPoint.HasValue)
      intersections.Add(rightIntersectionPoint.Value);
    if (topIntersectionPoint.HasValue)
      intersections.Add(topIntersectionPoint.Value);
    if (bottomIntersectionPoint.HasValue)
      intersections.Add(bottomIntersectionPoint.Value);

    if (intersections.Count == 2)
      return (intersections[0], intersections[1]);
    // A line through a corner is counted on both edges that meet there; the two entries closest to
    // p1 are kept.
    if (intersections.Count > 2)
    {
      intersections.Sort((a, b) => Distance(a, p1).CompareTo(Distance(b, p1)));
      return (intersections[0], intersections[1]);
    }

    throw new InvalidOperationException("Failed to find two intersections with the border.");
  }


  private static double Distance(DataPoint p1, DataPoint p2)
  {
    return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
  }


  /// <summary>
  /// Intersects segment x1–x2 with segment y1–y2; the parameters are points, not coordinates. The
  /// axis-aligned cases check only that the result lies within the other segment's span. The
  /// general case checks both segments.
  /// </summary>
  private static bool TryGetIntersection(DataPoint x1, DataPoint x2, DataPoint y1, DataPoint y2,
                                         out DataPoint intersection)
  {
    intersection = new DataPoint();

    // Calculate the direction vectors
    double dx1 = x2.X - x1.X;
    double dy1 = x2.Y - x1.Y;
    double dx2 = y2.X - y1.X;
    double dy2 = y2.Y - y1.Y;

    // Check if either line has zero direction (two points are the same)
    if (dx1 == 0 && dy1 == 0 || dx2 == 0 && dy2 == 0)
    {
      return false;
    }

    // Check which lines are vertical or horizontal
    bool isX1VerticalString = dx1 == 0;
    bool isY1VerticalString = dx2 == 0;
    bool isX1HorizontalString = dy1 == 0;
    bool isY1HorizontalString = dy2 == 0;

    // Both lines are vertical, they cannot intersect
    if (isX1VerticalString && isY1VerticalString)
    {
      return false;
    }

    // One line is vertical
    if (isX1VerticalString)
    {
      // The y1–y2 line is evaluated at x = x1.X; dx2 is nonzero because two vertical lines
      // returned above.
      double ya = y1.Y + dy2 * (x1.X - y1.X) / dx2;
      if (Math.Min(y1.Y, y2.Y) <= ya && ya <= Math.Max(y1.Y, y2.Y))
      {
        intersection = new DataPoint(x1.X, ya);
        return true;
      }
      return false;
    }

    if (isY1VerticalString)
    {
      // xa holds the Y of the x1–x2 line at x = y1.X.
      double xa = x1.Y + dy1 * (y1.X - x1.X) / dx1;
      if (Math.Min(x1.Y, x2.Y) <= xa && xa <= Math.Max(x1.Y, x2.Y))
      {
        intersection = new DataPoint(y1.X, xa);
        return true;
      }
      return false;
    }

    // Check if both lines are horizontal
    if (isX1HorizontalString && isY1HorizontalString)
    {
      return false;
    }

    // One line is horizontal
    if (isX1HorizontalString)
    {
      // The y1–y2 line is solved for X at y = x1.Y; dy2 is nonzero because two horizontal lines
      // returned above.
      double xa = y1.X + dx2 * (x1.Y - y1.Y) / dy2;
      if (Math.Min(y1.X, y2.X) <= xa && xa <= Math.Max(y1.X, y2.X))
      {
        intersection = new DataPoint(xa, x1.Y);
        return true;
      }
      return false;
    }

    if (isY1HorizontalString)
    {
      // ya holds the X of the x1–x2 line at y = y1.Y.
      double ya = x1.X + dx1 * (y1.Y - x1.Y) / dy1;
      if (Math.Min(x1.X, x2.X) <= ya && ya <= Math.Max(x1.X, x2.X))
      {
        intersection = new DataPoint(ya, y1.Y);
        return true;
      }
      return false;
    }

    // General case: lines are not vertical or horizontal
    double denominator = dx1 * dy2 - dy1 * dx2;
    // Check if the lines are parallel
    if (Math.Abs(denominator) < 1e-10)
    {
      return false;
    }
    // t and u are each segment's position parameter (0 at its start, 1 at its end), computed from
    // 2D cross products over the directions' cross product.
    double t = ((y1.X - x1.X) * dy2 + (x1.Y - y1.Y) * dx2) / denominator;
    double u = ((y1.X - x1.X) * dy1 + (x1.Y - y1.Y) * dx1) / denominator;

    if (t is >= 0 and <= 1 && u is >= 0 and <= 1)
    {
      double intersectionX = x1.X + t * dx1;
      double intersectionY = x1.Y + t * dy1;
      intersection = new DataPoint(intersectionX, intersectionY);
      return true;
    }

    return false;
  }



  /// <summary>
  /// Keeps the curve ordered and falling. X may not pass either neighbour, and Y may not rise above
  /// the previous point or drop below the next. The ref offsets are clamped in place. Example: for
  /// (0,50), (10,40), (20,30), dragging the middle point by +15 and +15 clamps both offsets to 10,
  /// so it lands on (20,50).
  /// </summary>
  private static void CoerceMovePointSeriesItem(AnnotatedDataPoint movePoint, IList<AnnotatedDataPoint> dataPoints,
                                                ref double horizontal, ref double vertical)
  {
    if (dataPoints.Count < 2)
      return;

    var movePointIndex = dataPoints.IndexOf(movePoint);

    //point not found, should not be the case
    if (movePointIndex == -1)
      return;

    var backwardPoint = movePointIndex > 0 ? dataPoints[movePointIndex - 1] : null;
    var forwardPoint = movePointIndex < dataPoints.Count - 1 ? dataPoints[movePointIndex + 1] : null;

    if (horizontal > 0)
    {
      //drag right side
      if (forwardPoint != null && movePoint.X + horizontal > forwardPoint.X)
        horizontal = forwardPoint.X - movePoint.X;
    }
    else if (horizontal < 0)
    {
      //drag left side
      if (backwardPoint != null && movePoint.X + horizontal < backwardPoint.X)
        horizontal = backwardPoint.X - movePoint.X;
    }

    if (vertical > 0)
    {
      //drag upwards
      if (backwardPoint != null && movePoint.Y + vertical > backwardPoint.Y)
      {
        vertical = backwardPoint.Y - movePoint.Y;
        return;
      }
    }
    else if (vertical < 0)
    {
      //drag downwards
      if (forwardPoint != null && movePoint.Y + vertical < forwardPoint.Y)
        vertical = forwardPoint.Y - movePoint.Y;
    }
  }


  /// <summary>
  /// Starts from the axis bounds and narrows the side facing the partner limit point. It moves the
  /// point within that box, then shrinks the allowed edit range to the limit points.
  /// </summary>
  private void CoerceMoveLimitPoint(LimitedAnnotatedDataPoint limitPoint, double horizontal, double vertical)
  {
    var minX = HorizontalAxis!.Minimum;
    var maxX = HorizontalAxis!.Maximum;
    var minY = VerticalAxis!.Minimum;
    var maxY = VerticalAxis!.Maximum;

    if (limitPoint == VtMax)
    {
      minY = VtMin?.Y ?? minY;
      // Example: VtMin at 20 and VtMax at 60 give minY 25. If VtMax is already at 22, minY stays
      // 20, so a close pair is not pushed apart.
      minY = (minY + VT_LIMITS_MIN_DISTANCE) <= limitPoint.Y ? minY + VT_LIMITS_MIN_DISTANCE : minY;
    }
    else if (limitPoint == VtMin)
    {
      maxY = VtMax?.Y ?? maxY;
      maxY = (maxY - VT_LIMITS_MIN_DISTANCE) >= limitPoint.Y ? maxY - VT_LIMITS_MIN_DISTANCE : maxY;
    }
    else if (limitPoint == AtMin)
    {
      maxX = AtMax?.X ?? maxX;
      maxX = (maxX - AT_LIMITS_MIN_DISTANCE) >= limitPoint.X ? maxX - AT_LIMITS_MIN_DISTANCE : maxX;
    }
    else if (limitPoint == AtMax)
    {
      minX = AtMin?.X ?? minX;
      minX = (minX + AT_LIMITS_MIN_DISTANCE) <= limitPoint.X ? minX + AT_LIMITS_MIN_DISTANCE : minX;
    }

    // OxyRect.Create builds the box from its two corners.
    MovePointWithinBounds(limitPoint, horizontal, vertical, OxyRect.Create(minX, minY, maxX, maxY));

    //update allowed edit rectangle
    if (AllowedEditRangeRect == null)
      return;

    // Any edge without a limit point keeps its current value.
    var allowedMinX = AtMin?.X ?? AllowedEditRangeRect.MinX;
    var allowedMaxX = AtMax?.X ?? AllowedEditRangeRect.MaxX;
    var allowedMinY = VtMin?.Y ?? AllowedEditRangeRect.MinY;
    var allowedMaxY = VtMax?.Y ?? AllowedEditRangeRect.MaxY;
    UpdateAllowedEditRange(true, allowedMinX, allowedMinY, allowedMaxX, allowedMaxY);

    // Each curve point is moved by zero, which passes it through CoerceMovePointSeriesItem and the
    // base move under the new range and rebuilds the curve each time. With two or more points
    // these calls take MovePoint's first branch, not this method.
    if (PointSeries?.ItemsSource is IEnumerable<AnnotatedDataPoint> coordinates)
    {
      foreach (var coordinate in coordinates)
        MovePoint(coordinate, 0, 0);
    }
  }
}
