/*
 * Tracks an auto-export state for every registered live trend source and writes the source's
 * recorded trend data to CSV files. Sources are registered and removed through OnSourceAdded and
 * OnSourceRemove in a lock-guarded lookup. Enabling a source, by the user or by an error log, arms
 * a per-source data-age timer. When that timer elapses, it exports from the last exported point
 * and re-arms itself. An error or critical error log starts a software export that begins some
 * minutes before the error; once the last tracked error ends, a final export runs and the export
 * is disabled. Every export goes through ExportWithRetriesAsync and, on success, moves
 * LastAutoExportTimeStamp forward, so the next export continues from there. When a trend cache
 * reaches its size limit, the manager either frees data that needs no export or exports a window
 * first and then frees it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using Common.Data;
using Common.Settings;
using Common.Util;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Client;
using Communication.Common.Values.Service;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using Trend.Db.Dao;
using Visualization.App.Model.Settings;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.ViewModel.Dialog.ProtocolMetaData;
using Visualization.App.Model.Common.ImportExport.Util;
using ViewLocalizationManager = Visualization.App.Model.Common.Localization.ViewLocalizationManager;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.App.Model.TrendSystem.IO.Export;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.Progress;
using Progress = Visualization.App.Model.Common.Progress;
using DialogSeverity = Visualization.App.ViewModel.Dialog.Generic.Severity;

namespace Visualization.App.Model.TrendSystem.Manager
{
    /// <summary>
    /// Implements ITrendSizeLimitReachedCallback so a trend DAO can hand its free-space decision to
    /// this manager through OnTrendDaoSizeLimitReached. IDisposable only detaches the
    /// settings-change subscription made in the constructor.
    /// </summary>
    internal class AutoTrendExportManager : IAutoTrendExportManager, ITrendSizeLimitReachedCallback, IDisposable
    {
        #region Constants

        /// <summary>
        /// Extension passed to the file-name helper for every path built by GetFilePathForExport.
        /// </summary>
        private const string EXPORT_FILE_EXTENSION = ".csv";

        /// <summary>
        /// 3600 s, which is 1 h. It is the floor for the export interval taken from
        /// TrendCacheMaxAge, and the minimum lead time RescheduleDataAgeTimer allows for a
        /// reschedule that did not follow a failure.
        /// </summary>
        private const int MIN_EXPORT_AFTER_SECONDS_VALUE = 3600;
        /// <summary>
        /// 60,000 ms, which is 60 s. The data-age export and one branch of the size-limit range
        /// hold the export end back by this much from the end of the available range.
        /// </summary>
        private const int EXPORT_RANGE_OFFSET_MS = 60000;
        /// <summary>
        /// Number of attempts ExportWithRetriesAsync makes. Only the last attempt may show an error
        /// dialog.
        /// </summary>
        private const int EXPORT_RETRIES = 3;
        /// <summary>
        /// Pause before each retry. With three attempts, a fully failing export waits 2 × 5 s = 10
        /// s in total.
        /// </summary>
        private const int EXPORT_RETRY_BACKOFF_MS = 5000;
        /// <summary>
        /// 300,000 ms, which is 5 min. It is both the re-arm delay after a failed or skipped export
        /// and the minimum lead time for a reschedule after a failure.
        /// </summary>
        private const int RESCHEDULE_ON_FAILURE_OFFSET_MS = 300000;
        /// <summary>
        /// 240 min, which is 4 h. This is the chunk freed from the start of the available range
        /// when the size limit is hit and no export is needed first.
        /// </summary>
        private const int DEFAULT_DELETE_MINUTES_ON_MAX_SIZE_REACHED = 240;
        /// <summary>
        /// 1440 min, which is 24 h. It is the length of the window exported when the size limit is
        /// hit, and the upper bound of what is freed after that export.
        /// </summary>
        private const int MAX_DELETE_MINUTES_ON_MAX_SIZE_REACHED = 1440;
        /// <summary>
        /// Largest fraction of the available range one size-limit callback frees. For an 8 h range,
        /// the cutoff is at most start + 2 h.
        /// </summary>
        private const float MAX_DELETE_AVAILABLE_RANGE_PERCENTAGE = 0.25f;
        /// <summary>
        /// 60 min. Data may be freed up to the export start without exporting first only if at
        /// least this much recorded data lies before that start.
        /// </summary>
        private const int MIN_DELETE_MINUTES_ON_MAX_SIZE_REACHED = 60;

        #endregion

        /// <summary>
        /// Guards the dictionary only. The AutoExportInfo objects taken out of it are read and
        /// changed outside the lock, from timer callbacks, background tasks and error-log events.
        /// </summary>
        private readonly object _autoExportInfosLock = new object();
        /// <summary>
        /// One entry per registered source, keyed by the live source id. The same id resolves the
        /// boiler connection for error logs and arrives from the DAO in the size-limit callback.
        /// </summary>
        private readonly Dictionary<string, AutoExportInfo> _autoExportInfos;
        /// <summary>
        /// Export interval. The constructor and OnTrendSystemSettingsChanged keep it at least 1 h,
        /// and background export tasks read it to compute the next schedule time.
        /// </summary>
        private TimeSpan _autoExportAfter;
        private readonly ILog _logger = Logging.Logger.Default();

        /// <summary>
        /// Handed to FireAndForgetSafeAsync for every background export task this class starts.
        /// </summary>
        public IErrorHandler ErrorHandler { get; set; }

        /// <summary>
        /// Resolves ISettingsModel from the SimpleIoc container, so the settings model must be
        /// registered before this manager is created.
        /// </summary>
        public AutoTrendExportManager()
        {
            _autoExportInfos = new Dictionary<string, AutoExportInfo>();

            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            var trendSystemSettings = settingsModel.AppSettings.TrendSystemSettings;

            // Clamps the cache max age to at least 1 h. For example, a TrendCacheMaxAge of 30 min
            // gives an interval of 1 h, and 2 h stays 2 h.
            _autoExportAfter = trendSystemSettings.TrendCacheMaxAge.TotalSeconds >= MIN_EXPORT_AFTER_SECONDS_VALUE
                ? trendSystemSettings.TrendCacheMaxAge
                : TimeSpan.FromSeconds(MIN_EXPORT_AFTER_SECONDS_VALUE);


            // Removed again in Dispose. Until then, every settings change re-applies the interval
            // and the DAO size limits.
            settingsModel.AppSettings.OnTrendSystemsSettingsChanged += OnTrendSystemSettingsChanged;
        }


        /// <summary>
        /// The event args are filled positionally. OnSourceAdded passes the new state first,
        /// OnSourceRemove passes the removed state second, and enable and disable pass the changed
        /// state third.
        /// </summary>
        public event EventHandler<AutoExportStateChangedEventArgs> OnAutoExportStateChanged;

        /// <summary>
        /// Takes the snapshot inside the lock so a concurrent add or remove cannot break the
        /// enumeration.
        /// </summary>
        public IReadOnlyList<AutoExportState> GetCurrentAutoExportStates()
        {
            lock (_autoExportInfosLock)
            {
                // Copy value so that modifications in the internal lookup table do not make it into the result.
                return _autoExportInfos.Select(x => x.Value.ExportState).ToList();
            }
        }

        /// <summary>
        /// Returns null for a blank id or an unregistered source instead of throwing, so callers
        /// must handle a missing state.
        /// </summary>
        public AutoExportState GetCurrentAutoExportState(string sourceId)
        {
            // Checked before the dictionary lookup, because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key.
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                return null;
            }

            lock (_autoExportInfosLock)
            {
                AutoExportState state = null;
                if (_autoExportInfos.TryGetValue(sourceId, out var info))
                {
                    state = info.ExportState;
                }

                return state;
            }
        }

        /// <summary>
        /// Called by the user, and by OnErrorLogReceived with isTriggeredByUser false. It returns
        /// false only for an unregistered source. sourceId must not be null, since the dictionary
        /// lookup would throw for a null key.
        /// </summary>
        public bool EnableAutoExport(string sourceId, bool isTriggeredByUser, DateTime? exportStartTimestamp)
        {
            _logger.Info($"[{nameof(EnableAutoExport)}]: byUser={isTriggeredByUser}, exportStartTimestamp={exportStartTimestamp}");

            AutoExportInfo infos = null;
            lock (_autoExportInfosLock)
            {
                if (_autoExportInfos.TryGetValue(sourceId, out var actualInfos))
                {
                    infos = actualInfos;
                }
            }

            // Only the lookup runs under the lock. All later changes go straight to the shared
            // info object.
            if (infos == null)
            {
                _logger.Warn(
                    $"[{nameof(EnableAutoExport)}]: byUser={isTriggeredByUser}; State not found in lookup table.");

                return false;
            }

            // If timestamp was not explicitly set, re-use existing information (if enabled).
            if (infos.ExportState.IsEnabledBySoftware && exportStartTimestamp == null)
            {
                // When a user enables an export that errors already started, the error lead-in
                // start is kept unless the user passes a new start. Otherwise the backlog before
                // the error would be lost.
                exportStartTimestamp = infos.ExportStartTimestamp;
            }

            infos.ExportState.MarkAutoExportEnabled(isTriggeredByUser);
            infos.ExportStartTimestamp = exportStartTimestamp;

            // A user enable drops the pending error-end timer and the tracked errors. Without
            // this, the error path, which exports and then calls DisableExport, could later switch
            // off the user's export.
            if (isTriggeredByUser)
            {
                infos.CancelErrorExportTimer();
                infos.ClearTrackedErrors();
            }

            // Armed before any initial export, so the source has a pending data-age timer even if
            // the backlog export fails or throws.
            infos.ScheduleDataAgeTimer(GetDefaultDataAgeScheduleTime(infos), doOverride: true);

            // Initial export.
            if (isTriggeredByUser && IsInitialExportRequired(infos))
            {
                // The backlog export runs in the background so the caller returns at once.
                // Afterwards the timer is re-armed, because RunInitialExportsAsync moved
                // LastAutoExportTimeStamp, and the default schedule time is derived from it.
                Task
                    .Run(async () =>
                    {
                        await RunInitialExportsAsync(infos)
                            .ConfigureAwait(false);

                        infos.ScheduleDataAgeTimer(GetDefaultDataAgeScheduleTime(infos), doOverride: true);
                    })
                    .FireAndForgetSafeAsync(ErrorHandler);
            }

            // Fires even when the state was already enabled, so listeners see the updated
            // IsEnabledByUser or software flags.
            OnAutoExportStateChanged?.Invoke(this, new AutoExportStateChangedEventArgs(null, null, infos.ExportState));

            return true;
        }

        /// <summary>
        /// Same null-key precondition as EnableAutoExport. An unknown source gives null, for which
        /// DisableExport logs a warning and returns false.
        /// </summary>
        public bool DisableAutoExport(string sourceId)
        {
            _logger.Info($"[{nameof(DisableAutoExport)}]");

            AutoExportInfo info = null;
            lock (_autoExportInfosLock)
            {
                if (_autoExportInfos.TryGetValue(sourceId, out var actualInfo))
                {
                    info = actualInfo;
                }
            }

            return DisableExport(info);
        }

        /// <summary>
        /// Exports at once, from GetStartTimestamp to the very end of the available range, without
        /// the 60 s hold-back the timer uses. It neither cancels nor re-arms any timer.
        /// </summary>
        public async Task<bool> ForceExportAsync(string sourceId)
        {
            _logger.Info($"[{nameof(ForceExportAsync)}]");

            AutoExportInfo exportInfo = null;
            lock (_autoExportInfosLock)
            {
                if (_autoExportInfos.TryGetValue(sourceId, out var actualInfo))
                {
                    exportInfo = actualInfo;
                }
            }

            if (exportInfo == null)
            {
                _logger.Warn($"[{nameof(ForceExportAsync)}] Could not find export info.");

                return false;
            }

            // The range is read once, so the start, the end and the no-data check all see the same
            // snapshot.
            var availableRange = exportInfo.DataSource.AvailableDataRange;
            var exportStart = GetStartTimestamp(exportInfo, availableRange);
            var exportEnd = availableRange.End;

            // A source with no recorded data returns true without writing a file, so a forced
            // export on an empty cache is not reported as a failure.
            if (availableRange.StartMs <= 0L)
            {
                _logger.Warn($"[{nameof(ForceExportAsync)}] No data available.");

                return true;
            }

            // This happens, for example, when the last export already reached the end of the
            // available range.
            if (exportStart >= exportEnd)
            {
                _logger.Warn($"[{nameof(ForceExportAsync)}] Invalid export range.");

                return false;
            }

            // The file name carries the range start, so successive exports of the same source get
            // distinct names.
            var filePath = GetFilePathForExport(exportInfo, exportStart);
            var success = await ExportWithRetriesAsync(exportInfo, filePath,
                    new TimeStampRange(exportStart, exportEnd))
                .ConfigureAwait(false);

            if (success)
            {
                // The next timer or forced export starts here, because GetStartTimestamp and
                // GetDefaultDataAgeScheduleTime both prefer this timestamp.
                exportInfo.LastAutoExportTimeStamp = exportEnd;
            }

            return success;
        }

        /// <summary>
        /// Registers a source as disabled and attaches its timer callback and error-log
        /// subscription. Dictionary.Add throws on a duplicate SourceId, so a source must be removed
        /// before it is added again.
        /// </summary>
        public void OnSourceAdded(LiveDataSourceInfo liveInfo, ITrendDataSource dataSource)
        {
            if (liveInfo == null || dataSource == null)
            {
                _logger.Error($"[{nameof(OnSourceAdded)}] Argument was null.");

                return;
            }

            var state = new AutoExportState(liveInfo);
            state.MarkAutoExportDisabled();

            lock (_autoExportInfosLock)
            {
                var associatedExportInfo = new AutoExportInfo(state, dataSource);
                // This handler is detached again in OnSourceRemove before the info is disposed.
                associatedExportInfo.OnAutoExportTimerElapsed += OnScheduledAutoExportTimerElapsed;

                _autoExportInfos.Add(liveInfo.SourceId, associatedExportInfo);
            }

            // Runs outside the lock. If the connection cannot be resolved yet, this is only
            // logged, and no error-driven export can start for this source.
            SubscribeToNewErrorLogs(liveInfo.SourceId);

            OnAutoExportStateChanged?.Invoke(this, new AutoExportStateChangedEventArgs(state, null, null));
        }

        /// <summary>
        /// Removes the source under the lock, disposing its info and detaching the timer handler.
        /// It then raises the removed state and detaches the error-log handler. An unknown id
        /// changes nothing and raises no event.
        /// </summary>
        public void OnSourceRemove(string sourceId)
        {
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                _logger.Error($"[{nameof(OnSourceRemove)}] Argument was null.");

                return;
            }

            AutoExportState removedState = null;
            lock (_autoExportInfosLock)
            {
                if (_autoExportInfos.TryGetValue(sourceId, out var exportInfo))
                {
                    removedState = exportInfo.ExportState;
                    _autoExportInfos.Remove(sourceId);
                    exportInfo.OnAutoExportTimerElapsed -= OnScheduledAutoExportTimerElapsed;
                    exportInfo.Dispose();
                }
            }

            if (removedState == null)
            {
                return;
            }

            // Raised outside the lock, so handlers can call back into this manager without
            // deadlocking on _autoExportInfosLock.
            OnAutoExportStateChanged?.Invoke(this, new AutoExportStateChangedEventArgs(null, removedState, null));

            // Unsubscribe from error logs.
            var connectionManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = connectionManager.GetConnection(sourceId);
            if (connection != null)
            {
                connection.OnErrorLogReceived -= OnErrorLogReceived;
            }
        }


        /// <summary>
        /// Starts from the available start. An explicit start replaces it, even when earlier, and
        /// the last export then moves it forward if later. For example, available 08:00, explicit
        /// 07:00 and last export 09:00 give 09:00; without a last export the result is 07:00.
        /// </summary>
        private static DateTime GetStartTimestamp(AutoExportInfo exportInfo, TimeStampRange availableRange)
        {
            var startTimestamp = availableRange.Start;
            var explicitStartTimestamp = exportInfo.ExportStartTimestamp;
            var lastAutoExportTimestamp = exportInfo.LastAutoExportTimeStamp;

            if (explicitStartTimestamp != null)
            {
                startTimestamp = explicitStartTimestamp.Value;
            }

            if (lastAutoExportTimestamp != null && lastAutoExportTimestamp > startTimestamp)
            {
                startTimestamp = lastAutoExportTimestamp.Value;
            }

            return startTimestamp;
        }

        /// <summary>
        /// Clears the explicit start but keeps LastAutoExportTimeStamp, so a later enable resumes
        /// after the data already written instead of exporting it again.
        /// </summary>
        private bool DisableExport(AutoExportInfo info)
        {
            if (info == null)
            {
                _logger.Warn($"[{nameof(DisableAutoExport)}] State not found in lookup table.");

                return false;
            }

            info.ExportState.MarkAutoExportDisabled();
            info.ExportStartTimestamp = null;

            // Both timers are cancelled. A disabled source has no pending data-age or error-end
            // export left armed here.
            info.CancelDataAgeTimer();
            info.CancelErrorExportTimer();

            OnAutoExportStateChanged?.Invoke(this, new AutoExportStateChangedEventArgs(null, null, info.ExportState));

            return true;
        }


        // may receive error logs => enable exports on errors.
        private void SubscribeToNewErrorLogs(string connectionId)
        {
            // The connection id is the source id, because OnSourceAdded passes liveInfo.SourceId
            // and OnErrorLogReceived looks the info up by e.ConnectionId.
            if (string.IsNullOrWhiteSpace(connectionId))
            {
                _logger.Error($"[AutoTrendExportManager.SubscribeToNewErrorLogs] Connection ID was null or empty.");

                return;
            }

            var connectionManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            var connection = connectionManager.GetConnection(connectionId);
            if (connection == null)
            {
                _logger.Error($"[AutoTrendExportManager.SubscribeToNewErrorLogs] Connection could not be resolved.");
                return;
            }

            // Removing before adding keeps at most one copy of the handler, so each error log is
            // processed once even if a source is subscribed twice.
            connection.OnErrorLogReceived -= OnErrorLogReceived;
            connection.OnErrorLogReceived += OnErrorLogReceived;
        }

        /// <summary>
        /// Turns error logs into software exports. Only Error and Critical severities count; every
        /// other entry returns at once.
        /// </summary>
        private void OnErrorLogReceived(object sender, NewErrorLogEventArgs e)
        {
            var entry = e.Entry;
            var severity = entry.Error.Severity;
            if (severity != Severity.Error && severity != Severity.Critical)
            {
                return;
            }

            AutoExportInfo exportInfo;
            lock (_autoExportInfosLock)
            {
                // An error from a connection with no registered source is only logged.
                if (!_autoExportInfos.TryGetValue(e.ConnectionId, out exportInfo))
                {
                    _logger.Error($"[AutoTrendExportManager.OnErrorLogReceived] No export info found.");
                    return;
                }
            }

            var errorKey = entry.Error.Key;
            var timeStamp = entry.TimeStamp;
            // An entry is treated as an end if it carries End or EndConfirmed. The end check runs
            // first, so an entry with both occurrence and end flags counts as an end.
            var isOccurrence = entry.EventFlags.HasFlag(ErrorLogEventFlags.Occurrence);
            var isEnd = entry.EventFlags.HasFlag(ErrorLogEventFlags.End) |
                        entry.EventFlags.HasFlag(ErrorLogEventFlags.EndConfirmed);

            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            // An end only matters while errors are tracked and the export is software-enabled.
            // User exports, and ends of errors never seen beginning, leave the timers untouched.
            if (isEnd)
            {
                if (!exportInfo.HasTrackedErrors || !exportInfo.ExportState.IsEnabledBySoftware)
                {
                    return;
                }

                exportInfo.UntrackError(errorKey);

                // Last error closed, timer may start.
                if (!exportInfo.HasTrackedErrors)
                {
                    // Uses the current time, not the entry timestamp. For example, with
                    // IncludeAfter 15 min and the last error closing at 12:00, the error timer
                    // fires at 12:15, exports and then disables.
                    var endExportOn = DateTime.Now.AddMinutes(settingsModel.AppSettings.TrendSystemSettings
                        .AutoExportOnErrorsIncludeAfter.TotalMinutes);
                    exportInfo.ScheduleErrorAutoExportTimer(endExportOn, doOverride: true);
                }
            }
            else if (isOccurrence)
            {
                // Trend exports enabled by user -> Ignore.
                if (exportInfo.ExportState.IsEnabledByUser)
                {
                    // The error path never tracks errors for a user-enabled export, so it cannot
                    // later disable it.
                    return;
                }

                // Auto export on error logs disabled -> ignore.
                if (!settingsModel.AppSettings.TrendSystemSettings.IsAutoExportOnErrorsEnabled)
                {
                    return;
                }

                // A new occurrence cancels a pending error-end timer. The error window therefore
                // stays open until every tracked error has ended again.
                exportInfo.CancelErrorExportTimer();
                exportInfo.TrackError(errorKey, timeStamp);
                // Only the first occurrence enables the export. Later occurrences while it is
                // enabled keep the original lead-in start.
                if (!exportInfo.ExportState.IsEnabled)
                {
                    // The start is moved back by IncludeBefore minutes. For example, 10 min before
                    // an error at 12:00 gives 11:50.
                    var startExportAt = timeStamp.AddMinutes(-1 * settingsModel.AppSettings.TrendSystemSettings
                        .AutoExportOnErrorsIncludeBefore.TotalMinutes);
                    EnableAutoExport(e.ConnectionId, false, startExportAt);
                }
            }
        }

        /// <summary>
        /// Dispatches on the timer reason. A data-age elapse exports and keeps the export enabled;
        /// any other reason runs the final error export and then disables.
        /// </summary>
        private void OnScheduledAutoExportTimerElapsed(AutoExportInfo associatedExportInfo,
            AutoExportInfo.ScheduleTimerReason reason)
        {
            _logger.Info($"[{nameof(OnScheduledAutoExportTimerElapsed)}] Reason: {reason}; Source: {associatedExportInfo.DataSource}");

            if (reason == AutoExportInfo.ScheduleTimerReason.DataAgeThreshold)
            {
                OnDataAgeThresholdTimerElapsed(associatedExportInfo);
            }
            else
            {
                OnErrorExportTimerElapsed(associatedExportInfo);

                // DisableExport cancels the data-age timer here. The export task started just
                // before reschedules that timer when it finishes only while export is still
                // enabled.
                DisableExport(associatedExportInfo);
            }
        }

        /// <summary>
        /// Periodic export. If the source has no data, nothing is exported and the timer is
        /// re-armed one interval from now, subject to the 1 h floor.
        /// </summary>
        private void OnDataAgeThresholdTimerElapsed(AutoExportInfo associatedExportInfo)
        {
            var availableRange = associatedExportInfo.DataSource.AvailableDataRange;

            if (availableRange.StartMs <= 0L)
            {
                _logger.Warn($"[{nameof(OnScheduledAutoExportTimerElapsed)}] No data available (anymore).");

                var rescheduleTimeStamp = DateTime.Now.Add(_autoExportAfter);
                RescheduleDataAgeTimer(associatedExportInfo, rescheduleTimeStamp, fromFailure: false);

                return;
            }

            // Export will start to include all recorded data.
            var exportStart = GetStartTimestamp(associatedExportInfo, availableRange);

            // Holds export end by 60s to avoid overlapping of data (>= and >) when including the end in the time range.
            var exportEnd = availableRange.End.Subtract(TimeSpan.FromMilliseconds(EXPORT_RANGE_OFFSET_MS));

            // The range can be empty or inverted when the last export already reaches within 60 s
            // of the available end. No file is written and the timer is re-armed.
            if (exportStart >= exportEnd)
            {
                if (exportEnd.Subtract(exportStart).TotalMilliseconds < EXPORT_RANGE_OFFSET_MS)
                {
                    _logger.Warn(
                        $"[{nameof(OnScheduledAutoExportTimerElapsed)}] Skipping the export. Export range too small ({exportEnd.Subtract(exportStart)}).");
                }
                else
                {
                    _logger.Error(
                        $"[{nameof(OnScheduledAutoExportTimerElapsed)}] Aborting the export. Export range invalid ({exportStart} - {exportEnd}).");
                }

                // The base is the available start + 5 min, which is usually in the past.
                // RescheduleDataAgeTimer then moves it to at least now + 5 min.
                var rescheduleTimeStamp =
                    associatedExportInfo.DataSource.AvailableDataRange.Start.AddMilliseconds(
                        RESCHEDULE_ON_FAILURE_OFFSET_MS);

                RescheduleDataAgeTimer(associatedExportInfo, rescheduleTimeStamp, fromFailure: true);
                return;
            }

            // Runs in the background so the timer callback returns at once. The finally block
            // re-arms the timer even when the export throws.
            Task.Run(async () =>
                {
                    
                bool success = false;
                try
                {
                    var filePath = GetFilePathForExport(associatedExportInfo, exportStart);
                    success = await ExportWithRetriesAsync(associatedExportInfo, filePath,
                            new TimeStampRange(exportStart, exportEnd))
                        .ConfigureAwait(false);

                    if (success)
                    {
                        associatedExportInfo.LastAutoExportTimeStamp = exportEnd;
                    }
                }
                finally
                {
                    // On success the next run is one interval after the export end, otherwise 5
                    // min from now. For example, with end 14:59, interval 1 h and now 15:00:30,
                    // the 15:59 target is raised to 16:00:30.
                    var rescheduleTimeStamp =
                        success ? exportEnd.Add(_autoExportAfter) : DateTime.Now.AddMilliseconds(RESCHEDULE_ON_FAILURE_OFFSET_MS);

                    RescheduleDataAgeTimer(associatedExportInfo, rescheduleTimeStamp, fromFailure: !success);
                }
            })
            .FireAndForgetSafeAsync(ErrorHandler);
        }

        /// <summary>
        /// Final export of an error-driven session. The start prefers the explicit start over the
        /// last export, while GetStartTimestamp takes the later of the two. The end is the current
        /// time, with no hold-back.
        /// </summary>
        private void OnErrorExportTimerElapsed(AutoExportInfo associatedExportInfo)
        {
            var availableRange = associatedExportInfo.DataSource.AvailableDataRange;

            if (availableRange.StartMs <= 0L)
            {
                _logger.Warn($"[{nameof(OnErrorExportTimerElapsed)}] No data available (anymore).");

                return;
            }

            var exportStart = associatedExportInfo.ExportStartTimestamp ??
                              associatedExportInfo.LastAutoExportTimeStamp ??
                              associatedExportInfo.DataSource.AvailableDataRange.Start;
            // Include error at end of range.
            var exportEnd = DateTime.Now;

            // This happens, for example, when the explicit start lies in the future.
            if (exportStart >= exportEnd)
            {
                _logger.Error("Invalid export range (trend error export)");

                return;
            }

            Task.Run(async () =>
            {
                bool success = false;
                try
                {
                    var filePath = GetFilePathForExport(associatedExportInfo, exportStart);
                    success = await ExportWithRetriesAsync(associatedExportInfo, filePath,
                            new TimeStampRange(exportStart, exportEnd))
                        .ConfigureAwait(false);

                    if (success)
                    {
                        associatedExportInfo.LastAutoExportTimeStamp = exportEnd;
                    }
                }
                finally
                {
                    // Re-arms only while the export is still enabled. Since the caller disables
                    // right after starting this task, the check usually fails once the task ends.
                    if (associatedExportInfo.ExportState.IsEnabled)
                    {
                        var rescheduleTimeStamp =
                            success ? exportEnd.Add(_autoExportAfter) : DateTime.Now.AddMilliseconds(RESCHEDULE_ON_FAILURE_OFFSET_MS);

                        RescheduleDataAgeTimer(associatedExportInfo, rescheduleTimeStamp, fromFailure: !success);
                    }
                }
            })
            .FireAndForgetSafeAsync(ErrorHandler);
        }

        /// <summary>
        /// Never schedules sooner than the minimum offset from now: 5 minutes after a failure, 1
        /// hour otherwise. The timer itself is always armed with doOverride: true; the flag here
        /// only picks the offset.
        /// </summary>
        private void RescheduleDataAgeTimer(AutoExportInfo associatedExportInfo, DateTime rescheduleTimeStamp,
            bool fromFailure)
        {
            // The failure flag only chooses the minimum lead time: 5 min after a failure, 1 h
            // otherwise.
            var rescheduleOffset = fromFailure
                ? TimeSpan.FromMilliseconds(RESCHEDULE_ON_FAILURE_OFFSET_MS)
                : TimeSpan.FromSeconds(MIN_EXPORT_AFTER_SECONDS_VALUE);

            if (rescheduleTimeStamp < DateTime.Now.Add(rescheduleOffset))
            {
                _logger.Warn(
                    $"[{nameof(OnScheduledAutoExportTimerElapsed)}] Passed invalid schedule time (may just be too short). Original scheduling time: {rescheduleTimeStamp}");

                rescheduleTimeStamp = DateTime.Now.Add(rescheduleOffset);
            }

            _logger.Info("[OnScheduledAutoExportTimerElapsed] Rescheduling the trend data age timer. Next execution on: " +
                         rescheduleTimeStamp.ToString("G", CultureInfo.InvariantCulture));

            // A false result is only logged; nothing here retries. The source keeps no data-age
            // timer until an enable or a settings change schedules one again.
            var success = associatedExportInfo.ScheduleDataAgeTimer(rescheduleTimeStamp, doOverride: true);
            if (!success)
            {
                _logger.Fatal(
                    "[OnScheduledAutoExportTimerElapsed] Failed to reschedule the timer!!");
            }
        }

        /// <summary>
        /// Directory fallback order: the auto-export directory, then the default trend export
        /// directory, then a fixed folder under the user's application data.
        /// </summary>
        private string GetFilePathForExport(AutoExportInfo associatedExportInfo, DateTime timestampToUse)
        {
            var settings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.TrendSystemSettings;

            var exportDir = settings.AutoTrendExportDirectory;
            if (string.IsNullOrWhiteSpace(exportDir))
            {
                _logger.Warn(
                    "Auto export directory was null. Fallback to default trend export path.");

                exportDir = settings.DefaultTrendExportDirectory;
            }

            // As a last resort
            if (string.IsNullOrWhiteSpace(exportDir))
            {
                _logger.Error("Auto export directory was null. Fallback to documents path.");
                // Environment.SpecialFolder.ApplicationData is the per-user roaming application
                // data folder.
                exportDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Belsavia", "AutoExport");
            }

            var sourceInfo = associatedExportInfo.ExportState.SourceInfo;
            var exportSuffix = ViewLocalizationManager.Instance.TXT_EXPORT_SUFFIX_TREND;
            // The file name is built from the source info, the timestamp, the localized trend
            // suffix and the .csv extension. ExportAsync later moves to the next free name if the
            // file exists.
            return ExportFileNamingUtil.GetSuggestedFilePath(sourceInfo, exportDir, EXPORT_FILE_EXTENSION,
                timestampToUse, exportSuffix);
        }

        /// <summary>
        /// Runs up to three export attempts, 5 s apart, and returns whether one succeeded. Throws
        /// only for a null info; export exceptions are logged and counted as failed attempts.
        /// </summary>
        private async Task<bool> ExportWithRetriesAsync(AutoExportInfo exportInfo, string filePath,
            TimeStampRange exportRange)
        {
            if (exportInfo == null)
            {
                throw new ArgumentNullException(nameof(exportInfo), "Did not provide an export info!");
            }

            // Refuses to start while another export of the same source runs. A concurrent timer,
            // forced or size-limit export then returns false without writing anything.
            if (exportInfo.ExportState.IsCurrentlyExporting)
            {
                _logger.Warn($"[{nameof(ExportWithRetriesAsync)}] An auto export is already running.");

                return false;
            }

            try
            {
                // The flag is set before the attempts and cleared in the finally block, so it
                // covers the whole retry sequence.
                exportInfo.ExportState.MarkCurrentlyExporting(true);
                _logger.Info($"[{nameof(ExportWithRetriesAsync)}] -> " + filePath);

                return await Task.Run(async () =>
                    {
                        var retry = 0;
                        do
                        {
                            // The first attempt starts immediately. Only retries wait for the
                            // back-off.
                            if (retry != 0)
                            {
                                await Task.Delay(EXPORT_RETRY_BACKOFF_MS).ConfigureAwait(false);
                                _logger.Warn($"[{nameof(ExportWithRetriesAsync)}] Retry {retry}.");

                                // Check if file was written.
                                if (File.Exists(filePath))
                                {
                                    // If a failed attempt left a file behind, the next attempt
                                    // writes to the next free name instead of the partial file.
                                    filePath = FileUtils.NextAvailableFilename(filePath);
                                }
                            }

                            try
                            {
                                // With three attempts, only retry index 2 shows the error dialog.
                                // Earlier failures end silently and are retried.
                                var notifyErrors = retry == EXPORT_RETRIES - 1;
                                await ExportAsync(exportInfo, filePath, exportRange, notifyErrors).ConfigureAwait(false);

                                // The first successful attempt leaves the loop and the lambda.
                                return true;
                            }
                            catch (Exception e)
                            {
                                _logger.Error($"[{nameof(ExportWithRetriesAsync)}] -> {filePath}; Auto-Export failed.",
                                    e);

                                // For example, failures at attempts 0, 1 and 2 raise retry to 3,
                                // ending the loop with false after two 5 s pauses.
                                retry++;
                            }
                        } while (retry < EXPORT_RETRIES);

                        return false;
                    })
                    .ConfigureAwait(false);
            }
            finally
            {
                // Cleared on success, on failure and on exception, so a later export of this
                // source is not blocked.
                exportInfo.ExportState.MarkCurrentlyExporting(false);
            }
        }

        /// <summary>
        /// Writes one CSV export of the given range, with background progress and notifications.
        /// Exceptions are rethrown so ExportWithRetriesAsync counts the attempt as failed.
        /// </summary>
        private static async Task ExportAsync(AutoExportInfo exportInfo, string filePath, TimeStampRange exportRange,
            bool notifyErrors = true)
        {
            // Take available data source name into export directory.
            string dataSourceName = null;
            // The source name only decorates the notifications, so any failure of the lookup is
            // ignored and the name stays null.
            try
            {
                var dsManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
                var name = dsManager.GetSourceName(exportInfo.ExportState.SourceInfo)?.Name;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    dataSourceName = name;
                }
            }
            catch { }

            BackgroundTaskProgressHandle backgroundTaskHandle = null;
            TrendCsvExporter trendCsvExporter = null;

            // Forwards exporter progress to the handle but drops updates once the handle is null
            // or disposed by the finally block.
            void OnProgressChanged(object sender, ProgressChangedEventArgs args)
            {
                if (backgroundTaskHandle == null || backgroundTaskHandle.IsDisposed)
                {
                    return;
                }

                backgroundTaskHandle?.OnProgressUpdateReceived(sender, args);
            }

            try
            {
                // The handle is registered with the progress reporter before any work, so the
                // running state shows even if a later step throws.
                backgroundTaskHandle = new BackgroundTaskProgressHandle();
                SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>().ObserveHandle(backgroundTaskHandle);

                var startNotificationMessage = ViewLocalizationManager.Instance.NOTIFY_AUTO_EXPORT_STARTED;
                if (dataSourceName != null)
                {
                    startNotificationMessage += $" ({dataSourceName})";
                }

                backgroundTaskHandle.SetIsRunning(
                    new Progress.Notification(null, startNotificationMessage, Progress.Notification.Type.Snackbar));

                var expDir = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(expDir))
                {
                    // Falls back to a plain CreateDirectory when the permission-aware creation
                    // fails. An exception from that propagates and fails the attempt.
                    if (!DirectoryUtil.TryCreateDirectoryWithPermissions(expDir, out _))
                    {
                        Directory.CreateDirectory(expDir);
                    }
                }

                trendCsvExporter = new TrendCsvExporter();
                trendCsvExporter.OnProgressChanged += OnProgressChanged;

                var sourceId = exportInfo.DataSource.ConstantSourceId;
                // Keyed by the constant source id. NextAvailableFilename keeps an existing file
                // from being overwritten.
                var filePaths = new Dictionary<string, string>
                {
                    { sourceId, FileUtils.NextAvailableFilename(filePath) }
                };

                // Create file header info asynchronously (async file io).
                var header = await GetFileHeaderAsync(exportInfo);

                var globalSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
                // ExportInterval comes from AutoExportInterval, which differs from
                // _autoExportAfter; the latter only spaces the scheduled exports. Numbers are
                // formatted with the UI culture.
                var exportSettings = new ExportSettings
                {
                    FilePaths = filePaths,
                    ExportInterval = globalSettings.TrendSystemSettings.AutoExportInterval,
                    Mode = ExportSettings.ExportMode.AllAvailableData,
                    ExportRange = exportRange,
                    CultureInfo = globalSettings.CultureSettings.UiCulture,
                    FileHeaderInfo = header
                };

                var trendDao = exportInfo.DataSource.GetDataAccessObject();
                // May be null when no tab exists or the lookup fails, and is passed to the
                // exporter as is.
                var trendConfiguration = GetTrendlineConfigurations(exportInfo);
                // Only components filtered as recording trend lines are exported.
                var components = SimpleIoc
                    .Default
                    .GetInstance<ITrendModel>()
                    .GetComponents(sourceId, TrendLineFilter.Recording);

                var valueDataService = exportInfo.DataSource.GetValueDataService();
                var dataProvider =
                    new TrendExportDataProvider(sourceId, trendDao, components, valueDataService);

                // A single data provider is passed, wrapped in a one-element list.
                await trendCsvExporter.ExportAsync(
                        exportSettings,
                        dataProvider.Yield().ToList(),
                        trendConfiguration,
                        true)
                    .ConfigureAwait(false);

                var notifyComplete = ViewLocalizationManager.Instance.NOTIFY_AUTO_EXPORT_FINISHED;
                if (dataSourceName != null)
                {
                    notifyComplete += $" ({dataSourceName})";
                }

                backgroundTaskHandle.SetIsFinished(
                    new Progress.Notification(null, notifyComplete, Progress.Notification.Type.Snackbar));
            }
            catch (Exception e)
            {
                // The dialog notification is built only on the last attempt. Earlier attempts mark
                // the handle failed with a null notification before rethrowing.
                Progress.Notification notification = null;
                if (notifyErrors)
                {
                    notification = new Progress.Notification(
                        ViewLocalizationManager.Instance.NOTIFY_AUTO_EXPORT_FAILED_TITLE,
                        ViewLocalizationManager.Instance.NOTIFY_AUTO_EXPORT_FAILED_MSG,
                        Progress.Notification.Type.Dialog, DialogSeverity.Exception, e);
                }

                backgroundTaskHandle?.SetIsFailed(notification);

                throw;
            }
            finally
            {
                // Unsubscribes the progress handler before disposing the exporter and the handle,
                // whether the export succeeded or not.
                if (trendCsvExporter != null)
                {
                    trendCsvExporter.OnProgressChanged -= OnProgressChanged;
                    trendCsvExporter.Dispose();
                }

                backgroundTaskHandle?.Dispose();
            }
        }

        /// <summary>
        /// Any failure reading the protocol metadata yields an empty trend-recording header, so a
        /// missing session file never fails the export.
        /// </summary>
        private static async Task<FileHeader> GetFileHeaderAsync(AutoExportInfo exportInfo)
        {
            FileHeader fileHeader;
            try
            {
                fileHeader = await
                    ProtocolMetaDataHelper.GetFileHeaderAsync(
                        exportInfo.DataSource.DataSourceInfo.SourceId,
                        FileType.TrendRecording);
            }
            catch (Exception)
            {
                // When there is no session file.
                fileHeader = FileHeader.CreateEmpty(ImportedDataSourceInfo.Category.TrendRecording);
            }

            return fileHeader;
        }

        /// <summary>
        /// Builds the line configuration from the first tab only, using the lines of the primary
        /// source. Returns null when there is no tab or anything throws.
        /// </summary>
        private static TrendTabConfiguration GetTrendlineConfigurations(AutoExportInfo exportInfo)
        {
            try
            {
                var model = SimpleIoc.Default.GetInstance<ITrendModel>()
                    .GetConfigurationModel(exportInfo.DataSource.ConstantSourceId);

                var firstTab = model.GetTabInfos().ToList().FirstOrDefault();
                if (firstTab == null)
                {
                    return null;
                }

                var lineConfigurations = model
                    .GetLineConfigurations(firstTab.TabId, model.PrimarySourceId.Yield());

                var trendTabConfiguration = new TrendTabConfiguration(firstTab)
                {
                    LineConfigurations = lineConfigurations.ToList()
                };

                return trendTabConfiguration;
            }
            catch (Exception e)
            {
                Logging.Logger.Default()
                    .Warn("Failed to fetch trend configuration (for XML config) for auto export.", e);

                return null;
            }
        }

        /// <summary>
        /// Recomputes the interval with the same 1 h floor and pushes the cache size limit to every
        /// source's DAO. User-enabled sources get new timers only when the interval changed.
        /// </summary>
        private void OnTrendSystemSettingsChanged()
        {
            var settings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            var trendSystemSettings = settings.TrendSystemSettings;
            var previousAutoExportAfter = _autoExportAfter;

            _autoExportAfter = trendSystemSettings.TrendCacheMaxAge.TotalSeconds >= MIN_EXPORT_AFTER_SECONDS_VALUE
                ? trendSystemSettings.TrendCacheMaxAge
                : TimeSpan.FromSeconds(MIN_EXPORT_AFTER_SECONDS_VALUE);

            // Changes of 1 s or less are ignored, so re-saving equal settings does not re-arm
            // timers.
            var autoExportAfterChanged =
                Math.Abs(_autoExportAfter.TotalSeconds - previousAutoExportAfter.TotalSeconds) > 1.0d;

            // Snapshot taken under the lock. DAO updates and scheduling then run without holding
            // it.
            IReadOnlyList<AutoExportInfo> exportInfos;
            lock (_autoExportInfosLock)
            {
                exportInfos = _autoExportInfos.Values.ToList();
            }

            var maxSizeMb = trendSystemSettings.TrendCacheMaxSizeMb;

            foreach (var exportInfo in exportInfos)
            {
                // Update size limit.
                if (exportInfo.DataSource.GetDataAccessObject() is ITrendDao trendDao)
                {
                    // Applied to every registered source, enabled or not, as long as its DAO
                    // implements ITrendDao.
                    trendDao.UpdateSizeLimit(maxSizeMb);
                }

                // Only update timers if changed.
                if (!autoExportAfterChanged || !exportInfo.ExportState.IsEnabledByUser)
                {
                    // Software-enabled exports keep their current timers. Only user-enabled ones
                    // follow a changed interval.
                    continue;
                }

                var scheduleTimeStamp = GetDefaultDataAgeScheduleTime(exportInfo);
                if (!exportInfo.ScheduleDataAgeTimer(scheduleTimeStamp, doOverride: true))
                {
                    _logger.Fatal("Failed to reschedule data age timer!");
                }

                // A shorter interval can turn already-recorded data into a backlog of full
                // intervals, which is exported at once in the background.
                if (IsInitialExportRequired(exportInfo))
                {
                    Task
                        .Run(async () =>
                        {
                            await RunInitialExportsAsync(exportInfo).ConfigureAwait(false);
                            if (!exportInfo.ScheduleDataAgeTimer(GetDefaultDataAgeScheduleTime(exportInfo),
                                    doOverride: true))
                            {
                                _logger.Fatal(
                                    "Failed to reschedule data age timer after initial export!");
                            }
                        })
                        .FireAndForgetSafeAsync(ErrorHandler);
                }
            }
        }

        /// <summary>
        /// Next data-age time is one interval after the last export, else after the explicit start,
        /// else after the available start. Without data it is one interval after the explicit start
        /// or after now.
        /// </summary>
        private DateTime GetDefaultDataAgeScheduleTime(AutoExportInfo infos)
        {
            var availableDataRange = infos.DataSource.AvailableDataRange;
            var hasData = availableDataRange.StartMs > 0L;

            var exportStartTimestamp = infos.ExportStartTimestamp;
            var lastAutoExportTimestamp = infos.LastAutoExportTimeStamp;

            DateTime scheduleTimeStamp;
            if (hasData)
            {
                if (lastAutoExportTimestamp != null)
                {
                    scheduleTimeStamp = lastAutoExportTimestamp.Value.Add(_autoExportAfter);
                }
                else if (exportStartTimestamp != null)
                {
                    scheduleTimeStamp = exportStartTimestamp.Value.Add(_autoExportAfter);
                }
                else
                {
                    scheduleTimeStamp = availableDataRange.Start.Add(_autoExportAfter);
                }
            }
            else
            {
                scheduleTimeStamp = exportStartTimestamp != null
                    ? exportStartTimestamp.Value.Add(_autoExportAfter)
                    : DateTime.Now.Add(_autoExportAfter);
            }

            // Floors the result at one minute from now. For example, last export 10:00 with a 2 h
            // interval gives 12:00, but at 12:30 the timer is set to 12:31.
            if (scheduleTimeStamp <= DateTime.Now.AddMinutes(1.0d))
            {
                scheduleTimeStamp = DateTime.Now.AddMinutes(1.0d);
            }

            return scheduleTimeStamp;
        }

        /// <summary>
        /// True when more than one full interval of recorded data waits since the available start
        /// or the later last export. The warning is only logged; the check still runs for software
        /// exports.
        /// </summary>
        private bool IsInitialExportRequired(AutoExportInfo infos)
        {
            if (!infos.ExportState.IsEnabledByUser)
            {
                _logger.Warn(
                    $"[{nameof(IsInitialExportRequired)}] This method should only be used for user enabled auto-exports.");
            }

            var availableDataRange = infos.DataSource.AvailableDataRange;
            if (availableDataRange.StartMs <= 0L)
            {
                return false;
            }

            // If start timestamp explicitly set by user was not yet reached, skip.
            if (infos.ExportStartTimestamp.HasValue)
            {
                // An explicit start younger than one interval skips the initial export. For
                // example, a start at 10:00 with a 1 h interval and now 10:40 returns false.
                if (infos.ExportStartTimestamp.Value.Add(_autoExportAfter) > DateTime.Now)
                {
                    return false;
                }
            }

            var exportStart = infos.DataSource.AvailableDataRange.Start;
            if (infos.LastAutoExportTimeStamp.HasValue)
            {
                if (infos.LastAutoExportTimeStamp.Value > exportStart)
                {
                    exportStart = infos.LastAutoExportTimeStamp.Value;
                }
            }

            // For example, data from 08:00 with no last export, a 1 h interval and now 10:30 gives
            // 2.5 h > 1 h, so the result is true.
            return DateTime.Now.Subtract(exportStart) > _autoExportAfter;
        }

        /// <summary>
        /// Exports the backlog in consecutive windows one interval long, starting at the last
        /// export or the available start. It returns false when there is no data or any window
        /// failed.
        /// </summary>
        private async Task<bool> RunInitialExportsAsync(AutoExportInfo infos)
        {
            _logger.Info($"[{nameof(RunInitialExportsAsync)}]");

            var interval = _autoExportAfter;

            var exportFrom = infos.LastAutoExportTimeStamp;

            var availableRange = infos.DataSource.AvailableDataRange;
            if (exportFrom == null)
            {
                if (availableRange.TotalTimeSpan == TimeSpan.Zero || availableRange.StartMs <= 0L)
                {
                    _logger.Info($"[{nameof(RunInitialExportsAsync)}] No data available.");

                    return false;
                }

                exportFrom = infos.DataSource.AvailableDataRange.Start;
            }

            var doContinue = true;
            var success = true;
            var currentExportBegin = exportFrom.Value;
            do
            {
                // For example, start 08:00, a 1 h interval and an available end of 10:30 export
                // 08:00–09:00 and 09:00–10:00. The 10:00–11:00 window ends the loop; the data-age
                // timer covers the rest.
                var nextExportRange = new TimeStampRange(currentExportBegin, currentExportBegin.Add(interval));
                if (nextExportRange.End > availableRange.End)
                {
                    if (nextExportRange.End >= availableRange.End)
                    {
                        doContinue = false;
                    }
                    else
                    {
                        nextExportRange.End = availableRange.End;
                    }
                }

                // A failed window does not move LastAutoExportTimeStamp but still advances the
                // window, so later windows are still attempted.
                if (doContinue)
                {
                    var filePath = GetFilePathForExport(infos, nextExportRange.Start);
                    var success1 = await ExportWithRetriesAsync(infos, filePath, nextExportRange)
                        .ConfigureAwait(false);

                    if (success1)
                    {
                        infos.LastAutoExportTimeStamp = nextExportRange.End;
                    }
                    else
                    {
                        success = false;
                    }

                    currentExportBegin = nextExportRange.End;
                }
            } while (doContinue);

            return success;
        }

        #region IDisposable Members

        /// <summary>
        /// Only detaches the settings handler. Per-source infos and their timers are disposed in
        /// OnSourceRemove.
        /// </summary>
        public void Dispose()
        {
            var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();

            settingsModel.AppSettings.OnTrendSystemsSettingsChanged -= OnTrendSystemSettingsChanged;
        }

        #endregion
        #region ITrendSizeLimitReachedCallback implementations

        /// <summary>
        /// Called by a trend DAO when its cache is full. It either frees data right away or first
        /// exports a window and then frees it. freeSpaceAction receives the cutoff timestamp.
        /// </summary>
        public void OnTrendDaoSizeLimitReached(string sourceId, TimeStampRange availableRange,
            IReadOnlyTrendDao instance, Action<DateTime> freeSpaceAction)
        {
            _logger.Debug($"[{nameof(OnTrendDaoSizeLimitReached)}]");

            AutoExportInfo exportInfo = null;
            lock (_autoExportInfosLock)
            {
                // A missing info is logged but not returned on. CheckCanSafelyDelete treats a null
                // info like a disabled export.
                if (!_autoExportInfos.TryGetValue(sourceId, out exportInfo))
                {
                    _logger.Fatal($"[{nameof(OnTrendDaoSizeLimitReached)}] Export info not found.");
                }
            }

            // In case no export is runnning or available.
            if (CheckCanSafelyDelete(exportInfo, availableRange, out var deleteMaxTimestamp))
            {
                // Frees data with no export needed: the export is disabled, or the cutoff lies
                // before data already exported or before the explicit start.
                freeSpaceAction.Invoke(deleteMaxTimestamp);

                return;
            }

            // Picks a window of at most 24 h starting at the last export, the explicit start or
            // the available start.
            var exportRange = GetExportRangeOnSizeLimitReached(availableRange, exportInfo);
            var filePath = GetFilePathForExport(exportInfo, exportRange.Start);
            // Blocks the callback until the attempts finish, up to 10 s of back-off plus the
            // export time. It returns false at once if another export of this source is running.
            var success = ExportWithRetriesAsync(exportInfo, filePath, exportRange).GetAwaiter().GetResult();
            // On success, free space. If failed, assume no-one listens to this callback anymore, wait for new window.
            if (success)
            {
                if (exportInfo != null)
                {
                    exportInfo.LastAutoExportTimeStamp = exportRange.End;
                }

                // The cutoff is the earliest of start + 24 h, start + 25 % of the range, and the
                // export end. For example, with a 40 h range and a 24 h export, start + 10 h wins.
                var deleteMaxTimestamp2 =
                    availableRange.Start.AddMinutes(MAX_DELETE_MINUTES_ON_MAX_SIZE_REACHED);

                var offsetMaxEndTimestamp =
                    availableRange.Start.AddMilliseconds(availableRange.TotalTimeSpan.TotalMilliseconds *
                                                         MAX_DELETE_AVAILABLE_RANGE_PERCENTAGE);
                if (offsetMaxEndTimestamp < deleteMaxTimestamp2)
                {
                    deleteMaxTimestamp2 = offsetMaxEndTimestamp;
                }

                if (exportRange.End < deleteMaxTimestamp2)
                {
                    deleteMaxTimestamp2 = exportRange.End;
                }

                freeSpaceAction.Invoke(deleteMaxTimestamp2);
            }
        }

        /// <summary>
        /// Decides whether space can be freed without exporting first, and up to which timestamp. A
        /// false result leaves deleteMaxTimestamp at the Unix epoch, or at the default value for
        /// the null range.
        /// </summary>
        private static bool CheckCanSafelyDelete(AutoExportInfo autoExportInfo, TimeStampRange availableRange,
            out DateTime deleteMaxTimestamp)
        {
            // Nothing can be freed from the null range.
            if (availableRange == TimeStampRange.NULL_RANGE)
            {
                deleteMaxTimestamp = default;
                return false;
            }

            deleteMaxTimestamp = DateTime.UnixEpoch;

            // Cap at 25 % into the range. For example, for an 8 h range it is start + 2 h, which
            // is below the 4 h default.
            var maxAllowedDeleteTimestamp =
                availableRange.Start.AddMilliseconds(availableRange.TotalTimeSpan.TotalMilliseconds *
                                                     MAX_DELETE_AVAILABLE_RANGE_PERCENTAGE);

            DateTime VerifyMaxDeleteTimestampWithMaxAvailableRangeThreshold(DateTime timestamp)
            {
                return maxAllowedDeleteTimestamp < timestamp
                    ? maxAllowedDeleteTimestamp
                    : timestamp;
            }

            // Currently no export running.
            if (autoExportInfo == null || !autoExportInfo.ExportState.IsEnabled)
            {
                // With no info or a disabled export, nothing has to be exported, so the first 4 h
                // are freed, capped at 25 %.
                deleteMaxTimestamp =
                    availableRange.Start
                        .AddMinutes(DEFAULT_DELETE_MINUTES_ON_MAX_SIZE_REACHED);
                deleteMaxTimestamp = VerifyMaxDeleteTimestampWithMaxAvailableRangeThreshold(deleteMaxTimestamp);

                return true;
            }

            // Last export is set
            var lastAutoExportTimestamp = autoExportInfo.LastAutoExportTimeStamp;
            // The first 4 h were already exported when the last export lies beyond them, so
            // freeing them loses no unexported data.
            if (lastAutoExportTimestamp.HasValue &&
                lastAutoExportTimestamp.Value > availableRange.Start
                    .AddMinutes(DEFAULT_DELETE_MINUTES_ON_MAX_SIZE_REACHED))
            {
                deleteMaxTimestamp =
                    availableRange.Start.AddMinutes(DEFAULT_DELETE_MINUTES_ON_MAX_SIZE_REACHED);
                deleteMaxTimestamp = VerifyMaxDeleteTimestampWithMaxAvailableRangeThreshold(deleteMaxTimestamp);

                return true;
            }

            // Export start only explicitly set.
            var exportStartTimestamp = autoExportInfo.ExportStartTimestamp;
            // Data before an explicit start is never exported. When that start lies beyond the
            // first 4 h, those hours can be freed, capped at 25 %.
            if (exportStartTimestamp.HasValue &&
                exportStartTimestamp.Value > availableRange.Start.AddMinutes(
                    DEFAULT_DELETE_MINUTES_ON_MAX_SIZE_REACHED))
            {
                deleteMaxTimestamp =
                    availableRange.Start.AddMinutes(DEFAULT_DELETE_MINUTES_ON_MAX_SIZE_REACHED);
                deleteMaxTimestamp = VerifyMaxDeleteTimestampWithMaxAvailableRangeThreshold(deleteMaxTimestamp);

                return true;
            }

            // The later of the last export and the explicit start. Both are at most start + 4 h
            // here, since larger values took the earlier branches.
            DateTime? roundedExportStart = default;

            if (lastAutoExportTimestamp.HasValue)
            {
                roundedExportStart = lastAutoExportTimestamp;
            }

            // A lifted comparison with a null operand is false, so a null explicit start keeps the
            // last export, and a missing last export takes the explicit start.
            if (roundedExportStart == null || exportStartTimestamp > roundedExportStart)
            {
                roundedExportStart = exportStartTimestamp;
            }

            // If export start explicitly set after last auto export (or previously not set).
            if (roundedExportStart != null)
            {
                var minimalDeleteTimestamp = roundedExportStart.Value;
                // Needs at least 60 min before that timestamp, and this branch has no 25 % cap.
                // For example, available 08:00 and last export 09:30 free up to 09:30, while a
                // last export at 08:40 returns false.
                if (minimalDeleteTimestamp.Subtract(availableRange.Start).TotalMinutes >=
                    MIN_DELETE_MINUTES_ON_MAX_SIZE_REACHED)
                {
                    deleteMaxTimestamp = roundedExportStart.Value;

                    return true;
                }
            }

            // False makes the caller export a window before anything is freed.
            return false;
        }

        /// <summary>
        /// The 24 h window starts at the last export, else the explicit start, else the available
        /// start. A window reaching into the last 60 s of the available range is clamped at its
        /// end.
        /// </summary>
        private static TimeStampRange GetExportRangeOnSizeLimitReached(TimeStampRange availableRange,
            AutoExportInfo exportInfo)
        {
            var lastAutoExportTimestamp = exportInfo.LastAutoExportTimeStamp;
            if (lastAutoExportTimestamp.HasValue)
            {
                var exportRange = new TimeStampRange(lastAutoExportTimestamp.Value,
                    lastAutoExportTimestamp.Value.AddMinutes(MAX_DELETE_MINUTES_ON_MAX_SIZE_REACHED));
                
                // For a last-export start, the end is set to the full available end, not the end
                // minus 60 s.
                if (exportRange.End >
                    availableRange.End.Subtract(TimeSpan.FromMilliseconds(EXPORT_RANGE_OFFSET_MS)))
                {
                    exportRange.End = availableRange.End;
                }

                return exportRange;
            }

            if (exportInfo.ExportStartTimestamp.HasValue)
            {
                var exportStartTimeStamp = exportInfo.ExportStartTimestamp.Value;
                 var exportRange = new TimeStampRange(exportStartTimeStamp,
                     exportStartTimeStamp.AddMinutes(MAX_DELETE_MINUTES_ON_MAX_SIZE_REACHED));

                if (exportRange.End >
                    availableRange.End.Subtract(TimeSpan.FromMilliseconds(EXPORT_RANGE_OFFSET_MS)))
                {
                    exportRange.End = availableRange.End;
                }

                return exportRange;
            }

            // Without timestamps, the window starts at the available start. For example, with data
            // 08:00–20:00 the 24 h end is clamped to 19:59.
            var availableExportRange = new TimeStampRange(availableRange.Start,
                availableRange.Start.AddMinutes(MAX_DELETE_MINUTES_ON_MAX_SIZE_REACHED));

            if (availableExportRange.End >
                availableRange.End.Subtract(TimeSpan.FromMilliseconds(EXPORT_RANGE_OFFSET_MS)))
            {
                availableExportRange.End =
                    availableRange.End.Subtract(TimeSpan.FromMilliseconds(EXPORT_RANGE_OFFSET_MS));
            }

            return availableExportRange;
        }

        #endregion

    }
}
