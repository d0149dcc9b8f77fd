/*
 * Sends a stored system configuration to a connected boiler controller, in one of two modes chosen
 * by the constructor's data-source type. In imported mode the configuration comes from an imported
 * file and the user picks a target from CompatibleConnections. OnResumeAsync fills that list, it
 * is refreshed when connections are added, removed or renamed, and OnSuspendAsync removes the
 * event subscriptions again. In live mode the user picks a file for the live connection, and it is
 * imported just for this transfer. Both commands run the same steps in order: licence and
 * permission checks, a confirmation comparing the file header with the device's customer info,
 * locking the connection, then a transfer alongside a progress dialog that shares one cancellation
 * token, with the unlock in a finally block. The transfer goes by runtime configuration type:
 * legacy IBN entries are filtered and sent with per-entry progress, and zipped configurations are
 * sent whole after two timed message steps.
 */
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Common;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.System;
using Communication.Common.Data.Configuration;
using Communication.Connection;
using Communication.Legacy.Ibn.Data;
using Communication.Manager;
using Communication.REST.Data;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Visualization.App.Model.Common;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Exceptions;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Util;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Settings;
using Visualization.App.Model.SystemConfiguration;
using Visualization.App.Model.SystemConfiguration.IO;
using Visualization.App.Utils;
using Visualization.App.View.Dialog;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.ViewModel.SubContent.Configuration.Transfer
{
    /// <summary>
    /// Implements IDataSourceAsyncEventListener so the data source manager can notify it of added
    /// and removed sources; the callbacks only arrive in imported mode, because only then does
    /// OnResumeAsync subscribe.
    /// </summary>
    internal class ConfigurationTransferViewModel : BaseViewModel, IDataSourceAsyncEventListener
    {
        /// <summary>
        /// Compared with the connection's CurrentPermission using &lt;, so any permission ordered
        /// below Admin makes CheckIfTransferIsAllowedAsync refuse the transfer.
        /// </summary>
        private const Permission MIN_PERMISSION_FOR_TRANSFER = Permission.Admin;

        /// <summary>
        /// Delay in milliseconds before the configuration transfer process is started.
        /// This is only used when importing a configuration file with all configurations
        /// in a single file.
        /// </summary>
        private const int TRANSFER_PROGRESS_SINGLE_FILE_STEP_DELAY = 500;

        /// <summary>
        /// Only set when this view model is created with an <see cref="ImportedDataSourceInfo"/>.
        /// </summary>
        private readonly ImportedDataSourceInfo? _importedDataSourceInfo;

        /// <summary>
        /// Only set when this view model is created with a <see cref="LiveDataSourceInfo"/>.
        /// </summary>
        private readonly LiveDataSourceInfo? _liveDataSourceInfo;

        /// <summary>
        /// Resolved once from the IoC container in the constructor and used to load configurations,
        /// find compatible connections, import files and lock or unlock connections around
        /// transfers.
        /// </summary>
        private readonly ISystemConfigurationModel _configurationModel;
        private bool _backingFieldIsUpdatingCompatibleConnections;
        /// <summary>
        /// Filled by GetImportedConfigurationAsync on its first call when a configuration exists;
        /// later calls return this same instance without asking the model again.
        /// </summary>
        private ISystemConfiguration? _importedConfigurationCache;
        /// <summary>
        /// Command backing fields are filled with ??= on the first read of their property, so each
        /// command property returns one instance for the lifetime of the view model.
        /// </summary>
        private IAsyncCommand<ConnectionIdAndNameRecord>? _backingFieldTransferConfigurationCommand;
        private IAsyncCommand? _backingFieldChooseAndTransferConfigurationCommand;
        private IAsyncCommand? _backingFieldUpdateCompatibleConnectionsCommand;
        
        /// <summary>
        /// At most one of the two source fields is set. A data source of any other
        /// AbstractDataSourceInfo subtype leaves both null, and then both the imported-only and the
        /// live-only commands throw InvalidOperationException.
        /// </summary>
        public ConfigurationTransferViewModel(AbstractDataSourceInfo dataSourceInfo) : base(null!)
        {
            if (dataSourceInfo == null)
            {
                throw new ArgumentNullException(nameof(dataSourceInfo));
            }

            if (dataSourceInfo is ImportedDataSourceInfo importedSource)
            {
                _importedDataSourceInfo = importedSource;
            }
            else if(dataSourceInfo is LiveDataSourceInfo liveSource)
            {
                _liveDataSourceInfo = liveSource;
            }

            _configurationModel = SimpleIoc.Default.GetInstance<ISystemConfigurationModel>();
            // The collection is built inside ExecuteOnUiThread, and each later ReplaceRange on it
            // also runs through ExecuteOnUiThreadAsync.
            CompatibleConnections = ExecuteOnUiThread(() =>
            {
                return new RangedObservableCollection<ConnectionIdAndNameRecord>();
            });
        }

        #region Public

        /// <summary>
        /// Can only be true when this view model is created for an import source which has configurations.
        /// </summary>
        public bool HasImportedConfiguration => _importedDataSourceInfo?.HasConfiguration ?? false;

        /// <summary>
        /// True while UpdateCompatibleConfigurationConnectionsAsync runs, and reset in its finally
        /// block; setting the current value again raises no property change.
        /// </summary>
        public bool IsUpdatingCompatibleConnections
        {
            get => _backingFieldIsUpdatingCompatibleConnections;
            private set
            {
                if (_backingFieldIsUpdatingCompatibleConnections == value)
                {
                    return;
                }

                _backingFieldIsUpdatingCompatibleConnections = value;
                RaisePropertyChanged(nameof(IsUpdatingCompatibleConnections));
            }
        }

        /// <summary>
        /// Lists the connections the imported configuration can be sent to, each with a display
        /// name; every refresh replaces the whole content, and the view passes an entry to
        /// TransferImportedConfigurationCommand.
        /// </summary>
        public RangedObservableCollection<ConnectionIdAndNameRecord> CompatibleConnections { get; }
        
        /// <summary>
        /// Subscribes only when an imported configuration exists, which is the same condition
        /// OnSuspendAsync uses to unsubscribe. It refreshes the target list first and then fills
        /// the configuration cache, so the first transfer does not have to load the file.
        /// </summary>
        public override async Task OnResumeAsync()
        {
            if (HasImportedConfiguration)
            {
                IDataSourceManager dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
                dataSourceManager.SubscribeToEvents(this);
                dataSourceManager.OnDataSourceRenamed += OnDataSourceRenamed;
                await UpdateCompatibleConfigurationConnectionsAsync();
                await GetImportedConfigurationAsync();
            }
        }

        public override Task OnSuspendAsync()
        {
            if (HasImportedConfiguration)
            {
                IDataSourceManager dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
                dataSourceManager.UnsubscribeFromEvents(this);
                dataSourceManager.OnDataSourceRenamed -= OnDataSourceRenamed;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only renames of connection sources matter here, because connection names appear in
        /// CompatibleConnections; the event handler returns void, so the refresh is started without
        /// awaiting it.
        /// </summary>
        private void OnDataSourceRenamed(object? sender, DataSourceManagerEventArgs e)
        {
            if (e.DataSourceInfo.SourceType == DataSourceType.Connection)
            {
                TaskUtilities.FireAndForgetSafeAsync(UpdateCompatibleConfigurationConnectionsAsync(), this);
            }
        }

        /// <summary>
        /// A new connection may be compatible, so the list is rebuilt; the method returns true in
        /// every case.
        /// </summary>
        public async Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
        {
            if (eventArgs.IsConnection)
            {
                await UpdateCompatibleConfigurationConnectionsAsync();
            }
            return true;
        }

        /// <summary>
        /// Nothing needs to happen before removal; the list is updated in OnDataSourceRemoveAsync.
        /// </summary>
        public Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The removed connection's ID is passed as ignoreSourceId, so it is filtered out of the
        /// rebuilt list even if GetCompatibleConnection still returns it.
        /// </summary>
        public async Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
        {
            if (eventArgs.IsConnection)
            {
                await UpdateCompatibleConfigurationConnectionsAsync(ignoreSourceId: eventArgs.SourceInfo.SourceId);
            }
        }

        /// <summary>
        /// Throws for live sources. For an imported source with a configuration, the first call
        /// loads it by SourceId and later calls return the cached object; without a configuration
        /// the cache stays unset and null is returned.
        /// </summary>
        private async Task<ISystemConfiguration> GetImportedConfigurationAsync()
        {
            if (_importedDataSourceInfo == null)
            {
                throw new InvalidOperationException("This method can only be used for imported data sources!");
            }

            if (HasImportedConfiguration && _importedConfigurationCache == null)
            {
                _importedConfigurationCache = await _configurationModel.GetSystemConfigurationAsync(_importedDataSourceInfo.SourceId, default);
            }

            return _importedConfigurationCache!;
        }
        
        /// <summary>
        /// Checks if the selected source file's <see cref="FileHeader"/> matches the selected connection/target device.
        /// If there are mismatches, the user is asked for confirmation.
        /// </summary>
        /// <param name="fileHeader">The header of the selected source file (e.g. IBN file)</param>
        /// <param name="connection">The selected connection/target device</param>
        /// <param name="ownerDialog">The window dialog this dialog shall be placed in and inside of or null</param>
        /// <returns>A task that boolean indicating whether the user confirmed the transfer.</returns>
        private async Task<bool> AskUserForConfirmationAsync(FileHeader fileHeader, IBoilerConnection connection, IWindowDialog? ownerDialog = null)
        {
            // Header values from the file; the boiler and manufacturer IDs are nullable, and a
            // missing one never equals the device's long value, so it always produces a warning.
            Communication.Common.Data.Version? ibnSoftwareVersion = fileHeader.ControllerSoftwareVersion;
            long? ibnBoilerId = fileHeader.BoilerId;
            long? ibnBoilerEqId = fileHeader.ManufacturerId;

            // If the device's customer info cannot be read, an error dialog with the localized
            // status code is shown and false is returned, so no confirmation is offered and the
            // transfer does not start.
            GetCustomerInfoResponse infoResponse = await connection.GetCustomerInfoAsync(new GetCustomerInfoRequest()).ConfigureAwait(false);
            if (!infoResponse.WasSuccessful)
            {
                GenericDialogViewModel getInfoErrorVm = GenericDialogViewModel.FromError(ViewLocalizationManager.Instance.DIAG_CONFIG_TRANSFER_CONFIRMATION_TITLE, infoResponse.StatusCode.GetLocalizedMessage())
                                                                               .SetOwnerDialog(ownerDialog)
                                                                               .Build();

                await DialogController.ShowDialogAsync(getInfoErrorVm).ConfigureAwait(true);
                return false;
            }

            // Device-side values: the software version comes from the connection info and both IDs
            // come from the customer info response, so that each compares with its header
            // counterpart.
            Communication.Common.Data.Version? amaxSoftwareVersion = connection.ConnectionInfo.BoilerSoftwareVersion;
            long amaxBoilerId = infoResponse.BoilerInformation.BoilerId;
            long amaxBoilerEqId = infoResponse.BoilerInformation.ManufacturerId;

            // Holds at most three warnings, one for each field that differs.
            var warnings = new List<string>(capacity: 3);
            if (ibnSoftwareVersion != amaxSoftwareVersion)
            {
                string warning = string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.TXT_CONFIG_TRANSFER_NON_MATCHING_VERSION, ibnSoftwareVersion, amaxSoftwareVersion);
                warnings.Add(warning);
            }

            if (ibnBoilerId != amaxBoilerId)
            {
                // Example: a header without a boiler ID against device ID 1234 puts "-" and 1234
                // into the localized template.
                string ibnBoilerIdString = !ibnBoilerId.HasValue ? "-" : ibnBoilerId.Value.ToString(CultureInfo.InvariantCulture);

                string warning = string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.TXT_CONFIG_TRANSFER_NON_MATCHING_ID, ibnBoilerIdString, amaxBoilerId);
                warnings.Add(warning);
            }

            if (ibnBoilerEqId != amaxBoilerEqId)
            {
                string ibnBoilerEqIdString = !ibnBoilerEqId.HasValue ? "-" : ibnBoilerEqId.Value.ToString(CultureInfo.InvariantCulture);
                string warning = string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.TXT_CONFIG_TRANSFER_NON_MATCHING_MANUFACTURER_ID, ibnBoilerEqIdString, amaxBoilerEqId);
                warnings.Add(warning);
            }

            // The confirmation is always an OK/Cancel warning. When warnings exist, it is retitled
            // as a safety check, and its details hold the intro text followed by each warning.
            var confirmVmBuilder = GenericDialogViewModel.FromWarning(ViewLocalizationManager.Instance.DIAG_CONFIG_TRANSFER_CONFIRMATION_TITLE, ViewLocalizationManager.Instance.DIAG_CONFIG_TRANSFER_CONFIRMATION_MSG)
                .SetDisplayButtons(MessageBoxButton.OKCancel)
                .SetSeverity(Severity.Exception)
                .SetOwnerDialog(ownerDialog);

            bool hasWarnings = warnings.IsNotEmpty();
            if(hasWarnings)
            {
                confirmVmBuilder.SetTitle(ViewLocalizationManager.Instance.DIAG_CONFIG_TRANSFER_SAFETY_CHECK_TITLE);

                var details = new StringBuilder();
                details.Append(ViewLocalizationManager.Instance.TXT_CONFIG_TRANSFER_SAFETY_CHECK_WARNING);
                foreach (string warning in warnings)
                {
                    // The two AppendLine calls leave an empty line between the intro and the first
                    // warning, and between warnings.
                    details.AppendLine();
                    details.AppendLine();
                    details.Append(warning);
                }
                confirmVmBuilder.SetDetails(details.ToString());
            }

            GenericDialogViewModel confirmVm = confirmVmBuilder.Build();
            confirmVm.OkButtonText = ViewLocalizationManager.Instance.BTN_CONFIG_TRANSFER_CONFIRM;
            // Only DialogResult.OK counts as confirmation; closing the dialog any other way gives
            // false.
            bool confirmed = await DialogController.ShowDialogAsync(confirmVm).ConfigureAwait(true) == DialogResult.OK;
            // With no warnings a single dialog decides. With warnings and a first OK, a second,
            // Yes/No dialog has to be passed as well.
            if (!hasWarnings || !confirmed)
            {
                return confirmed;
            }

            // 2. Confirmation
            confirmVmBuilder = GenericDialogViewModel.FromWarning(ViewLocalizationManager.Instance.DIAG_CONFIG_TRANSFER_SAFETY_CHECK_TITLE, ViewLocalizationManager.Instance.DIAG_CONFIG_TRANSFER_EXTRA_CONFIRMATION_MSG)
                .SetDisplayButtons(MessageBoxButton.YesNo)
                .SetSeverity(Severity.Exception)
                .SetOwnerDialog(ownerDialog);

            // The second dialog keeps the same owner dialog and replaces the yes and no labels
            // with continue and abort wording.
            confirmVm = confirmVmBuilder.Build();
            confirmVm.YesButtonText = ViewLocalizationManager.Instance.BTN_YES_CONTINUE;
            confirmVm.NoButtonText = ViewLocalizationManager.Instance.BTN_NO_ABORT;
            confirmed = await DialogController.ShowDialogAsync(confirmVm).ConfigureAwait(true) == DialogResult.OK;

            return confirmed;
        }

        /// <summary>
        /// The licence is checked before the permission, so an unlicensed feature is reported first
        /// whatever the user's permission is; each failed check shows its own dialog and returns
        /// false.
        /// </summary>
        private async Task<bool> CheckIfTransferIsAllowedAsync(IBoilerConnection connection, IWindowDialog? ownerDialog = null)
        {
            if(!await CheckIfConfigurationResetIsLicensedAsync(ownerDialog).ConfigureAwait(true))
            {
                return false;
            }

            if (connection.StatusInfo.CurrentPermission < MIN_PERMISSION_FOR_TRANSFER)
            {
                GenericDialogViewModel insufficientPermissionsVm = GenericDialogViewModel.FromWarning(ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_TITLE, ViewLocalizationManager.Instance.DIAG_TRANSFER_NOT_SUFFICIENT_PERMISSION)
                                                                                   .SetOwnerDialog(ownerDialog)
                                                                                   .Build();

                await DialogController.ShowDialogAsync(insufficientPermissionsVm).ConfigureAwait(false);
                return false;
            }

            return true;
        }

        private async Task<bool> CheckIfConfigurationResetIsLicensedAsync(IWindowDialog? ownerDialog = null)
        {
            // When the licence flag from ViewFeatureManager is false, a warning is logged, an
            // error dialog is shown and false is returned.
            bool isConfigurationLicensed = ViewFeatureManager.Instance.IsSystemConfigurationReSet;
            if (!isConfigurationLicensed)
            {
                Logger.Warn("[CheckIfConfigurationResetIsLicensedAsync] Feature not licensed.");
                GenericDialogViewModel diagVm = GenericDialogViewModel.FromError(ViewLocalizationManager.Instance.DIAG_FEATURE_NOT_LICENSED_TITLE, ViewLocalizationManager.Instance.DIAG_FEATURE_NOT_LICENSED_MSG)
                                                                      .SetOwnerDialog(ownerDialog)
                                                                      .Build();

                await DialogController.ShowDialogAsync(diagVm).ConfigureAwait(true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Used by the imported-file command. It shows the progress dialog on a background task and
        /// starts the transfer at the same time, both sharing one CancellationTokenSource. Because
        /// of WhenAll it completes only after the transfer has finished and the user has closed the
        /// dialog.
        /// </summary>
        private async Task TransferConfigurationAsync(IBoilerConnection connection, ISystemConfiguration configuration)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }


            // The using statement disposes the source only after WhenAll, that is after both tasks
            // have ended, so the dialog task's Cancel call never reaches a disposed source.
            using var ctsSource = new CancellationTokenSource();
            GenericDialogViewModel dialogVm = GetConfigTransferProgressDialog();

            var dialogTask = Task.Run(async () =>
            {
                if (await DialogController.ShowDialogAsync(dialogVm).ConfigureAwait(false) == DialogResult.Cancel)
                {
                    try
                    {
                        dialogVm.Description = ViewLocalizationManager.Instance.TXT_IS_CANCELLING;
                        // Exceptions thrown by Cancel, such as those from registered callbacks,
                        // are logged and not passed on, so the dialog task still completes.
                        ctsSource.Cancel();
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to cancel configuration file transfer.", e);
                    }
                }
            });

            var transferTask = TransferConfigurationWithDialogAsync(connection, configuration, dialogVm, ctsSource.Token);

            await Task.WhenAll(transferTask, dialogTask);
        }

        /// <summary>
        /// Argument checks throw synchronously, before any task exists. The work then runs on the
        /// thread pool and picks a routine by runtime type; any other type makes the returned task
        /// fault with NotSupportedException.
        /// </summary>
        private Task TransferConfigurationWithDialogAsync(IBoilerConnection connection, ISystemConfiguration configuration, GenericDialogViewModel progressDialogVm, CancellationToken cancellationToken)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            return Task.Run(async () =>
            {
                if(configuration is IbnConfiguration ibnConfiguration)
                {
                    await TransferLegacyIbnConfigurationAsync(connection, ibnConfiguration, progressDialogVm, cancellationToken);
                }
                else if(configuration is IbnZipConfiguration ibnZipConfiguration)
                {
                    await TransferIbnZipConfigurationAsync(connection, ibnZipConfiguration, progressDialogVm, cancellationToken);
                }
                else
                {
                    throw new NotSupportedException($"Configuration of type '{configuration?.GetType()}' is not supported!");
                }
            });
        }

        /// <summary>
        /// Shared by both commands: an OK/Cancel info dialog with intermediate-progress severity
        /// and OK disabled, so at first only Cancel can close it; the legacy routine and the import
        /// failure path enable OK again.
        /// </summary>
        private static GenericDialogViewModel GetConfigTransferProgressDialog()
        {
            GenericDialogViewModel dialogVm = GenericDialogViewModel.FromInfo(ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_TITLE, ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_START)
                                                            .SetDisplayButtons(MessageBoxButton.OKCancel)
                                                            .SetSeverity(Severity.IntermediateProgress)
                                                            .Build();
            dialogVm.IsOkOrYesButtonEnabled = false;
            return dialogVm;
        }

        private async Task TransferIbnZipConfigurationAsync(IBoilerConnection connection, IbnZipConfiguration ibnZipConfiguration, GenericDialogViewModel progressDialogVm, CancellationToken token)
        {
            // Because configurations for ODU 2.0 need to be uploaded as a whole in a compressed file,
            // fake progress is simulated to provide feedback regarding the progress of this configuration process.
            void SafeSetMessage(string message)
            {
                // Skips updates once cancellation is requested, so the cancelling text the dialog
                // task wrote is not overwritten by a progress message.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                progressDialogVm.Description = message;
            }

            try
            {
                // Two steps of 500 ms each, about one second, come before the real request. A
                // cancel during either delay throws OperationCanceledException, which is caught
                // below, so the method returns without sending anything.
                SafeSetMessage(ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_START);
                await Task.Delay(TRANSFER_PROGRESS_SINGLE_FILE_STEP_DELAY, token).ConfigureAwait(false);
                SafeSetMessage(ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_PROGRESS_SINGLE_FILE);
                await Task.Delay(TRANSFER_PROGRESS_SINGLE_FILE_STEP_DELAY, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Exit task
                return;
            }

            // No progress listener is passed because the configuration is sent as one piece; the
            // token still is. The success text joins the success and restarting lines, and
            // ApplyResponse decides how the dialog shows the result.
            SetSystemConfigurationRequest request = new SetSystemConfigurationRequest(configuration: ibnZipConfiguration, progressListener: null, cancellationToken: token);
            SetSystemConfigurationResponse result = await connection.SetSystemConfigurationAsync(request).ConfigureAwait(false);
            string resultMessage = ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_SUCCESS + Environment.NewLine +  ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_SUCCESS_RESTARTING;
            progressDialogVm.ApplyResponse(result, successText: resultMessage);
        }

        private async Task TransferLegacyIbnConfigurationAsync(IBoilerConnection connection, IbnConfiguration ibnConfig, GenericDialogViewModel progressDialogVm, CancellationToken token)
        {
            // From here on only legacy IBN config are supported -> other types should have been filtered out previously

            BoilerControllerType controllerType = connection.ConnectionInfo.ControllerType;
            // Entries are filtered for the target controller before counting, so the progress text
            // counts against the entries actually sent; for example, 120 entries with 20 dropped
            // show the counter out of 100.
            ibnConfig = GetLegacyIbnTransferConfiguration(ibnConfig, controllerType);
            int totalCount = ibnConfig.ConfigurationEntries.Count;
            string progressText = ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_PROGRESS;

            // The request calls this callback with a running counter; once cancellation is
            // requested it stops writing, so the cancelling message stays visible.
            var request = new SetSystemConfigurationRequest(ibnConfig, counter =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                var progressMsg = string.Format(CultureInfo.InvariantCulture, progressText, counter, totalCount);
                progressDialogVm.Description = progressMsg;
            }, token);

            SetSystemConfigurationResponse result = await connection.SetSystemConfigurationAsync(request).ConfigureAwait(false);

            // Any failed entry makes the result show as a partial transfer with warning severity,
            // whatever WasSuccessful says; WasSuccessful is only read when the list of failed
            // entries is empty.
            bool isAmbiguous = result.FailedConfigurationEntryInfos.Count > 0;

            // The transfer is over at this point: Cancel is disabled and OK is enabled, so the
            // user can close the dialog and let the dialog task that runs alongside complete.
            progressDialogVm.IsCancelButtonEnabled = false;
            progressDialogVm.IsOkOrYesButtonEnabled = true;

            if (isAmbiguous)
            {
                progressDialogVm.MessageSeverity = Severity.Warning;

                int failedEntryCount = result.FailedConfigurationEntryInfos.Count;
                // One failure uses the singular text; otherwise the count goes into the plural
                // template, for example 3 failures give the failed-entries text formatted with 3.
                progressDialogVm.Description = failedEntryCount == 1 ? ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_FAILED_ENTRY : 
                                                                       string.Format(CultureInfo.InvariantCulture, ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_FAILED_ENTRIES, failedEntryCount);

                var builder = new StringBuilder();
                builder.AppendLine(ViewLocalizationManager.Instance.TXT_CONFIG_TRANSFER_WITH_FAILED_ENTRIES);
                // The details start with the intro line, then list each failed entry info on its
                // own line after a bullet marker.
                foreach (string failedInfo in result.FailedConfigurationEntryInfos)
                {
                    builder.AppendLine();
                    builder.Append("▸ ");
                    builder.Append(failedInfo);
                }
                progressDialogVm.Details = builder.ToString();
            }
            else
            {
                progressDialogVm.Description = result.WasSuccessful ? ViewLocalizationManager.Instance.DIAG_TRANSFER_CONFIGURATION_SUCCESS : result.StatusCode.GetLocalizedMessage();
                progressDialogVm.MessageSeverity = result.WasSuccessful ? Severity.None : Severity.Error;
            }
        }

        /// <summary>
        /// Throws unless the type is LegacyIbn. Each entry's key is chosen by subtype
        /// (configuration group, window ID or internal ID), and other subtypes get null. Entries
        /// are kept only when the key is not blank and is not "Group" or "Window", compared without
        /// regard to case.
        /// </summary>
        private IbnConfiguration GetLegacyIbnTransferConfiguration(IbnConfiguration ibn, BoilerControllerType targetType)
        {
            if (ibn.Type != ISystemConfiguration.ConfigurationType.LegacyIbn)
            {
                throw new NotSupportedException("Config type " + ibn.Type + " is not supported by this method!");
            }

            // Only take compatible entries
            IEnumerable<IbnFileMenuEntry> compatibleEntries = ibn.ConfigurationEntries.Where(ibnEntry =>
            {
                string id = ibnEntry switch
                {
                    IbnFileConfigurationCodeEntry entry => entry.ConfigurationGroup,
                    IbnFileHeatingTimeEntry entry => entry.WindowId,
                    IbnFileValueEntry entry => entry.InternalId,
                    _ => null
                };

                return !string.IsNullOrWhiteSpace(id) && !"Group".Equals(id, StringComparison.InvariantCultureIgnoreCase) && !"Window".Equals(id, StringComparison.InvariantCultureIgnoreCase);
            });

            // For OduV1 targets only value entries remain; configuration-code and heating-time
            // entries are dropped.
            if (targetType == BoilerControllerType.OduV1)
            {
                // Go 2.0 supports all config entries -> no need for filtering
                compatibleEntries = compatibleEntries.Where(x => x is not IbnFileConfigurationCodeEntry and not IbnFileHeatingTimeEntry);
            }

            // Materialising the list once means the logged count and the entries of the new
            // configuration come from the same single run of the deferred filters.
            var filteredEntries = compatibleEntries.ToList();

            int count = filteredEntries.Count;
            Logger.Info("Created " + count + " entries for transfer.");

            // Builds a new IbnConfiguration for the target type instead of changing the one passed
            // in.
            return new IbnConfiguration(filteredEntries, targetType);
        }

        /// <summary>
        /// The start folder is the default export directory from settings plus a subfolder derived
        /// from the live source. Creating it is attempted and the result is ignored, so the dialog
        /// opens even if creation fails. The method needs _liveDataSourceInfo and is only reached
        /// from the live command.
        /// </summary>
        private async Task<string?> GetConfigurationImportFilePathAsync(BoilerControllerType controllerType)
        {
            string baseDirectory = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.DefaultSystemConfigurationExportDirectory;
            baseDirectory = Path.Combine(baseDirectory, ExportFileNamingUtil.GetSuggestedSubDirectory(_liveDataSourceInfo!));
            _ = DirectoryUtil.TryCreateDirectoryWithPermissions(baseDirectory, out _);
            string fileExtension;
            string fileFilter;
            // The file type follows the controller: OduV1 and Unknown use the .ibn filter, OduV2
            // uses the .ibnz zip filter, and any other type throws before a dialog is shown.
            switch (controllerType)
            {
                case BoilerControllerType.OduV1:
                case BoilerControllerType.Unknown:
                {
                    fileExtension = "ibn";
                    fileFilter = ViewLocalizationManager.Instance.TXT_IBN_CONFIG_FILE_FILTER;
                    break;
                }
                case BoilerControllerType.OduV2:
                {
                    fileExtension = "ibnz";
                    fileFilter = ViewLocalizationManager.Instance.TXT_IBN_ZIP_CONFIG_FILE_FILTER;
                    break;
                }
                default:
                {
                    throw new NotSupportedException($"Boiler controller of type '{controllerType}' not supported.");
                }
            }
            // The file dialog runs through ExecuteOnUiThreadAsync and requires an existing file;
            // the result is the full path, or null when the dialog does not return OK.
            var filePath = await ExecuteOnUiThreadAsync(() =>
            {
                var dialog = new OpenFileDialog
                {
                    InitialDirectory = baseDirectory,
                    DefaultExt = fileExtension,
                    Filter = fileFilter,
                    ValidateNames = true,
                    CheckPathExists = true,
                    CheckFileExists = true
                };

                if (dialog.ShowDialogCentered() != DialogResult.OK)
                {
                    return null;
                }
                return Path.GetFullPath(dialog.FileName);
            }).ConfigureAwait(false);
            return filePath;
        }

        /// <summary>
        /// Returns at once for live sources. It loads the configuration from the model instead of
        /// the cache to get its type and source controller type, then asks for compatible
        /// connections, drops ignoreSourceId and gives each a display name. If no configuration is
        /// found, the list is left as it was, and the finally block still clears the busy flag.
        /// </summary>
        private async Task UpdateCompatibleConfigurationConnectionsAsync(string? ignoreSourceId = null)
        {
            if (_importedDataSourceInfo == null)
            {
                return;
            }

            try
            {
                IsUpdatingCompatibleConnections = true;
                ISystemConfiguration? deviceConfiguration = await _configurationModel.GetSystemConfigurationAsync(_importedDataSourceInfo.SourceId, default);
                if (deviceConfiguration == null)
                {
                    return;
                }

                ISystemConfiguration.ConfigurationType deviceConfigurationType = deviceConfiguration.Type;
                BoilerControllerType? sourceControllerType = deviceConfiguration.SourceControllerType;
                var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
                var temp = _configurationModel.GetCompatibleConnection(deviceConfigurationType, sourceControllerType)
                                              .Where(x => ignoreSourceId == null || !ignoreSourceId.Equals(x.ConnectionInfo.ConnectionId))
                                              .Select(x =>
                                              {
                                                  string id = x.ConnectionInfo.ConnectionId;
                                                  // Example: a connection with no registered source
                                                  // name, or an empty one, is shown by its
                                                  // ConnectionString.
                                                  string name = dataSourceManager.GetSourceName(id)?.Name;
                                                  if (string.IsNullOrEmpty(name))
                                                  {
                                                      name = x.ConnectionInfo.ConnectionString;
                                                  }
                                                  return new ConnectionIdAndNameRecord(id, name);
                                              }).ToList();
                // The list is built first and then swapped in with one ReplaceRange call inside
                // ExecuteOnUiThreadAsync.
                await ExecuteOnUiThreadAsync(() =>
                {
                    CompatibleConnections.ReplaceRange(temp);
                });
            }
            finally
            {
                IsUpdatingCompatibleConnections = false;
            }
        }

        /// <summary>
        /// Imported-mode command. It returns quietly when there is no configuration or the target
        /// ID is blank, and throws when no connection has that ID. It then runs the licence and
        /// permission checks and the confirmation before locking the connection, loading the cached
        /// configuration and transferring.
        /// </summary>
        public IAsyncCommand<ConnectionIdAndNameRecord> TransferImportedConfigurationCommand => _backingFieldTransferConfigurationCommand ??= new AsyncCommand<ConnectionIdAndNameRecord>(async selectedTarget =>
        {
            if (_importedDataSourceInfo == null)
            {
                throw new InvalidOperationException("This command can only be used for imported configuration files.");
            }

            if (!HasImportedConfiguration)
            {
                Logger.Debug($"[{nameof(TransferImportedConfigurationCommand)}] {nameof(HasImportedConfiguration)} is false");
                return;
            }

            string targetConnectionId = selectedTarget.ConnectionId;
            if (string.IsNullOrWhiteSpace(targetConnectionId))
            {
                return;
            }
            Logger.Info($"[{nameof(TransferImportedConfigurationCommand)}] {_importedDataSourceInfo.FileName} -> {selectedTarget.ConnectionName}");

            var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            IBoilerConnection? connection = connectionsManager.GetConnection(targetConnectionId);
            if (connection == null)
            {
                throw new KeyNotFoundException("Could not find a connection with the provided ID!");
            }

            if (!await CheckIfTransferIsAllowedAsync(connection))
            {
                return;
            }

            if (!await AskUserForConfirmationAsync(_importedDataSourceInfo.FileHeader, connection).ConfigureAwait(true))
            {
                return;
            }
            try
            {
                // The lock covers the whole transfer, including the time the progress dialog stays
                // open afterwards, because TransferConfigurationAsync waits for the dialog; the
                // finally block releases it even if the transfer throws.
                _configurationModel.LockConnection(targetConnectionId, true);
                ISystemConfiguration? configuration = await GetImportedConfigurationAsync().ConfigureAwait(false);
                await TransferConfigurationAsync(connection, configuration).ConfigureAwait(true);
            }
            finally
            {
                _configurationModel.LockConnection(targetConnectionId, false);
            }
        }, this);

        /// <summary>
        /// Live-mode command: the user picks a file that fits the controller type, busy mode is
        /// held until the command ends, and a single progress dialog is used for the import, the
        /// checks, the confirmation and the transfer.
        /// </summary>
        public IAsyncCommand ChooseAndTransferConfigurationCommand => _backingFieldChooseAndTransferConfigurationCommand ??= new AsyncCommand(async () =>
        {
            if(_liveDataSourceInfo == null)
            {
                throw new InvalidOperationException("This command can only be executed for live data sources!");
            }

            var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            IBoilerConnection connection = connectionsManager.GetConnection(_liveDataSourceInfo.SourceId);
            string connectionId = connection.ConnectionInfo.ConnectionId; // may be different from the source ID
            var controllerType = connection.ConnectionInfo.ControllerType;
            // A blank path means the file dialog was cancelled, so the command returns before busy
            // mode or any dialog begins.
            string? importFilePath = await GetConfigurationImportFilePathAsync(controllerType).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(importFilePath)) // Canceled
            {
                return;
            }

            using BusyHandle? busyHandle = await BusyController.EnterBusyModeAsync();

            GenericDialogViewModel progressDialog = GetConfigTransferProgressDialog();
            progressDialog.Description = ViewLocalizationManager.Instance.NOTIFY_IMPORT_STARTED;

            // The dialog task disposes this source when the dialog closes, and Cancel on the
            // dialog cancels it.
            var cts = new CancellationTokenSource();
            Task progressDialogTask = Task.Run(async () =>
            {
                try
                {
                    if (await DialogController.ShowDialogAsync(progressDialog).ConfigureAwait(false) == DialogResult.Cancel)
                    {
                        progressDialog.Description = ViewLocalizationManager.Instance.TXT_IS_CANCELLING;
                        cts.SafeCancel();
                    }
                }
                finally
                {
                    cts.SafeDispose();
                }
            });

            // Waits up to 7000 ms for the progress dialog to activate, so that dialogs opened
            // later with it as owner appear above it; on timeout only a warning is logged and the
            // flow goes on, followed by a 500 ms pause.
            if (!await progressDialog.WaitForActivationAsync(7000))
            {
                Logger.Warn($"[{nameof(ConfigurationTransferViewModel)}.{nameof(ChooseAndTransferConfigurationCommand)}] Progress dialog was not activated. Dialogs may appear in wrong order.");
            }
            await Task.Delay(TRANSFER_PROGRESS_SINGLE_FILE_STEP_DELAY);

            // The import writes its progress into the dialog. If the import fails, the dialog
            // already shows the error with OK enabled, so the command just returns and leaves the
            // dialog for the user to close.
            SystemConfigurationImportResult? configImportResult = await ImportFileWithDialogAsync(importFilePath, progressDialog, cts.Token).ConfigureAwait(true);
            if (configImportResult is not { WasSuccessful: true })
            {
                return;
            }

            if (!await CheckIfTransferIsAllowedAsync(connection, progressDialog).ConfigureAwait(true))
            {
                // A refused check or a declined confirmation ends the flow here, and the progress
                // dialog's Cancel is invoked before the command returns.
                progressDialog.Cancel();
                return;
            }

            if (!await AskUserForConfirmationAsync(configImportResult.DataSourceInfo.FileHeader, connection, progressDialog).ConfigureAwait(true))
            {
                progressDialog.Cancel();
                return;
            }

            try
            {
                // Locks by the ConnectionInfo ID, the same ID used to unlock in the finally block.
                _configurationModel.LockConnection(connectionId, true);
                ISystemConfiguration configuration = configImportResult.Configuration;
                var transferTask = TransferConfigurationWithDialogAsync(connection, configuration, progressDialog, cts.Token);
                // Waits for both the transfer and the dialog task, so the command, its lock and
                // busy mode end only after the user closes the progress dialog.
                await Task.WhenAll(transferTask, progressDialogTask);
            }
            finally
            {
                _configurationModel.LockConnection(connectionId, false);
            }
        }, this);

        /// <summary>
        /// Manual refresh of the target list; does nothing when no imported configuration exists.
        /// </summary>
        public IAsyncCommand UpdateCompatibleConnectionsCommand => _backingFieldUpdateCompatibleConnectionsCommand ??= new AsyncCommand(async () =>
        {
            if (!HasImportedConfiguration)
            {
                Logger.Debug($"[{nameof(UpdateCompatibleConnectionsCommand)}] {nameof(HasImportedConfiguration)} is false");
                return;
            }

            await UpdateCompatibleConfigurationConnectionsAsync().ConfigureAwait(true);
        }, this);

        #endregion

        /// <summary>
        /// Imports the file only for the transfer (isJustForTransfer: true) and reports progress to
        /// the dialog. On failure the dialog switches to an error, with Cancel disabled and OK
        /// enabled. The returned ConfigurationImportResult can be null, and the caller treats that
        /// as not successful.
        /// </summary>
        private async Task<SystemConfigurationImportResult?> ImportFileWithDialogAsync(string importFilePath, GenericDialogViewModel progressDialogVm, CancellationToken cancellationToken)
        {
            ViewLocalizationManager viewLoc = ViewLocalizationManager.Instance;

            // Example: a progress value of 42 is formatted into the percent template using the UI
            // culture.
            void OnImportProgressChanged(object? sender, ProgressChangedEventArgs e)
            {
                progressDialogVm.Description = string.Format(viewLoc.UiCulture, viewLoc.TXT_DIAG_IMPORT_PROGRESS_PERCENT, e.Progress);
            }

            progressDialogVm.Description = viewLoc.TXT_DIAG_IMPORT_PROGRESS;

            // only single file configurations can be imported (= imported controller configs).
            // configurations that have been exported with this PC Tool, are safe to be imported as they have all been verified previously.
            MultiImportResults importResult = await _configurationModel.ImportConfigurationAsync(importFilePath, OnImportProgressChanged, cancellationToken, isJustForTransfer: true).ConfigureAwait(false);

            if (!importResult.WasSuccessful)
            {
                progressDialogVm.Description = viewLoc.GetLocalizedErrorMessage(importResult.ResultCode);
                progressDialogVm.MessageSeverity = Severity.Error;
                progressDialogVm.IsCancelButtonEnabled = false;
                progressDialogVm.IsOkOrYesButtonEnabled = true;
            }
            else
            {
                progressDialogVm.Description = viewLoc.NOTIFY_IMPORT_FINISHED;
            }

            return importResult.ConfigurationImportResult;
        }
    }
}
