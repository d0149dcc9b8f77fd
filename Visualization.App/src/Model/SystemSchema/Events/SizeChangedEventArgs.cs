/*
 * Event data carrying a new width and height as doubles, stored without any check of sign or
 * range.
 */
using System;

namespace Visualization.App.Model.SystemSchema.Events
{
    internal class SizeChangedEventArgs : EventArgs
    {
        public double Width { get; }

        public double Height { get; }

        public SizeChangedEventArgs(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }
}
