/*
 * Event data carrying the background that replaced the previous one. The constructor stores the
 * given value as is, null included.
 */
using Visualization.App.Model.SystemSchema.PageData;
using System;

namespace Visualization.App.Model.SystemSchema.Events
{
    internal class BackgroundChangedEventArgs : EventArgs
    {
        public ISchemaBackground NewBackground { get; }

        public BackgroundChangedEventArgs(ISchemaBackground newBackground)
        {
            NewBackground = newBackground;
        }
    }
}
