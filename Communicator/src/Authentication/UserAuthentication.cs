/*
 * Next yields the username first, then the password.
 */
namespace Communicator.Authentication
{
    public class UserAuthentication : BaseAuthentication<string>
    {
        private void SetUsername(string username)
        {
            mEntries.Insert(0, username);
        }

        private void SetPassword(string password)
        {
            // Inserting at index 1 needs an existing entry, so the username must be set first.
            mEntries.Insert(1, password);
        }
    }
}
