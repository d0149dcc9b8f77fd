/*
 * Mirrors a schema page background model into bindable image type, size and position properties,
 * and passes drag and resize input back to that model. The model's size and position events are
 * subscribed by OnResumeAsync and unsubscribed by OnSuspendAsync. ExchangeBackground moves those
 * subscriptions to a new model, and refreshes the properties only while resumed. Each property
 * setter raises change notifications only when the value really changes, and Width and Height
 * compare within a small tolerance. Resize and Drag only call into the model; the properties
 * change when its events are handled or on a full refresh.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.SystemSchema.Events;
using Visualization.App.Model.SystemSchema.PageData;
using SizeChangedEventArgs = Visualization.App.Model.SystemSchema.Events.SizeChangedEventArgs;

namespace Visualization.App.ViewModel.SubContent.Home.Schema
{
    

    internal class SchemaPageBackgroundViewModel : BaseViewModel
    {
        /// <summary>
        /// Current background model; null means no image, and a refresh resets the properties to
        /// None, zero size and the origin.
        /// </summary>
        private ISchemaBackground? _backgroundModel;

        /// <summary>
        /// True between OnResumeAsync and OnSuspendAsync; ExchangeBackground uses it to decide
        /// whether to subscribe and refresh.
        /// </summary>
        private bool _isResuming;

        public bool HasImage => ImageType != ImageType.None;

        public ISchemaBackground? Image => _backgroundModel;

        /// <summary>
        /// Copies every value from the model in one pass, then always raises Image, because the
        /// model reference may have changed even when all copied values match.
        /// </summary>
        void UpdateAllProperties()
        {
			var backgroundModel = _backgroundModel;
			if( backgroundModel is null )
			{
				ImageType    = ImageType.None;
				Width        = 0;
				Height       = 0;
				Position     = new Point(0, 0);
			}
			else
			{
				// Always update these values.
				Width    = backgroundModel.Width;
				Height   = backgroundModel.Height;
				Position = new Point(backgroundModel.PositionX, backgroundModel.PositionY);

				// An unmapped image type throws after size and position are already assigned, so
				// ImageType keeps its previous value.
				ImageType = backgroundModel.ImageType switch
				{
					ISchemaBackground.BackgroundImageType.Svg => ImageType.Svg,
					ISchemaBackground.BackgroundImageType.Jpeg => ImageType.Jpeg,
					ISchemaBackground.BackgroundImageType.Png => ImageType.Png,
					ISchemaBackground.BackgroundImageType.Bitmap => ImageType.Bitmap,
					ISchemaBackground.BackgroundImageType.Gif => ImageType.Gif,

					_ => throw new NotSupportedException("Image type mapping for type " + backgroundModel.ImageType
                        + " is not implemented!")
				};
			}

            RaisePropertyChanged(nameof(Image));
        }

        /// <summary>
        /// Subscribing before the refresh means a change raised after the snapshot is still caught
        /// by the handlers.
        /// </summary>
        public override Task OnResumeAsync()
        {
            _isResuming = true;
            SubscribeToEvents(_backgroundModel, true);
            UpdateAllProperties();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Suspending only detaches the handlers; the properties keep their last values until the
        /// next refresh.
        /// </summary>
        public override Task OnSuspendAsync()
        {
            _isResuming = false;
            SubscribeToEvents(_backgroundModel, false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A null model is skipped, so callers can pass the current model without checking it.
        /// </summary>
        private void SubscribeToEvents(ISchemaBackground? backgroundModel, bool doSubscribe)
        {
            if (backgroundModel is not null)
            {
                if (doSubscribe)
                {
                    backgroundModel.OnSizeChanged += BackgroundModelOnSizeChanged;
                    backgroundModel.OnPositionChanged += BackgroundModelOnPositionChanged;
                }
                else
                {
                    backgroundModel.OnSizeChanged -= BackgroundModelOnSizeChanged;
                    backgroundModel.OnPositionChanged -= BackgroundModelOnPositionChanged;
                }
            }
        }
        
        
        public void ExchangeBackground(ISchemaBackground? newBackground)
        {
            // For the same instance, only a refresh is done, with no re-subscribe that would
            // attach the handlers a second time; this refresh runs even while suspended.
            if (ReferenceEquals(_backgroundModel, newBackground))
            {
                UpdateAllProperties();
                return;
            }
            
            // Detaching runs whatever the state, because removing a handler that was never added
            // from a C# event has no effect.
            SubscribeToEvents(_backgroundModel, false);

            _backgroundModel = newBackground;

            // While suspended, the new model is only stored; its values appear at the next
            // OnResumeAsync.
            if (_isResuming)
            {
                SubscribeToEvents(_backgroundModel, true);
                UpdateAllProperties();
            }
        }

        /// <summary>
        /// Without a background model the resize is ignored.
        /// </summary>
        public void Resize(double width, double height)
        {
            var backgroundModel = _backgroundModel;
            backgroundModel?.UpdateSize(width, height);
        }

        public void Drag(double xPos, double yPos)
        {
            var backgroundModel = _backgroundModel;
            backgroundModel?.UpdatePosition(xPos, yPos);
        }
    
        private ImageType _backingFieldImageType;
        private double    _backingFieldWidth;
        private double    _backingFieldHeight;
        private Point     _backingFieldPosition;

        /// <summary>
        /// For example, a stored width of 100.0 and a new value of 100.00005 differ by 0.00005,
        /// which is below this tolerance, so no notification is raised.
        /// </summary>
        private const double SIZE_AND_POSITION_COMPARISON_TOLERANCE = 0.0001;

        public ImageType ImageType
        {
            get => _backingFieldImageType;
            private set
            {
                // HasImage is derived from ImageType, so it is notified together with it.
                if( _backingFieldImageType == value ) { return; }
				
                _backingFieldImageType = value;
                RaisePropertyChanged(nameof(ImageType));
                RaisePropertyChanged(nameof(HasImage));
            }
        }

        public double Width
        {
            get => _backingFieldWidth;
            private set
            {
                // The size of the background object is stored as double, while the actual object's data may be float.
                // We have to do some fuzzy comparison here to see if it is actually the same value.
                if( Math.Abs( _backingFieldWidth - value ) < SIZE_AND_POSITION_COMPARISON_TOLERANCE ) { return; }
				
                _backingFieldWidth = value;
                RaisePropertyChanged(nameof(Width));
            }
        }

        public double Height
        {
            get => _backingFieldHeight;
            private set
            {
                // The size of the background object is stored as double, while the actual object's data may be float.
                // We have to do some fuzzy comparison here to see if it is actually the same value.
                if( Math.Abs( _backingFieldHeight - value ) < SIZE_AND_POSITION_COMPARISON_TOLERANCE ) { return; }
				
                _backingFieldHeight = value;
                RaisePropertyChanged(nameof(Height));
            }
        }

        public Point Position
        {
            get => _backingFieldPosition;
            private set
            {
                // Point equality is exact here, with no tolerance, unlike Width and Height.
                if( _backingFieldPosition == value ) { return; }
				
                _backingFieldPosition = value;
                RaisePropertyChanged(nameof(Position));
            }
        }

        private void BackgroundModelOnPositionChanged(
            object?                 sender,
            PositionChangedEventArgs e)
        {
            Position = new Point(e.PositionX, e.PositionY);
        }

        private void BackgroundModelOnSizeChanged(
            object?               sender,
            SizeChangedEventArgs e)
        {
            // Each dimension is compared on its own, so one size event can raise zero, one or two
            // notifications.
            Width  = e.Width;
            Height = e.Height;
        }
    }
}
