/*
 * Manages an OxyPlot PlotModel that draws trend lines against a shared time axis and one primary
 * vertical axis, plus one colored right-side axis for each enabled line whose axis is shown.
 * Callers configure the model with Setup and attach axis and tracker handlers with
 * EnableOxyplotModelEvents. They then change the set of lines and their settings through the
 * Replace, Add, Remove and Update methods, while OnTrendData pushes new points into the matching
 * series. Most changes to series and axes happen under the model's SyncRoot lock, and redraws
 * after line and data changes are gated by EnableInvalidate. Tracker movement and time-axis
 * changes pass through sampled Rx subjects and become statistics events raised on background
 * threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media;
using ZENROVEX.MVVM.Command;
using Common.Data;
using Common.Settings;
using Common.Util;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using log4net.Core;
using log4net.Filter;
using Logging;
using Logging.Decorators;
using Logging.Events;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Visualization.App.Model.Settings;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Service.Callbacks;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Helper.OxyPlot;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot
{
    /// <summary>
    /// Responsible for managing and displaying an oxyplot model in a thread save way.
    /// </summary>
    internal sealed class OxyPlotWrapper : ITrendUpdatesObserver, IDisposable, ITrendLineHighlighter
    {
        /// <summary>
        /// Index of the primary vertical axis in OxyPlotModel.Axes. Setup adds it first so it sits
        /// at 0, and the tracker lookup and RescaleSecondaryAxis read it by this index.
        /// </summary>
        public const int AXIS_KEY_VERTICAL = 0;
        private const string AXIS_VERTICAL_STRING_FORMAT = "N1";
        private const double AXIS_VERTICAL_MIN_RANGE = 0.1;
        /// <summary>
        /// Gap passed as AxisDistance to each secondary right-side axis built in
        /// UpdateSecondaryAxes.
        /// </summary>
        private const int SECONDARY_AXIS_DISTANCE = 10;
        
        /// <summary>
        /// Index of the time axis in OxyPlotModel.Axes. Every axis after this index is a secondary
        /// axis that UpdateSecondaryAxes deletes and rebuilds.
        /// </summary>
        public const int AXIS_KEY_HORIZONTAL = 1;
        private const string AXIS_HORIZONTAL_DEFAULT_STRING_FORMAT = "HH:mm:ss\ndd.MM.yyyy";
        /// <summary>
        /// Smallest span the time axis can be zoomed to. It is also the span a too-short non-live
        /// boundary range is widened to.
        /// </summary>
        private static readonly TimeSpan AXIS_HORIZONTAL_MIN_RANGE = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Added once to the visible end and twice to the absolute end. A visible window that ends
        /// at the available end therefore still lies 1 ms inside the absolute maximum.
        /// </summary>
        private const int AXIS_HORIZONTAL_EXTRA_MS_FLICKERING_FIX = 1;
 
        // Sets a threshold for when to update the series in parallel
        private const int UPDATE_PARALLEL_IF_GREATER_OR_EQUAL = 50;

        /// <summary>
        /// Tracker positions are sampled at this interval, so tracker statistics are recomputed at
        /// most about this often while the pointer moves.
        /// </summary>
        private static readonly TimeSpan TRACKER_SAMPLE_INTERVAL = TimeSpan.FromMilliseconds(700);
        /// <summary>
        /// Sample interval for the visible-average trigger. Range changes and data updates arriving
        /// within one interval collapse into one recomputation.
        /// </summary>
        private static readonly TimeSpan UPDATE_VISIBLE_AVERAGE_STATISTICS_SAMPLE_INTERVAL = TimeSpan.FromMilliseconds(1000);
        
        /// <summary>
        /// Set after Setup's first run, so later calls leave the axes untouched.
        /// </summary>
        private bool _isOxyPlotConfigured;
        /// <summary>
        /// Changed only by EnableInvalidate. While false, adding, removing, replacing or updating
        /// lines and applying trend data change the model without requesting a redraw.
        /// </summary>
        private bool _isOxyPlotInvalidationEnabled;

        /// <summary>
        /// ParentLogger used by this <see cref="OxyPlotWrapper"/>.
        /// </summary>
        private readonly ILog _logger = Logger.Default();

        /// <summary>
        /// ParentLogger used by this <see cref="OxyPlotWrapper"/>.
        /// Only every hour.
        /// </summary>
        private readonly PeriodicEventCounterLogger _loggerOxyPlotInvalidRange = new(Logger.Default(), TimeSpan.FromHours(1));

        /// <summary>
        /// Built on the first tracker hit and disposed when the tracker disappears, so it is null
        /// while no tracker is shown.
        /// </summary>
        private BehaviorSubject<ScreenPoint?> _trackerPositionChangedSubject;
        /// <summary>
        /// Created by SetupReactiveSubjects. Until then, the null-conditional pushes to it do
        /// nothing.
        /// </summary>
        private Subject<Unit> _updateVisibleAverageStatisticsSubject;

        /// <summary>
        /// Subtracted from the start and added to the end of every boundary range in
        /// UpdateHorizontalRangeBoundaries.
        /// </summary>
        private readonly TimeSpan _horizontalPadding;

        /// <summary>
        /// Primary-axis range that the secondary axes were last rescaled to after a transform
        /// change. Used to skip rescales for moves of 0.01 or less.
        /// </summary>
        private double _oldPrimaryVerticalActualMin;
        private double _oldPrimaryVerticalActualMax;

        private IDisposable _trackerPositionChangedSubscription;
        private IDisposable _updateVisibleAverageStatisticsSubscription;

        // The scheduler responsible for executing TrackerChanged events.
        private static readonly IScheduler TRACKER_CHANGED_SCHEDULER = new EventLoopScheduler();

        /// <summary>
        /// Series by id. Entries are added under LineId but looked up by configuration CombinedId
        /// and by "SourceId:ValueId" strings, so these must agree for updates, removal and data to
        /// reach a series.
        /// </summary>
        private readonly ConcurrentDictionary<string, TrendLineSeries> _trendLines = new();
        private readonly DateTimeAxis _horizontalAxis;
        private readonly LinearAxis _verticalAxis;
        /// <summary>
        /// Reused by every averaging run: cleared, refilled, then copied into an immutable
        /// dictionary before raising, so handlers never see a later refill.
        /// </summary>
        private readonly Dictionary<string, double?> _visibleAverageStatisticBuffer = new();

        /// <summary>
        /// Its SyncRoot is the lock that guards series, axes and _trendLines throughout this class.
        /// </summary>
        public PlotModel OxyPlotModel { get; } = new ViewResolvingPlotModel();
        public TimeSpan MinimumAllowedRange { get; set; } = AXIS_HORIZONTAL_MIN_RANGE;
        /// <summary>
        /// Raised from the tracker scheduler thread or a task-pool task. When no valid tracker
        /// point exists it carries false and null.
        /// </summary>
        public event EventHandler<TrackerStatisticsChangedEventArgs> OnTrackerStatisticsChanged;
        /// <summary>
        /// Raised on a task-pool thread with one average per line for the visible time range.
        /// </summary>
        public event EventHandler<VisibleRangeStatisticsChangedEventArgs> OnVisibleRangeStatisticsChanged;
        /// <summary>
        /// Raised synchronously from the time axis AxisChanged handler whenever a real pan or zoom
        /// yields a valid range.
        /// </summary>
        public event EventHandler<VisiblePlotRangeChangedEventArgs> OnVisiblePlotRangeChanged;

        /// <summary>
        /// Pixel spacing between major time ticks. The default of 180 is overwritten from settings
        /// in the constructor.
        /// </summary>
        private double _horizontalAxisIntervalLength = 3 * 60;

        public double HorizontalAxisIntervalLength
        {
            get => _horizontalAxisIntervalLength;
            set
            {
                // Changes smaller than 0.1 are ignored. For example, moving from 180 to 180.05
                // keeps 180 and leaves the axis alone.
                if (Math.Abs(this._horizontalAxisIntervalLength - value) < AXIS_VERTICAL_MIN_RANGE)
                {
                    return;
                }

                this._horizontalAxisIntervalLength = value;

                // The constructor sets this before the axes exist, so only the backing field
                // changes then, and CreateHorizontalAxis picks it up.
                if (this._horizontalAxis is not null)
                {
                    this._horizontalAxis.IntervalLength = value;
                }
            }
        }
        
        private double _verticalAxisIntervalLength = 60;
        
        public double VerticalAxisIntervalLength
        {
            get => _verticalAxisIntervalLength;
            set
            {
                // Uses the same 0.1 threshold as the horizontal setter.
                if (Math.Abs(this._verticalAxisIntervalLength - value) < AXIS_VERTICAL_MIN_RANGE)
                {
                    return;
                }

                this._verticalAxisIntervalLength = value;

                if (this._verticalAxis is not null)
                {
                    this._verticalAxis.IntervalLength = value;
                    // Secondary axes copy the primary interval length when built, so they are
                    // rebuilt to follow the new value.
                    this.UpdateSecondaryAxes();
                }
            }
        }
        
        public OxyPlotWrapper(TimeSpan horizontalPadding)
        {
            this._horizontalPadding = horizontalPadding;
            // Uses the same settings instance whose change event is subscribed below.
            var appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            
            // Keeps interval lengths in step with later settings changes. Dispose removes this
            // handler again.
            appSettings.OnTrendSystemsSettingsChanged += this.UpdateAxisIntervalsFromSettings;
            
            // These must be assigned before the axes are created, because CreateHorizontalAxis and
            // CreateVerticalAxis read the two properties.
            this.HorizontalAxisIntervalLength = appSettings.TrendSystemSettings.HorizontalAxisIntervalLength;
            this.VerticalAxisIntervalLength = appSettings.TrendSystemSettings.VerticalAxisIntervalLength;
            
            _horizontalAxis = this.CreateHorizontalAxis();
            _verticalAxis = this.CreateVerticalAxis();
        }

        /// <summary>
        /// (Re)creates the reactive subject and subscription used to update the visible range statistics.
        /// </summary>
        public void SetupReactiveSubjects()
        {
            // On a repeated call the previous pipeline is torn down first, so only one sampled
            // subscription stays active.
            if (this._updateVisibleAverageStatisticsSubject is not null
                || this._updateVisibleAverageStatisticsSubscription is not null)
            {
                this._updateVisibleAverageStatisticsSubscription.SafeDispose();
                this._updateVisibleAverageStatisticsSubject.SafeDispose();
            }

            this._updateVisibleAverageStatisticsSubject = new Subject<Unit>();
            // Each trigger is sampled to one per second, moved to the task pool and passed through
            // Latest before UpdateVisibleAverageStatistics runs. Errors are only logged.
            this._updateVisibleAverageStatisticsSubscription = this._updateVisibleAverageStatisticsSubject?
                .Sample(UPDATE_VISIBLE_AVERAGE_STATISTICS_SAMPLE_INTERVAL)
                .SubscribeOn(TaskPoolScheduler.Default)
                .ObserveOn(TaskPoolScheduler.Default)
                .Latest(1, null, false)
                .Subscribe(
                    x => this.UpdateVisibleAverageStatistics(x),
                    ex => _logger.Error(nameof(this._updateVisibleAverageStatisticsSubject), ex));
        }

        /// <summary>
        /// Disposes the reactive subjects and their subscriptions.
        /// </summary>
        public void DisposeReactiveSubjects()
        {
            // Nulling the fields lets OxyPlotModel_TrackerChanged and SetupReactiveSubjects build
            // fresh pipelines later, and makes pushes through the null-conditional calls no-ops
            // meanwhile.
            this._trackerPositionChangedSubscription?.Dispose();
            this._trackerPositionChangedSubscription = null;

            this._trackerPositionChangedSubject?.Dispose();
            this._trackerPositionChangedSubject = null;

            this._updateVisibleAverageStatisticsSubscription?.Dispose();
            this._updateVisibleAverageStatisticsSubscription = null;

            this._updateVisibleAverageStatisticsSubject?.Dispose();
            this._updateVisibleAverageStatisticsSubject = null;
        }

        /// <summary>
        /// Empties the model's series and the id map together so they stay in step. Secondary axes
        /// are left as they are, and the redraw happens whatever EnableInvalidate was given.
        /// </summary>
        public void ClearOxyPlotModel()
        {
            lock (this.OxyPlotModel.SyncRoot)
            {
                this.OxyPlotModel.Series.Clear();
                this._trendLines.Clear();
                this.OxyPlotModel.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Configures the oxyplot model with view related information.
        /// </summary>
        public void Setup()
        {
            // Runs once per wrapper, since the axes are fixed objects created in the constructor.
            if (this._isOxyPlotConfigured)
            {
                return;
            }

            // Axes are cleared, then added vertical first and horizontal second. This makes their
            // indexes match AXIS_KEY_VERTICAL (0) and AXIS_KEY_HORIZONTAL (1), which the
            // secondary-axis and tracker code rely on.
            lock (this.OxyPlotModel.SyncRoot)
            {
                var appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
                this.OxyPlotModel.Culture = appSettings?.CultureSettings.UiCulture;
                this.OxyPlotModel.PlotAreaBorderColor = OxyColor.FromUInt32(0xFFEFEFEF);
                this.OxyPlotModel.Axes.Clear();
                this.OxyPlotModel.Axes.Add(this._verticalAxis);
                this.OxyPlotModel.Axes.Add(this._horizontalAxis);
            }

            this._isOxyPlotConfigured = true;
        }

        /// <summary>
        /// Builds a two-line label format from the UI culture, with the long time pattern above the
        /// short date pattern. Blank patterns or any exception fall back to the default format.
        /// </summary>
        private string GetDateAxisStringFormat()
        {
            try
            {
                var dateAndTimeFormat = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings
                    .CultureSettings.UiCulture.DateTimeFormat;
                var dateFormat = dateAndTimeFormat.ShortDatePattern;
                var timeFormat = dateAndTimeFormat.LongTimePattern;

                if (string.IsNullOrWhiteSpace(dateFormat) || string.IsNullOrWhiteSpace(timeFormat))
                {
                    _logger.Error($"[{nameof(GetDateAxisStringFormat)}] Invalid date or time pattern. Date='{dateFormat}', Time='{timeFormat}'");
                    return AXIS_HORIZONTAL_DEFAULT_STRING_FORMAT;
                }

                return timeFormat + "\n" + dateFormat;
            }
            catch(Exception e)
            {
                _logger.Error($"[{nameof(GetDateAxisStringFormat)}]", e);
            }

            return AXIS_HORIZONTAL_DEFAULT_STRING_FORMAT;
        }

        /// <summary>
        /// Runs when the primary vertical axis transform changes, for example from panning, and
        /// keeps the secondary axes aligned with it.
        /// </summary>
        private void VerticalAxisOnTransformChanged(object sender, EventArgs e)
        {
            // A null sender returns early.
            var axis = (Axis)sender;

            if (axis == null)
            {
                return;
            }

            // If both limits moved by at most 0.01 since the last rescale, nothing is done. For
            // example, max 100 to 100.005 with an unchanged min is skipped, while 100 to 100.02
            // triggers a rescale.
            if (!(Math.Abs(axis.ActualMaximum - this._oldPrimaryVerticalActualMax) > 0.01) &&
                !(Math.Abs(axis.ActualMinimum - this._oldPrimaryVerticalActualMin) > 0.01))
            {
                return;
            }
            
            this.RescaleSecondaryAxis();

            // Stored after the rescale, so the next comparison is against the range the secondary
            // axes now reflect.
            this._oldPrimaryVerticalActualMax = axis.ActualMaximum;
            this._oldPrimaryVerticalActualMin = axis.ActualMinimum;
        }

        /// <summary>
        /// Any AxisChanged event on the primary axis rescales, without the 0.01 filter used for
        /// transform changes.
        /// </summary>
        private void VerticalAxisOnAxisChanged(object sender, AxisChangedEventArgs e)
        {
            this.RescaleSecondaryAxis();
        }

        /// <summary>
        /// Only the flag changes here. The next line or data change decides whether a redraw is
        /// requested.
        /// </summary>
        public void EnableInvalidate(in bool enable)
        {
            this._isOxyPlotInvalidationEnabled = enable;
        }

        /// <summary>
        /// Attaches or detaches the handlers for time-axis changes, primary-axis changes and
        /// tracker changes. Each call with true adds another copy of every handler, so true and
        /// false calls need to be paired.
        /// </summary>
        public void EnableOxyplotModelEvents(bool subscribe)
        {
            lock (this.OxyPlotModel.SyncRoot)
            {
                if (subscribe)
                {
                    this._horizontalAxis.AxisChanged += this.OxyPlotModel_HorizontalDateTimeAxisChanged;
                    this._verticalAxis.AxisChanged += this.VerticalAxisOnAxisChanged;
                    this._verticalAxis.TransformChanged += this.VerticalAxisOnTransformChanged;
                    this.OxyPlotModel.TrackerChanged += this.OxyPlotModel_TrackerChanged;
                }
                else
                {
                    this._horizontalAxis.AxisChanged -= this.OxyPlotModel_HorizontalDateTimeAxisChanged;
                    this._verticalAxis.AxisChanged -= this.VerticalAxisOnAxisChanged;
                    this._verticalAxis.TransformChanged -= this.VerticalAxisOnTransformChanged;
                    this.OxyPlotModel.TrackerChanged -= this.OxyPlotModel_TrackerChanged;
                }
            }
        }

        /// <summary>
        /// Replaces all series with ones built from the given list. With doReuseExisting false
        /// every entry gets a new series; with true the reuse path keeps existing series objects
        /// and drops unselected lines.
        /// </summary>
        public void ReplaceConfiguredTrendLines(
            IReadOnlyList<(ITrendLine trendLine, TrendLineConfiguration configuration)> trendLineConfigurations,
            bool doReuseExisting)
        {
            if (doReuseExisting)
            {
                ReplaceConfiguredTrendLinesReuseExisting(trendLineConfigurations);
                return;
            }
            
            // Series are built before taking the lock, so the lock is held only while the model is
            // swapped.
            var addTrendLinesBuffer = new List<TrendLineSeries>(trendLineConfigurations.Count);

            for (var i = 0; i < trendLineConfigurations.Count; i++)
            {
                var (trendLine, configuration) = trendLineConfigurations[i];
                var lineSeries = new TrendLineSeries(trendLine, configuration);
                addTrendLinesBuffer.Add(lineSeries);
            }

            lock (this.OxyPlotModel.SyncRoot)
            {
                this.OxyPlotModel.Series.Clear();
                this._trendLines.Clear();
                
                for (var i = 0; i < addTrendLinesBuffer.Count; i++)
                {
                    var lineSeries = addTrendLinesBuffer[i];
                    // For duplicate ids the first series wins. Later ones are logged and left out
                    // of the model.
                    if (!this._trendLines.TryAdd(lineSeries.LineId, lineSeries))
                    {
                        _logger.Error("Failed to add trend line series!");
                        continue;
                    }

                    this.OxyPlotModel.Series.Add(lineSeries);
                }

                // Secondary axes are rebuilt to match the new set of series.
                this.UpdateSecondaryAxes();

                if (this._isOxyPlotInvalidationEnabled)
                {
                    this.OxyPlotModel.InvalidatePlot(true);
                }
            }
        }
        
        /// <summary>
        /// Adds one new series. Its secondary axis is created only if its configuration shows an
        /// axis.
        /// </summary>
        public void AddTrendLine(ITrendLine trendLine, TrendLineConfiguration initialConfiguration)
        {
            var lineSeries = new TrendLineSeries(trendLine, initialConfiguration);

            lock (this.OxyPlotModel.SyncRoot)
            {
                // If the id is already present, the existing entry is kept and the new series is
                // not added to the model.
                if (!this._trendLines.TryAdd(lineSeries.LineId, lineSeries))
                {
                    _logger.Error("Failed to add trend line configuration to current used configurations!");
                    return;
                }

                this.OxyPlotModel.Series.Add(lineSeries);

                // Only a line with a visible axis changes the set of secondary axes.
                if (lineSeries.Configuration.IsAxisVisible)
                {
                    this.UpdateSecondaryAxes();
                }

                if (this._isOxyPlotInvalidationEnabled)
                {
                    this.OxyPlotModel.InvalidatePlot(true);
                }
            }
        }

        /// <summary>
        /// Null is ignored, and an id that is not in the map changes nothing.
        /// </summary>
        public void RemoveTrendLine(TrendLineConfiguration? lineConfiguration)
        {
            if (lineConfiguration is null)
            {
                return;
            }

            lock (this.OxyPlotModel.SyncRoot)
            {
                if (this._trendLines.TryRemove(lineConfiguration.CombinedId, out var lineSeries))
                {
                    this.OxyPlotModel.Series.Remove(lineSeries);
                    
                    // The passed configuration's IsAxisVisible, not the removed series' own,
                    // decides whether the axes are rebuilt.
                    if (lineConfiguration.IsAxisVisible)
                    {
                        this.UpdateSecondaryAxes();
                    }
                    
                    if (this._isOxyPlotInvalidationEnabled)
                    {
                        this.OxyPlotModel.InvalidatePlot(true);
                    }
                }
            }
        }

        /// <summary>
        /// Applies several configuration changes under one lock, rebuilding and rescaling secondary
        /// axes at most once each and redrawing once.
        /// </summary>
        public void UpdateTrendLineConfigurationRange(
            IReadOnlyCollection<(TrendLineConfiguration previous, TrendLineConfiguration current)> updates)
        {
            lock (this.OxyPlotModel.SyncRoot)
            {
                var hasVisibilityChange = false;
                var doUpdateSecondaryAxes = false;
                var doRescaleSecondaryAxis = false;
                var anyModuleUpdated = false;

                foreach (var (prev, current) in updates)
                {
                    var currentCombinedId = current.CombinedId;
                    // A difference in enabled state, axis visibility or color requires rebuilding
                    // the secondary axes. A null previous compares unequal, so a first
                    // configuration counts as changed.
                    var hasAxisChange = !current.IsEnabled.Equals(prev?.IsEnabled)
                                        || !current.IsAxisVisible.Equals(prev?.IsAxisVisible)
                                        || !current.LineColor.Equals(prev?.LineColor);

                    // Changes to ValueAt0, ValueAt100 or Offset only need the existing secondary
                    // axes rescaled.
                    var hasScaleChange = !current.ValueAt0.Equals(prev?.ValueAt0)
                                         || !current.ValueAt100.Equals(prev?.ValueAt100)
                                         || !current.Offset.Equals(prev?.Offset);

                    // A missing series ends the whole method at once. Later updates are not
                    // applied, and no axis work or redraw happens for the earlier ones already
                    // applied.
                    if (!_trendLines.TryGetValue(currentCombinedId, out var lineSeries))
                    {
                        _logger.Error("Failed to fetch trend line series, " +
                                          "while updating it's configuration.");
                        return;
                    }

                    anyModuleUpdated = true;

                    lineSeries.UpdateConfiguration(current);

                    if (hasAxisChange || hasScaleChange)
                    {
                        doUpdateSecondaryAxes |= hasAxisChange;
                        // Any axis or scale change forces a rescale and makes the redraw refresh
                        // data.
                        doRescaleSecondaryAxis = true;
                        hasVisibilityChange = true;
                    }
                }

                if (doUpdateSecondaryAxes)
                {
                    this.UpdateSecondaryAxes();
                }

                if (doRescaleSecondaryAxis)
                {
                    this.RescaleSecondaryAxis();
                }

                if (anyModuleUpdated && this._isOxyPlotInvalidationEnabled)
                {
                    // hasVisibilityChange is false when only other settings changed, so the redraw
                    // then skips updating data.
                    this.OxyPlotModel.InvalidatePlot(hasVisibilityChange);
                }
            }
        }

        /// <summary>
        /// Single-line version of the range method. It compares the new configuration with the old
        /// one and picks either a locked update with axis work or a plain update with a light
        /// redraw.
        /// </summary>
        public void UpdateTrendLineConfiguration(
            TrendLineConfiguration lineConfiguration,
            TrendLineConfiguration oldConfiguration)
        {
            var currentCombinedId = lineConfiguration.CombinedId;
            // A null oldConfiguration makes every comparison unequal, so the full path is taken.
            var hasVisibilityChange = !lineConfiguration.IsEnabled.Equals(oldConfiguration?.IsEnabled)
                || !lineConfiguration.IsAxisVisible.Equals(oldConfiguration?.IsAxisVisible)
                || !lineConfiguration.LineColor.Equals(oldConfiguration?.LineColor)
                || !lineConfiguration.ValueAt0.Equals(oldConfiguration?.ValueAt0)
                || !lineConfiguration.ValueAt100.Equals(oldConfiguration?.ValueAt100) 
                || !lineConfiguration.Offset.Equals(oldConfiguration?.Offset);

            var doUpdateSecondaryAxes = !lineConfiguration.IsEnabled.Equals(oldConfiguration?.IsEnabled)
                || !lineConfiguration.IsAxisVisible.Equals(oldConfiguration?.IsAxisVisible)
                || !lineConfiguration.LineColor.Equals(oldConfiguration?.LineColor);

            var doRescaleSecondaryAxis = !lineConfiguration.ValueAt0.Equals(oldConfiguration?.ValueAt0)
                || !lineConfiguration.ValueAt100.Equals(oldConfiguration?.ValueAt100)
                || !lineConfiguration.Offset.Equals(oldConfiguration?.Offset);

            var shouldInvalidate = doUpdateSecondaryAxes || doRescaleSecondaryAxis || hasVisibilityChange;

            // If the id is unknown, the error is logged and nothing changes.
            if (!_trendLines.TryGetValue(currentCombinedId, out var lineSeries))
            {
                _logger.Error("Failed to fetch trend line series, " +
                                  "while updating it's configuration.");
                return;
            }

            if (shouldInvalidate)
            {
                lock (this.OxyPlotModel.SyncRoot)
                {
                    lineSeries.UpdateConfiguration(lineConfiguration);

                    if (doUpdateSecondaryAxes)
                    {
                        this.UpdateSecondaryAxes();
                    }

                    if (this._isOxyPlotInvalidationEnabled)
                    {
                        this.OxyPlotModel.InvalidatePlot(true);
                    }
                    
                    // Runs whenever this branch is taken, including when only color or visibility
                    // changed, and after the redraw request.
                    this.RescaleSecondaryAxis();
                }
            }
            else
            {
                // Nothing axis- or scale-related changed, so the series is updated without the
                // lock and redrawn with InvalidatePlot(false), which does not refresh data.
                lineSeries.UpdateConfiguration(lineConfiguration);
                
                if (this._isOxyPlotInvalidationEnabled)
                {
                    this.OxyPlotModel.InvalidatePlot(false);
                }
            }
        }

        /// <summary>
        /// Sets fixed limits on the primary vertical axis. Reset drops any pan so these limits
        /// become the shown range, and the redraw happens whatever EnableInvalidate was given.
        /// </summary>
        public void SetVerticalAxisRange(double lowerBound, double higherBound)
        {
            lock (this.OxyPlotModel.SyncRoot)
            {
                this._verticalAxis.Minimum = lowerBound;
                this._verticalAxis.Maximum = higherBound;
                this._verticalAxis.Reset();
                this.OxyPlotModel.InvalidatePlot(false);
            }
        }
        
        /// <summary>
        /// Returns the actual limits currently shown, which after panning may differ from those set
        /// by SetVerticalAxisRange.
        /// </summary>
        public void GetVerticalAxisRange(out double lowerBound, out double higherBound)
        {
            lock (this.OxyPlotModel.SyncRoot)
            {
                lowerBound = this._verticalAxis.ActualMinimum;
                higherBound = this._verticalAxis.ActualMaximum;
            }
        }

        /// <summary>
        /// Reads the time axis's actual range and converts it to DateTime. NaN limits are read a
        /// second time; if either is still NaN, a warning goes through the hourly counter logger
        /// and NULL_RANGE is returned.
        /// </summary>
        public TimeStampRange GetVisibleHorizontalRange()
        {
            var actualMax = this._horizontalAxis.ActualMaximum;
            var actualMin = this._horizontalAxis.ActualMinimum;
            var needsRetry =
                double.IsNaN(actualMin)
                || double.IsNaN(actualMax);

            if (needsRetry)
            {
                // AxisMax may be null after start up, try again:
                actualMax = this._horizontalAxis.ActualMaximum;
                actualMin = this._horizontalAxis.ActualMinimum;
            }
            
            if (needsRetry
                && (double.IsNaN(actualMin) || double.IsNaN(actualMax)))
            {
                this._loggerOxyPlotInvalidRange.Warn(
                    $"[{nameof(OxyPlotWrapper)}.{nameof(this.GetVisibleHorizontalRange)}] OxyPlot returned an invalid actual range.");
                return TimeStampRange.NULL_RANGE;
            }

            var start = DateTimeAxis.ToDateTime(actualMin);
            var end = DateTimeAxis.ToDateTime(actualMax);

            return new TimeStampRange(start, end);
        }

        /// <summary>
        /// Ensures that the provides real-time data range is shown and fixes ms flickering.
        /// </summary>
        public void UpdateHorizontalRangeBoundaries(TimeStampRange availableRange, bool isLiveMode)
        {
            // An empty or reversed range leaves the absolute limits unchanged.
            if (availableRange == TimeStampRange.NULL_RANGE
                || availableRange.Start >= availableRange.End)
            {
                return;
            }

            // Ensure the absolute range is big enough to be flickering free
            if (isLiveMode)
            {
                // In live mode, a range shorter than DEFAULT_VISIBLE_RANGE_LIVE is widened back
                // from its end to that length.
                if (availableRange.TotalTimeSpan < ITrendModel.DEFAULT_VISIBLE_RANGE_LIVE)
                {
                    availableRange.Start = availableRange.End.Subtract(ITrendModel.DEFAULT_VISIBLE_RANGE_LIVE);
                }
            }
            else
            {
                // Otherwise it is widened to 5 s. For example, 12:00:00 to 12:00:02 becomes
                // 11:59:57 to 12:00:02.
                if (availableRange.TotalTimeSpan < AXIS_HORIZONTAL_MIN_RANGE)
                {
                    availableRange.Start = availableRange.End.Subtract(AXIS_HORIZONTAL_MIN_RANGE);
                }
            }

            // Ensures flickering free ms updating
            availableRange.End = availableRange.End.AddMilliseconds(AXIS_HORIZONTAL_EXTRA_MS_FLICKERING_FIX * 2);

            // Visual Fix: Extra range padding
            availableRange.End = availableRange.End.Add(this._horizontalPadding);
            // Continuing that example with 10 s padding, the absolute range becomes 11:59:47 to
            // 12:00:12.002, the extra 2 ms coming from the flicker fix.
            availableRange.Start = availableRange.Start.Subtract(this._horizontalPadding);
            
            var start = DateTimeAxis.ToDouble(availableRange.Start);
            var end = DateTimeAxis.ToDouble(availableRange.End);

            // Only the absolute limits are set here, which bound how far the user can pan or zoom.
            // The visible window is set by UpdateHorizontalRangeVisible.
            this._horizontalAxis.AbsoluteMinimum = start;
            this._horizontalAxis.AbsoluteMaximum = end;
        }

        /// <summary>
        /// Zooms the time axis to the given window, extended by 1 ms at the end. Empty or reversed
        /// ranges are ignored, and no lock is taken.
        /// </summary>
        public void UpdateHorizontalRangeVisible(TimeStampRange visibleRange)
        {
            if (visibleRange == TimeStampRange.NULL_RANGE
                || visibleRange.Start >= visibleRange.End)
            {
                return;
            }

            // Ensures flickering free ms updating
            visibleRange.End = visibleRange.End.AddMilliseconds(AXIS_HORIZONTAL_EXTRA_MS_FLICKERING_FIX);
            
            var doubleVisibleMinimumX = DateTimeAxis.ToDouble(visibleRange.Start);
            var doubleVisibleMaximumX = DateTimeAxis.ToDouble(visibleRange.End);

            this._horizontalAxis.Zoom(doubleVisibleMinimumX, doubleVisibleMaximumX);
        }

        /// <summary>
        /// Builds the initial time axis, allowed from the Unix epoch to construction time and
        /// showing the last 30 minutes. MinimumRange is the difference of two converted times 5 s
        /// apart, which expresses AXIS_HORIZONTAL_MIN_RANGE in the axis's own double units.
        /// </summary>
        private DateTimeAxis CreateHorizontalAxis()
        {
            var axis = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,

                // Absolute limits of the time domain
                AbsoluteMinimum = DateTimeAxis.ToDouble(DateTime.UnixEpoch),
                AbsoluteMaximum = DateTimeAxis.ToDouble(DateTime.Now),

                // Initial view of time domain
                Minimum = DateTimeAxis.ToDouble(DateTime.Now.Subtract(TimeSpan.FromMinutes(30))),
                Maximum = DateTimeAxis.ToDouble(DateTime.Now),

                // minimum zoom range allowed in axis unit
                MinimumRange = DateTimeAxis.ToDouble(new DateTime(2020, 1, 1))
                               - DateTimeAxis.ToDouble(
                                   new DateTime(2020, 1, 1).Subtract(AXIS_HORIZONTAL_MIN_RANGE)),

                // The interval length in pixels
                IntervalLength = this.HorizontalAxisIntervalLength,
                IntervalType = DateTimeIntervalType.Auto,
                StringFormat = this.GetDateAxisStringFormat()
            };

            axis.TextColor = OxyColor.FromUInt32(0xFF757575);
            axis.TickStyle = TickStyle.None;
            axis.MajorGridlineStyle = LineStyle.Solid;
            axis.MajorGridlineColor = OxyColor.FromUInt32(0xFFEFEFEF);
            // Both zoom and pan stay enabled on the time axis. The absolute limits set later
            // decide how far they reach.
            axis.IsZoomEnabled = true;
            axis.IsPanEnabled = true;

            return axis;
        }

        /// <summary>
        /// Primary vertical axis on the left with one-decimal labels. Panning is allowed but user
        /// zoom is not.
        /// </summary>
        private LinearAxis CreateVerticalAxis()
        {
            var axis = new LinearAxis
            {
                MinimumRange = AXIS_VERTICAL_MIN_RANGE,
                Position = AxisPosition.Left,
                StringFormat = AXIS_VERTICAL_STRING_FORMAT
            };

            axis.TextColor = OxyColor.Parse("#FF757575");
            axis.TickStyle = TickStyle.None;
            axis.MajorGridlineStyle = LineStyle.Solid;
            axis.MajorGridlineColor = OxyColor.FromUInt32(0xFFEFEFEF);
            axis.IsZoomEnabled = false;
            axis.IsPanEnabled = true;

            axis.IntervalLength = this.VerticalAxisIntervalLength;

            return axis;
        }

        /// <summary>
        /// Settings-change handler. The setters ignore changes under 0.1 and rebuild secondary axes
        /// when the vertical value changes.
        /// </summary>
        private void UpdateAxisIntervalsFromSettings()
        {
            var appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.TrendSystemSettings;
            this.HorizontalAxisIntervalLength = appSettings.HorizontalAxisIntervalLength;
            this.VerticalAxisIntervalLength = appSettings.VerticalAxisIntervalLength;
        }

        /// <summary>
        /// Turns OxyPlot tracker events into throttled tracker statistics.
        /// </summary>
        private void OxyPlotModel_TrackerChanged(object sender, TrackerEventArgs e)
        {
            ScreenPoint? position = null;

            // A hit whose X or Y is exactly 0 is sent as null, which reports that no tracker value
            // is available.
            if (e.HitResult is not null 
                && e.HitResult.Position.X != 0
                && e.HitResult.Position.Y != 0)
            {
                position = e.HitResult.Position;
            }

            // When the tracker is hidden, statistics are cleared on a background task and the
            // sampling pipeline is torn down, so the next hit starts a new one seeded with that
            // hit.
            if (e.HitResult is null)
            {
                /* Required to ensure statistics are up-to-date when zooming.
                 * Issuing a null value accordingly updates the statistics. */
                TaskUtilities.FireAndForgetSafeAsync(Task.Run(() =>
                {
                    this.UpdateTrackerRelatedStatistics(null);
                }));
                this._trackerPositionChangedSubscription?.Dispose();
                this._trackerPositionChangedSubscription = null;

                this._trackerPositionChangedSubject?.Dispose();
                this._trackerPositionChangedSubject = null;

                return;
            }

            // The first hit after a teardown builds the pipeline, and the BehaviorSubject seeds it
            // with the current position.
            if (this._trackerPositionChangedSubject == null)
            {
                this._trackerPositionChangedSubject = new BehaviorSubject<ScreenPoint?>(position);

                // Positions are sampled every 700 ms, passed through RepeatLastValueDuringSilence
                // and Latest, and handled on the static EventLoopScheduler. Tracker statistics of
                // all wrappers therefore run one at a time on one thread. On error or completion,
                // a single null is delivered, which clears the statistics.
                this._trackerPositionChangedSubscription = this._trackerPositionChangedSubject?
                    .Sample(TRACKER_SAMPLE_INTERVAL)
                    .RepeatLastValueDuringSilence(TRACKER_SAMPLE_INTERVAL)
                    .SubscribeOn(TRACKER_CHANGED_SCHEDULER)
                    .ObserveOn(TRACKER_CHANGED_SCHEDULER)
                    .Latest(1, null, false)
                    .OnErrorResumeNext(Observable.Return(default(ScreenPoint?)))
                    .Subscribe(
                        UpdateTrackerRelatedStatistics,
                        exception => Logger.Default().Error(nameof(this._trackerPositionChangedSubject), exception));
            }
            else
            {
                // Later hits only push their position, and the sampled pipeline picks up the
                // latest one.
                this._trackerPositionChangedSubject?.OnNext(position);
            }
        }

        /// <summary>
        /// Reacts to pans and zooms of the time axis.
        /// </summary>
        private void OxyPlotModel_HorizontalDateTimeAxisChanged(object sender, AxisChangedEventArgs e)
        {
            // Reset events, and changes with no delta on either limit, are ignored.
            if ((e.DeltaMinimum == 0 && e.DeltaMaximum == 0)
                || e.ChangeType == AxisChangeTypes.Reset)
            {
                return;
            }

            // The trigger is sent before the range check, so averaging is requested even when the
            // range read below turns out invalid.
            this._updateVisibleAverageStatisticsSubject?.OnNext(Unit.Default);

            var visibleRange = this.GetVisibleHorizontalRange();

            if (visibleRange == TimeStampRange.NULL_RANGE)
            {
                return;
            }

            OnVisiblePlotRangeChanged?.Invoke(this, new VisiblePlotRangeChangedEventArgs(visibleRange));
        }

        /// <summary>
        /// Computes each visible line's value at the tracker position and raises the tracker event,
        /// with false and null when there is no usable point.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void UpdateTrackerRelatedStatistics(ScreenPoint? trackerScreenPoint)
        {
            if (!trackerScreenPoint.HasValue)
            {
                OnTrackerStatisticsChanged?.Invoke(
                    this,
                    new TrackerStatisticsChangedEventArgs(false, null));
                return;
            }

            // Converts the screen point to data coordinates using the axes at index 1 (time) and 0
            // (primary vertical), relying on the order in which Setup adds them.
            var dataPoint = Axis.InverseTransform(
                trackerScreenPoint.Value,
                this.OxyPlotModel.Axes[AXIS_KEY_HORIZONTAL],
                this.OxyPlotModel.Axes[AXIS_KEY_VERTICAL]);

            if (!dataPoint.IsDefined())
            {
                OnTrackerStatisticsChanged?.Invoke(
                    this,
                    new TrackerStatisticsChangedEventArgs(false, null));
                return;
            }

            var trendInformation = new Dictionary<string, TrendLineValue>(_trendLines.Count);

            // Hidden lines are left out, so a line that is not visible has no entry in the result.
            foreach (var (lineId, series) in this._trendLines)
            {
                // We only want statistic information about visible lines
                if (!series.IsVisible)
                {
                    continue;
                }

                var value = series.GetTrackerValue(dataPoint);
                trendInformation.Add(lineId, value);
            }

            OnTrackerStatisticsChanged?.Invoke(
                this,
                new TrackerStatisticsChangedEventArgs(true, trendInformation));
        }

        /// <summary>
        /// Averages every line, visible or not, over the visible time range and raises the result.
        /// On NULL_RANGE it calls itself once more with isRetry true, then gives up without
        /// raising.
        /// </summary>
        private void UpdateVisibleAverageStatistics(Unit ignored, bool isRetry = false)
        {
            var visibleRange = this.GetVisibleHorizontalRange();

            if (visibleRange == TimeStampRange.NULL_RANGE)
            {
                if (!isRetry)
                {
                    this.UpdateVisibleAverageStatistics(ignored, true);
                }

                return;
            }

            var visibleStart = visibleRange.Start;
            var visibleEnd = visibleRange.End;

            this._visibleAverageStatisticBuffer.Clear();
            foreach (var (lineId, series) in this._trendLines)
            {
                this._visibleAverageStatisticBuffer.Add(lineId, series.GetAverage(visibleStart, visibleEnd));
            }

            OnVisibleRangeStatisticsChanged?.Invoke(
                this,
                new VisibleRangeStatisticsChangedEventArgs(this._visibleAverageStatisticBuffer.ToImmutableDictionary()));
        }

        /// <summary>
        /// Rebuilds the right-side axes. It removes every axis after index 1, then adds one per
        /// enabled series with a visible axis, colored like the series, stored in series.Axis and
        /// stacked in tiers 0, 1, 2… in map order. For example, three enabled lines of which two
        /// show axes give axes at indexes 2 and 3 with tiers 0 and 1.
        /// </summary>
        private void UpdateSecondaryAxes()
        {
            lock (this.OxyPlotModel.SyncRoot)
            {
                // Secondary axes use the primary vertical interval length so their ticks match its
                // spacing.
                var fallBackAxisIntervalLength = this.VerticalAxisIntervalLength;
                var positionTier = 0;
            
                // Delete all secondary axes, but keep the primary and x-axis.
                for (var i = this.OxyPlotModel.Axes.Count - 1; i > AXIS_KEY_HORIZONTAL; i--)
                {
                    this.OxyPlotModel.Axes.RemoveAt(i);
                }

                foreach (var series in this._trendLines.Values)
                {
                    var configuration = series.Configuration;

                    if (!configuration.IsAxisVisible || !configuration.IsEnabled)
                    {
                        continue;
                    }
                    
                    var axis = new LinearAxis
                    {
                        MinimumRange = AXIS_VERTICAL_MIN_RANGE,
                        StringFormat = AXIS_VERTICAL_STRING_FORMAT,
                        
                        TickStyle = TickStyle.Outside,
                        MinorTickSize = 0,
                        IsZoomEnabled = false,
                        IsPanEnabled = false,

                        Position = AxisPosition.Right,
                        PositionTier = positionTier,
                        AxisDistance = SECONDARY_AXIS_DISTANCE,
                        AxislineColor = series.Color,
                        MajorGridlineColor = series.Color,
                        TextColor = series.Color,
                        IntervalLength = fallBackAxisIntervalLength,
                    };

                    this.OxyPlotModel.Axes.Add(axis);
                    series.Axis = axis;
                    positionTier++;
                }

                // New axes start unscaled, so they are matched to the primary range right away.
                this.RescaleSecondaryAxis();
            }
        }

        /// <summary>
        /// Rescales the secondary axes to the range of the primary vertical axis.
        /// </summary>
        private void RescaleSecondaryAxis()
        {
            // Primary axis counts as axes, therefore check for / up to 2
            if (this.OxyPlotModel.Axes.Count <= 2)
            {
                return;
            }

            // The primary limits are read before the lock is taken.
            var primaryAxis = this.OxyPlotModel.Axes[AXIS_KEY_VERTICAL];
            var vRangeMax = primaryAxis.ActualMaximum;
            var vRangeMin = primaryAxis.ActualMinimum;

            lock (this.OxyPlotModel.SyncRoot)
            {
                // Every axis after index 1 is a secondary axis.
                foreach (var axis in this.OxyPlotModel.Axes.Skip(AXIS_KEY_HORIZONTAL + 1))
                {
                    try
                    {
                        // Finds the series that owns this axis. A series that is not a
                        // TrendLineSeries throws on the cast, which is caught and logged below,
                        // and an axis with no owner is skipped.
                        var series = (TrendLineSeries)this.OxyPlotModel.Series.FirstOrDefault(
                            series => ((TrendLineSeries)series).Axis == axis);

                        if (series == null)
                        {
                            continue;
                        }

                        var configuration = series.Configuration;

                        // OxyPlot's Axis.Zoom does nothing while IsZoomEnabled is false, so zoom
                        // is switched on just for this call and off again, keeping users from
                        // zooming secondary axes.
                        axis.IsZoomEnabled = true;
                        // Maps the primary axis limits into this line's scale using its ValueAt0,
                        // ValueAt100 and Offset, so the secondary axis spans the range that
                        // corresponds to the primary axis's current view.
                        var sMin = ValueConversionUtil.ToAbsoluteValue(vRangeMin,
                            configuration.ValueAt0, configuration.ValueAt100, configuration.Offset);
                        var sMax = ValueConversionUtil.ToAbsoluteValue(vRangeMax,
                            configuration.ValueAt0, configuration.ValueAt100, configuration.Offset);
                        axis.Zoom(sMin, sMax);
                        axis.IsZoomEnabled = false;
                    }
                    catch(Exception e)
                    {
                        _logger.Error("Could not find trend series for given axis", e);
                    }
                }
            }
        }
        
        /// <summary>
        /// Tries to not rebuild the OxyPlot series and axis model but reusing the couple if possible.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void ReplaceConfiguredTrendLinesReuseExisting(
            IReadOnlyList<(ITrendLine trendLine, TrendLineConfiguration configuration)> trendLineConfigurations
        )
        {
            var addTrendLinesBuffer = new List<TrendLineSeries>();
            // A snapshot of the current series is taken before the map is cleared, so existing
            // series objects can still be found and reused.
            var oldTrendLines = this._trendLines.ToImmutableDictionary();
            
            for (var i = 0; i < trendLineConfigurations.Count; i++)
            {
                var (trendLine, configuration) = trendLineConfigurations[i];
                
                var combinedId = configuration.CombinedId;
                // Only selected configurations end up in the model. Unselected ones are dropped,
                // along with any existing series for them.
                if (configuration.IsSelected)
                {
                    // Looked up by CombinedId here, but added below by LineId.
                    if (!oldTrendLines.TryGetValue(combinedId, out var lineSeries))
                    {
                        lineSeries = new TrendLineSeries(trendLine, configuration);
                    }
                    else
                    {
                        lineSeries.UpdateConfiguration(configuration);
                    }
                    addTrendLinesBuffer.Add(lineSeries);
                }
            }

            lock (this.OxyPlotModel.SyncRoot)
            {
                this.OxyPlotModel.Series.Clear();
                this._trendLines.Clear();
                
                addTrendLinesBuffer.ForEach(x =>
                {
                    if (this._trendLines.TryAdd(x.LineId, x))
                    {
                        this.OxyPlotModel.Series.Add(x);
                    }
                    else
                    {
                        _logger.Error("Failed to add line series!");
                    }
                });

                this.UpdateSecondaryAxes();
                if (this._isOxyPlotInvalidationEnabled)
                {
                    this.OxyPlotModel.InvalidatePlot(true);
                }
            }
        }

        //-------- LIVE TREND UPDATE HANDLING------------//
        
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public void OnTrendData(TrendDataEventArgs trendDataEventArgs)
        {
            // Applies incoming values to the matching series under the model lock. Null or empty
            // update lists return at once.
            if (trendDataEventArgs.TrendLineUpdates == null)
            {
                return;
            }

            int count = trendDataEventArgs.TrendLineUpdates.Count;
            if (count == 0)
            {
                return;
            }
            
            lock (this.OxyPlotModel.SyncRoot)
            {
                // From 50 updates on, series are filled in parallel; below that a plain loop is
                // used. The lock is held either way, so other wrapper methods that take it wait
                // until all series are filled.
                if (count >= UPDATE_PARALLEL_IF_GREATER_OR_EQUAL)
                {
                    // ReSharper disable once CoVariantArrayConversion
                    Parallel.ForEach(trendDataEventArgs.TrendLineUpdates, update =>
                    {
                        // The key is built as "SourceId:ValueId" and must equal the id the series
                        // was added under. Updates for unknown ids are dropped.
                        string combinedId = update.SourceId + ":" + update.ValueId;
                        if (this._trendLines.TryGetValue(combinedId, out TrendLineSeries series))
                        {
                            // A clean update still fills a series that has no points yet.
                            if (update.IsDirty || series.IsEmpty)
                            {
                                series.UpdateDataPoints(update.GetLineValues());
                            }
                        }
                    });
                }
                else
                {
                    foreach (var update in trendDataEventArgs.TrendLineUpdates)
                    {
                        string combinedId = update.SourceId + ":" + update.ValueId;
                        if (this._trendLines.TryGetValue(combinedId, out TrendLineSeries series))
                        {
                            if (update.IsDirty || series.IsEmpty)
                            {
                                series.UpdateDataPoints(update.GetLineValues());
                            }
                        }
                    }
                }

                if (this._isOxyPlotInvalidationEnabled)
                {
                    this.OxyPlotModel.InvalidatePlot(true);
                }
            }

            // After the lock is released, an average recomputation is requested, but only while
            // invalidation is enabled.
            if (this._isOxyPlotInvalidationEnabled)
            {
                this._updateVisibleAverageStatisticsSubject?.OnNext(Unit.Default);
            }
        }

        /// <summary>
        /// Loading and service state changes need no plot work, so these observer methods are
        /// empty.
        /// </summary>
        public void OnTrendLoadingStateChanged(LoadingEventArgs loadingEventArgs)
        {
        }

        public void OnTrendStateChanged(TrendServiceStateChangedEventArgs stateChangedEventArgs)
        {
        }
        
        /// <summary>
        /// A null or empty id is logged as a warning. Unknown ids are ignored.
        /// </summary>
        public void HighlightTrendLine(string lineId, bool doHighlight)
        {
            if (string.IsNullOrEmpty(lineId))
            {
                _logger.Warn($"[{nameof(HighlightTrendLine)}] ID was null or empty.");
                return;
            }
            
            if (this._trendLines.TryGetValue(lineId, out var trendLine))
            {
                trendLine.Highlight(doHighlight);
            }
        }


        /// <summary>
        /// Tears down both Rx pipelines and disposes the counter logger. It checks registration
        /// before resolving the settings model, so a container that no longer holds it is not asked
        /// for it.
        /// </summary>
        public void Dispose()
        {
            this.DisposeReactiveSubjects();
            this._loggerOxyPlotInvalidRange.Dispose();
            
            if (SimpleIoc.Default.IsRegistered<ISettingsModel>())
            {
                SimpleIoc.Default.GetInstance<ISettingsModel>()
                    .AppSettings.OnTrendSystemsSettingsChanged -= this.UpdateAxisIntervalsFromSettings;
            }
        }
    }
}
