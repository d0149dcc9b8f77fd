/*
 * Shows dialogs as windows, keeps the owner's background darkened while any darkening dialog is
 * open, and turns exceptions into error dialogs, with a message box as fallback. OnShowDialogAsync
 * gives the dialog a fresh completion source, builds the window on the UI thread and registers the
 * dialog for darkening. It then shows the window until that completion task finishes, and its
 * finally block unregisters darkening and clears ActualWindow. Darkening state is a shared list of
 * open dialogs guarded by a lock; _isDarkened makes the owner call happen only when the count
 * moves between zero and non-zero. Wrapped unhandled exceptions get a crash dialog; all others go
 * to ExceptionDialogHandler, which calls back into OnShowDialogAsync.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Threading;
using log4net;
using GalaSoft.MvvmLight.Ioc;
using ZENROVEX.MVVM;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Exceptions;
using Logging;

namespace Visualization.App.View.Dialog;

/// <summary>
///     Handler base for dialogs started by the <see cref="IDialogController" />. <br />
///     Provides handling for:
///     <list type="bullet">
///         <item>Dark background</item>
///         <item>Exceptions</item>
///     </list>
/// </summary>
/// <seealso cref="IDialogController" />
/// <seealso cref="IDialogHandler" />
/// <seealso cref="ErrorHandler" />
internal class DialogHandler : IDialogHandler, IErrorHandler
{
    private readonly ILog _logger = Logger.Default();

    private readonly IDialogOwner _dialogOwner;
    /// <summary>
    /// Dialogs currently asking for a dark background. Darkening stays on while this list is
    /// non-empty.
    /// </summary>
    private readonly List<IDialog> _darkBackgroundDialogs = new();
    private readonly object _darkBackgroundDialogsLock = new();
    private readonly ExceptionDialogHandler _exceptionDialogHandler;
    /// <summary>
    /// Last state sent to the owner, so DarkenBackground is called only when the count crosses
    /// zero.
    /// </summary>
    private bool _isDarkened;

    /// <param name="dialogOwner">The dialog owner.</param>
    public DialogHandler(IDialogOwner dialogOwner)
    {
        _dialogOwner = dialogOwner;
        // Passing this instance makes exception dialogs flow back through OnShowDialogAsync and
        // share the same darkening bookkeeping.
        _exceptionDialogHandler = new ExceptionDialogHandler(this);
    }

    /// <inheritdoc />
    public async Task<DialogResult> OnShowDialogAsync(IDialog dialog)
    {
        _logger.Debug($"[OnShowDialogAsync] Type={dialog?.GetType().Name}");

        if (dialog == null)
        {
            throw new ArgumentNullException(nameof(dialog));
        }

        PerformDialogTypeChecks(dialog);

        var completionSource = new TaskCompletionSource<DialogResult>();
        // The dialog completes this source to close its window. ShowDialogWindowAsync awaits the
        // same task to get the result.
        dialog.Completion = completionSource;

        DialogWindow dialogWindow = await CreateDialogWindowAsync(dialog)
            .ConfigureAwait(true);

        // Also adds darkening dialogs to the list, and the finally block below removes them again.
        SetupDialogConfig(dialog,
            out int minShowDuration,
            out bool allowMinimize);

        try
        {
            // A null window is thrown inside the try, so the catch faults the completion source
            // and the caller sees the error.
            if (dialogWindow == null)
            {
                throw new NullReferenceException($"Failed to create dialog window instance! " +
                                                 $"Cannot show dialog.");
            }

            var result = await ShowDialogWindowAsync(
                dialog,
                dialogWindow,
                completionSource,
                minShowDuration,
                allowMinimize);

            return result;
        }
        catch (Exception e)
        {
            _logger.Error("[OnShowDialogAsync] Failed to show dialog.", e);
            completionSource.TrySetException(e);
            completionSource.TrySetResult(DialogResult.Abort);
            throw;
        }
        finally
        {
            lock (_darkBackgroundDialogsLock)
            {
                // Remove returns false for dialogs that never asked for darkening, so the owner is
                // updated only when the list really changed.
                if (_darkBackgroundDialogs.Remove(dialog))
                {
                    UpdateBackgroundDarkening();
                }
            }

            if (dialog is IWindowDialog windowDialog)
            {
                // With ActualWindow cleared, a child dialog opened later falls back to the main
                // window as owner, and ExceptionDialogHandler skips bringing this window to the
                // front.
                windowDialog.ActualWindow = null;
            }
        }
    }

    /// <inheritdoc />
    public async Task OnShowExceptionAsync(Exception ex)
    {
        _logger.Error($"[MainViewModel.OnShowExceptionAsync]: An exception occurred.", ex);

        try
        {
            // Wrapped unhandled exceptions show their stored name, message and details in a crash
            // dialog and bypass the duplicate grouping of ExceptionDialogHandler.
            if (ex is WrappedUnhandledException cApiThreadException)
            {
                var viewModel = new Visualization.App.ViewModel.Dialog.Generic.GenericDialogViewModel(
                    ViewLocalizationManager.Instance.TXT_DIAG_APP_CRASH,
                    ViewLocalizationManager.Instance.TXT_DIAG_APP_CRASH_MSG,
                    cApiThreadException.ExceptionName,
                    cApiThreadException.ExceptionMessage,
                    cApiThreadException.ExceptionDetails);
                
                await OnShowDialogAsync(viewModel).ConfigureAwait(true);
            }
            else
            {
                await _exceptionDialogHandler.ShowExceptionDialogAsync(ex)
                    .ConfigureAwait(true);
            }
        }
        catch (Exception e)
        {
            // Any failure while showing either kind of dialog ends in a plain message box with the
            // original exception's message, owned by the main window when one exists.
            _logger.Fatal("Failed to show error dialog. Fallback to message box.", e);
            var mainWindow = Application.Current.MainWindow;
            // fallback if dialog is broken; better than nothing at all
            if (mainWindow == null)
            {
                MessageBox.Show(ex?.Message,
                    ViewLocalizationManager.Instance.TXT_DIAG_UNHANDLED_TITLE,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            else
            {
                MessageBox.Show(mainWindow, ex?.Message,
                    ViewLocalizationManager.Instance.TXT_DIAG_UNHANDLED_TITLE,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    /// <inheritdoc />
    public async Task HandleErrorAsync(Exception ex)
    {
        _logger.Error("[DialogHandler.HandleErrorAsync]", ex);
        // Resolves the dialog controller from the IoC container on each call instead of showing a
        // dialog directly.
        await SimpleIoc.Default.GetInstance<IDialogController>()
            .ShowExceptionAsync(ex)
            .ConfigureAwait(true);
    }

    /// <summary>
    ///     Executes an action on the UI thread.
    /// </summary>
    /// <param name="action">The action.</param>
    /// <seealso cref="ZENROVEX.MVVM.CommandLogic.ExecuteOnUiThreadAsync(Action, DispatcherPriority)" />
    protected async Task ExecuteOnUiThreadAsync(Action action)
    {
        if (action == null)
        {
            _logger.Error($"[{GetType().Name}.{nameof(ExecuteOnUiThreadAsync)}] Passed null action as argument.");
            throw new ArgumentNullException(nameof(action), "Cannot execute a null action!");
        }

        try
        {
            // On the UI thread the action runs synchronously; from any other thread it is queued
            // on the dispatcher at normal priority and awaited.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                action.Invoke();
                return;
            }

            await Application.Current.Dispatcher.InvokeAsync(action, DispatcherPriority.Normal);
        }
        catch (Exception e)
        {
            _logger.Error($"[{GetType().Name}.{nameof(ExecuteOnUiThreadAsync)}] Execution on UI thread failed.", e);
            throw;
        }
    }

    private async Task<DialogResult> ShowDialogWindowAsync(IDialog dialog,
        DialogWindow dialogWindow,
        TaskCompletionSource<DialogResult> completion,
        int minShowDuration,
        bool allowMinimize)
    {
        bool? windowDialogResult = null;

        DialogResult result;
        if (dialog is BaseViewModel baseViewModel)
        {
            // OnResumeAsync runs on the UI thread before the window is shown.
            await ExecuteOnUiThreadAsync(async () =>
            {
                // Called before the window is shown
                await baseViewModel.OnResumeAsync().ConfigureAwait(true);
                windowDialogResult = dialogWindow.ShowDialogUntilTaskCompletion(
                    completion.Task,
                    minShowDuration,
                    allowMinimize);
            }).ConfigureAwait(true);

            // The returned result comes from the completion source. The window's own ShowDialog
            // result is only logged.
            result = await completion.Task.ConfigureAwait(true); // wait for window already closing gracefully
            // OnSuspendAsync runs only after the completion task has finished.
            await ExecuteOnUiThreadAsync(async () =>
            {
                await baseViewModel.OnSuspendAsync().ConfigureAwait(true);
            }).ConfigureAwait(true);
        }
        else
        {
            await ExecuteOnUiThreadAsync(() =>
            {
                windowDialogResult = dialogWindow.ShowDialogUntilTaskCompletion(
                    completion.Task,
                    minShowDuration,
                    allowMinimize);
            }).ConfigureAwait(true);

            result = await completion.Task.ConfigureAwait(true); // wait for window already closing gracefully
        }

        _logger.Debug(
            $"[{nameof(ShowDialogWindowAsync)}] Type={dialog.GetType().Name}, Result={result}, WindowResult={windowDialogResult}");

        return result;
    }

    private void SetupDialogConfig(IDialog dialog, out int minShowDuration, out bool allowMinimize)
    {
        // Defaults for dialogs that do not implement IWindowDialog: 750 ms minimum, modal, and no
        // darkening.
        minShowDuration = 750;
        allowMinimize = false;
        if (dialog is not IWindowDialog dialogAdvanced)
        {
            return;
        }

        // Converts the TimeSpan to whole milliseconds; for example, the base default of 0.75 s
        // becomes 750.
        minShowDuration = Convert.ToInt32(dialogAdvanced.MinimumVisibleTimeSpan.TotalMilliseconds);
        allowMinimize = dialogAdvanced.AllowMinimize;

        bool darkenBackground = dialogAdvanced.DoDarkenBackground;
        // Minimizable dialogs are shown modeless, so their darkening request is only logged and
        // the owner stays undarkened.
        if (allowMinimize && darkenBackground)
        {
            _logger.Debug(
                $"[{nameof(SetupDialogConfig)}] Type={dialog?.GetType().Name}; The background darkening request is ignored for modeless dialogs.");
        }
        else if (darkenBackground)
        {
            lock (_darkBackgroundDialogsLock)
            {
                // Adding to the list and updating the owner happen under the same lock that the
                // finally block in OnShowDialogAsync uses for removal.
                _darkBackgroundDialogs.Add(dialog);
                UpdateBackgroundDarkening();
            }
        }
    }

    private async Task<DialogWindow> CreateDialogWindowAsync(IDialog dialog)
    {
        DialogWindow dialogWindow = null;
        var windowTitle = string.Empty;
        var isModeless = false;
        Window owner = null;
        if (dialog is IWindowDialog dialogAdvanced)
        {
            windowTitle = dialogAdvanced.WindowTitle;
            // AllowMinimize also acts as the modeless switch for the window.
            isModeless = dialogAdvanced.AllowMinimize;
            // Uses the owner dialog's window while it is open; a null here falls back to the main
            // window inside the UI-thread block.
            owner = dialogAdvanced.OwnerDialog?.ActualWindow;
        }

        if (string.IsNullOrWhiteSpace(windowTitle))
        {
            windowTitle = ViewLocalizationManager.Instance.APP_TITLE;
        }

        // The window is created on the UI thread, and ActualWindow is set there as well, so the
        // dialog knows its window before it is shown.
        await ExecuteOnUiThreadAsync(() =>
        {
            owner ??= Application.Current.MainWindow;
            dialogWindow = new DialogWindow(dialog, owner, isModeless)
            {
                ShowActivated = true,
                ShowInTaskbar = true,
                Topmost = false,
                Title = windowTitle
            };

            if (dialog is IWindowDialog advancedDialog)
            {
                advancedDialog.ActualWindow = dialogWindow;
            }
        }).ConfigureAwait(true);

        return dialogWindow;
    }

    private void PerformDialogTypeChecks(IDialog dialog)
    {
        if (dialog == null)
        {
            throw new ArgumentNullException(nameof(dialog));
        }

        // These checks only log and the dialog is still shown; without BaseViewModel, though, it
        // gets no resume or suspend calls.
        if (!(dialog is BaseViewModel))
        {
            _logger.Error(
                $"Dialog does not inherit from ZENROVEX.MVVM.BaseViewModel! {nameof(BaseViewModel.OnResumeAsync)}()/{nameof(BaseViewModel.OnSuspendAsync)}() will not be called.");
        }

        if (!(dialog is IWindowDialog))
        {
            _logger.Warn($"Dialog does not implement {nameof(IWindowDialog)}!");
        }

        if (!(dialog is AbstractDialogViewModel))
        {
            _logger.Warn(
                $"Dialog does not inherit from {nameof(AbstractDialogViewModel)}. Consider changing the class base type.");
        }
    }

    private void UpdateBackgroundDarkening()
    {
        int darkDialogCount;
        // Callers that already hold this lock can enter it again, because Monitor locks are
        // reentrant on the same thread.
        lock (_darkBackgroundDialogsLock)
        {
            darkDialogCount = _darkBackgroundDialogs.Count;
        }

        // Only transitions notify the owner. For example, opening a second darkening dialog gives
        // a count of 2 with _isDarkened already true, so nothing is called.
        if (_isDarkened && darkDialogCount == 0)
        {
            _dialogOwner?.DarkenBackground(false);
            _isDarkened = false;
        }
        else if (!_isDarkened && darkDialogCount != 0)
        {
            _dialogOwner?.DarkenBackground(true);
            _isDarkened = true;
        }
    }
}
