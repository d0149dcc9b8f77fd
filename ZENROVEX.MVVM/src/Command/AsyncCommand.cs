/*
 * Wraps a delegate as an ICommand. Execute starts ExecuteAsync without waiting. ExecuteAsync runs
 * through RunAsync, which awaits the delegate and gives any exception to the error handler if one
 * is set, or else to whoever awaits. The generic form casts the command parameter to T and shares
 * RunAsync. Plain Actions are wrapped into delegates that return a completed task.
 */
using System;
using System.Threading.Tasks;

namespace ZENROVEX.MVVM.Command
{
    /// <summary>
    /// Runs an asynchronous (or plain) action as a command. An exception of the action goes to the
    /// error handler; without one it is thrown to whoever awaits <see cref="ExecuteAsync"/>.
    /// </summary>
    public class AsyncCommand : IAsyncCommand
    {
        private readonly Func<Task> _execute;
        private readonly IErrorHandler _errorHandler;

        public AsyncCommand(Func<Task> execute, IErrorHandler errorHandler)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _errorHandler = errorHandler;
        }

        public AsyncCommand(Action execute, IErrorHandler errorHandler)
            : this(AsTask(execute), errorHandler)
        {
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // Every parameter gives true, and CanExecuteChanged is never raised in this class, so
            // a bound control stays enabled.
            return true;
        }

        public void Execute(object parameter)
        {
            // With no handler, RunAsync rethrows the exception, and FireAndForgetSafeAsync, which
            // is also given null, drops it.
            ExecuteAsync().FireAndForgetSafeAsync(_errorHandler);
        }

        public Task ExecuteAsync()
        {
            return RunAsync(_execute, _errorHandler);
        }

        private static Func<Task> AsTask(Action execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            return () =>
            {
                execute();
                return Task.CompletedTask;
            };
        }

        internal static async Task RunAsync(Func<Task> execute, IErrorHandler errorHandler)
        {
            try
            {
                await execute().ConfigureAwait(true);
            }
            catch (Exception ex) when (errorHandler != null)
            {
                // With a null handler the when filter skips this catch, so the exception reaches
                // the awaiter of ExecuteAsync unchanged.
                await errorHandler.HandleErrorAsync(ex).ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// <see cref="AsyncCommand"/> with a parameter of type <typeparamref name="T"/>.
    /// </summary>
    public class AsyncCommand<T> : IAsyncCommand<T>
    {
        private readonly Func<T, Task> _execute;
        private readonly IErrorHandler _errorHandler;

        public AsyncCommand(Func<T, Task> execute, IErrorHandler errorHandler)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _errorHandler = errorHandler;
        }

        public AsyncCommand(Action<T> execute, IErrorHandler errorHandler)
            : this(AsTask(execute), errorHandler)
        {
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // The cast runs before any task starts. A parameter of another type throws
            // InvalidCastException, and null with a value-type T throws NullReferenceException.
            // Both reach the caller of Execute, not the error handler.
            ExecuteAsync((T)parameter).FireAndForgetSafeAsync(_errorHandler);
        }

        public Task ExecuteAsync(T parameter)
        {
            // The lambda puts the call to _execute inside RunAsync's try block, so a synchronous
            // throw from the delegate is handled too.
            return AsyncCommand.RunAsync(() => _execute(parameter), _errorHandler);
        }

        private static Func<T, Task> AsTask(Action<T> execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            return parameter =>
            {
                execute(parameter);
                return Task.CompletedTask;
            };
        }
    }
}
