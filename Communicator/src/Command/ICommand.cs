/*
 * Single-method command abstraction; Execute starts whatever the command represents.
 */
namespace Communicator.Command
{
    public interface ICommand
    {
        void Execute();
    }
}
