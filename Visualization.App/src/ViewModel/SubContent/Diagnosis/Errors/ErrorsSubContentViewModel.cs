/*
 * Shows the error log of one data source, either a live boiler connection or an imported file, and
 * lets the user filter it by severity, acknowledge entries and export it. The full log is held
 * newest first in _logEntries. Every change to the severity set in _filters rebuilds
 * VisibleErrorLogEntries from a snapshot of that list, and entries pushed by the error log model
 * are inserted in order into both lists. The first resume fetches the log and subscribes to new
 * entries; later resumes refetch only for Unity controllers, and OnDestroyAsync unsubscribes and
 * cancels the first fetch. Each of the three collections has its own lock, because fetching,
 * refiltering and event handling run on background tasks while the view binds to the visible
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Common;
using Communication.Common.Api;
using Communication.Common.Api.Requests.Errors;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Microsoft.Win32;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Exceptions;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Util;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.Diagnosis.Errors;
using Visualization.App.Model.Settings;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog;
using Visualization.App.ViewModel.Dialog.Fdb;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.ViewState.Data;
using Visualization.App.ViewModel.ViewState.Lifecycle;
using Visualization.App.ViewModel.ViewState.Lifecycle.Extended;
using Severity = Communication.Common.Api.Requests.Errors.Severity;
using DialogSeverity = Visualization.App.ViewModel.Dialog.Generic.Severity;

namespace Visualization.App.ViewModel.SubContent.Diagnosis.Errors;

internal class ErrorsSubContentViewModel : TabSubContentViewModel, IExtendedLifecycleViewModel, IDisposable
{
    /// <summary>
    /// Bundle key for the enabled severities, prefixed with the class name to keep it distinct from
    /// other keys in the same bundle.
    /// </summary>
    private const string BUNDLE_KEY_LOGS_FILTER = nameof(ErrorsSubContentViewModel) + "_LOGS_FILTER";

    /// <summary>
    /// True until the first OnResumeAsync has run; that call sets it to false, so later resumes
    /// skip the subscription and the cancellable fetch.
    /// </summary>
    private bool _isInitialized = true;
    private bool _isDisposed;

    /// <summary>
    /// Only the fetch started on the first resume uses this token; Dispose cancels and releases it.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;

    /// <summary>
    /// Enabled severities, guarded by _filtersLock; an empty list means no filtering, so every
    /// entry is visible.
    /// </summary>
    private readonly IList<Severity> _filters = new List<Severity>();
    /// <summary>
    /// Bound by the view; background code changes it only while holding
    /// _visibleErrorLogEntriesLock, which OnCreateAsync registers with WPF.
    /// </summary>
    public RangedObservableCollection<ErrorEntry> VisibleErrorLogEntries { get; } = new();
    private readonly object _visibleErrorLogEntriesLock = new();

    /// <summary>
    /// Complete log kept newest first and guarded by _logEntriesLock; refiltering works on a copy
    /// taken under the lock.
    /// </summary>
    private readonly List<ErrorEntry> _logEntries = new();
    private readonly object _logEntriesLock = new();

    private readonly object _filtersLock = new();
    private readonly IErrorLogsModel _errorLogsModel;
        
    /// <summary>
    /// Null for imported sources and when no connection is found; a Unity value makes later resumes
    /// refetch.
    /// </summary>
    private readonly BoilerControllerType? _boilerControllerType;

    /// <summary>
    /// Header of the imported file, used to choose the checksum mode on export; null for live
    /// sources.
    /// </summary>
    private readonly FileHeader? _importedFileHeader;

    public ErrorsSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstanceBundle, INavigationController navigationController, IBusyController busyController) : base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
    {
        _errorLogsModel = SimpleIoc.Default.GetInstance<IErrorLogsModel>();

        var importedDatSourceInfo = tabSourceInfo as ImportedDataSourceInfo;
        if (importedDatSourceInfo != null)
        {
            IsImport = true;
            _importedFileHeader = importedDatSourceInfo.FileHeader;

            // An import has no connection to ask, so there is no controller type, and later
            // resumes never refetch.
            _boilerControllerType = null;
        }
        else
        {
            // GetConnection can return null, which leaves the controller type null.
            var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(tabSourceInfo.SourceId);
            _boilerControllerType = connection?.ConnectionInfo.ControllerType;
        }
    }

    #region ISubContentViewModel

    public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Diagnosis;

    #endregion

    #region IExtendedLifecycleViewModel

    /// <inheritdoc />
    protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
    {
        LogOnResume();
        // Filters are restored before the fetch below, so the first fetch already applies them.
        RestoreViewState(savedInstance);

        // On later resumes the subscription and the lists from the first fetch remain; only Unity
        // controllers refetch, with a token that never cancels.
        if(!_isInitialized)
        {
            if(_boilerControllerType == BoilerControllerType.Unity)
            {
                TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
                {
                    await FetchLogEntriesAsync(CancellationToken.None);
                }), this);
            }

            return Task.CompletedTask;
        }

        // Created before the task starts, so Dispose can cancel this fetch.
        _cancellationTokenSource = new();

        TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
        {
            await FetchLogEntriesAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
        }), this);

        // Subscribed only here, because later resumes return early; OnDestroyAsync removes the
        // handler.
        _errorLogsModel.OnErrorLogReceived += OnNewErrorLogReceived;

        _isInitialized = false;

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    protected override Task OnSuspendAsync(Bundle saveInstance)
    {
        LogOnSuspend();
        SaveViewState(saveInstance);

        return Task.CompletedTask;
    }

    #endregion

    #region IViewModel

    /// <inheritdoc />
    public Task OnCreateAsync()
    {
        // Lets WPF read VisibleErrorLogEntries while background tasks change it, provided they
        // hold _visibleErrorLogEntriesLock; this call belongs on the UI thread.
        ExecuteOnUiThread(() =>
        {
            BindingOperations.EnableCollectionSynchronization(VisibleErrorLogEntries, _visibleErrorLogEntriesLock);
        }, System.Windows.Threading.DispatcherPriority.Normal);

        if (TabSourceInfo.SourceType == DataSourceType.Live)
        {
            var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);

            // Acknowledging needs an existing connection that reports the ErrorAcknowledge
            // feature.
            IsAcknowledgeErrorsSupported = connection != null && connection.IsFeatureSupported(IBoilerApi.ApiFeature.ErrorAcknowledge);
            // The Info filter is hidden only for Legacy controllers; without a connection it stays
            // available.
            IsInfoFilterAvailable = connection == null || connection.ConnectionInfo.ControllerType != BoilerControllerType.Legacy;
        }
        else
        {
            // Non-live sources cannot acknowledge; IsInfoFilterAvailable keeps its default of
            // true.
            IsAcknowledgeErrorsSupported = false;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task OnDestroyAsync()
    {
        // Unsubscribing first stops new entries from reaching a view model that is being torn
        // down.
        _errorLogsModel.OnErrorLogReceived -= OnNewErrorLogReceived;

        Dispose();

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // A second call returns at once, so OnDestroyAsync and an outside Dispose can both run.
        if (_isDisposed)
            return;
            
        _isDisposed = true;

        try
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
        catch (ObjectDisposedException)
        {
            // Already disposed, ignore
        }
    }

    #endregion

    #region Errors View Properties

    private bool _isLoadingErrors;

    public bool IsLoadingErrors
    {
        get => _isLoadingErrors;
        set
        {
            if (_isLoadingErrors == value) 
                return;

            _isLoadingErrors = value;
            RaisePropertyChanged();
        }
    }

    private bool _isAlarmFilterEnabled;

    /// <summary>
    /// Each filter setter stores its flag, notifies the view, then adds or removes its severity
    /// through OnFilterChanged, which refilters on a background task.
    /// </summary>
    public bool IsAlarmFilterEnabled
    {
        get => _isAlarmFilterEnabled;
        set
        {
            if (_isAlarmFilterEnabled == value)
                return;

            _isAlarmFilterEnabled = value;
            RaisePropertyChanged();
            OnFilterChanged(Severity.Alarm, value);
        }
    }

    private bool _isErrorFilterEnabled;

    public bool IsErrorFilterEnabled
    {
        get => _isErrorFilterEnabled;
        set
        {
            if (_isErrorFilterEnabled == value)
                return;

            _isErrorFilterEnabled = value;
            RaisePropertyChanged();
            OnFilterChanged(Severity.Error, value);
        }
    }

    private bool _isWarningFilterEnabled;

    public bool IsWarningFilterEnabled
    {
        get => _isWarningFilterEnabled;
        set
        {
            if (_isWarningFilterEnabled == value)
                return;

            _isWarningFilterEnabled = value;
            RaisePropertyChanged();
            OnFilterChanged(Severity.Warning, value);
        }
    }

    private bool _isInfoFilterEnabled;

    public bool IsInfoFilterEnabled
    {
        get => _isInfoFilterEnabled;
        set
        {
            if (_isInfoFilterEnabled == value)
                return;

            _isInfoFilterEnabled = value;
            RaisePropertyChanged();
            OnFilterChanged(Severity.Info, value);
        }
    }

    /// <summary>
    /// Defaults to true; OnCreateAsync turns it off only for live Legacy controllers.
    /// </summary>
    private bool _isInfoFilterAvailable = true;

    public bool IsInfoFilterAvailable
    {
        get => _isInfoFilterAvailable;
        private set
        {
            if (_isInfoFilterAvailable == value)
                return;

            _isInfoFilterAvailable = value;
            RaisePropertyChanged();
        }
    }

    private bool _isAcknowledgeErrorsSupported;

    /// <summary>
    /// Set in OnCreateAsync; false for every non-live source.
    /// </summary>
    public bool IsAcknowledgeErrorsSupported
    {
        get => _isAcknowledgeErrorsSupported;
        private set
        {
            if (_isAcknowledgeErrorsSupported == value)
                return;

            _isAcknowledgeErrorsSupported = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// True when the tab shows an imported file; export then derives its checksum mode from the
    /// file header.
    /// </summary>
    public bool IsImport { get; }

    #endregion

    #region Bundle

    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
            Justification = "This method should not throw exceptions, because view state handling has low priority.")]
    private void RestoreViewState(IReadOnlyBundle savedInstance)
    {
        try
        {
            var rawFilters = savedInstance.TryGetString(BUNDLE_KEY_LOGS_FILTER, out var x) ? x : null;
            if (rawFilters == null)
                return;

            var splitted = rawFilters.Split(';', StringSplitOptions.RemoveEmptyEntries);

            lock (_filtersLock)
            {
                foreach (var s in splitted)
                {
                    if (!Enum.TryParse(s, out Severity f)) 
                        continue;

                    if (!_filters.Contains(f))
                    {
                        _filters.Add(f);
                    }

                    // Backing fields are set instead of the properties, so OnFilterChanged is not
                    // called and no refilter task starts; the fetch started on the first resume
                    // applies the restored set.
                    if (f == Severity.Alarm)
                    {
                        _isAlarmFilterEnabled = true;
                        RaisePropertyChanged(nameof(IsAlarmFilterEnabled));
                    }
                    else if (f == Severity.Error)
                    {
                        _isErrorFilterEnabled = true;
                        RaisePropertyChanged(nameof(IsErrorFilterEnabled));
                    }
                    else if (f == Severity.Warning)
                    {
                        _isWarningFilterEnabled = true;
                        RaisePropertyChanged(nameof(IsWarningFilterEnabled));
                    }
                    else if (f == Severity.Info)
                    {
                        _isInfoFilterEnabled = true;
                        RaisePropertyChanged(nameof(IsInfoFilterEnabled));
                    }
                }
            }
        }
        catch (Exception e)
        {
            Logger.Warn($"[{nameof(ErrorsSubContentViewModel)}.{nameof(RestoreViewState)}] Failed to restore view state", e);
        }
    }

    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "This method should not throw exceptions, because view state handling has low priority.")]
    private void SaveViewState(Bundle saveInstance)
    {
        try
        {
            List<Severity>? logFilters;
            lock (_filtersLock)
            {
                // Copied under the lock so the join and bundle write run outside it.
                logFilters = _filters?.ToList();
            }

            if (logFilters == null || logFilters.Count == 0)
            {
                saveInstance.RemoveKey(BUNDLE_KEY_LOGS_FILTER);
            }
            else
            {
                string asJoinedString = string.Join(";", logFilters);
                saveInstance.PutString(BUNDLE_KEY_LOGS_FILTER, asJoinedString);
            }
        }
        catch (Exception e)
        {
            Logger.Warn($"[{nameof(ErrorsSubContentViewModel)}.{nameof(SaveViewState)}] Failed to save view state", e);
        }
    }

    #endregion

    #region Commands

    private IAsyncCommand<ErrorEntry>? _acknowledgeErrorCommand;

    public IAsyncCommand<ErrorEntry> AcknowledgeErrorCommand
    {
        get
        {
            // Created once on first access. When the fault-acknowledge license is missing, a
            // warning dialog is shown instead. Otherwise a progress dialog runs alongside the
            // request: Cancel in the dialog cancels the request's token, and the response is
            // handed to the same dialog.
            return _acknowledgeErrorCommand ??= new AsyncCommand<ErrorEntry>(async errorEntry =>
            {
                if (TabSourceInfo.SourceType != DataSourceType.Live)
                    throw new InvalidOperationException("Errors can only be acknowledged for live sources!");

                if (!ViewFeatureManager.Instance.IsFaultAcknowledge)
                {
                    var licenseDialogVm = GenericDialogViewModel
                        .FromWarning(ViewLocalizationManager.Instance.DIAG_FEATURE_NOT_LICENSED_TITLE, ViewLocalizationManager.Instance.DIAG_FEATURE_NOT_LICENSED_MSG)
                        .Build();

                    await DialogController.ShowDialogAsync(licenseDialogVm).ConfigureAwait(true);
                    return;
                }

                using var ctsSource = new CancellationTokenSource();
                var ct = ctsSource.Token;

                var okOrCancelDialogVm = GenericDialogViewModel
                    .FromInfo(ViewLocalizationManager.Instance.DIAG_ACKNOWLEDGE_ERROR_TITLE, ViewLocalizationManager.Instance.DIAG_ACKNOWLEDGE_ERROR_MSG)
                    .SetDisplayButtons(MessageBoxButton.OKCancel)
                    .SetSeverity(DialogSeverity.IntermediateProgress)
                    .Build();

                // OK starts disabled, so while the request runs the dialog offers only Cancel.
                okOrCancelDialogVm.IsOkOrYesButtonEnabled = false;

                // Waits for the dialog to close; any result other than Cancel ends this task
                // without touching the request.
                var showDialogTask = Task.Run(async () =>
                {
                    var r = await DialogController.ShowDialogAsync(okOrCancelDialogVm).ConfigureAwait(false);
                    if (r != DialogResult.Cancel)
                        return;

                    try
                    {
                        okOrCancelDialogVm.Description = ViewLocalizationManager.Instance.TXT_IS_CANCELLING;
                        // Cancels the token passed in AcknowledgeErrorRequest; failures here are
                        // only logged.
                        ctsSource.Cancel();
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to cancel error acknowledge request.", e);
                    }
                });

                var executeCommandTask = Task.Run(async () =>
                {
                    Logger.Info($"[{nameof(AcknowledgeErrorCommand)}] Error: {errorEntry}");

                    var connection = SimpleIoc.Default
                        .GetInstance<IBoilerConnectionsManager>()
                        .GetConnection(TabSourceInfo.SourceId);
                    if (connection == null)
                    {
                        Logger.Error($"[{nameof(AcknowledgeErrorCommand)}] No connection available for source.");
                        // Without a connection, a ConnectionClosed response with Error severity is
                        // applied so the dialog still shows a result.
                        okOrCancelDialogVm.ApplyResponse(new AcknowledgeErrorResponse(Communication.Common.Api.Requests.ResponseState.StatusCode.ConnectionClosed) { Severity = Severity.Error },
                            ViewLocalizationManager.Instance.DIAG_ACKNOWLEDGE_ERROR_SUCCESS);
                        return;
                    }

                    var response = await connection
                        .AcknowledgeErrorAsync(new AcknowledgeErrorRequest(errorEntry.Key, ct))
                        .ConfigureAwait(true);

                    okOrCancelDialogVm.ApplyResponse(response, ViewLocalizationManager.Instance.DIAG_ACKNOWLEDGE_ERROR_SUCCESS);
                });

                // Waiting for both tasks keeps ctsSource undisposed while the dialog can still
                // cancel it. The command ends only after the dialog closes and the request
                // finishes.
                await Task.WhenAll(showDialogTask, executeCommandTask).ConfigureAwait(true);
            }, this);
        }
    }

    private IAsyncCommand? _exportErrorLogsCommand;

    public IAsyncCommand ExportErrorLogsCommand
    {
        // Lets the user pick a .fpr file, writes the visible entries oldest first with a checksum
        // mode based on the import state, then offers an upload dialog for the file. The outcome
        // is reported through the progress handle as a finished or failed notification, or as
        // cancelled on OperationCanceledException.
        get { return _exportErrorLogsCommand ??= new AsyncCommand(async () =>
        {
            using var handle = new BackgroundTaskProgressHandle();
            var resources = ViewLocalizationManager.Instance;
            ExportResult exportResult;

            try
            {
                var fileHeader = await GetFileHeaderInformationAsync().ConfigureAwait(true);

                // httpClient holds a directory path: the configured export directory plus a
                // subdirectory suggested for this source.
                var httpClient = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.DefaultErrorLogsExportDirectory;
                httpClient = System.IO.Path.Combine(httpClient, ExportFileNamingUtil.GetSuggestedSubDirectory(TabSourceInfo));

                bool directoryCreated = false;
                DirectoryUtil.TryCreateDirectoryWithPermissions(httpClient, ref directoryCreated);

                var fileSuffix = ViewLocalizationManager.Instance.TXT_EXPORT_SUFFIX_ERROR_LOGS;
                var saveFileDialog = new SaveFileDialog
                {
                    InitialDirectory = httpClient,
                    DefaultExt = "fpr",
                    FileName = ExportFileNamingUtil.GetSuggestedFileName(TabSourceInfo, ".fpr", DateTime.Now, fileSuffix),
                    Filter = ViewLocalizationManager.Instance.TXT_ERROR_LOGS_FILE_FILTER
                };

                var dialogResult = saveFileDialog.ShowDialogCentered();
                // Closing the dialog without OK returns before the handle is observed, so no
                // notification appears.
                if (dialogResult != DialogResult.OK)
                {
                    Logger.Debug($"[{nameof(ExportErrorLogsCommand)}] {nameof(DialogResult)}={dialogResult}");
                    return;
                }

                // The progress reporter sees the handle only from this point on.
                SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>().ObserveHandle(handle);
                handle.SetIsRunning(new Notification(resources.NOTIFY_DIAGNOSIS_EXPORT_STARTED, "", notificationType: Notification.Type.Snackbar));
                var filePath = saveFileDialog.FileName;

                List<ErrorEntry> entries;

                lock (_visibleErrorLogEntriesLock)
                {
                    // The visible list is newest first; Reverse followed by the stable OrderBy
                    // gives oldest first, e.g. 10:05, 10:03, 10:01 becomes 10:01, 10:03, 10:05,
                    // with equal timestamps in the reverse of their visible order.
                    entries = VisibleErrorLogEntries.Reverse().OrderBy(x => x.Timestamp).ToList();
                }

                // Live data keeps Append. For imports, a missing header or Unknown validation
                // gives None, Invalid gives AppendInvalid, and any other result keeps Append.
                var checksumMode = ChecksummingCsvExporter.ChecksumMode.Append;
                if (IsImport)
                {
                    if (_importedFileHeader == null || _importedFileHeader.FileValidationResult == FileValidationResult.Unknown)
                    {
                        checksumMode = ChecksummingCsvExporter.ChecksumMode.None;
                    }
                    else if (_importedFileHeader?.FileValidationResult == FileValidationResult.Invalid)
                    {
                        checksumMode = ChecksummingCsvExporter.ChecksumMode.AppendInvalid;
                    }
                }

                exportResult = await _errorLogsModel.ExportErrorLogsAsync(filePath, entries, fileHeader, checksumMode, handle.OnProgressUpdateReceived).ConfigureAwait(false);
                if (exportResult.WasSuccessful)
                {
                    // The upload dialog gets a source ID only for live sources and null for
                    // imports.
                    var sourceId = TabSourceInfo.SourceType != DataSourceType.Live ? null : TabSourceInfo.SourceId;
                    using var unpermissionedDialog =
                        FdbFileUploadDialogViewModel.CreateForErrorLogUpload(sourceId, filePath);

                    await DialogController.ShowDialogAsync(unpermissionedDialog).ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancel can occur before SetIsRunning, e.g. while the file header is read, so
                // the handle is marked cancelled only if it was started.
                if (handle.IsRunning)
                {
                    handle.SetIsCancelled();
                }

                return;
            }
            catch (Exception ex)
            {
                // Any other failure, including one from the upload dialog, becomes a failed result
                // that is reported below.
                exportResult = ExportResult.FromException(ex);
            }

            if (exportResult.WasSuccessful)
            {
                handle.SetIsFinished(new Notification(resources.NOTIFY_DIAGNOSIS_EXPORT_FINISHED, "", notificationType: Notification.Type.Snackbar));
            }
            else
            {
                var content = resources.GetLocalizedErrorMessage(exportResult.ResultCode);
                // A Cancelled result code is shown as information; all other failures are shown as
                // errors.
                var severity = exportResult.ResultCode == ExportResultCode.Cancelled ? DialogSeverity.Info : DialogSeverity.Error;
                handle.SetIsFailed(new Notification(resources.TXT_DIAG_EXPORT_ERR_TITLE, content, notificationType: Notification.Type.Dialog, severity: severity));
            }
        }, this); }
    }
    #endregion

    #region Methods

    /// <summary>
    /// Adds or removes one severity under _filtersLock and refilters only if the set actually
    /// changed. The filter set and the full log are each copied under their own lock, so the
    /// background refilter works on snapshots.
    /// </summary>
    private void OnFilterChanged(Severity filterType, bool doAdd)
    {
        List<Severity> filters;
        bool anyChange = false;
        lock (_filtersLock)
        {
            if (doAdd)
            {
                if (!_filters.Contains(filterType))
                {
                    _filters.Add(filterType);
                    anyChange = true;
                }
            }
            else
            {
                if (_filters.Remove(filterType))
                {
                    anyChange = true;
                }
            }

            filters = _filters.ToList();
        }

        if (anyChange)
        {
            TaskUtilities.FireAndForgetSafeAsync(Task.Run(() =>
                {
                    List<ErrorEntry> allEntries;
                    lock (_logEntriesLock)
                    {
                        allEntries = _logEntries.ToList();
                    }

                    FilterAndUpdateVisibleLogEntries(allEntries, filters);
                })
                , this);
        }
    }

    /// <summary>
    /// Loads the full log, stores it newest first in _logEntries and rebuilds the visible list with
    /// the current filters. Cancellation ends quietly. A GenericResponseException becomes a dialog
    /// with its own message and severity, and any other exception becomes an exception dialog.
    /// Neither dialog is awaited, and IsLoadingErrors is reset in all of these cases.
    /// </summary>
    private async Task FetchLogEntriesAsync(CancellationToken cancellationToken)
    {
        IsLoadingErrors = true;

        try
        {
            var allErrorLogEntries = await _errorLogsModel.FetchErrorLogEntriesAsync(TabSourceInfo, cancellationToken).ConfigureAwait(true);
            if(cancellationToken.IsCancellationRequested)
            {
                IsLoadingErrors = false;
            }

            // A null result stays null, and both lists are then emptied.
            allErrorLogEntries = allErrorLogEntries?.OrderByDescending(x => x.Timestamp).ToList();

            lock (_logEntriesLock)
            {
                _logEntries.Clear();
                if (allErrorLogEntries != null)
                {
                    _logEntries.AddRange(allErrorLogEntries);
                }
            }

            List<Severity> filters;
            lock (_filtersLock)
            {
                filters = _filters.ToList();
            }

            // Passes the sorted result rather than _logEntries, so filtering runs without holding
            // _logEntriesLock.
            FilterAndUpdateVisibleLogEntries(allErrorLogEntries, filters);
        }
        catch (OperationCanceledException) { }
        catch (GenericResponseException e)
        {
            var dialogViewModelBuilder = GenericDialogViewModel.Builder();

            dialogViewModelBuilder.SetTitle(ViewLocalizationManager.Instance.TXT_DIAG_LOADING_ENTRIES_FAILED_TITLE);
            dialogViewModelBuilder.SetDescription(e.GetDefaultLocalizedMessage());
            dialogViewModelBuilder.SetSeverity(e.GetDefaultSeverity());

            var dialogViewModel = dialogViewModelBuilder.Build();
            
            TaskUtilities.FireAndForgetSafeAsync(DialogController.ShowDialogAsync(dialogViewModel), this);
        }
        catch (Exception e)
        {
            TaskUtilities.FireAndForgetSafeAsync(DialogController.ShowExceptionAsync(e), this);
        }

        IsLoadingErrors = false;
    }

    /// <summary>
    /// With no filters every entry is shown; otherwise only entries whose severity is in the set,
    /// e.g. {Error} over Alarm, Error and Info entries keeps only the Error one. A null input
    /// empties the visible list.
    /// </summary>
    private void FilterAndUpdateVisibleLogEntries(IEnumerable<ErrorEntry>? allEntries, IReadOnlyCollection<Severity> filters)
    {
        var filteredByProperty =
            filters == null || filters.Count == 0
                ? allEntries
                : allEntries?.Where(x => filters.Contains(x.Severity));

        lock (_visibleErrorLogEntriesLock)
        {
            // ReplaceRange runs under the lock registered with WPF in OnCreateAsync.
            VisibleErrorLogEntries.ReplaceRange(filteredByProperty ?? new List<ErrorEntry>(0));
        }
    }
        
    /// <summary>
    /// Drops events that lack a source ID or an entry, or that belong to another source (ordinal
    /// compare). Only log entries are added; other entries are logged as a warning and dropped.
    /// </summary>
    private void OnNewErrorLogReceived(object? sender, ErrorEntryEventArgs e)
    {
        if (e == null || string.IsNullOrWhiteSpace(e.SourceId) || e.Entry == null)
        {
            Logger.Error("Received an invalid error entry event. One required property was not correctly set.");
            return;
        }

        if (!TabSourceInfo.SourceId.Equals(e.SourceId, StringComparison.Ordinal))
            return;

        if (e.IsErrorLogEntry)
        {
            OnLogEntryReceived(e);
            return;
        }

        Logger.Warn("Handling of active errors not implemented yet.");
    }

    /// <summary>
    /// Inserts the entry into the full log and, if the filters allow it, into the visible list,
    /// each time ahead of the first entry that is not newer. Example: 10:05, 10:03, 10:01 with a
    /// new 10:04 finds 10:03 at index 1 and gives 10:05, 10:04, 10:03, 10:01. An equal timestamp
    /// goes in front of the existing entry, and an empty list takes it at index 0.
    /// </summary>
    private void OnLogEntryReceived(ErrorEntryEventArgs e)
    {
        if (!e.IsErrorLogEntry)
        {
            Logger.Error("Used wrong method to add error entry.");
            return;
        }

        // The entry is non-null here because OnNewErrorLogReceived has already checked it.
        var logEntry = e.Entry!;

        lock (_logEntriesLock)
        {
            var smallerLog = _logEntries.FirstOrDefault(l => l.Timestamp <= logEntry.Timestamp);
            if (smallerLog == null)
            {
                _logEntries.Insert(0, logEntry);
            }
            else
            {
                var index = _logEntries.IndexOf(smallerLog);
                _logEntries.Insert(index, logEntry);
            }

        }

        // Same rule as FilterAndUpdateVisibleLogEntries: an empty filter set lets every severity
        // through.
        lock (_filtersLock)
        {
            if (_filters is { Count: > 0 } && !_filters.Contains(logEntry.Severity))
            {
                return;
            }
        }

        lock (_visibleErrorLogEntriesLock)
        {
            var smallerVisibleLog = VisibleErrorLogEntries.FirstOrDefault(l => l.Timestamp <= logEntry.Timestamp);
            if (smallerVisibleLog == null)
            {
                VisibleErrorLogEntries.Insert(0, logEntry);
            }
            else
            {
                var index = VisibleErrorLogEntries.IndexOf(smallerVisibleLog);
                VisibleErrorLogEntries.Insert(index, logEntry);
            }
        }
    }

    /// <summary>
    /// Imports reuse the header read from the file; live sources request an error-log header for
    /// their source ID from the protocol metadata helper.
    /// </summary>
    private async Task<FileHeader?> GetFileHeaderInformationAsync()
    {
        if (TabSourceInfo is ImportedDataSourceInfo importedDataSourceInfo)
            return importedDataSourceInfo.FileHeader;

        return await Dialog.ProtocolMetaData.ProtocolMetaDataHelper.GetFileHeaderAsync(TabSourceInfo.SourceId, FileType.ErrorLog, false).ConfigureAwait(false);
    }

    #endregion
}
