/*
 * Holds the phases of one weekday from a time schedule, picked out by value ID from batches of
 * value updates. UpdateValue finds the matching value, turns its time frames into start/end
 * TimeSpan pairs for this day and raises one change notification for Phases. ResetValue clears
 * Phases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;

namespace Visualization.App.ViewModel.SubContent.Components.Values
{
    /// <summary>
    /// Single row (i.e. phases for one day) in time schedule view.
    /// </summary>
    internal class TimeScheduleEntryViewModel : BaseViewModel
    {
        private readonly string _valueId;

        public TimeScheduleEntryViewModel(string valueId, DayOfWeek dayOfWeek)
        {
            _valueId = valueId ?? throw new ArgumentNullException(nameof(valueId));
            DayOfWeek = dayOfWeek;
        }

        public DayOfWeek DayOfWeek { get; }

        public IReadOnlyList<(TimeSpan Start, TimeSpan End)> Phases { get; private set; }

        /// <summary>
        /// Returns true if at least one value in the batch had the matching ID and was a
        /// TimeScheduleValue. Null entries are skipped, and if several values match, the last one
        /// sets Phases.
        /// </summary>
        public bool UpdateValue(IReadOnlyList<IValue> values)
        {
            bool isDirty = false;

            foreach (IValue value in values)
            {
                if ((value != null) && _valueId.Equals(value.Id, StringComparison.Ordinal))
                {
                    // A value with the right ID but another type is logged and skipped, so Phases
                    // keeps its previous content.
                    if (value is not Communication.Common.Values.Concrete.TimeScheduleValue timeScheduleValue)
                    {
                        Logger.Warn($"[{nameof(TimeScheduleEntryViewModel)}.{nameof(UpdateValue)}] Incompatible value type {value.GetType().Name}");
                        continue;
                    }

                    Phases = Convert(timeScheduleValue);
                    isDirty = true;
                }
            }

            // Notification is raised once after the loop, not once per matching value.
            if (isDirty)
            {
                RaisePropertyChanged(nameof(Phases));
            }

            return isDirty;
        }

        public void ResetValue()
        {
            // Raises the notification even when Phases was already null.
            Phases = null;
            RaisePropertyChanged(nameof(Phases));
        }

        private IReadOnlyList<(TimeSpan Start, TimeSpan End)> Convert(Communication.Common.Values.Concrete.TimeScheduleValue timeScheduleValue)
        {
            if (timeScheduleValue == null)
            {
                return null;
            }

            // Legacy frames are kept only when enabled, and other TimeFrames only when they affect
            // this DayOfWeek. For example, an enabled legacy frame with 390 and 1020 total minutes
            // becomes (06:30, 17:00).
            return timeScheduleValue.Value.Where(x =>
                    x switch
                    {
                        TimeFrameLegacy frameLegacy => frameLegacy.IsEnabled,
                        TimeFrame frame => frame.DoesAffectDay(DayOfWeek),
                        _ => true
                    })
                .Select(x =>
                    {
                        int startTotalMinutes;
                        int endTotalMinutes;
                        if (x is TimeFrameLegacy frameLegacy)
                        {
                            startTotalMinutes = frameLegacy.StartTotalMinutes;
                            endTotalMinutes = frameLegacy.EndTotalMinutes;
                        }
                        else if (x is TimeFrame frame)
                        {
                            (startTotalMinutes, endTotalMinutes) = frame.GetFrameForDay(DayOfWeek);
                        }
                        else
                        {
                            // Frame types the filter does not know pass it through the default arm
                            // and end up here, so the exception leaves UpdateValue.
                            throw new NotSupportedException($"TimeFrame implementation of type '{x?.GetType().Name}' not supported!");
                        }

                        return
                            (TimeSpan.FromMinutes(startTotalMinutes),
                                TimeSpan.FromMinutes(endTotalMinutes));
                    })
                .ToList();
        }

        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }
    }
}
