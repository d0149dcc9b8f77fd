/*
 * Event payload carrying the new trend service state, set once by the internal constructor.
 */
using System;

namespace Visualization.App.Model.TrendSystem.Service.Callbacks
{
    internal class TrendServiceStateChangedEventArgs : EventArgs
    {
        public TrendServiceState State { get; }


        internal TrendServiceStateChangedEventArgs(TrendServiceState state)
        {
            State = state;
        }
    }
}
