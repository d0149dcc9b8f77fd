using System.Threading.Tasks;
using System.Windows.Input;

namespace ZENROVEX.MVVM.Command
{
    /// <summary>
    /// A command whose work is a task; <see cref="ICommand.Execute"/> starts it without waiting.
    /// </summary>
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync();
    }

    /// <summary>
    /// A command taking a parameter of type <typeparamref name="T"/>.
    /// </summary>
    public interface IAsyncCommand<in T> : ICommand
    {
        Task ExecuteAsync(T parameter);
    }
}
