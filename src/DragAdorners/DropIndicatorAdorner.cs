/*
 * Draws a drop marker over a DraggableListBox: a 2-unit line with a filled dot at each end, along
 * the top or bottom edge of one target item. The adorner is attached to the list box itself, so
 * every render maps the item's origin into list box coordinates. SetShowAtTop switches the edge
 * and forces a redraw. Hit testing is off, so the marker never takes mouse input during a drag.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PrileNia.MyControl;

namespace DragAdorners
{
    internal class DropIndicatorAdorner : Adorner
    {
        private readonly DraggableListBox _listBox;
        private readonly FrameworkElement _targetItem;
        private bool _showAtTop;
        private readonly Brush _brush;
        private readonly Pen _pen;

        public DropIndicatorAdorner(DraggableListBox listBox, FrameworkElement targetItem, bool showAtTop, Brush brush)
            : base(listBox)
        {
            _listBox = listBox;
            _targetItem = targetItem;
            _showAtTop = showAtTop;
            _brush = brush;
            _pen = new Pen(brush, 2);
            IsHitTestVisible = false;
        }

        public void SetShowAtTop(bool showAtTop)
        {
            _showAtTop = showAtTop;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (_targetItem == null || _listBox == null)
                return;

            // TransformToAncestor needs the target item to be a visual descendant of the list box;
            // the result is the item's top-left corner in list box coordinates.
            Point position = _targetItem.TransformToAncestor(_listBox).Transform(new Point(0, 0));
            double width = _targetItem.ActualWidth;
            double height = _targetItem.ActualHeight;

            double y;
            // The 1.5 inset keeps the 2-unit line inside the item's edge, e.g. an item at Y=40
            // with height 30 gives y=41.5 at the top and y=68.5 at the bottom.
            if (_showAtTop)
                y = position.Y + 1.5;
            else
                y = position.Y + height - 1.5;

            double minY = 1.5;
            double maxY = _listBox.ActualHeight - 1.5;
            // The clamp keeps the marker visible when the item is partly scrolled out, e.g. a top
            // marker for an item at Y=-10 gives -8.5, which is raised to 1.5.
            y = Math.Max(minY, Math.Min(maxY, y));

            // The line is inset 20 and the dots 10 from both the item and the list box edges, e.g.
            // item X=0, width 200 in a 200-wide list box gives a line from 20 to 180 and dots at
            // 10 and 190.
            double startX = Math.Max(20, position.X + 20);
            double endX = Math.Min(_listBox.ActualWidth - 20, position.X + width - 20);
            // If the item is 40 units wide or less, nothing is drawn, not even the dots.
            if (endX > startX)
            {
                drawingContext.DrawLine(_pen, new Point(startX, y), new Point(endX, y));
                double leftDotX = Math.Max(10, position.X + 10);
                double rightDotX = Math.Min(_listBox.ActualWidth - 10, position.X + width - 10);
                DrawDot(drawingContext, new Point(leftDotX, y));
                DrawDot(drawingContext, new Point(rightDotX, y));
            }
        }

        private void DrawDot(DrawingContext drawingContext, Point center)
        {
            double radius = 4;
            drawingContext.DrawEllipse(_brush, null, center, radius, radius);
        }
    }
}
