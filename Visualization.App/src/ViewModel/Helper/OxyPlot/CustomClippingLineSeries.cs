using OxyPlot;
using OxyPlot.Series;

namespace Visualization.App.ViewModel.Helper.OxyPlot;

/// <summary>
///     The old LineSeries didn't have a <see cref="ClippingArea" />
///     for customorder. So here we go.
/// </summary>
internal class CustomClippingLineSeries : LineSeries
{
    /// <summary>
    ///     Gets the clipping rectangle for this instance.
    /// </summary>
    /// <returns>The clipping rectangle.</returns>
    public override OxyRect GetClippingRect()
    {
        // Defaults to OxyRect.Everything, so the line is unclipped unless set; null restores the
        // base clipping from the axes.
        return ClippingArea ?? base.GetClippingRect();
    }

    /// <summary>
    ///     Gibt den Bereich an, in dem das Element gezeichnet werden soll,
    ///     bzw der das Element beschränkt werden soll.
    /// </summary>
    public OxyRect? ClippingArea { get; set; } = OxyRect.Everything;
}
