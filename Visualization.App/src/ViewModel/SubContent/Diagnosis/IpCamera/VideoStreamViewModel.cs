/*
 * Holds the display state of one video stream as bindable properties (name, URL, zoom-to-fit and a
 * playing flag), each written through the base class's SetBackingField. A VideoStreamConfiguration
 * can be applied at construction or later. GetConfiguration builds a fresh configuration from the
 * current values. Resume and suspend only toggle IsPlaying.
 */
using System;
using System.Threading.Tasks;
using Visualization.App.Model.Common.Streaming;

namespace Visualization.App.ViewModel.SubContent.Diagnosis.IpCamera
{
    public class VideoStreamViewModel : BaseViewModel
    {
        #region Properties

        private string _backingFieldName;
        public string Name
        {
            get { return _backingFieldName; }
            set
            {
                SetBackingField(ref _backingFieldName, value);
            }
        }

        private Uri _backingFieldVideoUrl;
        public Uri VideoUrl
        {
            get { return _backingFieldVideoUrl; }
            set
            {
                SetBackingField(ref _backingFieldVideoUrl, value);
            }
        }

        private bool _backingFieldIsPlaying;
        public bool IsPlaying
        {
            get { return _backingFieldIsPlaying; }
            set
            {
                SetBackingField(ref _backingFieldIsPlaying, value);
            }
        }

        private bool _backingFieldIsZoomToFitEnabled;

        public bool IsZoomToFitEnabled
        {
            get { return _backingFieldIsZoomToFitEnabled; }
            set
            {
                SetBackingField(ref _backingFieldIsZoomToFitEnabled, value);
            }
        }
        #endregion Properties

        #region Constructor
        /// <summary>
        /// With the default null nothing is applied, so all properties keep their field defaults
        /// (null, false) without any setter running.
        /// </summary>
        public VideoStreamViewModel(VideoStreamConfiguration config = null) : base() 
        {
            if (config != null)
            {
                ApplyConfiguration(config);
            }
        }
        #endregion Constructor

        #region BaseViewModel
        /// <summary>
        /// Completes synchronously; no stream work happens here beyond flipping the flag.
        /// </summary>
        public override Task OnResumeAsync()
        {
            IsPlaying = true;
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            IsPlaying = false;
            return Task.CompletedTask;
        }
        #endregion BaseViewModel
        
        #region Public
        public void ApplyConfiguration(VideoStreamConfiguration configuration)
        {
            if (configuration == null)
            {
                // A null configuration clears all four properties, stopping playback and leaving
                // no URL to show.
                IsPlaying = false;
                Name = null;
                VideoUrl = null;
                IsZoomToFitEnabled = false;
                return;
            }

            Name = configuration.Name;
            VideoUrl = configuration.StreamUrl;
            IsZoomToFitEnabled = configuration.IsZoomToFitEnabled;
            // Any non-null configuration starts playback, even if the view model was suspended
            // before.
            IsPlaying = true;
        }

        /// <summary>
        /// IsPlaying is not copied, so feeding the result back into ApplyConfiguration always sets
        /// it to true.
        /// </summary>
        public VideoStreamConfiguration GetConfiguration()
        {
            return new VideoStreamConfiguration()
            {
                Name = Name,
                StreamUrl = VideoUrl,
                IsZoomToFitEnabled = IsZoomToFitEnabled
            };
        }
        #endregion Public
    }
}
