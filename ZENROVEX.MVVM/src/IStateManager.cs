using System;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Events;

namespace ZENROVEX.MVVM.Navigation
{
    /// <summary>
    /// Marked with error: true, so any reference to this interface fails to compile rather than
    /// just warning. Implementers and callers must move to IDialogController, INavigationController
    /// and IBusyController.
    /// </summary>
    [Obsolete("IStateManager was split into IDialogController, INavigationController and IBusyController.", error: true)]
    public interface IStateManager : IDisposable
    {
        INavigator Navigator { get; set; }
        INavigationState CurrentNavigationState { get; }
        /// <summary>
        /// Exposes the same state as CurrentNavigationState as an InitialFireEvent.
        /// </summary>
        InitialFireEvent<INavigationState> CurrentNavigationStateEvent { get; }

        /// <summary>
        /// Indicates whether the application is currently shutting down
        /// </summary>
        bool IsShuttingDown { get; }

        /// <summary>
        /// Sets the current navigation state.
        /// </summary>
        [Obsolete("Initialize() is deprecated, please use NavigateAsync() instead.")]
        void Initialize(INavigationState initialState);

        /// <summary>
        /// Asynchronously transitions to the specified navigation state.
        /// </summary>
        /// <param name="destination">The destination NavigationState.</param>
        Task NavigateAsync(INavigationState destination);

        /// <summary>
        /// Completes with the DialogResult of the shown dialog.
        /// </summary>
        Task<DialogResult> ShowDialogAsync(IDialog dialog);

        /// <summary>
        /// Shows the exception within a dialog in the shell.
        /// </summary>
        /// <returns>awaitable Task</returns>
        Task ShowExceptionAsync(Exception ex);

        /// <summary>
        /// Enters busy mode until the returned handle is disposed.
        /// This method won't return until a previous busy mode handler has been disposed.
        /// </summary>
        Task<BusyHandle> EnterBusyModeAsync();

        /// <summary>
        /// Cancelable counterpart of EnterBusyModeAsync, returning a CancelableBusyHandle instead
        /// of a BusyHandle.
        /// </summary>
        Task<CancelableBusyHandle> EnterCancelableBusyModeAsync();
    }
}
