/*
 * Holds the runtime bookkeeping for automatic export of one data source: two one-shot timers and a
 * map of tracked error keys. ScheduleDataAgeTimer and ScheduleErrorAutoExportTimer arm the timers,
 * and when one is due OnAutoExportTimerElapsed is raised on a thread-pool thread with the reason
 * that fired. Timer fields are guarded by _timersLock and the error map by _trackedErrorsLock, so
 * the two can be used from different threads without blocking each other. A fired timer stays
 * assigned until it is cancelled, so scheduling again needs doOverride or a prior Cancel call;
 * Dispose cancels both timers.
 */
using Communication.Common.Api.Requests.Errors;
using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Visualization.App.Model.TrendSystem.Source;

namespace Visualization.App.Model.TrendSystem.Manager
{
    internal class AutoExportInfo : IDisposable
    {
        /// <summary>
        /// Tells OnAutoExportTimerElapsed subscribers which of the two timers elapsed.
        /// </summary>
        public enum ScheduleTimerReason
        {
            DataAgeThreshold = 0,
            ErrorReceived = 1,
        }

        /// <summary>
        /// Both timers are one-shot (infinite period) and are null when never scheduled or after
        /// being cancelled.
        /// </summary>
        private Timer? _ageThresholdReachedTimer;
        private Timer? _errorExportTimer;

        // map of tracked error keys to last encountered time
        private readonly Dictionary<ErrorEntryKey, DateTime> _trackedErrors;

        /// <summary>
        /// _timersLock guards both timer fields, _trackedErrorsLock guards _trackedErrors.
        /// </summary>
        private readonly object _timersLock = new();
        private readonly object _trackedErrorsLock = new();


        public AutoExportInfo(AutoExportState exportState, ITrendDataSource dataSource)
        {
            ExportState = exportState ?? throw new ArgumentNullException(nameof(exportState));
            DataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));

