/*
 * Turns a schema background into a frozen WPF image for binding. Backgrounds typed as SVG have
 * their bytes decoded as UTF-8 and loaded as XAML into a DrawingImage. All other backgrounds are
 * decoded as a bitmap at the background's rounded width and height. XAML loading walks the reader
 * node by node and throws on any object type outside an allow-list before that node is written, so
 * a disallowed element fails the whole image. Every failure is logged and the binding receives
 * null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xaml;
using Logging;
using Visualization.App.Model.SystemSchema.PageData;
using ImageType = Visualization.App.Model.SystemSchema.PageData.ISchemaBackground.BackgroundImageType;
namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// Convert <see cref="ISchemaBackground"/> to <see cref="ImageSource"/>.
    /// Binds to the background of <see cref="SchemaRoot"/> directly.
    /// </summary>
    internal class SchemaBackgroundToImageSourceConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not ISchemaBackground background)
            {
                return null;
            }
            try
            {
                // The image type decides the decoding path; any non-SVG type goes to the bitmap
                // decoder.
                return background.ImageType == ImageType.Svg ?
                    ConvertSvg(background) :
                    ConvertOther(background);
            }
            catch (Exception ex)
            {
                // Exceptions from decoding, the DrawingGroup cast or a rejected XAML type all end
                // here, and the binding shows no image.
                Logger.Default().Error("Failed to convert schema background image!", ex);
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            Binding.DoNothing;

        private static object? ConvertOther(ISchemaBackground background)
        {
            byte[] imageData = background.ImageData;
            // Sizes are rounded to whole pixels, so a background width of 120.4 decodes to 120
            // pixels.
            int width = (int)Math.Round(background.Width);
            int heigth = (int)Math.Round(background.Height);
            // Empty data returns null without handing an empty stream to the decoder.
            if (imageData.Length == 0)
            {
                return null;
            }
            BitmapImage image = new();
            using (MemoryStream stream = new(imageData))
            {
                stream.Position = 0L;
                image.BeginInit();
                image.DecodePixelWidth = width;
                image.DecodePixelHeight = heigth;
                image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // OnLoad decodes the whole image inside EndInit, which lets the stream be disposed
                // when the using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Clearing UriSource leaves the stream as the only image source.
                image.UriSource = null;
                image.StreamSource = stream;
                image.EndInit();
            }
            if (image.CanFreeze)
            {
                // Freezing makes the image immutable so it can be shared across threads. The
                // CanFreeze check avoids an exception when freezing is not possible.
                image.Freeze();
            }
            return image;
        }

        private static object? ConvertSvg(ISchemaBackground background)
        {
            string svg = System.Text.Encoding.UTF8.GetString(background.ImageData);
            // The XAML root must be a DrawingGroup; any other root throws InvalidCastException,
            // which Convert catches.
            DrawingImage image = new((DrawingGroup)LoadDrawingXaml(svg));
            if (image.CanFreeze)
            {
                image.Freeze();
            }
            return image;
        }

        private static object LoadDrawingXaml(string xaml)
        {
            using XamlXmlReader reader = new(new StringReader(xaml));
            using XamlObjectWriter writer = new(reader.SchemaContext);
            while (reader.Read())
            {
                // Only StartObject nodes are checked, and this happens before the node reaches the
                // writer. Member and value nodes pass through unchecked.
                if (reader.NodeType == XamlNodeType.StartObject && !IsDrawingType(reader.Type))
                {
                    throw new InvalidDataException($"Type '{reader.Type}' is not allowed in a schema background image.");
                }
                writer.WriteNode(reader);
            }
            // The writer's result is the root object built from the XAML.
            return writer.Result;
        }

        private static bool IsDrawingType(XamlType xamlType)
        {
            Type? type = xamlType?.UnderlyingType;
            if (type == null)
            {
                // A node whose CLR type cannot be resolved is rejected.
                return false;
            }
            if (type.IsPrimitive || type == typeof(string) || type == typeof(System.Windows.Markup.NullExtension))
            {
                return true;
            }
            // Allows value types such as Point that live in the System.Windows namespace of
            // Point's assembly.
            if (type.IsValueType && type.Assembly == typeof(System.Windows.Point).Assembly && type.Namespace == "System.Windows")
            {
                return true;
            }
            // Types that load images, media, fonts or shaders from a URI are not allowed.
            if (type == typeof(ImageBrush) || type == typeof(ImageDrawing) || type == typeof(VideoDrawing) ||
                type == typeof(MediaPlayer) || type == typeof(MediaTimeline) || type == typeof(GlyphTypeface) ||
                type == typeof(System.Windows.Media.Effects.PixelShader) ||
                (typeof(ImageSource).IsAssignableFrom(type) && type != typeof(DrawingImage)))
            {
                // These types are refused even though they sit in the media namespace, which the
                // final check would otherwise allow.
                return false;
            }
            string? ns = type.Namespace;
            // Anything still unmatched is allowed only if it comes from DrawingGroup's assembly
            // and its namespace is System.Windows.Media or one below it.
            return type.Assembly == typeof(DrawingGroup).Assembly && ns != null &&
                (ns == "System.Windows.Media" || ns.StartsWith("System.Windows.Media.", StringComparison.Ordinal));
        }
    }
}
