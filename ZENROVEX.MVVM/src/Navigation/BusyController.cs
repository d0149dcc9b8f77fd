using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZENROVEX.MVVM.Navigation
{
    /// <summary>
    /// Enters and leaves busy mode.
    /// </summary>
    public interface IBusyController
    {
        IBusyHandler Handler { get; set; }

        /// <summary>
        /// Enters busy mode until the returned handle is disposed.
        /// This method won't return until a previous busy mode handle has been disposed.
        /// </summary>
        Task<BusyHandle> EnterBusyModeAsync();
    }

    /// <summary>
    /// The view side that shows busy mode.
    /// </summary>
    public interface IBusyHandler
    {
        void EnterBusyMode();

        void LeaveBusyMode();
    }

    /// <summary>
    /// One busy mode at a time: a request waits until the previous handle is disposed, then the
    /// handler enters busy mode, and disposing the handle leaves it.
    /// </summary>
    public class BusyController : IBusyController
    {
        private readonly SemaphoreSlim _busySemaphore = new(1, 1);

        public IBusyHandler Handler { get; set; }

        public async Task<BusyHandle> EnterBusyModeAsync()
        {
            IBusyHandler handler = Handler ?? throw new InvalidOperationException("No busy handler is set.");

            // Not resumed on the caller's context: callers also block on this from the UI thread.
            await _busySemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                handler.EnterBusyMode();
            }
            catch
            {
                _busySemaphore.Release();
                throw;
            }

            return new BusyHandle(() =>
            {
                try
                {
                    handler.LeaveBusyMode();
                }
                finally
                {
                    _busySemaphore.Release();
                }
            });
        }
    }
}
