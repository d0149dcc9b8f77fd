using System;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    /// <summary>
    /// Background image of a schema page with its position and size.
    /// </summary>
    internal interface ISchemaBackground : ICloneable
    {
        enum BackgroundImageType
        {
            Jpeg,
            Bitmap,
            Png,
            Gif,
            Svg,
        }

        event EventHandler<PositionChangedEventArgs> OnPositionChanged;

        event EventHandler<SizeChangedEventArgs> OnSizeChanged;

        BackgroundImageType ImageType { get; }

        double PositionX { get; }

        double PositionY { get; }

        double Width { get; }

        double Height { get; }

        /// <summary>The encoded image (in the format of <see cref="ImageType"/>).</summary>
        byte[] ImageData { get; }

        void UpdatePosition(double x, double y);

        void UpdateSize(double width, double height);
    }
}
