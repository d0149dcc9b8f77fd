/*
 * Lets the user upload local files through an IFdbApi opened for one connection id, and tracks
 * each file's progress in the dialog. The three factory methods build the dialog with localized
 * texts and decide whether files can be added or removed; an optional initial path is queued as
 * the first entry on the UI thread. UploadCommand runs TryUploadFilesAsync, which picks the
 * pending entries, chooses an API call for each by extension, uploads them one after another and
 * derives the final DialogState from how many succeeded. Each entry gets its result through
 * OnUploadResponse. Every change of DialogState resets IsUploadEnabled, IsCurrentlyUploading and
 * CanAddFiles.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;

using Common.Util;

using Facility.Db.Client.Api;
using Facility.Db.Client.Queue;

using Microsoft.Win32;

using Visualization.App.Model.Common.Localization;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.Dialog.Fdb
{
    internal class FdbFileUploadDialogViewModel : AbstractFdbDialogViewModel
    {
        /// <summary>
        /// Holds the texts that differ between the system configuration, error log and generic
        /// variants; DialogTitle also serves as WindowTitle and as the file chooser title.
        /// </summary>
        internal record struct LocalizedDialogTexts(string DialogTitle, string InitialStateMessage, string UploadButtonText, string CancelButtonText, string UploadedMessage);

        /// <summary>
        /// Extensions are compared after ToLowerInvariant, so every entry in these three arrays
        /// must be lowercase with a leading dot to ever match.
        /// </summary>
        private readonly string[] _contentExtensions = new[] { ".ibnz" };
        private readonly string[] _legacyConfigExtension = new[] { ".ibn", ".cfg" };
        private readonly string[] _legacyErrorLogsExtension = new[] { ".fpr" };
        /// <summary>
        /// The union of the three lists, built in the constructor; it is handed to each entry view
        /// model and used to build the file chooser filter.
        /// </summary>
        private readonly string[] _supportedFileTypes;
        /// <summary>
        /// Passed to ExecuteFdbApiRequestAsync to open the API for the upload.
        /// </summary>
        private readonly string _connectionId;

        private bool _backingFieldAllowAddingFiles;
        private bool _backingFieldIsUploadEnabled;
        private bool _backingFieldIsCurrentlyUploading;
        private bool _backingFieldCanAddFiles;
        private bool _backingFieldCanRemoveFiles;

        /// <summary>
        /// Builds a dialog for one given configuration file. Adding and removing are switched off
        /// in the object initializer, which runs after the constructor has queued the initial
        /// entry.
        /// </summary>
        public static FdbFileUploadDialogViewModel CreateForSystemConfigurationUpload(string connectionId, string path)
        {
            var localization = ViewLocalizationManager.Instance;
            var localizedTexts = new LocalizedDialogTexts(
                localization.DIAG_UPLOAD_FDB_TITLE_SYS_CONFIG,
                        localization.DIAG_UPLOAD_FDB_SHOULD_UPLOAD_SYS_CONFIG,
                        localization.DIAG_UPLOAD_FDB_YES_UPLOAD,
                        localization.DIAG_UPLOAD_FDB_NO_DECLINE,
                        localization.DIAG_UPLOAD_FDB_UPLOADED_SYS_CONFIG);

            return new FdbFileUploadDialogViewModel(localizedTexts, connectionId, path) { CanAddFiles = false, CanRemoveFiles = false };
        }

        public static FdbFileUploadDialogViewModel CreateForErrorLogUpload(string connectionId, string path)
        {
            var localization = ViewLocalizationManager.Instance;
            var localizedTexts = new LocalizedDialogTexts(
                localization.DIAG_UPLOAD_FDB_TITLE_ERROR_LOG,
                        localization.DIAG_UPLOAD_FDB_SHOULD_UPLOAD_ERROR_LOG,
                        localization.DIAG_UPLOAD_FDB_YES_UPLOAD,
                        localization.DIAG_UPLOAD_FDB_NO_DECLINE,
                        localization.DIAG_UPLOAD_FDB_UPLOADED_ERROR_LOG);

            return new FdbFileUploadDialogViewModel(localizedTexts, connectionId, path) { CanAddFiles = false, CanRemoveFiles = false };
        }

        /// <summary>
        /// Builds the general dialog, where the path is optional and the user may add and remove
        /// files freely.
        /// </summary>
        public static FdbFileUploadDialogViewModel CreateForGenericMultiUpload(string connectionId, string? path = null)
        {
            var localization = ViewLocalizationManager.Instance;
            var localizedTexts = new LocalizedDialogTexts(
                localization.DIAG_UPLOAD_FDB_TITLE_GENERIC,
                        localization.DIAG_UPLOAD_FDB_GENERIC_INITAL_STATE_MSG,
                        localization.DIAG_UPLOAD_FDB_UPLOAD,
                        localization.BTN_CANCEL,
                        localization.DIAG_UPLOAD_FDB_UPLOADED_GENERIC);

            return new FdbFileUploadDialogViewModel(localizedTexts, connectionId, path) { CanAddFiles = true, CanRemoveFiles = true };
        }

        /// <summary>
        /// Bound to the view; every add and remove in this class goes through the UI thread.
        /// </summary>
        public ObservableCollection<FdbFileUploadDialogEntryViewModel> UploadFiles { get; } = new ObservableCollection<FdbFileUploadDialogEntryViewModel>();

        /// <summary>
        /// The initial entry is added through the dispatcher rather than directly, and the upload
        /// button state is recomputed afterwards so the dialog opens with the button matching that
        /// file.
        /// </summary>
        private FdbFileUploadDialogViewModel(LocalizedDialogTexts localizedTexts, string connectionId, string? path = null)
        {
            LocalizedTexts = localizedTexts;
            _supportedFileTypes = _contentExtensions.Concat(_legacyConfigExtension).Concat(_legacyErrorLogsExtension).ToArray();
            _connectionId = connectionId;

            if (!String.IsNullOrEmpty(path))
            {
                ExecuteOnUiThread(() =>
                {
                    UploadFiles.Add(new FdbFileUploadDialogEntryViewModel(path, OnItemRemovalRequested, _supportedFileTypes));
                    UpdateIsUploadButtonEnabled();
                }, DispatcherPriority.Normal);
            }
        }

        public override Task OnResumeAsync()
        {
            LogOnResume();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Suspension ends the dialog's life here, so the view model is disposed at this point.
        /// </summary>
        public override Task OnSuspendAsync()
        {
            LogOnSuspend();
            Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Upload stays enabled in the initial state and in the error states the user can retry
        /// from; for example, after ErrorNoInternetConnection the button is active again. Files can
        /// only be added while the state is Initial.
        /// </summary>
        protected override void OnDialogStateChanged(FdbDialogState newState)
        {
            base.OnDialogStateChanged(newState);
            IsUploadEnabled = newState is FdbDialogState.Initial or FdbDialogState.ErrorUploadFailed or FdbDialogState.ErrorNoInternetConnection or FdbDialogState.ErrorFileSizeLimitExceeded;
            IsCurrentlyUploading = newState is FdbDialogState.Uploading;
            CanAddFiles = newState is FdbDialogState.Initial;
        }

        /// <summary>
        /// Uses a snapshot of the collection. The button is enabled when at least one entry has an
        /// allowed extension; a list holding only unsupported files leaves it disabled.
        /// </summary>
        private void UpdateIsUploadButtonEnabled()
        {
            var files = UploadFiles.ToList();
            IsUploadEnabled = files.Count > 0 && files.Any(x => x.IsAllowedFileExtension);
        }

        /// <summary>
        /// Called by an entry asking to be removed. It is ignored for null or when removal is
        /// disabled, as in the two single-file dialogs.
        /// </summary>
        private void OnItemRemovalRequested(FdbFileUploadDialogEntryViewModel item)
        {
            if (item is null || !CanRemoveFiles)
            {
                return;
            }

            ExecuteOnUiThread(() =>
            {
                UploadFiles.Remove(item);
                UpdateIsUploadButtonEnabled();
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Returns true only when every selected file was uploaded, or when nothing was left to
        /// upload.
        /// </summary>
        private async Task<bool> TryUploadFilesAsync(CancellationToken cancellation)
        {
            // The snapshot is taken on the UI thread and excludes entries already Uploaded, so a
            // retry resends only the files that failed or never ran.
            var uploadFiles = await ExecuteOnUiThreadAsync(() => UploadFiles.Where(x => x.IsAllowedFileExtension && x.UploadState != FdbFileUploadDialogEntryViewModel.UploadStates.Uploaded).ToList(), DispatcherPriority.Normal);

            if(uploadFiles.Count == 0)
            {
                Logger.Warn($"[{LogTag}.{nameof(TryUploadFilesAsync)}] Nothing to upload.");
                // With nothing pending, the dialog is treated as finished successfully.
                DialogState = FdbDialogState.Uploaded;
                return true;
            }

            foreach (var vm in uploadFiles)
            {
                // Entries are reset before the API request starts, so the view shows them as
                // queued.
                vm.PrepareForUpload();
            }

            return await ExecuteFdbApiRequestAsync(_connectionId, async (IFdbApi fdbApi) =>
            {
                cancellation.ThrowIfCancellationRequested();

                DialogState = FdbDialogState.Uploading;
                // The Uploading state is held for at least MIN_PROGRESS_DURATION_MS so the
                // progress view is visible even for fast uploads.
                await Task.Delay(MIN_PROGRESS_DURATION_MS, cancellation).ConfigureAwait(false);

                var totalUplodCount = uploadFiles.Count;
                var successUploadCount = 0;
                var hasNoInternet = false;
                // Files are sent one at a time; a cancellation stops the loop before the next
                // file.
                foreach (var uploadEntryViewModel in uploadFiles)
                {
                    cancellation.ThrowIfCancellationRequested();

                    var uploadResponse = await UploadFileAsync(uploadEntryViewModel, fdbApi, cancellation).ConfigureAwait(false);
                    // A null response means the request was abandoned. It is not counted as a
                    // success but stays in totalUplodCount, so the run cannot end as fully
                    // Uploaded.
                    if (uploadResponse is null)
                    {
                        // upload skipped
                        continue;
                    }
                    else if (uploadResponse.IsSuccess && uploadResponse.ResultCode is UploadResultCode.Success)
                    {
                        successUploadCount += 1;
                    }
                    else if (uploadResponse.Exception is not null && NetworkUtil.IsNetworkException(uploadResponse.Exception))
                    {
                        // Only matters when no file succeeded; then it decides between the
                        // no-internet and the general failure state.
                        hasNoInternet = true;
                    }
                }

                // If the dialog was closed meanwhile, no state or error text is set.
                if (IsDialogDismissedBeforeFinished)
                {
                    return false;
                }

                // Example with 3 files: 0 succeeded gives an error state, 3 gives Uploaded and
                // true, 2 gives PartialUploaded and false, and the first error text is shown in
                // the two failure cases.
                if (successUploadCount == 0)
                {
                    Logger.Error($"[{LogTag}.{nameof(TryUploadFilesAsync)}] No files were uploaded successfully.");
                    DialogState = hasNoInternet ? FdbDialogState.ErrorNoInternetConnection : FdbDialogState.ErrorUploadFailed;
                    ErrorDetails = GetFirstError(uploadFiles);
                    return false;
                }
                else if (successUploadCount == totalUplodCount)
                {
                    Logger.Info($"[{LogTag}.{nameof(TryUploadFilesAsync)}] Upload finished successful for {successUploadCount} of {totalUplodCount} files.");
                    DialogState = FdbDialogState.Uploaded;
                    return true;
                }
                else
                {
                    Logger.Warn($"[{LogTag}.{nameof(TryUploadFilesAsync)}] Upload finished partial successful for {successUploadCount} of {totalUplodCount} files.");
                    DialogState = FdbDialogState.PartialUploaded;
                    ErrorDetails = GetFirstError(uploadFiles);
                    return false;
                }
            }
            , cancellation
            , nameof(TryUploadFilesAsync)
            );
        }

        /// <summary>
        /// Chooses the API call by extension in the order content, legacy configuration, legacy
        /// error log. A file matching none of the lists is marked Skipped and gets a non-null Error
        /// response, so it counts as a failure rather than as an abandoned request.
        /// </summary>
        private Task<FdbApiUploadResponse?> UploadFileAsync(FdbFileUploadDialogEntryViewModel uploadFileViewModel, IFdbApi fdbApi, CancellationToken cancellation)
        {
            if(IsContentFile(uploadFileViewModel, out var contentType))
            {
                // Content uploads ask the API to check for duplicates and pass the content type
                // derived from the extension.
                return UploadFileAsync(uploadFileViewModel, () => fdbApi.PutContentAsync(uploadFileViewModel.Path, contentType, checkForDuplicates: true, cancellation));
            }
            else if(IsLegacyConfigurationFile(uploadFileViewModel))
            {
                return UploadFileAsync(uploadFileViewModel, () => fdbApi.PutLegacyIbnAsync(uploadFileViewModel.Path, cancellation));
            }
            else if(IsLegacyErrorLogFile(uploadFileViewModel))
            {
                return UploadFileAsync(uploadFileViewModel, () => fdbApi.PutLegacyErrorLogsAsync(uploadFileViewModel.Path, cancellation));
            }
            else
            {
                uploadFileViewModel.UploadState = FdbFileUploadDialogEntryViewModel.UploadStates.Skipped;
                uploadFileViewModel.ErrorDetails = ViewLocalizationManager.Instance.DIAG_UPLOAD_FDB_FILE_NOT_SUPPORTED;
                Logger.Error($"[{LogTag}.{nameof(UploadFileAsync)}] File extension '{uploadFileViewModel.Extension}' is not supported!");
                return Task.FromResult<FdbApiUploadResponse?>(new FdbApiUploadResponse(default(HttpStatusCode), UploadResultCode.Error, "File extension '" + uploadFileViewModel.Extension + "' is not supported!", null));
            }
        }

        /// <summary>
        /// The content type is derived from the lowercased extension; when the method returns
        /// false, contentType is the default value and must not be used.
        /// </summary>
        private bool IsContentFile(FdbFileUploadDialogEntryViewModel fileViewModel, out ContentType contentType)
        {
            var extension = fileViewModel.Extension.ToLowerInvariant();
            if(_contentExtensions.Contains(extension))
            {
                contentType = extension.FromFileExtension();
                return true;
            }

            contentType = default;
            return false;
        }

        private bool IsLegacyConfigurationFile(FdbFileUploadDialogEntryViewModel fileViewModel)
        {
            var extension = fileViewModel.Extension.ToLowerInvariant();
            return _legacyConfigExtension.Contains(extension);
        }

        private bool IsLegacyErrorLogFile(FdbFileUploadDialogEntryViewModel fileViewModel)
        {
            var extension = fileViewModel.Extension.ToLowerInvariant();
            return _legacyErrorLogsExtension.Contains(extension);
        }

        /// <summary>
        /// Wraps a single API call: it marks the entry Uploading, awaits the call and then passes
        /// the response to the entry.
        /// </summary>
        private async Task<FdbApiUploadResponse?> UploadFileAsync(FdbFileUploadDialogEntryViewModel uploadEntryViewModel, Func<Task<FdbApiUploadResponse>> uploadTask)
        {
            FdbApiUploadResponse? response;
            try
            {
                Logger.Info($"[{LogTag}].{nameof(UploadFileAsync)} Uploading file '{uploadEntryViewModel.Path}'");
                uploadEntryViewModel.UploadState = FdbFileUploadDialogEntryViewModel.UploadStates.Uploading;
                response = await uploadTask().ConfigureAwait(false);
            }
            catch (RequestAbandonedException)
            {
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error($"[{LogTag}.{nameof(UploadFileAsync)}] Upload failed for '{uploadEntryViewModel.Path}'", ex);
                response = new FdbApiUploadResponse(default(HttpStatusCode), UploadResultCode.Error, null, ex);
            }

            uploadEntryViewModel.OnUploadResponse(response);
            return response;
        }

        /// <summary>
        /// Skips Success and InvalidFile results and returns the first non-blank ErrorDetails of
        /// any other result. For example, with results Success, Error with blank details, and Error
        /// with text, the third entry's text is returned; null is returned if no entry qualifies.
        /// </summary>
        private static string? GetFirstError(List<FdbFileUploadDialogEntryViewModel> uploadFiles)
        {
            foreach (var file in uploadFiles)
            {
                switch(file.UploadResult)
                {
                    case UploadResultCode.InvalidFile:
                    case UploadResultCode.Success:
                        continue; // skip success, only store first real error
                    default:
                        if (!string.IsNullOrWhiteSpace(file.ErrorDetails))
                        {
                            return file.ErrorDetails;
                        }
                        break;
                }
            }

            return null;
        }

        public override string WindowTitle => LocalizedTexts.DialogTitle;

        public LocalizedDialogTexts LocalizedTexts { get; }

        /// <summary>
        /// Its value is not read anywhere else in this class; the add button state comes from
        /// CanAddFiles.
        /// </summary>
        public bool AllowAddingFiles
        {
            get => _backingFieldAllowAddingFiles; 
            set => SetBackingField(ref _backingFieldAllowAddingFiles, value);
        }

        /// <summary>
        /// Written both by OnDialogStateChanged and by UpdateIsUploadButtonEnabled; whichever runs
        /// last decides the value.
        /// </summary>
        public bool IsUploadEnabled
        {
            get => _backingFieldIsUploadEnabled;
            private set => SetBackingField(ref _backingFieldIsUploadEnabled, value);
        }

        public bool IsCurrentlyUploading
        {
            get => _backingFieldIsCurrentlyUploading;
            set => SetBackingField(ref _backingFieldIsCurrentlyUploading, value);
        }

        public bool CanAddFiles
        {
            get => _backingFieldCanAddFiles;
            private set => SetBackingField(ref _backingFieldCanAddFiles, value);
        }

        public bool CanRemoveFiles
        {
            get => _backingFieldCanRemoveFiles;
            set => SetBackingField(ref _backingFieldCanRemoveFiles, value);
        }

        private IAsyncCommand? _openFileChooserCommand;
        /// <summary>
        /// Created lazily once and reused. It does nothing when adding is disabled.
        /// </summary>
        public IAsyncCommand OpenFileChooserCommand => _openFileChooserCommand ??= new AsyncCommand(async () =>
        {
            if (!CanAddFiles)
            {
                return;
            }

            await ExecuteOnUiThreadAsync(() =>
            {
                // The filter has two pairs: all supported extensions, for example
                // "(*.ibnz;*.ibn;*.cfg;*.fpr)", and then all files. Files picked under the second
                // pair are still listed, but only entries with allowed extensions are uploaded.
                var filter = $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_SUPPORTED_FILES} " +
                $"({string.Join(";", _supportedFileTypes.Select(ext => "*" + ext))})" +
                $"|{string.Join(";", _supportedFileTypes.Select(ext => "*" + ext))}" +
                $"|{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES} (*.*)" +
                $"|*.*";

                var fileDialog = new OpenFileDialog { Multiselect = true };
                fileDialog.CheckFileExists = true;
                fileDialog.CheckPathExists = true;
                fileDialog.Title = WindowTitle;
                fileDialog.Filter = filter;

                // If the chooser is cancelled, the list stays unchanged.
                if (fileDialog.ShowDialogCentered() != DialogResult.Ok)
                {
                    return;
                }

                foreach (var path in fileDialog.FileNames)
                {
                    var uploadVM = new FdbFileUploadDialogEntryViewModel(path, OnItemRemovalRequested, _supportedFileTypes);
                    UploadFiles.Add(uploadVM);
                }

                UpdateIsUploadButtonEnabled();
            }, DispatcherPriority.Normal).ConfigureAwait(false);
        }, this);

        private IAsyncCommand? _uploadCommand;
        /// <summary>
        /// Ignores calls while an upload or cancellation is running. It can still fire after the
        /// dialog has finished but before it is suspended.
        /// </summary>
        public IAsyncCommand UploadCommand => _uploadCommand ??= new AsyncCommand(async () =>
        {
            // could also happen after dialog is already finished, but not suspended yet
            var currentState = DialogState;
            if (currentState is FdbDialogState.Uploading or FdbDialogState.Cancelling)
            {
                return;
            }

            // Any token source left from an earlier run is disposed. A new one is created only
            // when the property is null, and the finally block clears it so the next run starts
            // fresh.
            CancellationTokenSource?.SafeDispose(source: nameof(UploadCommand));

            if (CancellationTokenSource is null)
            {
                CancellationTokenSource = new CancellationTokenSource();
            }

            try
            {
                if (await TryUploadFilesAsync(CancellationTokenSource.Token).ConfigureAwait(false))
                {
                    // After a full success, the success state stays on screen for 2.5 seconds
                    // before Completion reports Ok. On false, the dialog stays open in its error
                    // state so the user can retry.
                    await Task.Delay(2500).ConfigureAwait(false); //wait until next pages are shown and ensure showing success for at least x seocnds
                    Completion?.TrySetResult(DialogResult.Ok);
                }
            }
            finally
            {
                CancellationTokenSource?.SafeDispose(source: nameof(UploadCommand));
                CancellationTokenSource = null;
                // Recomputes the button from the file list after every run, replacing the value
                // OnDialogStateChanged set. For example, after a partial upload the button is
                // enabled again while any allowed file remains.
                ExecuteOnUiThread(UpdateIsUploadButtonEnabled, priority: DispatcherPriority.Normal);
            }
        }
        , this
        );
    }
}
