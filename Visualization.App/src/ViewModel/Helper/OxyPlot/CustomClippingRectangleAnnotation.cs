using OxyPlot;
using OxyPlot.Annotations;

namespace Visualization.App.ViewModel.Helper.OxyPlot;

/// <summary>
///     The old RectangleAnnotation didn't have a <see cref="ClippingArea" />
///     for customorder. So here we go.
/// </summary>
internal class CustomClippingRectangleAnnotation : RectangleAnnotation
{
    /// <summary>
    ///     Gets the clipping rectangle for this instance.
    /// </summary>
    /// <returns>The clipping rectangle.</returns>
    public override OxyRect GetClippingRect()
    {
        // Defaults to OxyRect.Everything, so drawing is unclipped until set; setting null falls
        // back to the axis-based clipping of the base class.
        return ClippingArea ?? base.GetClippingRect();
    }

    /// <summary>
    ///     Gibt den Bereich an, in dem das Element gezeichnet werden soll,
    ///     bzw der das Element beschränkt werden soll.
    /// </summary>
    public OxyRect? ClippingArea { get; set; } = OxyRect.Everything;
}
