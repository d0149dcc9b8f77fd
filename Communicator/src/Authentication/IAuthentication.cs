/*
 * Iteration contract for credential values: check HasNext, take Next, and Reset to start over.
 */
namespace Communicator.Authentication
{
    public interface IAuthentication<T>
    {
        bool HasNext();
        T Next();
        void Reset();
    }
}
