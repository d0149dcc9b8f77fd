using System;
using System.Threading.Tasks;

namespace ZENROVEX.MVVM.Command
{
    /// <summary>
    /// Receives the exceptions of commands and fire-and-forget tasks.
    /// </summary>
    public interface IErrorHandler
    {
        Task HandleErrorAsync(Exception ex);
    }
}
