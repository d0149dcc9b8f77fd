/*
 * Holds a schema page's background image together with its type, position and size. UpdatePosition
 * and UpdateSize store the new values before raising their event, so handlers see the updated
 * state on the sender. Clone copies the image bytes into a new array, so the copy and the original
 * never share image data.
 */
using Visualization.App.Model.SystemSchema.Events;

using System;
using System.Linq;

namespace Visualization.App.Model.SystemSchema.PageData
{
    /// <summary>
    /// Default implementation of a system schema background.
    /// </summary>
    internal class SchemaBackground : ISchemaBackground
    {
        /// <summary>
        /// Raised only by UpdatePosition, not by the constructor or Clone.
        /// </summary>
        public event EventHandler<PositionChangedEventArgs>? OnPositionChanged;

        public event EventHandler<SizeChangedEventArgs>? OnSizeChanged;

        /// <summary>
        /// Only image is checked for null; width, height and coordinates are stored as given, with
        /// no range check.
        /// </summary>
        public SchemaBackground(ISchemaBackground.BackgroundImageType background, double width, double height, byte[] image, double xCoordinate, double yCoordinate)
        {
            ImageType = background;
            Width = width;
            Height = height;
            ImageData = image ?? throw new ArgumentNullException(nameof(image));
            PositionX = xCoordinate;
            PositionY = yCoordinate;
        }

        /// <inheritdoc/>
        public ISchemaBackground.BackgroundImageType ImageType { get; }
        
        /// <inheritdoc/>
        public double PositionX { get; private set; }

        /// <inheritdoc/>
        public double PositionY { get; private set; }

        /// <inheritdoc/>
        public double Width { get; private set; }

        /// <inheritdoc/>
        public double Height { get; private set; }

        /// <inheritdoc/>
        public byte[] ImageData { get; }

        /// <inheritdoc/>
        public void UpdatePosition(double x, double y)
        {
            PositionX = x;
            PositionY = y;

            // Raised on every call, even when x and y equal the current position.
            OnPositionChanged?.Invoke(this, new PositionChangedEventArgs(x, y));
        }

        /// <inheritdoc/>
        public void UpdateSize(double width, double height)
        {
            Width = width;
            Height = height;

            OnSizeChanged?.Invoke(this, new SizeChangedEventArgs(width, height));
        }

        /// <inheritdoc/>
        public object Clone()
        {
            // The clone starts with no event subscribers.
            return new SchemaBackground(ImageType, Width, Height, ImageData.ToArray(), PositionX, PositionY);
        }
    }
}
