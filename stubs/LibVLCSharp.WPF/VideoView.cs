// Stand-in for LibVLCSharp.WPF's VideoView: a ContentControl that holds the MediaPlayer (LibVLCSharp.Shared, the real
// core) whose video it would show. It gives the player no window handle, so no video is drawn; content shows as usual.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    /// <summary>
    ///     The place of a media player's video in the visual tree.
    /// </summary>
    public class VideoView : ContentControl, IVideoView, IDisposable
    {
        public MediaPlayer MediaPlayer { get; set; }

        public void Dispose()
        {
            MediaPlayer = null;
        }
    }
}
