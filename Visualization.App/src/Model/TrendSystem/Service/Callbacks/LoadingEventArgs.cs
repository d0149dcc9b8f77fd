/*
 * Event payload telling whether loading of a timestamp range is in progress or done; State and
 * Range are set once by the internal constructor.
 */
using System;
using Common.Data;

namespace Visualization.App.Model.TrendSystem.Service.Callbacks
{
    internal class LoadingEventArgs : EventArgs
    {
        public LoadingState State { get; }

        public TimeStampRange Range { get; }


        internal LoadingEventArgs(LoadingState loadingState, TimeStampRange range)
        {
            State = loadingState;
            Range = range;
        }


        public enum LoadingState
        {
            Loading = 0,
            Done = 1,
        }
    }
}
