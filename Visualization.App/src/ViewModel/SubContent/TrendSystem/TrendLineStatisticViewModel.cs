using System;
using Common.Util;
using Communication.Common.Values;
using ZENROVEX.MVVM.Navigation;
using Visualization.App.Model;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Statistics;
using Visualization.App.Utils;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.SubContent.TrendSystem
{
    /// <summary>
    /// This class represents the view model of a trend line statistic info card in showcase.
    /// </summary>
    internal class TrendLineStatisticViewModel : BaseViewModel
    {
        /// <summary>
        /// Turns an on/off average from 0..1 into a percentage; for example, 0.253 is shown as
        /// 25.3.
        /// </summary>
        private const double DUTY_CYCLE_MULTIPLIER = 100;
        private TrendLineValue _backingFieldTrackerPositionValue = TrendLineValue.UNDEFINED;

        private readonly bool _doUseDutyCycleMode;
        private TrendValueStatisticItem _overallStatisticItem;
        private double? _backingFieldVisibleAverage;

        public TrendLineStatisticViewModel(IDialogController dialogController, INavigationController navigationController, IBusyController busyController, ITrendLine trendLine)
            : base(dialogController, navigationController, busyController)
        {
            TrendLine = trendLine ?? throw new ArgumentNullException(nameof(trendLine));
            // Only digital and boolean lines use duty cycle mode, which shows their averages as
            // percentages with one decimal.
            _doUseDutyCycleMode = trendLine.ValueType switch
            {
                ITrendLine.Type.Digital => true,
                ITrendLine.Type.Boolean => true,
                _ => false
            };
        }

        public override System.Threading.Tasks.Task OnResumeAsync()
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public override System.Threading.Tasks.Task OnSuspendAsync()
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Gets the assigned <see cref="ITrendLine"/> (set via ctor) of which this will display the statistic values.
        /// </summary>
        public ITrendLine TrendLine { get; }

        /// <summary>
        /// Gets whether the average value should be handled as duty cycle in view (which alters the rounding precision and adds a
        /// factor 100 to it).
        /// </summary>
        public bool IsAverageDutyCycleMode => _doUseDutyCycleMode;

        /// <summary>
        /// Gets the current value string of the assigned <see cref="TrendLine"/>.
        /// </summary>
        public string CurrentValueString
        {
            get
            {
                // Before any statistics are set, the UNDEFINED value is formatted.
                TrendLineValue currentValue = _overallStatisticItem?.LatestValue ?? TrendLineValue.UNDEFINED;
                return ValueConversionUtil.ToString(TrendLine, currentValue);
            }
        }

        /// <summary>
        /// Gets or sets the respective <see cref="TrendLine"/> value at the current tracker position.
        /// </summary>
        public TrendLineValue TrackerPositionValue
        {
            get => _backingFieldTrackerPositionValue;
            set
            {
                // Notifying only on a real change avoids redundant UI updates while the tracker
                // moves over the same sample.
                if (_backingFieldTrackerPositionValue.Equals(value))
                {
                    return;
                }

                _backingFieldTrackerPositionValue = value;
                RaisePropertyChanged(nameof(TrackerPositionValue));
                RaisePropertyChanged(nameof(TrackerPositionValueString));
            }
        }

        /// <summary>
        /// Gets the value of <see cref="TrackerPositionValue"/> as string in the right format for this view model instance.
        /// </summary>
        public string TrackerPositionValueString => ValueConversionUtil.ToString(TrendLine, _backingFieldTrackerPositionValue);
        
        /// <summary>
        /// Gets the (latest total in this statistics view model instance) statistics minimum value string of the
        /// assigned <see cref="TrendLine"/>.
        /// </summary>
        public string MinValueString
        {
            get
            {
                TrendLineValue minimumValue = _overallStatisticItem?.Minimum ?? TrendLineValue.UNDEFINED;
                // Returns null rather than a formatted UNDEFINED so that the view can hide the
                // field.
                if (minimumValue == TrendLineValue.UNDEFINED)
                {
                    return null;
                }

                return ValueConversionUtil.ToString(TrendLine, minimumValue);
            }
        }

        /// <summary>
        /// Gets the (latest total in this statistics view model instance) statistics minimum value timestamp in LOCAL timezone of the
        /// assigned <see cref="TrendLine"/>.
        /// </summary>
        public DateTime? MinValueTimestamp
        {
            get
            {
                TrendLineValue minimumValue = _overallStatisticItem?.Minimum ?? TrendLineValue.UNDEFINED;
                // A timestamp of zero or less counts as not set and gives no time; other values
                // are Unix milliseconds.
                if (minimumValue.Timestamp <= 0)
                {
                    return null;
                }

                long millis = minimumValue.Timestamp;
                return DateTimeEx.FromUnixMs(ref millis);
            }
        }

        /// <summary>
        /// Gets the (latest total in this statistics view model instance) statistics maximum value string of the
        /// assigned <see cref="TrendLine"/>.
        /// </summary>
        public string MaxValueString
        {
            get
            {
                TrendLineValue maximumValue = _overallStatisticItem?.Maximum ?? TrendLineValue.UNDEFINED;
                if (maximumValue == TrendLineValue.UNDEFINED)
                {
                    return null;
                }

                return ValueConversionUtil.ToString(TrendLine, maximumValue);
            }
        }

        /// <summary>
        /// Gets the (latest total in this statistics view model instance) statistics maximum value timestamp in LOCAL timezone of the
        /// assigned <see cref="TrendLine"/>.
        /// </summary>
        public DateTime? MaxValueTimestamp
        {
            get
            {
                TrendLineValue maximumValue = _overallStatisticItem?.Maximum ?? TrendLineValue.UNDEFINED;
                // A timestamp of zero or less counts as not set and gives no time; other values
                // are Unix milliseconds.
                if (maximumValue.Timestamp <= 0)
                {
                    return null;
                }

                long millis = maximumValue.Timestamp;
                return DateTimeEx.FromUnixMs(ref millis);
            }
        }

        /// <summary>
        /// Gets the (latest total in this statistics view model instance) statistics average value string of the
        /// assigned <see cref="TrendLine"/>.
        /// </summary>
        public string TotalAverageString
        {
            get
            {
                double? average = _overallStatisticItem?.Average;
                // NaN or infinity, for example an average over zero samples, gives null, while a
                // missing average gives an empty string. The two results are kept distinct.
                if (average.HasValue && (double.IsNaN(average.Value) || double.IsInfinity(average.Value)))
                {
                    return null;
                }

                if (!average.HasValue)
                {
                    return string.Empty;
                }

                if (!_doUseDutyCycleMode)
                {
                    // Normal values are shown with two decimals; duty cycle values are shown with
                    // one decimal after being scaled to a percentage.
                    return average.Value.ToString("N2", _Localization.UiCulture);
                }

                return (average.Value * DUTY_CYCLE_MULTIPLIER).ToString("N1", _Localization.UiCulture);
            }
        }

        /// <summary>
        /// Gets or sets the average value (number) of the assigned <see cref="TrendLine"/> for the visible time range in showcase.
        /// </summary>
        public double? VisibleAverage
        {
            get => _backingFieldVisibleAverage;
            set
            {
                // The string is raised only when the number actually changed.
                if (SetBackingField(ref _backingFieldVisibleAverage, value))
                {
                    RaisePropertyChanged(nameof(VisibleAverageString));
                }
            }
        }

        /// <summary>
        /// Gets the average value string of the assigned <see cref="TrendLine"/> (like <see cref="TotalAverageString"/>, but
        /// for the visible time range instead).
        /// </summary>
        public string VisibleAverageString
        {
            get
            {
                double? average = _backingFieldVisibleAverage;
                // Uses the same null and empty rules and the same formatting as
                // TotalAverageString, so the two averages are shown alike.
                if (average.HasValue && (double.IsNaN(average.Value) || double.IsInfinity(average.Value)))
                {
                    return null;
                }

                if (!average.HasValue)
                {
                    return string.Empty;
                }

                if (!_doUseDutyCycleMode)
                {
                    return average.Value.ToString("N2", _Localization.UiCulture);
                }

                return (average.Value * DUTY_CYCLE_MULTIPLIER).ToString("N1", _Localization.UiCulture);
            }
        }

        /// <summary>
        /// Updates the <see cref="VisibleAverage"/> and respective string to show in view.
        /// </summary>
        public void UpdateVisibleAverage(double? average)
        {
            VisibleAverage = average;
        }

        /// <summary>
        /// Updates the current, minimum, maximum and average info shown in view using the provided <see cref="TrendValueStatisticItem"/>.
        /// </summary>
        public void UpdateStatistics(TrendValueStatisticItem overallStatistic)
        {
            // Each field is compared before the item is replaced, so only the texts that changed
            // raise notifications. The object cast compares boxed values; when there is no
            // previous item, the result is true and everything is notified.
            bool notifyMin = !(_overallStatisticItem?.Minimum.Equals((object)overallStatistic?.Minimum) ?? false);
            bool notifyMax = !(_overallStatisticItem?.Maximum.Equals((object)overallStatistic?.Maximum) ?? false);
            bool notifyAverage = !(_overallStatisticItem?.Average.Equals((object)overallStatistic?.Average) ?? false);
            bool notifyLatestValue = !(_overallStatisticItem?.LatestValue.Equals((object)overallStatistic?.LatestValue) ?? false);
            _overallStatisticItem = overallStatistic;

            if (notifyAverage) RaisePropertyChanged(nameof(TotalAverageString));
            if (notifyMin)
            {
                RaisePropertyChanged(nameof(MinValueTimestamp));
                RaisePropertyChanged(nameof(MinValueString));
            }

            if (notifyMax)
            {
                RaisePropertyChanged(nameof(MaxValueString));
                RaisePropertyChanged(nameof(MaxValueTimestamp));
            }

            if (notifyLatestValue) RaisePropertyChanged(nameof(CurrentValueString));
        }

        private static ViewLocalizationManager _Localization = ViewLocalizationManager.Instance;
    }
}
