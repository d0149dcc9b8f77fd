/*
 * Hosts a LibVLC video stream inside a WPF control and keeps it filling its container. The
 * constructor takes a reference on the shared LibVLC instance and creates one MediaPlayer; if the
 * shared instance is unavailable, the control shows an error icon instead. The VideoUrl, IsPlaying
 * and ZoomToFit dependency properties drive playback, and every Play/Stop goes through one
 * semaphore-guarded helper on the thread pool. When the player reports Playing, audio and
 * subtitles are switched off and the frame size is polled, then crop geometry is applied on the UI
 * thread. Unloading clears the initialized flag first, so background work stops before the player
 * and handle are disposed.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ZENROVEX.MVVM.Command;
using Common.Util;
using LibVLCSharp.Shared;
using Logging;
using Visualization.App.View.Helper.Vlc;
using Media = LibVLCSharp.Shared.Media;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using TrackType = LibVLCSharp.Shared.TrackType;

namespace Visualization.App.View.Controls;

/// <summary>
/// Interaction logic for VideoStreamControl.xaml
/// </summary>
internal partial class VideoStreamControl
{
    #region Fields

    // DISABLED_TRACK is defined by a value of -1, which is confirmed by VLC's C-Api
    // reference: https://code.videolan.org/videolan/vlc/-/blob/c72451914d976498213291a8369f11ca53231371/doc/libvlc-sections.txt#L1055
    private const int DISABLED_TRACK_ID = -1; 
    
    /// <summary>
    /// Set true only when the MediaPlayer was created and cleared again in OnUnloaded; handlers,
    /// helpers and the polling loop check it first so they stop touching the player once the
    /// control is unloading.
    /// </summary>
    private bool _isLibVlcInitialized; // Indicates whether the LibVLC has been successfully initialized
    /// <summary>
    /// Becomes true only after UpdateVideoPropertiesAsync finishes on the UI thread, and is reset
    /// by stop or URL changes; OnMediaPlayer_EncounteredError uses it to choose between restarting
    /// playback and showing the error icon.
    /// </summary>
    private bool _hasStreamStarted;
    /// <summary>
    /// Cached progress-bar state that lets ShowProgress skip redundant work; it is written inside
    /// the dispatched action, not when ShowProgress is called.
    /// </summary>
    private bool _isProgressVisible;
    /// <summary>
    /// Reference-count handle on the shared LibVLC instance, released in OnUnloaded's background
    /// cleanup.
    /// </summary>
    private IDisposable _libVlcHandle;
    private readonly LibVLC _libVlc;
    private MediaPlayer? _mediaPlayer;
    /// <summary>
    /// Initial count 1, so at most one Play or Stop call runs against the player at a time; null
    /// when LibVLC failed to initialize.
    /// </summary>
    private SemaphoreSlim? _mediaPlayerSemaphore;

    #endregion Fields

    #region Properties

    public static readonly DependencyProperty IsPlayingProperty = DependencyProperty.Register(
        nameof(IsPlaying), typeof(bool), typeof(VideoStreamControl), new PropertyMetadata(false, OnIsPlayingPropertyChanged));
    
    public bool IsPlaying
    {
        get => (bool)GetValue(IsPlayingProperty);
        set => SetValue(IsPlayingProperty, value);
    }

    /// <summary>
    /// False stops the player and clears the started flag; true starts only if a Media is already
    /// assigned and the player is idle, so setting IsPlaying before any VideoUrl does nothing by
    /// itself. Neither call is awaited.
    /// </summary>
    private static void OnIsPlayingPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not VideoStreamControl videoStreamControl)
            return;
        
        if (!videoStreamControl._isLibVlcInitialized)
            return;
        
        var mediaPlayer = videoStreamControl._mediaPlayer;
        if (mediaPlayer == null)
            return;

        // Stop 
        if (!(bool)e.NewValue)
        {
            videoStreamControl._hasStreamStarted = false;
            videoStreamControl.ShowProgress(false);
            videoStreamControl.StopMediaPlayerAsync().FireAndForgetSafeAsync();
        }
        // Start 
        else if (mediaPlayer != null && mediaPlayer.Media != null && !mediaPlayer.IsPlaying)
        {
            videoStreamControl.ShowProgress(true);
            videoStreamControl.StartMediaPlayerAsync().FireAndForgetSafeAsync();
        }
    }
    
    public static readonly DependencyProperty VideoUrlProperty = DependencyProperty.Register(
        nameof(VideoUrl), typeof(Uri), typeof(VideoStreamControl), new PropertyMetadata(null, OnVideoUrlPropertyChanged));

    public Uri VideoUrl
    {
        get => (Uri)GetValue(VideoUrlProperty);
        set => SetValue(VideoUrlProperty, value);
    }

    /// <summary>
    /// A new URL always stops the player and then plays the new media, whatever IsPlaying says; a
    /// null URL just stops it and hides the progress bar.
    /// </summary>
    private static void OnVideoUrlPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not VideoStreamControl videoStreamControl)
            return;
        
        // Preventative measure to ensure nothing gets into a weird state
        if (e.NewValue == null)
        {
            // Reset before the initialized check so a cleared URL also clears the flag when LibVLC
            // is unavailable.
            videoStreamControl._hasStreamStarted = false; 
        }

        if (!videoStreamControl._isLibVlcInitialized)
            return;
        
        if (videoStreamControl._mediaPlayer == null)
            return;

        // A new stream has to read its frame size again before errors may trigger an automatic
        // restart.
        videoStreamControl._hasStreamStarted = false;
        var url = videoStreamControl.VideoUrl;
        if (url == null)
        {
            videoStreamControl.ShowProgress(false);
            videoStreamControl.StopMediaPlayerAsync().FireAndForgetSafeAsync();
            return;
        }
        
        // Fire-and-forget async task for setting the new url and restarting the player
        Task.Run(async () =>
        {
            /*
             * Stop and start must be called for every new url being set, even if it is the same url!
             * Failing to do so results in the ErrorIcon not being shown.
             * Adding a guard to check if either IsPlaying is true and/or if url != null would reintroduce this bug!
             */
            await videoStreamControl.StartOrStopMediaPlayerAsync(false);
            // Read again after the awaited stop, because OnUnloaded may have nulled the field on
            // another thread in the meantime.
            var mediaPlayer = videoStreamControl._mediaPlayer;
            if (mediaPlayer == null)
                return;
            
            // Must be disposed, otherwise not all handles from the native DLLs are properly freed leading to memory leaks!
            var media = new Media(videoStreamControl._libVlc, url!);
            
            // The finally disposes the Media even if assigning it or starting playback throws.
            try
            {
                videoStreamControl.ShowProgress(true);
                mediaPlayer.Media = media;
                await videoStreamControl.StartOrStopMediaPlayerAsync(true);
            }
            finally
            {
                media?.Dispose();
            }
        }).FireAndForgetSafeAsync();
    }

    public static readonly DependencyProperty ZoomToFitProperty = DependencyProperty.Register(
        nameof(ZoomToFit), typeof(bool), typeof(VideoStreamControl), new PropertyMetadata(false, OnZoomToFitPropertyChanged));

    public bool ZoomToFit
    {
        get => (bool)GetValue(ZoomToFitProperty);
        set => SetValue(ZoomToFitProperty, value);
    }

    /// <summary>
    /// Only a playing stream is re-cropped here; otherwise the setting is picked up when
    /// UpdateVideoPropertiesAsync finishes.
    /// </summary>
    private static void OnZoomToFitPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not VideoStreamControl videoStreamControl)
            return;
        
        if (!videoStreamControl._isLibVlcInitialized)
            return;
        
        // Update zoom level if the video is currently playing
        var mediaPlayer = videoStreamControl._mediaPlayer;
        if (mediaPlayer is {IsPlaying: true})
        {
            videoStreamControl.UpdateAspectRatio();
        }
    }

    /// <summary>
    /// Read-only to bindings and set only by UpdateVideoPropertiesAsync; 0 means the frame width is
    /// not known yet, and UpdateAspectRatio skips cropping in that case.
    /// </summary>
    internal static readonly DependencyPropertyKey VideoWidthPropertyKey
        = DependencyProperty.RegisterReadOnly(
            nameof(VideoWidth), typeof(int), typeof(VideoStreamControl),
            new PropertyMetadata(0));
    
    public int VideoWidth
    {
        get => (int)GetValue(VideoWidthPropertyKey.DependencyProperty);
        private set => SetValue(VideoWidthPropertyKey, value);
    }
    
    internal static readonly DependencyPropertyKey VideoHeightPropertyKey
        = DependencyProperty.RegisterReadOnly(
            nameof(VideoHeight), typeof(int), typeof(VideoStreamControl),
            new PropertyMetadata(0));

    public int VideoHeight
    {
        get => (int)GetValue(VideoHeightPropertyKey.DependencyProperty);
        private set => SetValue(VideoHeightPropertyKey, value);
    }

    #endregion Properties

    #region Constructor

    static VideoStreamControl()
    {
        // Forward the control's tooltip to the overlay, since the video surface itself does not show tooltips
        ToolTipProperty.OverrideMetadata(typeof(VideoStreamControl), new FrameworkPropertyMetadata(null, OnToolTipPropertyChanged));
    }

    /// <summary>
    /// InitializeComponent must run before InitializeLibVlc, which touches VlcVideoView, ErrorIcon
    /// and ProgressBar.
    /// </summary>
    public VideoStreamControl()
    {
        InitializeComponent();
        Unloaded += OnUnloaded;
        
        _libVlc = InitializeLibVlc();
        // Seeds the ShowProgress cache from whatever visibility the XAML declares.
        _isProgressVisible = ProgressBar.Visibility == Visibility.Visible;
    }

    /// <summary>
    /// The handle is taken before checking IsInitialized, so the reference is held and released on
    /// unload even when initialization failed. The returned LibVLC may be null; it is only used
    /// after the _isLibVlcInitialized check.
    /// </summary>
    private LibVLC InitializeLibVlc()
    { 
        // Increment the reference count of the LibVlc shared instance by 1; so we don't accidentally create a new one
        _libVlcHandle = LibVlcManager.Instance.GetHandle();
        
        // Retrieve the global shared LibVlc instance
        var libVlc = LibVlcManager.Instance.LibVlc;
        
        // Try to create an instance of MediaPlayer, if any of these steps fail we should revert to a "streaming not available" possibly with a message
        if (LibVlcManager.Instance.IsInitialized && libVlc != null)
        {
            _mediaPlayer = new MediaPlayer(libVlc);
            _mediaPlayerSemaphore = new SemaphoreSlim(1);
            
            _mediaPlayer.Playing += OnMediaPlayer_Playing;
            _mediaPlayer.EncounteredError += OnMediaPlayer_EncounteredError;

            // Keeps the native video surface from handling keyboard input itself.
            _mediaPlayer.EnableKeyInput = false;
            _mediaPlayer.EnableMouseInput = false; // Required to disable fullscreen
            
            _isLibVlcInitialized = true;
            
            // Pass the player instance to the VideoView
            VlcVideoView.MediaPlayer = _mediaPlayer;
        }
        else
        {
            _isLibVlcInitialized = false;
            
            VlcVideoView.Visibility = Visibility.Hidden;
            ErrorIcon.Visibility = Visibility.Visible;
            // Shows the shared manager's failure text as the error icon's tooltip.
            ErrorIcon.ToolTip = LibVlcManager.Instance.InitErrorMessage;
        }

        return libVlc;
    }
    #endregion Constructor

    #region Event handlers

    /// <summary>
    /// Teardown is one-way: the handler detaches itself and the flag stays false, so nothing
    /// restarts the player if the control is loaded again.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Preventative measure to ensure nothing tries to use the control while it is unloading (especially since the player cleanup may happen in a task)
        _isLibVlcInitialized = false;
        
        Unloaded -= OnUnloaded;
        VlcVideoView.MediaPlayer = null; // Break link between VideoView / ExtendedVideoView in order to safely dispose of MediaPlayer

        VlcVideoView.SafeDispose();
        
        if (_mediaPlayer != null)
        {
            // Detached before the background disposal so that late Playing or error callbacks
            // cannot reach a player that is being disposed.
            _mediaPlayer.Playing -= OnMediaPlayer_Playing;
            _mediaPlayer.EncounteredError -= OnMediaPlayer_EncounteredError;
        }
        
        // Cleanup LibVLC resources
        Task.Run(() =>
        {
            // Runs on the thread pool. The flag cleared above keeps the other handlers away from
            // the player while it is stopped and disposed here.
            if (_mediaPlayer is { IsPlaying: true })
                _mediaPlayer.Stop();

            _mediaPlayer?.SafeDispose();
            _mediaPlayer = null;

            // Releases the reference taken in InitializeLibVlc.
            _libVlcHandle?.SafeDispose();
            _libVlcHandle = null;
        });
    }
    
    /// <summary>
    /// The container's aspect ratio changed, so the crop for zoom-to-fit has to be computed again.
    /// </summary>
    private void VlcVideoViewContainer_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_isLibVlcInitialized)
            return;
        
        if (!IsPlaying)
            return;
        
        // Update video player size and zoom level
        UpdateAspectRatio();
    }

    private static void OnToolTipPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VideoStreamControl videoStreamControl)
        {
            // Forwards the new tooltip value to VideoOverlay (see the static constructor).
            videoStreamControl.VideoOverlay.ToolTip = e.NewValue;
        }
    }

    #endregion Event handlers

    #region Helpers / Utility
    
    private Task StartMediaPlayerAsync()
    {
        return StartOrStopMediaPlayerAsync(true);
    }
    private Task StopMediaPlayerAsync()
    {
        return StartOrStopMediaPlayerAsync(false);
    }

    /// <summary>
    /// Returns an already completed task when uninitialized. Otherwise it checks the player before
    /// and after waiting on the semaphore, because unload can null it in between. Stop runs only if
    /// the player is playing, and Play only if it is idle and has Media, so repeated calls do
    /// nothing. Exceptions are logged, not rethrown, and the semaphore is released only if it was
    /// acquired.
    /// </summary>
    private Task StartOrStopMediaPlayerAsync(bool play)
    {
        if (!_isLibVlcInitialized)
            return Task.CompletedTask;
        
        return Task.Run(async () =>
        {
            var wasSemaphoreAcquired = false;
            try
            {
                if (_mediaPlayer == null)
                    return;
                
                await _mediaPlayerSemaphore!.WaitAsync();
                wasSemaphoreAcquired = true;

                var mediaPlayer = _mediaPlayer;
                if (mediaPlayer == null)
                    return;
                
                if (mediaPlayer.IsPlaying && !play)
                {
                    mediaPlayer.Stop();
                }
                else if (!mediaPlayer.IsPlaying && mediaPlayer.Media != null && play)
                {
                    mediaPlayer.Play();
                }
            }
            catch (Exception ex)
            {
                // Logs under the wrapper name matching the requested direction.
                var methodName = play ? nameof(StartMediaPlayerAsync) : nameof(StopMediaPlayerAsync);
                Logger.Default().Error($"[{methodName}] {ex.Message}");
            }
            finally
            {
                if (wasSemaphoreAcquired)
                    _mediaPlayerSemaphore!.Release();
            }
        });
    }

    #endregion Helpers / Utility

    #region LibVLC

    /// <summary>
    /// Sets the audio and sub-picture tracks to -1 (disabled) on every Playing event, then polls
    /// for the frame size for up to 15000 ms at 500 ms intervals without awaiting it.
    /// </summary>
    private void OnMediaPlayer_Playing(object sender, EventArgs e)
    {
        if (_mediaPlayer.IsPlaying)
        {
            // Disable audio
            if (_mediaPlayer.AudioTrack != DISABLED_TRACK_ID)
                _mediaPlayer.SetAudioTrack(DISABLED_TRACK_ID);

            // Disable subtitles (stands for "sub-picture unit")
            if (_mediaPlayer.Spu != DISABLED_TRACK_ID)
                _mediaPlayer.SetSpu(DISABLED_TRACK_ID);
            
            UpdateVideoPropertiesAsync(15000, 500).FireAndForgetSafeAsync();
        }
    }
    
    /// <summary>
    /// Once a stream has produced its frame size, an error restarts it with a stop followed by a
    /// play. Before that point, the error icon is shown instead, so a bad URL does not restart in a
    /// loop.
    /// </summary>
    private void OnMediaPlayer_EncounteredError(object sender, EventArgs e)
    {
        if (!_isLibVlcInitialized)
            return;
        
        if (_hasStreamStarted)
        {
            Task.Run(async () =>
            {
                await StartOrStopMediaPlayerAsync(false).ConfigureAwait(false);
                await StartOrStopMediaPlayerAsync(true).ConfigureAwait(false);
            }).FireAndForgetSafeAsync();
        }
        else
        {
            Dispatcher.BeginInvoke(() =>
            {
                ShowProgress(false);
                ErrorIcon.Visibility = Visibility.Visible;
            });
        }
    }

    /// <summary>
    /// Polls on a thread-pool thread until the first video track reports non-zero width and height,
    /// playback stops, the control unloads, or timeoutMs passes. With 15000 and 500 that is about
    /// 30 polls. Even after a timeout it marks the stream started and publishes the size, which may
    /// be 0, so the progress bar is hidden either way.
    /// </summary>
    private async Task UpdateVideoPropertiesAsync(int timeoutMs = 15000, int backoffMs = 500)
    {
        if (!_isLibVlcInitialized)
            return;
        
        var keepTrying = true;
        var startTimestamp = DateTime.Now;
        var videoWidth = 0;
        var videoHeight = 0;
        
        await Task.Run(() =>
        {
            do
            {
                try
                {
                    var mediaTracks = _mediaPlayer?.Media?.Tracks;
                    if (mediaTracks != null)
                    {
                        if (mediaTracks.Any(x => x.TrackType == TrackType.Video))
                        {
                            // Uses the first video track only; the reported size is converted to
                            // int.
                            var video = mediaTracks.First(t => t.TrackType == TrackType.Video)!.Data.Video;
                            videoWidth = Convert.ToInt32(video.Width);
                            videoHeight = Convert.ToInt32(video.Height);
                        }
                    }

                    // Keep polling only while the control is alive, the player is playing and
                    // either dimension is still 0.
                    keepTrying = _isLibVlcInitialized && _mediaPlayer!.IsPlaying && (videoWidth == 0 || videoHeight == 0);
                    if (keepTrying)
                    {
                        if ((DateTime.Now.Subtract(startTimestamp)).TotalMilliseconds > timeoutMs)
                        {
                            Logger.Default().Warn($"[{nameof(VideoStreamControl)}.{nameof(UpdateVideoPropertiesAsync)}] Timeout after {TimeSpan.FromMilliseconds(timeoutMs)}");
                            keepTrying = false;
                        }
                    }

                    if (keepTrying)
                        Thread.Sleep(backoffMs);
                }
                catch (Exception ex)
                {
                    Logger.Default().Error($"[{nameof(VideoStreamControl)}.{nameof(UpdateVideoPropertiesAsync)}] {ex.Message}");

                    // An exception ends the loop only after unload; otherwise keepTrying keeps the
                    // value it had before the throw.
                    if (!_isLibVlcInitialized)
                        keepTrying = false;
                }
            } while (keepTrying);
        }).ConfigureAwait(false);
    
        // Checked before and inside the dispatcher call, because unload can happen between leaving
        // the loop and the UI thread running the update.
        if (!_isLibVlcInitialized)
            return;
        
        await Dispatcher.InvokeAsync(() =>
        {
            if (!_isLibVlcInitialized)
                return;
            
            _hasStreamStarted = true;
            VideoWidth = videoWidth;
            VideoHeight = videoHeight;
        
            UpdateAspectRatio();
            ShowProgress(false);
        });
    }

    /// <summary>
    /// Needs a playing player and both dimensions above 0; with 0 sizes from a timed-out poll
    /// nothing is applied.
    /// </summary>
    private void UpdateAspectRatio()
    {
        if (!_isLibVlcInitialized)
            return;
        
        if (_mediaPlayer == null || !_mediaPlayer.IsPlaying)
            return;

        var videoWidth = VideoWidth;
        var videoHeight = VideoHeight;
        if (videoWidth > 0 && videoHeight > 0)
        {
            AdjustVideoViewSize(videoWidth, videoHeight, ZoomToFit);
        }
    }
    
    /// <summary>
    /// The view always takes the full container size; zoom-to-fit comes only from the crop, and an
    /// empty geometry removes any crop.
    /// </summary>
    private void AdjustVideoViewSize(int videoWidth, int videoHeight, bool zoomToFit)
    {
        var containerWidth = VlcVideoViewContainer.ActualWidth;
        var containerHeight = VlcVideoViewContainer.ActualHeight;
        
        VlcVideoView.Width = containerWidth;
        VlcVideoView.Height = containerHeight;

        _mediaPlayer!.CropGeometry = zoomToFit
            ? GetCropGeometry(containerWidth, containerHeight, videoWidth, videoHeight)
            : string.Empty;
    }

    /// <summary>
    /// Builds the crop geometry that lets the video fill the container while keeping its aspect ratio.
    /// Returns an empty string when the container and the video already share the same aspect ratio.
    /// </summary>
    private static string GetCropGeometry(double containerWidth, double containerHeight, int videoWidth, int videoHeight)
    {
        // Example: container 1600x900 (1.778) and video 1280x1024 (1.25) take the first branch,
        // giving cropHeight = round(1280*0.5625) = 720 and yOffset = 152. A 800x800 container with
        // 1920x1080 video takes the else branch: cropWidth = 1080 and xOffset = 420.
        var containerRatio = containerWidth / containerHeight;
        var videoRatio = (double) videoWidth / videoHeight;

        // Ratios within 0.001 count as equal, and an empty string means no crop.
        if (Math.Abs(containerRatio - videoRatio) <= 0.001)
        {
            return string.Empty;
        }

        // No need to involve precision, since the console parser only takes ints
        var cropWidth = videoWidth;
        var cropHeight = videoHeight;
        var xOffset = 0;
        var yOffset = 0;

        if (containerRatio > videoRatio)
        {
            // vertical crop keeping full width
            var containerRatioInverted = containerHeight / containerWidth;
            cropHeight = (int) Math.Round(videoWidth * containerRatioInverted, MidpointRounding.AwayFromZero);
            // Integer division puts an odd leftover row at the bottom, e.g. (1024-721)/2 = 151.
            yOffset = (videoHeight - cropHeight) / 2;
        }
        else
        {
            // horizontal crop keeping full height
            cropWidth = (int) Math.Round(videoHeight * containerRatio, MidpointRounding.AwayFromZero);
            xOffset = (videoWidth - cropWidth) / 2;
        }
        
        // Ensure retained area does not exceed total for rounding / errors
        if (cropWidth > videoWidth)
            cropWidth = videoWidth;
        if (cropHeight > videoHeight)
            cropHeight = videoHeight;

        if (xOffset + cropWidth > videoWidth)
            xOffset = videoWidth - cropWidth;
        if (yOffset + cropHeight > videoHeight)
            yOffset = videoHeight - cropHeight;

        // The first pair is the bottom-right corner, not the size; the examples above give
        // 1280x872+0+152 and 1500x1080+420+0.
        return $"{cropWidth + xOffset}x{cropHeight + yOffset}+{xOffset}+{yOffset}";
    }

    /// <summary>
    /// Showing also hides the error icon, but hiding never shows it. The action runs inline on the
    /// UI thread and is queued from any other thread.
    /// </summary>
    private void ShowProgress(bool doShow)
    {
        // No need to update if nothing would change
        if (_isProgressVisible == doShow)
            return;

        var action = new Action(() =>
        {
            if (doShow)
            {
                ErrorIcon.Visibility = Visibility.Hidden;
                ProgressBar.IsEnabled = true;
                ProgressBar.Visibility = Visibility.Visible;
            }
            else
            {
                ProgressBar.Visibility = Visibility.Hidden;
                ProgressBar.IsEnabled = false;
            }

            _isProgressVisible = doShow;
        });

        // Ensure this runs on the main thread, but do not wait for it to return, just like BeginInvoke
        if (Dispatcher.CheckAccess())
        {
            action.Invoke();
        }
        else
        {
            Dispatcher.BeginInvoke(action);
        }
    }

    #endregion LibVLC
}
