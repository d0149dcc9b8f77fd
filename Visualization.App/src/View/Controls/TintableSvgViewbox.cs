using SharpVectors.Converters;

namespace Visualization.App.View.Controls;

/// <summary>
/// The SVG icon box of the controls (the error icon of <see cref="VideoStreamControl"/>). No file sets a tint yet, so it
/// adds nothing to <see cref="SvgViewbox"/>.
/// </summary>
internal class TintableSvgViewbox : SvgViewbox
{
}
