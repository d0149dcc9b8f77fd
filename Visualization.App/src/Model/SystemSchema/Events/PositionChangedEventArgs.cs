/*
 * Event data carrying a new X/Y position as two doubles, stored without range checks or rounding.
 */
using System;

namespace Visualization.App.Model.SystemSchema.Events
{
    internal class PositionChangedEventArgs : EventArgs
    {
        public double PositionX { get; }

        public double PositionY { get; }

        public PositionChangedEventArgs(double positionX, double positionY)
        {
            PositionX = positionX;
            PositionY = positionY;
        }
    }
}
