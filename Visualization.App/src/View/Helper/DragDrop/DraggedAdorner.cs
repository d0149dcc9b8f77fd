using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Visualization.App.View.Helper.DragDrop
{
    /// <summary>
    /// The half-transparent preview of the dragged item that follows the pointer: the item drawn
    /// with the drag-drop template in the source's adorner layer.
    /// </summary>
    internal class DraggedAdorner : Adorner
    {
        private readonly ContentPresenter _contentPresenter;
        private readonly AdornerLayer _adornerLayer;
        private double _left;
        private double _top;

        public DraggedAdorner(object dragDropData, DataTemplate dragDropTemplate, UIElement adornedElement, AdornerLayer adornerLayer)
            : base(adornedElement)
        {
            _adornerLayer = adornerLayer;
            _contentPresenter = new ContentPresenter
            {
                Content = dragDropData,
                ContentTemplate = dragDropTemplate,
                Opacity = 0.7
            };
            IsHitTestVisible = false;
            _adornerLayer?.Add(this);
        }

        /// <summary>
        /// Moves the preview's top-left corner to (<paramref name="left"/>, <paramref name="top"/>),
        /// given relative to the adorned element's window.
        /// </summary>
        public void SetPosition(double left, double top)
        {
            // The position comes relative to the window; the adorner is placed relative to the
            // adorned element, so the element's own offset is taken off.
            Point elementOffset = AdornedElement.TranslatePoint(new Point(0, 0), Window.GetWindow(AdornedElement) ?? AdornedElement);
            _left = left - elementOffset.X;
            _top = top - elementOffset.Y;
            _adornerLayer?.Update(AdornedElement);
        }

        /// <summary>Removes the preview from its adorner layer.</summary>
        public void Detach()
        {
            _adornerLayer?.Remove(this);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _contentPresenter.Measure(constraint);
            return _contentPresenter.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _contentPresenter.Arrange(new Rect(finalSize));
            return finalSize;
        }

        protected override Visual GetVisualChild(int index) => _contentPresenter;

        protected override int VisualChildrenCount => 1;

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            var result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            result.Children.Add(new TranslateTransform(_left, _top));
            return result;
        }
    }
}
