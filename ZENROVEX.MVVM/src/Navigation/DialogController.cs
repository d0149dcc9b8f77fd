using System;
using System.Threading.Tasks;

namespace ZENROVEX.MVVM.Navigation
{
    /// <summary>
    /// Shows dialogs and exceptions.
    /// </summary>
    public interface IDialogController
    {
        IDialogHandler Handler { get; set; }

        /// <summary>
        /// Completes with the DialogResult of the shown dialog.
        /// </summary>
        Task<DialogResult> ShowDialogAsync(IDialog dialog);

        Task ShowExceptionAsync(Exception ex);
    }

    /// <summary>
    /// The view side that really shows the dialogs of an <see cref="IDialogController"/>.
    /// </summary>
    public interface IDialogHandler
    {
        Task<DialogResult> OnShowDialogAsync(IDialog dialog);

        Task OnShowExceptionAsync(Exception ex);
    }

    /// <summary>
    /// Hands each request to its <see cref="Handler"/>; several dialogs may be open at once.
    /// Without a handler nothing can be shown, and the request fails.
    /// </summary>
    public class DialogController : IDialogController
    {
        public IDialogHandler Handler { get; set; }

        public Task<DialogResult> ShowDialogAsync(IDialog dialog)
        {
            return GetHandler().OnShowDialogAsync(dialog);
        }

        public Task ShowExceptionAsync(Exception ex)
        {
            return GetHandler().OnShowExceptionAsync(ex);
        }

        private IDialogHandler GetHandler()
        {
            return Handler ?? throw new InvalidOperationException("No dialog handler is set.");
        }
    }
}
