/*
 * Hands out a list of credential entries in order, through a cursor that HasNext checks, Next
 * advances and Reset rewinds; subclasses fill mEntries.
 */
using System.Collections.Generic;

namespace Communicator.Authentication
{
    public class BaseAuthentication<T> : IAuthentication<T>
    {
        private int mIndex;
        protected IList<T> mEntries = new List<T>();

        public bool HasNext()
        {
            return mIndex < mEntries.Count;
        }

        public T Next()
        {
            // Past the end, Next returns default(T) instead of throwing: with entries [a, b],
            // successive calls give a, then b, then null for strings.
            return !HasNext() ? default(T) : mEntries[mIndex++];
        }

        public void Reset()
        {
            mIndex = 0;
        }
    }
}
