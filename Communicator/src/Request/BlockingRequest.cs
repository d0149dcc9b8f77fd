/*
 * A request whose IsBlocking makes RequestCommunicator wait for its response before starting the
 * next queued request.
 */
namespace Communicator.Request
{
    internal class BlockingRequest : Request
    {
        public BlockingRequest(IRequestDecorator function) : base(function)
        {
        }

        public override bool IsBlocking()
        {
            return true;
        }
    }
}
