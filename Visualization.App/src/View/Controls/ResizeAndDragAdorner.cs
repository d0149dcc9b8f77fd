/*
 * Draws a selection frame around a Canvas-positioned element, with a full-size invisible thumb for
 * moving it and four corner thumbs for resizing it. Each thumb's DragDelta is turned into new
 * Canvas.Left/Top and Width/Height values. These are applied to the element directly, or, with the
 * callback constructor, passed to the drag and resize callbacks without touching the element.
 * Corner drags keep the width-to-height ratio captured at DragStarted unless a Shift key is held,
 * and the leading axis is chosen from the first delta of each drag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Visualization.App.Annotations;

namespace Visualization.App.View.Controls
{
    internal class ResizeAndDragAdorner : Adorner
    {
        // Resizing adorner uses Thumbs for visual elements.  
        // The Thumbs have built-in mouse input handling.
        private readonly VisualCollection _visualChildren;

        /// <summary>
        /// True from DragStarted until the first DragDelta of a corner drag; the handlers use it to
        /// pick the leading axis exactly once per drag.
        /// </summary>
        private bool _isThumbDragStarted;
        /// <summary>
        /// Leading axis of the current corner drag: true means horizontal movement drives the
        /// vertical change, false the reverse.
        /// </summary>
        private bool _isThumbHorizontalDrag;

        private const double FRAME_BORDER_THICKNESS = 2d;
        private const double THUMB_SIZE = 17d;
        private const double THUMB_MARGIN = -1.5;

        private readonly FrameworkElement _adornedElement;
        private readonly Thumb _thumbLeftTop;
        private readonly Thumb _thumbLeftBottom;
        private readonly Thumb _thumbRightTop;
        private readonly Thumb _thumbRightBottom;
        private readonly Border _frameBorder;
        private readonly Thumb _dragThumb;

        /// <summary>
        /// Stays at (0,0) in this class, so every _transformOrigin term in the resize formulas is
        /// zero.
        /// </summary>
        private System.Drawing.Point _transformOrigin = new System.Drawing.Point(0, 0);

        /// <summary>
        /// Element Width/Height saved at DragStarted and reset to -1 at DragCompleted; they give
        /// the aspect ratio for proportional corner resizing.
        /// </summary>
        private double _dragStartWidth = -1;
        private double _dragStartHeight = -1;

        /// <summary>
        /// With ANGLE at 0, every Sin term in the resize formulas is 0 and every Cos term is 1.
        /// </summary>
        private const double ANGLE = 0.0;    // Using angle is not supported

        private enum ThumbType
        {
            LeftTop,
            LeftBottom,
            RightTop,
            RightBottom
        }

        private readonly Action<double, double> _resizeCallback;
        private readonly Action<double, double> _dragCallback;
        /// <summary>
        /// Set only by the callback constructor; chooses between reporting new geometry through the
        /// callbacks and writing it to the element.
        /// </summary>
        private readonly bool _isCallbackMode;

        public ResizeAndDragAdorner([NotNull] FrameworkElement element) : base(element)
        {
            // Must exist before any Add*Part call, since each part adds itself to this collection.
            _visualChildren = new VisualCollection(this);

            _adornedElement = element;
            Name = nameof(ResizeAndDragAdorner);

            // Order matters: the drag thumb is added first so it lies beneath the frame and the
            // corner thumbs, which then get mouse input at the corners.
            AddDragThumbPart(out _dragThumb);
            AddFramePart(out _frameBorder);

            AddThumbPart(ThumbType.LeftTop, out _thumbLeftTop);
            AddThumbPart(ThumbType.RightTop, out _thumbRightTop);
            AddThumbPart(ThumbType.LeftBottom, out _thumbLeftBottom);
            AddThumbPart(ThumbType.RightBottom, out _thumbRightBottom);
        }

        /// <summary>
        /// Callback variant: the element itself is never moved or resized; each computed left/top
        /// goes to dragCallback and each width/height to resizeCallback. A null callback throws
        /// ArgumentNullException.
        /// </summary>
        public ResizeAndDragAdorner([NotNull] FrameworkElement adornedElement,
            [NotNull] Action<double, double> resizeCallback,
            [NotNull] Action<double, double> dragCallback)
            : this(adornedElement)
        {
            _resizeCallback = resizeCallback ?? throw new ArgumentNullException(nameof(resizeCallback));
            _dragCallback = dragCallback ?? throw new ArgumentNullException(nameof(dragCallback));
            _isCallbackMode = true;
        }

        private void AddDragThumbPart(out Thumb dragThumb)
        {
            // The style keys used here and below must be resolvable from the adorned element,
            // since FindResource throws when a key is missing.
            dragThumb = new Thumb
            {
                Style = (Style)_adornedElement.FindResource("InvisibleThumbStyle"),
                Cursor = Cursors.SizeAll
            };
            dragThumb.DragDelta += DragDeltaContainer;
            dragThumb.Name = nameof(ResizeAndDragAdorner) + "_DragThumb";

            _visualChildren.Add(dragThumb);
        }

        private void AddFramePart(out Border frameBorder)
        {
            frameBorder = new Border
            {
                BorderThickness = new Thickness(FRAME_BORDER_THICKNESS),
                BorderBrush = (Brush)_adornedElement.FindResource("CorporateRed"),
                Name = nameof(ResizeAndDragAdorner) + "_Frame"
            };

            _visualChildren.Add(frameBorder);
        }

        private void AddThumbPart(ThumbType type, out Thumb thumb)
        {
            thumb = new Thumb
            {
                Width = THUMB_SIZE,
                Height = THUMB_SIZE,
                Style = (Style)_adornedElement.FindResource("ResizeThumbStyle"),
                Name = nameof(ResizeAndDragAdorner) + "_ResizeThumb" + type
            };

            // Snapshot the size at drag start so the ratio stays fixed for the whole drag even as
            // the element changes.
            thumb.DragStarted += (sender, e) =>
            {
                _isThumbDragStarted = true;
                _dragStartHeight = _adornedElement.Height;
                _dragStartWidth = _adornedElement.Width;
            };
            thumb.DragCompleted += (sender, e) =>
            {
                _isThumbDragStarted = false;
                _dragStartHeight = -1;
                _dragStartWidth = -1;
            };

            _visualChildren.Add(thumb);

            // Each corner gets its own DragDelta handler because the edges that move and the sign
            // pairing of the deltas differ per corner.
            switch (type)
            {
                case ThumbType.LeftTop:
                    thumb.DragDelta += DragDeltaThumbLeftTop;
                    break;
                case ThumbType.LeftBottom:
                    thumb.DragDelta += DragDeltaThumbLeftBottom;
                    break;
                case ThumbType.RightTop:
                    thumb.DragDelta += DragDeltaThumbRightTop;
                    break;
                case ThumbType.RightBottom:
                    thumb.DragDelta += DragDeltaThumbRightBottom;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, @"Drag delta registration failed.");
            }

            // Diagonal cursors match the corner: top-left and bottom-right use NWSE, the other two
            // NESW.
            switch (type)
            {
                case ThumbType.LeftTop:
                    thumb.Cursor = Cursors.SizeNWSE;
                    break;
                case ThumbType.LeftBottom:
                    thumb.Cursor = Cursors.SizeNESW;
                    break;
                case ThumbType.RightTop:
                    thumb.Cursor = Cursors.SizeNESW;
                    break;
                case ThumbType.RightBottom:
                    thumb.Cursor = Cursors.SizeNWSE;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, @"Setting cursor failed.");
            }
        }

        /// <summary>
        /// Moves the whole element by the drag delta; marking the event handled stops it from
        /// bubbling further.
        /// </summary>
        private void DragDeltaContainer(object sender, DragDeltaEventArgs e)
        {
            double horizontal = e.HorizontalChange;
            double vertical = e.VerticalChange;

            MoveElement(horizontal, vertical);

            e.Handled = true;
        }

        /// <summary>
        /// New position is the current Canvas.Top/Left plus the delta; e.g. Left 50, Top 30 and a
        /// delta of (5, -2) give left 55, top 28.
        /// </summary>
        private void MoveElement(double horizontalChange, double verticalChange)
        {
            double top = Canvas.GetTop(_adornedElement) + verticalChange;
            double left = Canvas.GetLeft(_adornedElement) + horizontalChange;

            if (_isCallbackMode)
            {
                _dragCallback(left, top);
            }
            else
            {
                // Normal behavior:
                Canvas.SetTop(_adornedElement, top);
                Canvas.SetLeft(_adornedElement, left);
            }
        }

        /// <summary>
        /// Bottom-right corner: the right and bottom edges move, so positive deltas grow both sides
        /// and the horizontal and vertical changes keep the same sign.
        /// </summary>
        private void DragDeltaThumbRightBottom(object sender, DragDeltaEventArgs e)
        {
            double horizontal = e.HorizontalChange;
            double vertical = e.VerticalChange;

            if (Keyboard.IsKeyDown(Key.LeftShift) == false
                && Keyboard.IsKeyDown(Key.RightShift) == false)
            {
                // Only the first delta after DragStarted picks the leading axis; it then stays
                // fixed until the next drag.
                if (_isThumbDragStarted)
                {
                    _isThumbHorizontalDrag = Math.Abs(horizontal) > Math.Abs(vertical);
                }

                if (_isThumbHorizontalDrag)
                {
                    // Example: a start size of 200x100 gives ratio 2, so a horizontal change of 10
                    // yields a vertical change of 5; a non-positive start height falls back to
                    // ratio 1.
                    double ratio = _dragStartHeight > 0 ? _dragStartWidth / _dragStartHeight : 1.0;
                    vertical = horizontal / ratio;
                }
                else
                {
                    double ratio = _dragStartWidth > 0 ? _dragStartHeight / _dragStartWidth : 1.0;
                    horizontal = vertical / ratio;
                }
            }

            // Width first, then height; each call reads the element's geometry as it is at that
            // moment.
            ResizeWidth(horizontal);
            ResizeHeight(vertical);

            _isThumbDragStarted = false;

            e.Handled = true;
        }

        /// <summary>
        /// Bottom-left corner: the left and bottom edges move, so growing means a negative
        /// horizontal and a positive vertical change, hence the negated ratio result; e.g. ratio 2
        /// and horizontal -10 give vertical 5.
        /// </summary>
        private void DragDeltaThumbLeftBottom(object sender, DragDeltaEventArgs e)
        {
            double horizontal = e.HorizontalChange;
            double vertical = e.VerticalChange;

            if (Keyboard.IsKeyDown(Key.LeftShift) == false
                && Keyboard.IsKeyDown(Key.RightShift) == false)
            {
                if (_isThumbDragStarted)
                {
                    _isThumbHorizontalDrag = Math.Abs(horizontal) > Math.Abs(vertical);
                }

                if (_isThumbHorizontalDrag)
                {
                    double ratio = _dragStartHeight > 0 ? _dragStartWidth / _dragStartHeight : 1.0;
                    vertical = -horizontal / ratio;
                }
                else
                {
                    double ratio = _dragStartWidth > 0 ? _dragStartHeight / _dragStartWidth : 1.0;
                    horizontal = -vertical / ratio;
                }
            }

            ResizeX(horizontal);
            ResizeHeight(vertical);

            _isThumbDragStarted = false;

            e.Handled = true;
        }

        /// <summary>
        /// Top-right corner: the right and top edges move, so growing needs a positive horizontal
        /// and a negative vertical change, hence the negation.
        /// </summary>
        private void DragDeltaThumbRightTop(object sender, DragDeltaEventArgs e)
        {
            double horizontal = e.HorizontalChange;
            double vertical = e.VerticalChange;

            if (Keyboard.IsKeyDown(Key.LeftShift) == false
                && Keyboard.IsKeyDown(Key.RightShift) == false)
            {
                if (_isThumbDragStarted)
                {
                    _isThumbHorizontalDrag = Math.Abs(horizontal) > Math.Abs(vertical);
                }

                if (_isThumbHorizontalDrag)
                {
                    double ratio = _dragStartHeight > 0 ? _dragStartWidth / _dragStartHeight : 1.0;
                    vertical = -horizontal / ratio;
                }
                else
                {
                    double ratio = _dragStartWidth > 0 ? _dragStartHeight / _dragStartWidth : 1.0;
                    horizontal = -vertical / ratio;
                }
            }

            ResizeWidth(horizontal);
            ResizeY(vertical);

            _isThumbDragStarted = false;

            e.Handled = true;
        }

        /// <summary>
        /// Top-left corner: the left and top edges move and both grow with negative deltas, so the
        /// signs agree as for bottom-right.
        /// </summary>
        private void DragDeltaThumbLeftTop(object sender, DragDeltaEventArgs e)
        {
            double horizontal = e.HorizontalChange;
            double vertical = e.VerticalChange;

            if (Keyboard.IsKeyDown(Key.LeftShift) == false
                && Keyboard.IsKeyDown(Key.RightShift) == false)
            {
                if (_isThumbDragStarted)
                {
                    _isThumbHorizontalDrag = Math.Abs(horizontal) > Math.Abs(vertical);
                }

                if (_isThumbHorizontalDrag)
                {
                    double ratio = _dragStartHeight > 0 ? _dragStartWidth / _dragStartHeight : 1.0;
                    vertical = horizontal / ratio;
                }
                else
                {
                    double ratio = _dragStartWidth > 0 ? _dragStartHeight / _dragStartWidth : 1.0;
                    horizontal = vertical / ratio;
                }
            }

            ResizeX(horizontal);
            ResizeY(vertical);

            _isThumbDragStarted = false;

            e.Handled = true;
        }

        /// <summary>
        /// Moves the right edge. dragValue is the width reduction, clamped so the width never drops
        /// below MinWidth; e.g. Width and ActualWidth 100, MinWidth 20 and e = -100 give min(100,
        /// 80) = 80, so the width becomes 20, while e = 10 gives -10 and grows the width by 10.
        /// With ANGLE and the origin at zero, top and left come out unchanged.
        /// </summary>
        private void ResizeWidth(double e)
        {
            double dragValue = Math.Min(-e, _adornedElement.ActualWidth - _adornedElement.MinWidth);

            double top = Canvas.GetTop(_adornedElement) - _transformOrigin.X * dragValue * Math.Sin(ANGLE);
            double left = Canvas.GetLeft(_adornedElement) + dragValue * _transformOrigin.X * (1 - Math.Cos(ANGLE));

            double width = _adornedElement.Width - dragValue;
            double height = _adornedElement.Height;

            // In callback mode both callbacks run on every call, so a corner drag reports position
            // and size twice per delta.
            if (_isCallbackMode)
            {
                _dragCallback(left, top);
                _resizeCallback(width, height);
            }
            else
            {
                Canvas.SetTop(_adornedElement, top);
                Canvas.SetLeft(_adornedElement, left);
                _adornedElement.Width = width;
            }
        }

        /// <summary>
        /// Moves the left edge: left shifts by dragValue while the width shrinks by the same
        /// amount, keeping the right edge in place. E.g. Left 50, Width 100 and e = -10 give left
        /// 40 and width 110; the clamp to ActualWidth - MinWidth limits how far the left edge can
        /// move right.
        /// </summary>
        private void ResizeX(double e)
        {
            double dragValue = Math.Min(e, _adornedElement.ActualWidth - _adornedElement.MinWidth);

            double top = Canvas.GetTop(_adornedElement) + dragValue * Math.Sin(ANGLE) - _transformOrigin.X * dragValue * Math.Sin(ANGLE);
            double left = Canvas.GetLeft(_adornedElement) + dragValue * Math.Cos(ANGLE) + _transformOrigin.X * dragValue * (1 - Math.Cos(ANGLE));

            double width = _adornedElement.Width - dragValue;
            double height = _adornedElement.Height;

            if (_isCallbackMode)
            {
                _dragCallback(left, top);
                _resizeCallback(width, height);
            }
            else
            {
                Canvas.SetTop(_adornedElement, top);
                Canvas.SetLeft(_adornedElement, left);
                _adornedElement.Width = width;
            }
        }

        /// <summary>
        /// Moves the bottom edge, with the same clamping as ResizeWidth but against MinHeight; at
        /// angle zero the position is unchanged.
        /// </summary>
        private void ResizeHeight(double e)
        {
            double dragValue = Math.Min(-e, _adornedElement.ActualHeight - _adornedElement.MinHeight);

            double top = Canvas.GetTop(_adornedElement) + (_transformOrigin.Y * dragValue * (1 - Math.Cos(-ANGLE)));
            double left = Canvas.GetLeft(_adornedElement) - dragValue * _transformOrigin.Y * Math.Sin(-ANGLE);

            double width = _adornedElement.Width;
            double height = _adornedElement.Height - dragValue;

            if (_isCallbackMode)
            {
                _dragCallback(left, top);
                _resizeCallback(width, height);
            }
            else
            {
                Canvas.SetTop(_adornedElement, top);
                Canvas.SetLeft(_adornedElement, left);
                _adornedElement.Height = height;
            }
        }

        /// <summary>
        /// Moves the top edge: top moves down by dragValue as the height shrinks by it, keeping the
        /// bottom fixed; e.g. Top 30, Height 80 and e = 10 give top 40 and height 70.
        /// </summary>
        private void ResizeY(double e)
        {
            double dragValue = Math.Min(e, _adornedElement.ActualHeight - _adornedElement.MinHeight);

            double top = Canvas.GetTop(_adornedElement) + dragValue * Math.Cos(-ANGLE) +
                         _transformOrigin.Y * dragValue * (1 - Math.Cos(-ANGLE));
            double left = Canvas.GetLeft(_adornedElement) + dragValue * Math.Sin(-ANGLE) -
                          _transformOrigin.Y * dragValue * Math.Sin(-ANGLE);

            double width = _adornedElement.Width;
            double height = _adornedElement.Height - dragValue;

            if (_isCallbackMode)
            {
                _dragCallback(left, top);
                _resizeCallback(width, height);
            }
            else
            {
                Canvas.SetTop(_adornedElement, top);
                Canvas.SetLeft(_adornedElement, left);
                _adornedElement.Height -= dragValue;
            }
        }

        // Arrange the Adorners.
        protected override Size ArrangeOverride(Size finalSize)
        {
            base.ArrangeOverride(finalSize);

            double width = AdornedElement.DesiredSize.Width;
            double height = AdornedElement.DesiredSize.Height;

            // The invisible drag thumb covers the whole element, so a press anywhere inside it
            // starts a move.
            _dragThumb.Arrange(new Rect(0, 0, width, height));
            // The frame starts 1 unit up and left of the element and is 1 unit larger than it in
            // each dimension.
            _frameBorder.Arrange(new Rect(-1, -1,
                width + FRAME_BORDER_THICKNESS / 2, height + FRAME_BORDER_THICKNESS / 2));
            // Corner thumbs are 17 units square. The right and bottom ones start at width - 8.5 -
            // 1.5 = width - 10, so with width 200 the right thumbs span 190 to 207, mirroring the
            // left ones at -7 to 10.
            _thumbLeftTop.Arrange(new Rect(-7, -7, THUMB_SIZE, THUMB_SIZE));
            _thumbRightTop.Arrange(new Rect(width - 8.5 + THUMB_MARGIN, -7, THUMB_SIZE, THUMB_SIZE));
            _thumbLeftBottom.Arrange(new Rect(-7, height - 8.5 + THUMB_MARGIN, THUMB_SIZE, THUMB_SIZE));
            _thumbRightBottom.Arrange(new Rect(width - 8.5 + THUMB_MARGIN, height - 8.5 + THUMB_MARGIN,
                THUMB_SIZE, THUMB_SIZE));

            return base.ArrangeOverride(finalSize);
        }

        // Override the VisualChildrenCount and GetVisualChild properties to interface with 
        // the adorner's visual collection.
        protected override int VisualChildrenCount => _visualChildren.Count;

        /// <summary>
        /// Index follows insertion order: 0 is the drag thumb, 1 the frame, and 2 to 5 the corner
        /// thumbs (LeftTop, RightTop, LeftBottom, RightBottom).
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return _visualChildren[index];
        }
    }
}
