using System;
using System.Threading.Tasks;
using System.Windows;
using ZENROVEX.MVVM.Navigation;

namespace Visualization.App.View.Dialog;

/// <summary>
/// A dialog shown in its own window by the DialogHandler: its title, owner, minimum visible time,
/// minimizing, how the window moves when its size changes, and the activation hand-shake.
/// </summary>
public interface IWindowDialog : IDialog
{
    /// <summary>
    /// Where the window stays anchored when its content changes size.
    /// </summary>
    [Flags]
    public enum SizeChangeBehavior
    {
        None = 0,
        VerticalCenter = 1,
        VerticalAnchorBottom = 2,
        HorizontalCenter = 4,
        HorizontalAnchorLeft = 8,
    }

    /// <summary>The shortest time the dialog stays open, so it does not merely flash up.</summary>
    TimeSpan MinimumVisibleTimeSpan { get; }

    bool DoDarkenBackground { get; set; }

    bool DoShowMinimizeIfAllowed { get; set; }

    /// <summary>A minimizable dialog is shown modeless.</summary>
    bool AllowMinimize { get; set; }

    SizeChangeBehavior WindowSizeChangeBehavior { get; set; }

    /// <summary>The dialog whose window owns this one; null for the main window.</summary>
    IWindowDialog? OwnerDialog { get; }

    string WindowTitle { get; }

    /// <summary>The window that shows the dialog while it is open.</summary>
    Window? ActualWindow { get; set; }

    /// <summary>Called by the window once it was activated.</summary>
    void NotifyActivated();

    /// <summary>Waits until <see cref="NotifyActivated"/> was called; false on timeout.</summary>
    Task<bool> WaitForActivationAsync(int timeoutMs = 7000);

    event Action<WindowState>? OnWindowStateChanged;
}
