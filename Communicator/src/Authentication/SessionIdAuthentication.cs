/*
 * Supplies a session id as the first entry that Next returns.
 */
namespace Communicator.Authentication
{
    public class SessionIdAuthentication : BaseAuthentication<string>
    {
        private void SetSessionId(string sessionId)
        {
            mEntries.Insert(0, sessionId);
        }
    }
}