            _trackedErrors = new Dictionary<ErrorEntryKey, DateTime>();
        }


        #region Events
        /// <summary>
        /// Handlers run on the timer's thread-pool thread, not on the thread that scheduled the
        /// timer.
        /// </summary>
        public event Action<AutoExportInfo, ScheduleTimerReason>? OnAutoExportTimerElapsed;
        #endregion Events


        // ctor params
        public AutoExportState ExportState { get; }
        public ITrendDataSource DataSource { get; }


        // internal states
        public DateTime? ExportStartTimestamp { get; set; }
        public DateTime? LastAutoExportTimeStamp { get; set; }
        public bool HasTrackedErrors
        {
            get
            {
                lock (_trackedErrorsLock)
                {
                    return _trackedErrors.Count != 0;
                }
            }
        }


        #region Timer commands
        /// <summary>
        /// The delay is executionTimestamp minus DateTime.Now, and DateTime subtraction ignores
        /// Kind, so the timestamp must be local time for the delay to be right. Delays under 500
        /// ms, including past timestamps, are refused with a warning and false. Example: a
        /// timestamp 2 s ahead arms a 2 s one-shot timer; an existing timer is only moved when
        /// doOverride is set, and the result is then Timer.Change's.
        /// </summary>
        public bool ScheduleDataAgeTimer(DateTime executionTimestamp, bool doOverride)
        {
            var period = executionTimestamp.Subtract(DateTime.Now);
            if (period < TimeSpan.FromMilliseconds(500))
            {
                Logger.Default().Warn($"Tried to schedule data age timer with an invalid time (at least 500ms " +
                    $"in the future is required). Duration: {period}");
                return false;
            }

            lock (_timersLock)
            {
                if (_ageThresholdReachedTimer == null)
                {
                    _ageThresholdReachedTimer = new Timer(
                        OnScheduledDataAgeTimerElapsed,
                        state: null,
                        dueTime: period,
                        period: Timeout.InfiniteTimeSpan);

                    return true;
                }

                if (!doOverride)
                {
                    Logger.Default().Warn("Data age timer was already scheduled.");
                    return false;
                }

                return _ageThresholdReachedTimer.Change(period, Timeout.InfiniteTimeSpan);
            }
        }


        /// <summary>
        /// Stops and disposes the timer and clears the field, so the next schedule creates a new
        /// one; calling it with nothing scheduled does nothing. A callback already queued can still
        /// raise the event afterwards.
        /// </summary>
        public void CancelDataAgeTimer()
        {
            lock (_timersLock)
            {
                _ageThresholdReachedTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                _ageThresholdReachedTimer?.Dispose();
                _ageThresholdReachedTimer = null;
            }
        }

        
        /// <summary>
        /// Null keys are ignored. A key that is already tracked keeps its first timestamp, because
        /// later calls for the same key do not overwrite it.
        /// </summary>
        public void TrackError(ErrorEntryKey? key, DateTime timestamp)
        {
            if (key == null)
            {
                // expected for anonymous errors
                return;
            }

            lock (_trackedErrorsLock)
            {
                if (!_trackedErrors.ContainsKey(key))
                {
                    _trackedErrors[key] = timestamp;
                }
            }
        }


        /// <summary>
        /// Removing an unknown key has no effect.
        /// </summary>
        public void UntrackError(ErrorEntryKey? key)
        {
            if (key == null)
            {
                // expected for anonymous errors
                return;
            }

            lock (_trackedErrorsLock)
            {
                _trackedErrors.Remove(key);
            }
        }

        
        public void ClearTrackedErrors()
        {
            lock (_trackedErrorsLock)
            {
                _trackedErrors.Clear();
                // Shrinks the storage to hold at least three entries, so the capacity left by a
                // large burst of errors is released.
                _trackedErrors.TrimExcess(3); // reset to base capacity
            }
        }
     
        
        /// <summary>
        /// Unlike the data-age timer, a delay under 500 ms is raised to 500 ms rather than refused,
        /// so a past timestamp fires about half a second later. An existing timer is handled as in
        /// ScheduleDataAgeTimer.
        /// </summary>
        public bool ScheduleErrorAutoExportTimer(DateTime executionTimestamp, bool doOverride)
        {
            var period = executionTimestamp.Subtract(DateTime.Now);
            if (period < TimeSpan.FromMilliseconds(500))
            {
                period = TimeSpan.FromMilliseconds(500);
            }

            lock (_timersLock)
            {
                if (_errorExportTimer == null)
                {
                    _errorExportTimer = new Timer(
                        OnErrorExportTimerElapsed,
                        state: null,
                        dueTime: period,
                        period: Timeout.InfiniteTimeSpan);

                    return true;
                }

                if (!doOverride)
                {
                    Logger.Default().Warn("Error export timer was already scheduled.");
                    return false;
                }

                return _errorExportTimer.Change(period, Timeout.InfiniteTimeSpan);
            }
        }


        public void CancelErrorExportTimer()
        {
            lock (_timersLock)
            {
                _errorExportTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                _errorExportTimer?.Dispose();
                _errorExportTimer = null;
            }
        }
        #endregion Timer commands


        #region Helpers
        /// <summary>
        /// Passes this instance so one handler can serve many sources; the state argument is unused
        /// because no state is given to the timer.
        /// </summary>
        private void OnScheduledDataAgeTimerElapsed(object? state)
        {
            OnAutoExportTimerElapsed?.Invoke(this, ScheduleTimerReason.DataAgeThreshold);
        }


        private void OnErrorExportTimerElapsed(object? state)
        {
            OnAutoExportTimerElapsed?.Invoke(this, ScheduleTimerReason.ErrorReceived);
        }


        /// <summary>
        /// Only the timers are released; the tracked errors and timestamps stay as they are.
        /// </summary>
        public void Dispose()
        {
            CancelDataAgeTimer();
            CancelErrorExportTimer();
        }
        #endregion Helpers
    }
}
