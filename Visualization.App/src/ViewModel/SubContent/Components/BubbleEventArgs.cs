/*
 * Carries an integer event code fixed at construction, plus a settable parameter object and a
 * handled flag for listeners to set.
 */
using System;

namespace Visualization.App.ViewModel.SubContent.Components
{
    internal class BubbleEventArgs : EventArgs
    {
        public BubbleEventArgs(int eventCode)
        {
            EventCode = eventCode;
        }

        public bool IsHandled { get; set; }

        public int EventCode { get; }

        public object Parameter { get; set; }
    }
}
