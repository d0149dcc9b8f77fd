// Stand-in for SharpVectors' SvgViewbox (XAML namespace http://sharpvectors.codeplex.com/svgc/): a Viewbox with
// the Source the views bind. It must sit in an assembly of its own: the XAML compiler resolves an XmlnsDefinition
// only from referenced assemblies. It renders no SVG and stays empty.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors.Converters")]
[assembly: XmlnsPrefix("http://sharpvectors.codeplex.com/svgc/", "svgc")]

namespace SharpVectors.Converters
{
    /// <summary>
    ///     A Viewbox for an SVG file named by <see cref="Source" />.
    /// </summary>
    public class SvgViewbox : Viewbox
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
            nameof(Source),
            typeof(Uri),
            typeof(SvgViewbox),
            new FrameworkPropertyMetadata(null));

        public Uri Source
        {
            get => (Uri)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }
    }
}
