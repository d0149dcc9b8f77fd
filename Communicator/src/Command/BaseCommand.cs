/*
 * Base class for commands that run against an IAction supplied at construction.
 */
namespace Communicator.Command
{
    public abstract class BaseCommand : ICommand
    {
        protected readonly Action.IAction mAction;

        public abstract void Execute();

        public BaseCommand(Action.IAction action)
        {
            mAction = action;
        }
    }
}
