/*
 * Shows one error dialog per distinct exception and folds repeats into that dialog instead of
 * opening more windows. Exceptions are keyed by type name plus stack trace. The first occurrence
 * creates an entry, shows its dialog through the dialog handler and removes the entry when the
 * dialog closes. An occurrence that arrives while that dialog is open increments its count,
 * rewrites the dialog's details with the count and the first and last times, and tries to bring
 * its window to the front.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using ZENROVEX.MVVM.Navigation;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.View.Dialog;

internal class ExceptionDialogHandler
{
    /// <summary>
    /// Open exception dialogs by key. The lock covers lookup and insertion together, so two threads
    /// cannot both open a dialog for the same key.
    /// </summary>
    private readonly Dictionary<string, ExceptionDialogInfo> _exceptionDialogs;
    private readonly object _exceptionDialogsLock;

    private IDialogHandler _dialogHandler;

    public ExceptionDialogHandler(IDialogHandler dialogHandler)
    {
        _dialogHandler = dialogHandler;
        _exceptionDialogs = new Dictionary<string, ExceptionDialogInfo>();
        _exceptionDialogsLock = new object();
    }

    public async Task ShowExceptionDialogAsync(Exception ex)
    {
        var key = GetExceptionKey(ex);
        bool isNew = false;
        ExceptionDialogInfo dialogInfo;

        lock (_exceptionDialogsLock)
        {
            if (!_exceptionDialogs.TryGetValue(key, out dialogInfo))
            {
                isNew = true;
                dialogInfo = new ExceptionDialogInfo(CreateExceptionDialogViewModel(ex));
                _exceptionDialogs.Add(key, dialogInfo);
            }
        }

        if (isNew)
        {
            try
            {
                // Awaiting until the dialog closes keeps the entry in place for that whole time,
                // which routes repeats to the else branch.
                await _dialogHandler.OnShowDialogAsync(dialogInfo.ViewModel);
            }
            finally
            {
                lock (_exceptionDialogsLock)
                {
                    // The entry is removed even if showing failed, so the next occurrence opens a
                    // new dialog.
                    _exceptionDialogs.Remove(key);
                }
            }
        }
        else
        {
            dialogInfo.IncrementCount();
            dialogInfo.ViewModel.Details = UpdateExceptionDetails(dialogInfo);

            TryBringToFront(dialogInfo.ViewModel.ActualWindow);
        }
    }

    private static string GetExceptionKey(Exception ex)
    {
        // Exceptions with the same type and throw site share a key. An exception that was never
        // thrown has a null stack trace, which concatenates as empty, so all such exceptions of
        // one type share a key.
        return ex.GetType().FullName + ":" + ex.StackTrace;
    }

    private static GenericDialogViewModel CreateExceptionDialogViewModel(Exception ex)
    {
        return GenericDialogViewModel.FromUnhandledException(ex).Build();
    }

    private static string UpdateExceptionDetails(ExceptionDialogInfo dialogInfo)
    {
        var culture = ViewLocalizationManager.Instance;

        // Three lines of count, first time and last time; the times use the UI culture's general
        // date/time pattern. On a second occurrence the count shows 2.
        return $"{culture.DIAG_EXCEPTION_DETAILS_TOTAL_OCCURENCE}: {dialogInfo.Count}\n"
            + $"{culture.DIAG_EXCEPTION_DETAILS_FIRST_OCCURENCE}: {dialogInfo.FirstOccurrence.ToString("G", culture.UiCulture)}\n"
            + $"{culture.DIAG_EXCEPTION_DETAILS_LAST_OCCURENCE}: {dialogInfo.LastOccurrence.ToString("G", culture.UiCulture)}";
    }

    private static void TryBringToFront(Window? window)
    {
        if (window is null)
        {
            return;
        }

        try
        {
            // A minimized window is restored to normal before Activate, so it becomes visible.
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        }
        catch (Exception)
        {
            // ignored
        }
    }

    private class ExceptionDialogInfo
    {
        /// <summary>
        /// Starts at 1 for the occurrence that created the dialog.
        /// </summary>
        private int _count = 1;

        public ExceptionDialogInfo(GenericDialogViewModel dialogViewModel)
        {
            ViewModel = dialogViewModel;
            DateTime now = DateTime.Now;
            FirstOccurrence = now;
            LastOccurrence = now;
        }

        public GenericDialogViewModel ViewModel { get; }

        public int Count => _count;

        public DateTime FirstOccurrence { get; }

        public DateTime LastOccurrence { get; private set; }


        public void IncrementCount()
        {
            // Interlocked keeps concurrent repeats from losing counts.
            System.Threading.Interlocked.Increment(ref _count);
            LastOccurrence = DateTime.Now;
        }
    }
}
