/*
 * Holds a trend line's samples in a fixed-size DataPoint array that OxyPlot reads directly as
 * ItemsSource. Each Y is stored as a percentage computed from the configuration's ValueAt0,
 * ValueAt100 and Offset. UpdateDataPoints overwrites the array in place from a span of samples,
 * either point to point or as steps where each value change adds a corner point, and it tracks the
 * last valid index. Readers (the tracker lookup, the range average and the buffer copy) convert Y
 * back to absolute values under the same lock. A scale change rewrites every stored point, and
 * configuration updates also set visibility, thickness and colour.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Media;

using Logging;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Utils;

using Common.Util;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot;

internal sealed class TrendLineSeries : LineSeries
{
    /// <summary>
    /// Added to the configured thickness while the line is highlighted.
    /// </summary>
    private const double HIGHLIGHT_STROKE_THICKNESS_DELTA = 2;
    /// <summary>
    /// Scale differences below this value count as unchanged in ApplyConfigurationScale.
    /// </summary>
    private const double SCALE_TOLERANCE = 0.000001;

    /// <summary>
    /// Lower bound applied to every stroke thickness this class sets.
    /// </summary>
    public const double LINE_THICKNESS_MIN = 1;

    private readonly UpdateMode _updateMode;
    /// <summary>
    /// Guards the point and string buffers, _lastValidPointIndex and the current scale between the
    /// writer and the readers.
    /// </summary>
    private readonly object _pointsUpdateLock = new object();

    private readonly DataPoint[] _points;
    /// <summary>
    /// Allocated only in IntegerStringPair mode and null otherwise; every write to it is tied to
    /// that mode.
    /// </summary>
    private readonly string[] _pointStringValues;

    /// <summary>
    /// Index of the last slot written by the latest update; -1 means there is no data.
    /// </summary>
    private int _lastValidPointIndex = -1;

    /// <summary>
    /// The scale the stored percentages were computed with. ApplyConfigurationScale needs these old
    /// values to convert the existing points.
    /// </summary>
    private double _currentOffset;
    private double _currentValueAt100;
    private double _currentValueAt0;

    /// <summary>
    /// Starts true, becomes false on the first UpdateDataPoints call (even an empty one) and never
    /// goes back to true.
    /// </summary>
    public bool IsEmpty
    {
        get;
        private set;
    } = true;

    public TrendLineSeries(ITrendLine trendLine, TrendLineConfiguration initialConfiguration)
    {
        TrendLineInfo = trendLine ?? throw new ArgumentNullException(nameof(trendLine));
        Configuration = initialConfiguration ?? throw new ArgumentNullException(nameof(initialConfiguration), "Cannot init a trend line series without a configuration!");

        // The line and the configuration must describe the same value, otherwise construction
        // fails.
        if (trendLine.ValueId != initialConfiguration.ValueId)
        {
            throw new ArgumentException("The trend line and the trend line configuration value IDs do not match!");
        }

        // Integer/string pair, string list, digital and boolean lines are drawn as steps; every
        // other type connects its points directly.
        _updateMode = trendLine.ValueType switch
        {
            ITrendLine.Type.IntStringPair => UpdateMode.IntegerStringPair,
            ITrendLine.Type.StringList => UpdateMode.PerpendicularChanges,
            ITrendLine.Type.Digital => UpdateMode.PerpendicularChanges,
            ITrendLine.Type.Boolean => UpdateMode.PerpendicularChanges,
            _ => UpdateMode.InclinedChanges,
        };

        InitializeItemsSource(_updateMode, out _points, out _pointStringValues);

        // No interpolation and a zero minimum segment length, so every stored point, including the
        // step corners, is drawn as given.
        InterpolationAlgorithm = null;
        CanTrackerInterpolatePoints = true;
        LineJoin = LineJoin.Bevel;
        MinimumSegmentLength = 0;
        Selectable = false;
        // The series reads this array itself, so later updates change the plot without assigning a
        // new source.
        ItemsSource = _points;

        ApplyInitialConfiguration(initialConfiguration);
    }

    public TrendLineConfiguration Configuration
    {
        get
        {
            return _backingFieldConfiguration;
        }
        private set
        {
            _backingFieldConfiguration = value;
        }
    }
    private TrendLineConfiguration _backingFieldConfiguration;

    public ITrendLine TrendLineInfo { get; }

    public string LineId => Configuration.CombinedId;

    public Axis? Axis { get; set; }

    public void Highlight(bool doHighlight)
    {
        // Does nothing without a configuration or a plot. For example, a thickness of 0.5 becomes
        // 2.5 when highlighted and 1 when not, because of the minimum.
        if (Configuration?.LineThickness is not double lineThickness)
        {
            return;
        }

        PlotModel? obj = PlotModel;
        if (obj?.SyncRoot is null)
        {
            return;
        }

        if (doHighlight)
        {
            lineThickness = GetHighlightStrokeThickness(in lineThickness);
        }

        StrokeThickness = Math.Max(lineThickness, LINE_THICKNESS_MIN);

        // Only the plot is redrawn; updateData false leaves the data points as they are.
        lock (obj.SyncRoot)
        {
            obj.InvalidatePlot(updateData: false);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void UpdateDataPoints(ReadOnlySpan<TrendLineValue> update)
    {
        if (IsEmpty)
        {
            IsEmpty = false;
        }

        lock (_pointsUpdateLock)
        {
            // The old end is kept so the update can stop clearing slots once it passes what the
            // previous update filled. If the mode is unknown and throws, the field stays -1.
            int lastPointIndexBefore = _lastValidPointIndex;
            _lastValidPointIndex = -1;

            switch (_updateMode)
            {
                case UpdateMode.InclinedChanges:
                    _lastValidPointIndex = UpdateDataPointModeInclined(ref update, lastPointIndexBefore);
                    break;
                case UpdateMode.PerpendicularChanges:
                    _lastValidPointIndex = UpdateDataPointsModePerpendicular(ref update, lastPointIndexBefore);
                    break;
                case UpdateMode.IntegerStringPair:
                    // Integer/string pairs use the step layout and also fill the parallel string
                    // buffer.
                    _lastValidPointIndex = UpdateDataPointsModePerpendicular(ref update, lastPointIndexBefore, doFillStringBuffer: true);
                    break;
                default:
                    Logger.Default().Fatal("[TrendLineSeries.UpdateDataPoints] Update mode not implemented!");
                    throw new NotSupportedException("Internal update mode not implemented!");
            }
        }
    }

    public void UpdateConfiguration(TrendLineConfiguration configuration)
    {
        if (configuration is null)
        {
            Logger.Default().Fatal("Tried to update a trend line series with a null configuration!");
            return;
        }

        // A configuration belonging to another line is logged and ignored rather than thrown.
        if (!configuration.CombinedId.Equals(Configuration.CombinedId, StringComparison.Ordinal))
        {
            Logger.Default().Fatal("Tried to set a trend line configuration with a different combined ID!");
            return;
        }

        Configuration = configuration;
        // Stored points are rescaled under the lock before the visual properties change.
        ApplyConfigurationScale(in configuration);

        IsVisible = configuration.IsEnabled;
        StrokeThickness = Math.Max(configuration.LineThickness, LINE_THICKNESS_MIN);

        // The WPF colour is copied channel by channel into an OxyPlot colour.
        System.Windows.Media.Color color = configuration.LineColor;
        Color = OxyColor.FromArgb(color.A, color.R, color.G, color.B);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public TrendLineValue GetTrackerValue(DataPoint trackerPoint)
    {
        if (TryGetTrackerPointValue(ref trackerPoint, out float unscaledValue, out string? stringValue))
        {
            // The timestamp comes from the tracker X rather than from the stored point, converted
            // through the date axis to Unix milliseconds.
            long unixTimestamp = DateTimeAxis.ToDateTime(trackerPoint.X).ToUnixMs();
            return new TrendLineValue(timestamp: unixTimestamp, value: unscaledValue, isInterpolated: false, stringValue: stringValue);
        }
        else
        {
            // Returned when the tracker lies outside the stored data.
            return TrendLineValue.UNDEFINED;
        }
    }

    public double? GetAverage(DateTime rangeStart, DateTime rangeEnd)
    {
        // An empty or reversed range gives null.
        if (rangeStart >= rangeEnd)
        {
            return default;
        }

        // The range ends are converted to axis doubles so they compare directly with the stored
        // point X values.
        double endDoubleValue = DateTimeAxis.ToDouble(rangeEnd);
        double startDoubleValue = DateTimeAxis.ToDouble(rangeStart);

        double? result;

        lock (_pointsUpdateLock)
        {
            result = CalculateAverage(startDoubleValue, endDoubleValue);
        }

        return result;
    }

    /// <summary>
    /// Returns a snapshot in unscaled-to-timestamp form, with Y converted back from the stored
    /// percentage to the value.
    /// </summary>
    public TrendLineValue[] CopyCurrentBuffer()
    {
        lock (_pointsUpdateLock)
        {
            if (_lastValidPointIndex < 0)
            {
                return Array.Empty<TrendLineValue>();
            }

            var result = new TrendLineValue[_lastValidPointIndex + 1];

            for (int i = 0; i <= _lastValidPointIndex; i++)
            {
                DataPoint point = _points[i];
                long unixTimestamp = DateTimeAxis.ToDateTime(point.X).ToUnixMs();
                // Y is converted back with the current scale. In step modes, the corner points
                // appear as their own entries.
                float unscaledValue = (float)ValueConversionUtil.ToAbsoluteValue(point.Y, _currentValueAt0, _currentValueAt100, in _currentOffset);
                // Null in the modes that have no string buffer.
                string? stringValue = _pointStringValues?[i];

                result[i] = new TrendLineValue(unixTimestamp, unscaledValue, false, stringValue);
            }

            return result;
        }
    }

    private static void InitializeItemsSource(UpdateMode updateMode, out DataPoint[] pointBuffer, out string[] pointStringsBuffer)
    {
        int capacity;
        bool isIntegerStringPair;

        switch (updateMode)
        {
            case UpdateMode.InclinedChanges:
                capacity = 1501;
                isIntegerStringPair = false;
                break;
            case UpdateMode.PerpendicularChanges:
                // Step modes get the larger buffer because each value change can take two slots.
                capacity = 3001;
                isIntegerStringPair = false;
                break;
            case UpdateMode.IntegerStringPair:
                capacity = 3001;
                isIntegerStringPair = true;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(updateMode), updateMode, "TrendLineSeries does not implement all update modes!");
        }

        pointBuffer = new DataPoint[capacity];
        // Unused slots stay Undefined, and ApplyConfigurationScale skips them.
        Array.Fill(pointBuffer, DataPoint.Undefined);

        if (isIntegerStringPair)
        {
            pointStringsBuffer = new string[capacity];
            Array.Fill(pointStringsBuffer, string.Empty);
        }
        else
        {
            pointStringsBuffer = null;
        }
    }

    private void ApplyInitialConfiguration(TrendLineConfiguration configuration)
    {
        // Stores the scale that later percentage conversions use; the buffer is still empty here,
        // so nothing is rescaled.
        _currentOffset = configuration.Offset;
        _currentValueAt0 = configuration.ValueAt0;
        _currentValueAt100 = configuration.ValueAt100;

        IsVisible = configuration.IsEnabled;
        StrokeThickness = Math.Max(configuration.LineThickness, LINE_THICKNESS_MIN);

        System.Windows.Media.Color color = configuration.LineColor;
        Color = OxyColor.FromArgb(color.A, color.R, color.G, color.B);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void ApplyConfigurationScale(in TrendLineConfiguration newConfiguration)
    {
        lock (_pointsUpdateLock)
        {
            double oldOffset = _currentOffset;
            double oldValueAt0 = _currentValueAt0;
            double oldValueAt100 = _currentValueAt100;

            _currentOffset = newConfiguration.Offset;
            _currentValueAt0 = newConfiguration.ValueAt0;
            _currentValueAt100 = newConfiguration.ValueAt100;

            // If all three scale values moved by less than the tolerance, the stored points are
            // left unchanged.
            if (Math.Abs(_currentOffset - oldOffset) < SCALE_TOLERANCE
                && Math.Abs(_currentValueAt0 - oldValueAt0) < SCALE_TOLERANCE
                && Math.Abs(_currentValueAt100 - oldValueAt100) < SCALE_TOLERANCE)
            {
                // Configuration is basically identical, early exit
                return;
            }

            // Each defined point is converted back to its absolute value with the old scale and
            // forward with the new scale, so the absolute values are preserved.
            for (int i = 0; i < _points.Length; i++)
            {
                DataPoint point = _points[i];
                if (point.Equals(DataPoint.Undefined))
                {
                    continue;
                }

                double rawValue = point.Y;
                double unscaledLinearValue = ValueConversionUtil.ToAbsoluteValue(
                    in rawValue,
                    valueAt0: in oldValueAt0,
                    valueAt100: in oldValueAt100,
                    in oldOffset);

                double scaledValue = ValueConversionUtil.ToPercentageValue(in unscaledLinearValue, _currentValueAt0, _currentValueAt100, in _currentOffset);
                _points[i] = new DataPoint(point.X, scaledValue);
            }
        }
    }

    private int UpdateDataPointModeInclined(ref ReadOnlySpan<TrendLineValue> update, int lastValidPointIndexBefore, bool doFillStringBuffer = false)
    {
        // Returns -1 for an empty update, so a later read treats no slot as valid.
        int lastValidPointIndex = -1;

        // Writes sample i into slot i and clears the slots after it. Example: with a previous last
        // index of 4 and an update of 3 samples, slots 0 to 2 get data and slots 3, 4 and 5 are
        // cleared. The loop stops at 5 because the slots beyond it were already Undefined. With a
        // previous index of -1, the whole buffer is cleared.
        for (int i = 0; i < _points.Length; i++)
        {
            if (i < update.Length)
            {
                TrendLineValue value = update[i];
                long timestamp = value.Timestamp;

                DataPoint newPoint = new DataPoint(
                    DateTimeAxis.ToDouble(DateTimeEx.FromUnixMs(ref timestamp)),
                    ValueConversionUtil.ToPercentageValue(value.Value, _currentValueAt0, _currentValueAt100, in _currentOffset));

                _points[i] = newPoint;

                if (doFillStringBuffer)
                {
                    _pointStringValues[i] = value.StringValue ?? string.Empty;
                }

                lastValidPointIndex = i;
            }
            else
            {
                _points[i] = DataPoint.Undefined;

                if (doFillStringBuffer)
                {
                    _pointStringValues[i] = string.Empty;
                }

                if (lastValidPointIndexBefore < i && lastValidPointIndexBefore != -1)
                {
                    break;
                }
            }
        }

        return lastValidPointIndex;
    }

    private int UpdateDataPointsModePerpendicular(ref ReadOnlySpan<TrendLineValue> update, int lastValidPointIndexBefore, bool doFillStringBuffer = false)
    {
        int lastValidPointIndex = -1;

        // sink walks the update and source counts the corner points added so far; sink + source is
        // the slot being written.
        for (int source = 0, sink = 0; sink + source < _points.Length; sink++)
        {
            if (sink < update.Length)
            {
                TrendLineValue updateValue = update[sink];
                long timestamp = updateValue.Timestamp;

                DataPoint newPoint = new DataPoint(
                    DateTimeAxis.ToDouble(DateTimeEx.FromUnixMs(ref timestamp)),
                    ValueConversionUtil.ToPercentageValue(updateValue.Value, _currentValueAt0, _currentValueAt100, in _currentOffset));

                if (sink > 0)
                {
                    TrendLineValue previous = update[sink - 1];
                    // When the value changes by more than 0.00001, a corner point holding the
                    // previous value is first placed at the new timestamp. Example: (t1, 10), (t2,
                    // 20) becomes (t1, 10), (t2, 10), (t2, 20), with a last index of 2.
                    if (Math.Abs(previous.Value - updateValue.Value) > 0.00001)
                    {
                        double previousRawValue = previous.Value;
                        double previousScaledValue = ValueConversionUtil.ToPercentageValue(previousRawValue, in _currentValueAt0, in _currentValueAt100, in _currentOffset);

                        int previousIndex = sink + source;
                        _points[previousIndex] = new DataPoint(newPoint.X, previousScaledValue);

                        if (doFillStringBuffer)
                        {
                            _pointStringValues[previousIndex] = previous.StringValue ?? string.Empty;
                        }

                        source++;
                    }
                }

                // A corner point can take the final slot, which leaves no room for the sample
                // itself.
                if (sink + source < _points.Length)
                {
                    _points[sink + source] = newPoint;
                    lastValidPointIndex = sink + source;

                    if (doFillStringBuffer)
                    {
                        _pointStringValues[sink + source] = updateValue.StringValue ?? string.Empty;
                    }
                }
            }
            else
            {
                // Clears the slot after the last one written. The stop test compares the previous
                // end with sink, not with the slot index.
                _points[sink + source] = DataPoint.Undefined;

                if (doFillStringBuffer)
                {
                    _pointStringValues[sink + source] = string.Empty;
                }

                if (lastValidPointIndexBefore < sink && lastValidPointIndexBefore != -1)
                {
                    break;
                }
            }
        }

        return lastValidPointIndex;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private double? CalculateAverage(double rangeStart, double rangeEnd)
    {
        // Returns null when there is no data, or when the range lies entirely before the first
        // point or after the last point.
        if (_lastValidPointIndex < 0
            || _points[0].X > rangeEnd
            || _points[_lastValidPointIndex].X < rangeStart)
        {
            return default;
        }

        double sum = 0;
        double sumOfWeights = 0;
        DataPoint lastPoint = DataPoint.Undefined;

        // Time-weighted average in which each point's value holds until the next point, clipped to
        // the range. Example with absolute values 10 at x=0 and 20 at x=10 and x=20, over [5, 15]:
        // 10 for 5 units plus 20 for 5 units gives 150 / 10 = 15.
        for (int i = 0; i <= _lastValidPointIndex; i++)
        {
            DataPoint point = _points[i];
            if (point.X < rangeStart)
            {
                lastPoint = point;
                continue;
            }

            double lastPointPreciseValue;

            // While lastPoint is still Undefined, no interval is added, so time before the first
            // point is not counted.
            if (double.IsNaN(lastPoint.Y))
            {
                lastPoint = point;
                continue;
            }
            else
            {
                double y = lastPoint.Y;
                lastPointPreciseValue = ValueConversionUtil.ToAbsoluteValue(y, _currentValueAt0, _currentValueAt100, in _currentOffset);
            }

            double weightStart = lastPoint.X < rangeStart ? rangeStart : lastPoint.X;
            double weightEnd = point.X > rangeEnd ? rangeEnd : point.X;
            double weight = weightEnd - weightStart;
            double additionalValue = (weightEnd - weightStart) * lastPointPreciseValue;

            sumOfWeights += weight;
            sum += additionalValue;

            lastPoint = point;

            // Points after the range end add nothing, so the loop stops at the first point that
            // reaches it.
            if (point.X >= rangeEnd)
            {
                break;
            }
        }

        double result = sum / sumOfWeights;

        // When no interval falls inside the range, the weights sum to zero and the result is null.
        if (double.IsNaN(result) || double.IsInfinity(result))
        {
            return default;
        }

        return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static double GetHighlightStrokeThickness(in double defaultStrokeThickness)
    {
        return defaultStrokeThickness + HIGHLIGHT_STROKE_THICKNESS_DELTA;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private bool TryGetTrackerPointValue(ref DataPoint trackerPoint, out float unscaledValue, out string stringValue)
    {
        unscaledValue = 0;
        stringValue = string.Empty;

        // Undefined tracker points, an empty buffer and points before the first stored sample are
        // rejected before the lock is taken.
        if (!trackerPoint.IsDefined() || trackerPoint.X < _points[0].X || double.IsNaN(_points[0].X))
        {
            return false;
        }

        lock (_pointsUpdateLock)
        {
            if (_lastValidPointIndex < 0
                || _points[0].X > trackerPoint.X
                || _points[_lastValidPointIndex].X < trackerPoint.X)
            {
                return false;
            }

            // Binary search for the stored point with the greatest X that is not above the tracker
            // X.
            int left = 0;
            int right = _lastValidPointIndex;
            int lowerRoundIndex = int.MinValue;

            while (left <= right)
            {
                // Midpoint index, rounded down.
                int index = (int)((left + right + 0.5) / 2);
                double x = _points[index].X;

                if (x > trackerPoint.X)
                {
                    right = index - 1;
                }
                else if (x < trackerPoint.X)
                {
                    lowerRoundIndex = index;
                    left = index + 1;
                }
                else
                {
                    // Step modes place a corner point and the new sample at the same X. Taking the
                    // later slot reports the value after the change.
                    if (index < _points.Length - 1 && _points[index + 1].X == x)
                    {
                        index++;
                    }
                    double y = _points[index].Y;

                    unscaledValue = (float)ValueConversionUtil.ToAbsoluteValue(y, _currentValueAt0, _currentValueAt100, in _currentOffset);

                    if (_updateMode == UpdateMode.IntegerStringPair)
                    {
                        stringValue = _pointStringValues[index] ?? string.Empty;
                    }

                    return true;
                }
            }

            // Without an exact hit, the last point before the tracker supplies the value, matching
            // the held-value reading of the line.
            if (lowerRoundIndex != int.MinValue)
            {
                double y = _points[lowerRoundIndex].Y;

                unscaledValue = (float)ValueConversionUtil.ToAbsoluteValue(y, _currentValueAt0, _currentValueAt100, in _currentOffset);

                if (_updateMode == UpdateMode.IntegerStringPair)
                {
                    stringValue = _pointStringValues[lowerRoundIndex] ?? string.Empty;
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Layout used to write samples into the buffer, chosen once from the trend line type.
    /// </summary>
    private enum UpdateMode
    {
        InclinedChanges,
        PerpendicularChanges,
        IntegerStringPair,
    }
}
