using System;
using System.Windows.Input;

namespace Visualization.App.View
{
    /// <summary>
    /// The main window's preview key and mouse events, for code that must see input before the
    /// window's controls handle it.
    /// </summary>
    public interface IWindowInputEventSource
    {
        event EventHandler<MouseButtonEventArgs> OnWindowPreviewMouseDown;
        event EventHandler<KeyEventArgs> OnWindowPreviewKeyDown;
    }
}
