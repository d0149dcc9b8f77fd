using LibVLCSharp.WPF;

namespace Visualization.App.View.Controls;

/// <summary>
/// The LibVLC video view of <see cref="VideoStreamControl"/>: the control sets its MediaPlayer, size and visibility and
/// disposes it on unload; all of that is the base <see cref="VideoView"/>'s.
/// </summary>
internal class CustomVideoView : VideoView
{
}
