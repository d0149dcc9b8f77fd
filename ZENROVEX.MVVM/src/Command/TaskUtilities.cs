using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZENROVEX.MVVM.Command
{
    /// <summary>
    /// Helpers for tasks that are started and not awaited.
    /// </summary>
    public static class TaskUtilities
    {
        /// <summary>
        /// Awaits the task without blocking the caller; an exception goes to the handler, or is
        /// dropped without one, so it never brings the process down.
        /// </summary>
        public static async void FireAndForgetSafeAsync(this Task task, IErrorHandler handler = null)
        {
            try
            {
                await task.ConfigureAwait(true);
            }
            catch (Exception ex) when (handler != null)
            {
                await handler.HandleErrorAsync(ex).ConfigureAwait(true);
            }
            catch (Exception)
            {
                // No handler: the exception is dropped.
            }
        }

        /// <summary>
        /// Runs the work on a pool thread, so blocking steps inside it do not hold the caller.
        /// </summary>
        public static Task<T> RunWithAccessToNotus<T>(Func<Task<T>> work, CancellationToken cancellationToken)
        {
            return Task.Run(work, cancellationToken);
        }
    }
}
