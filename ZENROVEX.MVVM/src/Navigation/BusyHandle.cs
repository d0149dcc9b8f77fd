using System;
using System.Threading;

namespace ZENROVEX.MVVM.Navigation
{
    /// <summary>
    /// Keeps busy mode until disposed; disposing more than once leaves it only once.
    /// </summary>
    public class BusyHandle : IDisposable
    {
        private Action _leaveBusyMode;

        public BusyHandle(Action leaveBusyMode)
        {
            _leaveBusyMode = leaveBusyMode;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _leaveBusyMode, null)?.Invoke();
        }
    }

    /// <summary>
    /// The busy handle of a cancelable busy mode (the retired IStateManager's
    /// EnterCancelableBusyModeAsync).
    /// </summary>
    public class CancelableBusyHandle : BusyHandle
    {
        public CancelableBusyHandle(Action leaveBusyMode)
            : base(leaveBusyMode)
        {
        }
    }
}
