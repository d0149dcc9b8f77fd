using System;
using System.Threading.Tasks;

namespace ZENROVEX.MVVM.Navigation
{
    /// <summary>
    /// Moves between navigation states.
    /// </summary>
    public interface INavigationController : IDisposable
    {
        INavigationHandler Handler { get; set; }

        /// <summary>
        /// Indicates whether the application is currently shutting down.
        /// </summary>
        bool IsShuttingDown { get; }

        /// <summary>
        /// Asynchronously transitions to the specified navigation state.
        /// </summary>
        Task NavigateAsync(INavigationState destination);
    }

    /// <summary>
    /// The view side that carries out the navigations of an <see cref="INavigationController"/>.
    /// </summary>
    public interface INavigationHandler
    {
        Task OnNavigateAsync(INavigationState destination);

        /// <returns>Shutdown result; 0 for success, anything else for failure.</returns>
        Task<int?> OnShutdownAsync();
    }

    /// <summary>
    /// Asks the current state whether it may be left, then hands the navigation to its
    /// <see cref="Handler"/>. Navigating to a <see cref="ShutdownNavigationState"/> sets
    /// <see cref="IsShuttingDown"/> and calls <see cref="INavigationHandler.OnShutdownAsync"/>.
    /// </summary>
    public class NavigationController : INavigationController
    {
        private INavigationState _currentState;

        public INavigationHandler Handler { get; set; }

        public bool IsShuttingDown { get; private set; }

        public async Task NavigateAsync(INavigationState destination)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            INavigationHandler handler = Handler ?? throw new InvalidOperationException("No navigation handler is set.");

            if (_currentState != null && !await _currentState.HandleNavigateAsync(destination).ConfigureAwait(true))
            {
                return;
            }

            if (destination is ShutdownNavigationState)
            {
                // Set first, so the window closed by the handler is let go.
                IsShuttingDown = true;
                _currentState = destination;
                await handler.OnShutdownAsync().ConfigureAwait(true);
                return;
            }

            await handler.OnNavigateAsync(destination).ConfigureAwait(true);
            _currentState = destination;
        }

        public void Dispose()
        {
            Handler = null;
            _currentState = null;
        }
    }
}
