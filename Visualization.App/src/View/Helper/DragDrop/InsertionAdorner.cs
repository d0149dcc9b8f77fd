using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Visualization.App.View.Helper.DragDrop
{
    /// <summary>
    /// The insertion marker of a drag: a line with a small triangle at each end along the leading
    /// (first half) or trailing edge of the item container the pointer is over.
    /// </summary>
    internal class InsertionAdorner : Adorner
    {
        private const double TRIANGLE_SIZE = 5;

        private static readonly Pen MarkerPen;
        private static readonly PathGeometry Triangle;

        private readonly bool _isSeparatorHorizontal;
        private readonly AdornerLayer _adornerLayer;

        static InsertionAdorner()
        {
            MarkerPen = new Pen { Brush = Brushes.Gray, Thickness = 2 };
            MarkerPen.Freeze();

            // A triangle pointing along the line, drawn at the line's start; the end one is a
            // rotated copy.
            var figure = new PathFigure { StartPoint = new Point(TRIANGLE_SIZE, 0) };
            figure.Segments.Add(new LineSegment(new Point(0, -TRIANGLE_SIZE), false));
            figure.Segments.Add(new LineSegment(new Point(0, TRIANGLE_SIZE), false));
            figure.IsClosed = true;
            Triangle = new PathGeometry();
            Triangle.Figures.Add(figure);
            Triangle.Freeze();
        }

        /// <param name="isSeparatorHorizontal">true for a list laid out vertically, whose marker is a horizontal line.</param>
        /// <param name="isInFirstHalf">true to mark the edge before the item, false the edge after it.</param>
        public InsertionAdorner(bool isSeparatorHorizontal, bool isInFirstHalf, UIElement adornedElement, AdornerLayer adornerLayer)
            : base(adornedElement)
        {
            _isSeparatorHorizontal = isSeparatorHorizontal;
            IsInFirstHalf = isInFirstHalf;
            _adornerLayer = adornerLayer;
            IsHitTestVisible = false;
            _adornerLayer?.Add(this);
        }

        /// <summary>Which edge of the item is marked; takes effect on the next render.</summary>
        public bool IsInFirstHalf { get; set; }

        /// <summary>Removes the marker from its adorner layer.</summary>
        public void Detach()
        {
            _adornerLayer?.Remove(this);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Size size = AdornedElement.RenderSize;
            Point start;
            Point end;
            if (_isSeparatorHorizontal)
            {
                double y = IsInFirstHalf ? 0 : size.Height;
                start = new Point(0, y);
                end = new Point(size.Width, y);
            }
            else
            {
                double x = IsInFirstHalf ? 0 : size.Width;
                start = new Point(x, 0);
                end = new Point(x, size.Height);
            }

            drawingContext.DrawLine(MarkerPen, start, end);
            DrawTriangle(drawingContext, start, _isSeparatorHorizontal ? 0 : 90);
            DrawTriangle(drawingContext, end, _isSeparatorHorizontal ? 180 : 270);
        }

        private static void DrawTriangle(DrawingContext drawingContext, Point origin, double angle)
        {
            drawingContext.PushTransform(new TranslateTransform(origin.X, origin.Y));
            drawingContext.PushTransform(new RotateTransform(angle));
            drawingContext.DrawGeometry(MarkerPen.Brush, null, Triangle);
            drawingContext.Pop();
            drawingContext.Pop();
        }
    }
}
