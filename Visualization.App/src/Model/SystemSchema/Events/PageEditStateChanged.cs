/*
 * Event data reporting whether a page entered or left edit mode, held in one read-only flag.
 */
using System;

namespace Visualization.App.Model.SystemSchema.Events
{
    internal class PageEditStateChanged : EventArgs
    {
        public bool IsEditing { get; }

        public PageEditStateChanged(bool isEditing)
        {
            IsEditing = isEditing;
        }
    }
}
