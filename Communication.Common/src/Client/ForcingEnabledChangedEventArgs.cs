/*
 * Event data carrying the new enabled state of forcing.
 */
using System;
namespace Communication.Common.Client
{
    public class ForcingEnabledChangedEventArgs : EventArgs
    {
        public bool IsEnabled { get; }
        public ForcingEnabledChangedEventArgs (bool isEnabled)
        {
            this.IsEnabled = isEnabled;
        }
    }
}
