using OxyPlot;
using OxyPlot.Annotations;

namespace Visualization.App.ViewModel.Helper.OxyPlot;

/// <summary>
///     Noch ein Custom-Clipping-Element.
/// </summary>
internal class CustomClippingTextAnnotation : TextAnnotation
{
    /// <summary>
    ///     Gets the clipping rectangle for this instance.
    /// </summary>
    /// <returns>The clipping rectangle.</returns>
    public override OxyRect GetClippingRect()
    {
        // Starts as OxyRect.Everything so the text is never clipped by default; null returns to
        // the base clipping.
        return ClippingArea ?? base.GetClippingRect();
    }

    /// <summary>
    ///     Gibt den Bereich an, in dem das Element gezeichnet werden soll,
    ///     bzw der das Element beschränkt werden soll.
    /// </summary>
    public OxyRect? ClippingArea { get; set; } = OxyRect.Everything;
}
