/*
 * Event data carrying a page's new name. It is stored unchecked, so it may be null or empty.
 */
using System;

namespace Visualization.App.Model.SystemSchema.Events
{
    internal class PageRenamedEventArgs : EventArgs
    {
        public string Name { get; }

        public PageRenamedEventArgs(string name)
        {
            Name = name;
        }
    }
}
