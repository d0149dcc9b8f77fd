/*
 * A canvas that raises ArrangeChildren at the start of every arrange pass, before the base layout
 * places its children. Handlers can therefore reposition elements first.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Controls;

internal class CustomCanvas : Canvas
{
    public event EventHandler ArrangeChildren;

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        try
        {
            // Raise event ArrangeChildren
            this.ArrangeChildren?.Invoke(this, EventArgs.Empty);
        }
        catch(Exception ex)
        {
            // A failing handler is logged and layout continues.
            Logging.Logger.Default().Error($"[{nameof(CustomCanvas)}.{nameof(ArrangeOverride)}] {ex.Message}");
        }

        return base.ArrangeOverride(arrangeSize);
    }
}
