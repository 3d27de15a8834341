/*
 * Draws a 75% opaque snapshot of a dragged element over the adorned element, at whatever point
 * SetPosition last set. The snapshot is a VisualBrush on the drag element, so it follows that
 * element's current rendering, while its size is fixed at construction.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DragFeedback
{
    internal class DragVisualAdorner : Adorner
    {
        private readonly VisualBrush _visualBrush;
        private readonly double _width;
        private readonly double _height;
        private Point _position;

        public DragVisualAdorner(UIElement adornedElement, UIElement dragElement)
            : base(adornedElement)
        {
            // The size is taken once from RenderSize; with Stretch.None the brush content is not
            // scaled to this rectangle.
            _width = dragElement.RenderSize.Width;
            _height = dragElement.RenderSize.Height;
            _visualBrush = new VisualBrush(dragElement)
            {
                Opacity = 0.75,
                Stretch = Stretch.None
            };
            IsHitTestVisible = false;
        }

        public void SetPosition(Point position)
        {
            // The point is the top-left corner of the snapshot, in the adorned element's
            // coordinates.
            _position = position;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (_visualBrush != null)
            {
                drawingContext.DrawRectangle(_visualBrush, null, new Rect(_position.X, _position.Y, _width, _height));
            }
        }
    }
}
