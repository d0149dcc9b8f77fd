/*
 * Shows modal dialogs and turns how the user closes them into plain return values. Each method
 * builds a dialog view model, resolves the dialog controller from SimpleIoc.Default at call time
 * and awaits ShowDialogAsync. The DialogResult then maps to data or true on OK, to a skipped
 * result on Skip where that is supported, and to null or false otherwise. Any exception, including
 * one from resolving the controller, is logged and swallowed, so callers get null, false or a
 * completed task rather than an exception. No state is kept between calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Client;
using Communication.Common.Exceptions;
using Communication.Common.Service;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.DialogService;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.Model.Common.Services
{
    internal class UserDialogInputService : IUserInputService
    {
        public async Task<GetCustomerAndBoilerInformationResult> GetUserAndBoilerInformationAsync(
            GetCustomerAndBoilerInformationRequest inputParams,
            CancellationToken cancellationToken)
        {
            // A null request returns null without showing anything. That is the same value a
            // declined dialog yields, so callers cannot tell the two apart.
            if (inputParams == null)
            {
                return null;
            }

            try
            {
                // A token that is already cancelled skips the dialog entirely. Otherwise the token
                // is handed to the view model, which does its own cancellation handling.
                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                var dialogViewModel = new GetCustomerAndBoilerIdsDialogViewModel(inputParams, cancellationToken)
                {
                    AllowMinimize = true,
                    DoShowMinimizeIfAllowed = false,
                };

                // ConfigureAwait(false) does not force the continuation back onto the captured
                // context, so BuildResult below may run on a thread-pool thread.
                var dialogResult = await SimpleIoc.Default.GetInstance<ZENROVEX.MVVM.Navigation.IDialogController>()
                    .ShowDialogAsync(dialogViewModel)
                    .ConfigureAwait(false);

                // OK builds the entered values, Skip is a deliberate skip with a distinct
                // result, and any other outcome returns null.
                if (dialogResult == ZENROVEX.MVVM.Navigation.DialogResult.OK)
                {
                    return dialogViewModel.BuildResult();
                }
                else if (dialogResult == ZENROVEX.MVVM.Navigation.DialogResult.Skip)
                {
                    return GetCustomerAndBoilerInformationResult.CreateSkippedResult();
                }
                else
                {
                    // Declined, pending
                    return null;
                }
            }
            catch (Exception exc)
            {
                // Failures are logged and mapped to null, which is indistinguishable from Declined
                // or pending.
                Logger.Default().Error($"[{nameof(UserDialogInputService)}.{nameof(GetUserAndBoilerInformationAsync)}] {exc.Message}", exc);
                return null;
            }
        }

        public async Task ConfirmIndexBasedCacheMismatchAsync(string connectionId, string connectionString)
        {
            try
            {
                var dialogViewModel = new ConfirmIndexBasedCacheMismatchDialogViewModel(connectionId, connectionString);

                // The dialog result is discarded. However the dialog closes without an exception,
                // the Info line below logs a confirmation, so this method only waits for the
                // dialog to close.
                await SimpleIoc.Default.GetInstance<ZENROVEX.MVVM.Navigation.IDialogController>()
                    .ShowDialogAsync(dialogViewModel)
                    .ConfigureAwait(false);

                Logger.Default().Info($"[{nameof(UserDialogInputService)}.{nameof(ConfirmIndexBasedCacheMismatchAsync)}] Index-based cache deletion was confirmed!");
            }
            catch (Exception exc)
            {
                Logger.Default().Error($"[{nameof(UserDialogInputService)}.{nameof(ConfirmIndexBasedCacheMismatchAsync)}] {exc.Message}", exc);
            }
        }

        public async Task<TrendImportSelectionEntry> SelectTrendImportEntryAsync(
            System.Collections.Generic.IReadOnlyList<TrendImportSelectionEntry> trendSelection)
        {
            // This is a compile-time constant built from nameof, so renaming the class or method
            // keeps the log prefix in step.
            const string logHash = nameof(UserDialogInputService) + "." + nameof(SelectTrendImportEntryAsync);

            // A null or empty selection returns null without opening a dialog, because there would
            // be nothing to choose.
            if (trendSelection == null || trendSelection.Count == 0)
            {
                return null;
            }

            try
            {
                var dialogViewModel = new ChooseImportTrendDialogViewModel(trendSelection)
                {
                    AllowMinimize = false
                };

                var dialogResult = await SimpleIoc.Default.GetInstance<ZENROVEX.MVVM.Navigation.IDialogController>()
                    .ShowDialogAsync(dialogViewModel)
                    .ConfigureAwait(false);

                if (dialogResult == ZENROVEX.MVVM.Navigation.DialogResult.OK)
                {
                    // If SelectedOption is null here, the property access throws, and the catch
                    // below turns that into a logged null.
                    return dialogViewModel.SelectedOption.Entry;
                }
                else
                {
                    // Declined, pending
                    return null;
                }
            }
            catch (Exception exc)
            {
                Logger.Default().Error($"[{logHash}] {exc.Message}", exc);
                return null;
            }
        }

        public async Task<bool> ShouldUnpairOnInvalidCertificateAsync(CertificateMismatchArguments arguments)
        {
            try
            {
                var dialogViewmodel = new ConfirmUnpairDeviceOnCertificateMismatchDialogViewmodel(arguments);

                var dialogResult = await SimpleIoc.Default.GetInstance<ZENROVEX.MVVM.Navigation.IDialogController>()
                        .ShowDialogAsync(dialogViewmodel)
                        .ConfigureAwait(false);

                // Only OK means unpair. Every other result, and any exception caught below, yields
                // false.
                return dialogResult == ZENROVEX.MVVM.Navigation.DialogResult.OK;
            }
            catch (Exception exc)
            {
                Logger.Default().Error($"[{nameof(UserDialogInputService)}.{nameof(ShouldUnpairOnInvalidCertificateAsync)}] {exc.Message}", exc);
                return false;
            }
        }

        public async Task ShowPairingFailedOutdatedWindowsAsync(ConnectArguments connectArgs, GetSslCertificateException exception)
        {
            try
            {
                var vloc = ViewLocalizationManager.Instance;

                // Builds a generic error dialog from the localized title, message and details
                // text. The details include the connection string from the connect arguments.
                var dialogViewmodel = GenericDialogViewModel
                    .FromError(vloc.DIAG_PAIR_FAILED_OUTDATED_WINDOWS_TITLE, vloc.DIAG_PAIR_FAILED_OUTDATED_WINDOWS_MSG)
                    .SetDetails(vloc.DIAG_PAIR_FAILED_OUTDATED_WINDOWS_DETAILS(connectArgs.ToConnectionString(true)))
                    .Build();

                await SimpleIoc.Default.GetInstance<ZENROVEX.MVVM.Navigation.IDialogController>()
                    .ShowDialogAsync(dialogViewmodel)
                    .ConfigureAwait(false);
            }
            catch (Exception exc)
            {
                // The error is only logged, so the caller's task completes normally even if the
                // dialog could not be shown.
                Logger.Default().Error($"[{nameof(UserDialogInputService)}.{nameof(ShowPairingFailedOutdatedWindowsAsync)}] {exc.Message}", exc);
            }
        }

    }
}
