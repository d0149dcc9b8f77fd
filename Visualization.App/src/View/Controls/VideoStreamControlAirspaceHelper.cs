/*
 * Holds one process-wide ShowVideoViews flag, reachable only through Instance because the
 * constructor is private. The flag starts true, and PropertyChanged is raised only when it
 * actually changes, so bound views update.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Visualization.App.View.Controls;

internal sealed class VideoStreamControlAirspaceHelper : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public static VideoStreamControlAirspaceHelper Instance { get; } = new();

    private VideoStreamControlAirspaceHelper()
    {
    }

    private bool _showVideoViews = true;
    public bool ShowVideoViews
    {
        get => _showVideoViews;
        set
        {
            // Returning early on an unchanged value avoids redundant PropertyChanged
            // notifications.
            if (_showVideoViews == value)
                return;
            _showVideoViews = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so ShowVideoViews raises the event
    /// for "ShowVideoViews".
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
