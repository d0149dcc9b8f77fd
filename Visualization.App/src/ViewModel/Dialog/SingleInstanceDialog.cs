/*
 * Keeps at most one dialog pending: showing a new dialog first cancels whichever dialog is still
 * waiting for a result.
 */
using System.Threading.Tasks;
using ZENROVEX.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog;

internal class SingleInstanceDialog
{
    /// <summary>
    /// The instance of the currently ongoing dialog
    /// </summary>
    public AbstractDialogViewModel DialogViewModel { get; private set; }

    public async Task<DialogResult> ReplaceInstanceAsync(AbstractDialogViewModel newDialog)
    {
        // TrySetResult has no effect if the previous dialog already completed, so closing it twice
        // is harmless.
        DialogViewModel?.Completion?.TrySetResult(DialogResult.Cancel);

        DialogViewModel = newDialog;
        // Passing null only cancels the current dialog and leaves no instance stored.
        if (newDialog is null)
        {
            return DialogResult.Cancel;
        }

        return await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(newDialog);
    }
}
