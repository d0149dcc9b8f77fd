/*
 * Exports a tab's system configuration to a file the user picks, then may offer to upload that
 * file. Subclasses supply the configuration and its header through GetExportConfigurationAsync.
 * LoadAndExportConfigurationAsync drives the flow: it gets the configuration, asks for a path in a
 * save dialog on the UI thread, and runs the export through the system configuration model while a
 * background task handle reports progress. On success, the file goes to the upload dialog only if
 * it exists on disk and the send feature is enabled. Headers come from the imported source when
 * there is one, otherwise from the protocol metadata helper.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZENROVEX.MVVM.Navigation;
using Communication.Common.Data.Configuration;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Microsoft.Win32;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Util;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.SystemConfiguration;
using Visualization.App.ViewModel.Dialog.Fdb;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.ViewState.Data;
using Visualization.App.Utils;
using Visualization.App.Model.Settings;

namespace Visualization.App.ViewModel.SubContent.Configuration.ConfigurationFile
{
    internal abstract class AbstractConfigurationSubContentViewModel : TabSubContentViewModel
    {
        protected AbstractConfigurationSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstanceBundle, INavigationController navigationController, IBusyController busyController) : base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
        {
        }

        /// <summary>
        /// Returns the configuration to export with its file header; a null configuration makes
        /// LoadAndExportConfigurationAsync end quietly, without a dialog or notification.
        /// </summary>
        protected abstract Task<(ISystemConfiguration Configuration, FileHeader FileHeader)> GetExportConfigurationAsync();

        /// <summary>
        /// Returns null when the user closes the dialog without OK, and the caller treats that as a
        /// silent cancel. Only Ibn and IbnZipArchive get an extension, suffix and filter; any other
        /// type throws NotSupportedException before any dialog opens.
        /// </summary>
        private async Task<string> GetExportFilePathAsync(ISystemConfiguration configuration)
        {
            var baseDirectory = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.DefaultSystemConfigurationExportDirectory;
            // The suggested subdirectory for this tab is appended to the configured export
            // directory, and the code tries to create it so the dialog can open there.
            baseDirectory = Path.Combine(baseDirectory, ExportFileNamingUtil.GetSuggestedSubDirectory(TabSourceInfo));
            var subDirectoryExists = false;
            Logging.DirectoryUtil.TryCreateDirectoryWithPermissions(baseDirectory, ref subDirectoryExists);

            // Check which config type
            string fileExtension;
            string fileSuffix;
            string fileFilter;
            switch (configuration.Type)
            {
                case ISystemConfiguration.ConfigurationType.Ibn:
                    fileExtension = "ibn";
                    fileSuffix = ViewLocalizationManager.Instance.TXT_EXPORT_SUFFIX_IBN_CONFIG;
                    fileFilter = ViewLocalizationManager.Instance.TXT_IBN_CONFIG_FILE_FILTER;
                    break;
                case ISystemConfiguration.ConfigurationType.IbnZipArchive:
                    fileExtension = "ibnz";
                    fileSuffix = ViewLocalizationManager.Instance.TXT_EXPORT_SUFFIX_IBN_CONFIG;
                    fileFilter = ViewLocalizationManager.Instance.TXT_IBN_ZIP_CONFIG_FILE_FILTER;
                    break;
                default:
                    throw new NotSupportedException($"Configuration of type '{configuration.Type}' not supported.");
            }

            string filePath = null;

            // The SaveFileDialog is built and shown inside the dispatcher callback, and filePath
            // is assigned from within that lambda.
            await ExecuteOnUiThreadAsync(() =>
            {
                var saveFileDialog = new SaveFileDialog
                {
                    InitialDirectory = baseDirectory,
                    DefaultExt = fileExtension,
                    FileName = ExportFileNamingUtil.GetSuggestedFileName(TabSourceInfo, $".{fileExtension}", DateTime.Now, fileSuffix),
                    Filter = fileFilter,
                    AddExtension = true,
                    ValidateNames = true,
                };

                if (saveFileDialog.ShowDialogCentered() is not DialogResult.OK) return;
                filePath = Path.GetFullPath(saveFileDialog.FileName);
                if (filePath == null) return;
                // If the chosen name lacks the expected extension, it is appended rather than
                // replaced. For example, "report.txt" with Ibn gives extension ".TXT", which does
                // not end with ".ibn", so the path becomes "report.txt.ibn".
                if (!Path.GetExtension(filePath).Trim().ToUpperInvariant().EndsWith($".{fileExtension}", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Warn($"Append .{fileExtension} extension to the file path.");
                    filePath = $"{filePath}.{fileExtension}";
                }
            }, DispatcherPriority.Normal).ConfigureAwait(false);

            return filePath;
        }

        private async Task UploadExportedConfigurationToFdbAsync(ExportResult result, string filePath)
        {
            // Does nothing unless the export succeeded, the file exists and the send feature is
            // on.
            if (!CheckIfSendingExportedFileIsAllowed(result, filePath)) return;

            // Only live sources pass their source id to the upload dialog; other sources pass
            // null.
            var boilerId = TabSourceInfo.SourceType is Common.DataSourceType.Live ? TabSourceInfo.SourceId : null;

            using var dialogViewModel = FdbFileUploadDialogViewModel.CreateForSystemConfigurationUpload(boilerId, filePath);
            await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(false);
        }

        protected async Task<FileHeader> GetFileHeaderInformationAsync(ISystemConfiguration.ConfigurationType configType)
        {
            // Imported sources already carry the header from the file they came from, so no
            // metadata request is made for them.
            if (TabSourceInfo is ImportedDataSourceInfo importedDataSourceInfo)
            {
                return importedDataSourceInfo.FileHeader;
            }
            
            // Maps the configuration type to the file type for the metadata request; any other
            // value throws ArgumentOutOfRangeException.
            var fileType = configType switch
            {
                ISystemConfiguration.ConfigurationType.Ibn => FileType.SystemConfigurationIbn,
                ISystemConfiguration.ConfigurationType.Cfg => FileType.SystemConfigurationCfg,
                ISystemConfiguration.ConfigurationType.IbnZipArchive => FileType.SystemConfigurationIbnZipArchive,
                _ => throw new ArgumentOutOfRangeException(nameof(configType), configType, null)
            };

            var fileHeader = await Dialog.ProtocolMetaData.ProtocolMetaDataHelper
                .GetFileHeaderAsync(TabSourceInfo.SourceId, fileType,false)
                .ConfigureAwait(false);
            return fileHeader;
        }

        protected async Task LoadAndExportConfigurationAsync()
        {
            // The handle is disposed on every exit, including the early returns for a null
            // configuration or a cancelled save dialog.
            using var backgroundTaskHandle = new BackgroundTaskProgressHandle();
            var result = ExportResult.FromError(ExportResultCode.Cancelled);
            var exportedFilePath = string.Empty;

            var viewLoc = ViewLocalizationManager.Instance;
            var wasExportStarted = false;
            try
            {
                var (exportConfiguration, fileHeader) = await GetExportConfigurationAsync().ConfigureAwait(false);
                if (exportConfiguration == null) return;

                exportedFilePath = await GetExportFilePathAsync(exportConfiguration).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(exportedFilePath)) return;

                // The reporter starts observing the handle only after a path is chosen, so
                // cancelling earlier shows no progress notification.
                SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>().ObserveHandle(backgroundTaskHandle);

                backgroundTaskHandle.SetIsRunning(new Notification(viewLoc.NOTIFY_CONFIG_EXPORT_STARTED, "", Notification.Type.Snackbar, Severity.Info, null));
                wasExportStarted = true;

                result = await SimpleIoc.Default.GetInstance<ISystemConfigurationModel>().ExportConfigurationAsync(
                    exportedFilePath,
                    exportConfiguration,
                    fileHeader,
                    backgroundTaskHandle.OnProgressUpdateReceived,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation only changes the handle if it was already marked running, and the
                // method then returns without the success or failure handling below.
                if (backgroundTaskHandle.IsRunning)
                    backgroundTaskHandle.SetIsCancelled(null);
                return;
            }
            catch (Exception e)
            {
                result = ExportResult.FromException(e);
                // Until the handle has been marked running, no progress notification exists, so
                // the error is shown at once in a dialog. Execution then still reaches the failure
                // branch below.
                if (!wasExportStarted)
                {
                    var dialogVm = GenericDialogViewModel
                        .FromError(viewLoc.TXT_DIAG_EXPORT_CONFIG_ERROR_TITLE, ViewLocalizationManager.Instance.GetLocalizedErrorMessage(result.ResultCode))
                        .SetSeverity(result.ResultCode is ExportResultCode.CancelledByUser ? Severity.Info : Severity.Error)
                        .SetException(e)
                        .Build();
                    await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(dialogVm).ConfigureAwait(false);
                }
            }

            if (result.WasSuccessful)
            {
                backgroundTaskHandle.SetIsFinished(new Notification(viewLoc.NOTIFY_CONFIG_EXPORT_FINISHED, "", Notification.Type.Snackbar, Severity.Info, null));
                // The upload is offered only after the finished notification has been set on the
                // handle.
                await UploadExportedConfigurationToFdbAsync(result, exportedFilePath).ConfigureAwait(false);
            }
            else
            {
                var msg = ViewLocalizationManager.Instance.GetLocalizedErrorMessage(result.ResultCode);
                // A user cancellation is reported as Info, and every other failure code as Error.
                var severity = result.ResultCode is ExportResultCode.CancelledByUser ? Severity.Info : Severity.Error;
                backgroundTaskHandle.SetIsFailed(new Notification(viewLoc.TXT_DIAG_EXPORT_CONFIG_ERROR_TITLE, msg, Notification.Type.Dialog, severity, null));
            }
        }

        /// <summary>
        /// caller is filled in by the compiler with the calling member's name, so the log message
        /// shows which flow found the file missing.
        /// </summary>
        private bool CheckIfSendingExportedFileIsAllowed(ExportResult result, string filePath, [CallerMemberName] string caller = null)
        {
            if (!result.WasSuccessful) return false;

            // Check file is valid
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                Logger.Warn($"[{caller}] File '{filePath}' does not exist.");
                return false;
            }

            // Feature must be enabled.
            return ViewFeatureManager.Instance.IsSystemConfigurationFdbSend;
        }
    }
}
