/*
 * Offers four factory resets (material, boiler, EEPROM, all) for a live data source. Each command
 * asks for confirmation in a Yes/No warning dialog. It then shows a progress dialog while sending
 * the chosen ResetMethod over the source's live connection. Two tasks run side by side: one waits
 * for the user to close the progress dialog and reacts to Cancel, and the other sends the request
 * and writes the outcome into the same dialog. The method returns once both have finished.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Communication.Common.Api.Requests.Reset;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Exceptions;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.Configuration.FactoryReset
{
    internal class FactoryResetSubContentViewModel : TabSubContentViewModel
    {
        private IAsyncCommand _resetMaterialValuesCommand;
        private IAsyncCommand _resetBoilerValuesCommand;
        private IAsyncCommand _resetEepromCommand;
        private IAsyncCommand _resetAllCommand;

        public FactoryResetSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstanceBundle, INavigationController navigationController, IBusyController busyController)
            : base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
        {
            // Resets go over the live connection looked up by source id, so constructing this view
            // model for any other source type throws.
            if (tabSourceInfo.SourceType is not Common.DataSourceType.Live) throw new InvalidOperationException("This view model can only be created for live sources!");
        }

        private async Task<DialogResult> LaunchConfirmDialogAsync(string title)
        {
            var dialogViewModel = GenericDialogViewModel
                .FromError(title, ViewLocalizationManager.Instance.TXT_HINT_FACTORY_RESET_WARNING)
                .SetDisplayButtons(MessageBoxButton.YesNo)
                .Build();
            // Severity and Yes text are set on the built dialog view model after Build.
            dialogViewModel.MessageSeverity = Severity.Exception;
            dialogViewModel.YesButtonText = ViewLocalizationManager.Instance.BTN_RESET_YES_TEXT;
            return await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(dialogViewModel).ConfigureAwait(true);
        }

        /// <summary>
        /// The OK button stays disabled until the reset response arrives. Once it arrives, Cancel
        /// is disabled, so after that point the dialog can only be closed with OK. Task.WhenAll
        /// waits for both the response and the closing of the dialog before the token source is
        /// disposed in finally.
        /// </summary>
        private async void LaunchProgressDialogAsync(string title, ResetMethod method)
        {
            var ctsSource = new CancellationTokenSource();
            try
            {
                var ct = ctsSource.Token;
                var dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
                var progressDialogVm = GenericDialogViewModel
                    .FromInfo(title, ViewLocalizationManager.Instance.TXT_HINT_RESET_IN_PROGRESS)
                    .SetDisplayButtons(MessageBoxButton.OKCancel)
                    .SetSeverity(Severity.IntermediateProgress)
                    .Build();
                progressDialogVm.IsOkOrYesButtonEnabled = false;

                // Wait for cancel
                var waitForCancelTask = Task.Run(async () =>
                {
                    var cancelDialogResult = await dialogController.ShowDialogAsync(progressDialogVm).ConfigureAwait(false);
                    // On Cancel the description switches to the cancelling text and the token
                    // source is cancelled. Any exception from these steps is logged and not
                    // rethrown.
                    if (cancelDialogResult is DialogResult.Cancel)
                    {
                        try
                        {
                            progressDialogVm.Description = ViewLocalizationManager.Instance.TXT_IS_CANCELLING;
                            ctsSource.Cancel();
                        }
                        catch (Exception e)
                        {
                            Logger.Error($"Failed to reset {title}.", e);
                        }
                    }
                });
                // Send Reset 
                var sendTask = Task.Run(async () =>
                {
                    var response = await SendResetRequestAsync(method).ConfigureAwait(true);
                    progressDialogVm.IsCancelButtonEnabled = false;
                    // On failure, the description shows the localized message for the response's
                    // status code instead of the success text.
                    progressDialogVm.Description = response.ResetSuccessful ?
                        ViewLocalizationManager.Instance.TXT_HINT_RESET_SUCCESSFULL
                        : ResponseStatusCodeExtensions.GetLocalizedMessage(response.StatusCode);
                    progressDialogVm.MessageSeverity = response.ResetSuccessful ? Severity.Success : Severity.Error;
                    progressDialogVm.IsOkOrYesButtonEnabled = true;
                });
                await Task.WhenAll(new[] { waitForCancelTask, sendTask }).ConfigureAwait(true);
            }
            finally
            {
                ((IDisposable)ctsSource)?.Dispose();
            }
        }

        private async void StartResetWithProgressDialogAsync(string title, ResetMethod method)
        {
           var confirmDialogResult = await LaunchConfirmDialogAsync(title).ConfigureAwait(true);
           // Only an OK result leads on to the progress dialog; any other result ends the flow
           // here.
           if (confirmDialogResult is DialogResult.OK)
           {
               LaunchProgressDialogAsync(title, method);
           }
        }
     
        /// <summary>
        /// Sends the reset over the connection that the connections manager returns for this tab's
        /// source id.
        /// </summary>
        private async Task<ResetResponse> SendResetRequestAsync(ResetMethod resetMethod)
        {
            return await SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId).ResetAsync(new ResetRequest(resetMethod, CancellationToken.None)).ConfigureAwait(true);
        }

        public IAsyncCommand ResetMaterialValuesCommand
        {
            get
            {
                // Commands are created on first access and cached.
                // StartResetWithProgressDialogAsync is async void and is not awaited, so the
                // command's task ends as soon as that call reaches its first await.
                return _resetMaterialValuesCommand ??= new AsyncCommand(async () => {
                        StartResetWithProgressDialogAsync(ViewLocalizationManager.Instance.TXT_BTN_MATERIAL_RESET, ResetMethod.Material);
                    }, this);
            }
        }


        public IAsyncCommand ResetBoilerValuesCommand 
        {
            get
            {
                return _resetBoilerValuesCommand ??= new AsyncCommand(async () => {
                    StartResetWithProgressDialogAsync(ViewLocalizationManager.Instance.TXT_BTN_BOILER_RESET, ResetMethod.Boiler);
                }, this);
            }
        }


        public IAsyncCommand ResetEEPROMCommand
        {
            get
            {
                return _resetEepromCommand ??= new AsyncCommand(async () => {
                    StartResetWithProgressDialogAsync(ViewLocalizationManager.Instance.TXT_BTN_EEPROM_RESET, ResetMethod.Eeprom);
                }, this);
            }
        }

        public IAsyncCommand ResetAllCommand
        {
            get
            {
                return _resetAllCommand ??= new AsyncCommand(async () => {
                    StartResetWithProgressDialogAsync(ViewLocalizationManager.Instance.TXT_BTN_RESET_ALL, ResetMethod.All);
                }, this);
            }
        }


        /// <summary>
        /// This view model has no state to restore on resume.
        /// </summary>
        protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing is saved on suspend either.
        /// </summary>
        protected override Task OnSuspendAsync(Bundle saveInstance)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reports the Configuration navigation state for this sub-content.
        /// </summary>
        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Configuration;

    }
}
