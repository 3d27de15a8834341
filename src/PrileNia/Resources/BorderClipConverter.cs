/*
 * Builds a rounded-rectangle clip geometry for a Border from its laid-out size and a corner
 * radius. Convert subtracts border thickness and padding from the actual size, then traces one
 * clockwise figure of four edges joined by four arcs, each sized by its own corner's radius. It
 * returns null until the Border is laid out, or when the inputs are not a Border and a
 * CornerRadius.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace PrileNia.Resources
{
    public class BorderClipConverter : IMultiValueConverter
    {
        public object? Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            // The Border must come first and the CornerRadius second; any other shape of input
            // returns null.
            if (values.Length == 2 && values[0] is Border border &&
                (values[1] is CornerRadius cornerRadius))
            {
                // Before the first layout pass the actual size is zero, so no clip is made yet.
                if (border.ActualWidth <= 0 || border.ActualHeight <= 0)
                    return null;

                // Removes border thickness and padding from both sides. A 200x100 border
                // with thickness 1 and padding 4 gives 190x90. If these insets exceed the actual
                // size, Size throws on the negative value.
                Rect rect = new Rect(new Size(
                    border.ActualWidth - border.BorderThickness.Left - border.BorderThickness.Right -
                    border.Padding.Left - border.Padding.Right,
                    border.ActualHeight - border.BorderThickness.Top - border.BorderThickness.Bottom -
                    border.Padding.Top - border.Padding.Bottom));

                var geometry = new PathGeometry();
                // The figure starts just right of the top-left corner and runs clockwise. With a
                // 190x90 area and radius 8 everywhere, it visits (8,0), then (182,0), arcs to
                // (190,8), then (190,82), arcs to (182,90), then (8,90), arcs to (0,82), then
                // (0,8), and a final arc returns to (8,0).
                var figure = new PathFigure { StartPoint = new Point(cornerRadius.TopLeft, 0) };

                figure.Segments.Add(new LineSegment(new Point(rect.Width - cornerRadius.TopRight, 0), true));
                // A radius of 0 gives a zero-size arc, which WPF draws as a straight line, so that
                // corner stays square.
                figure.Segments.Add(new ArcSegment
                {
                    Point = new Point(rect.Width, cornerRadius.TopRight),
                    Size = new Size(cornerRadius.TopRight, cornerRadius.TopRight),
                    RotationAngle = 0,
                    SweepDirection = SweepDirection.Clockwise,
                    IsLargeArc = false
                });

                figure.Segments.Add(new LineSegment(new Point(rect.Width, rect.Height - cornerRadius.BottomRight), true));
                figure.Segments.Add(new ArcSegment
                {
                    Point = new Point(rect.Width - cornerRadius.BottomRight, rect.Height),
                    Size = new Size(cornerRadius.BottomRight, cornerRadius.BottomRight),
                    RotationAngle = 0,
                    SweepDirection = SweepDirection.Clockwise,
                    IsLargeArc = false
                });

                figure.Segments.Add(new LineSegment(new Point(cornerRadius.BottomLeft, rect.Height), true));
                figure.Segments.Add(new ArcSegment
                {
                    Point = new Point(0, rect.Height - cornerRadius.BottomLeft),
                    Size = new Size(cornerRadius.BottomLeft, cornerRadius.BottomLeft),
                    RotationAngle = 0,
                    SweepDirection = SweepDirection.Clockwise,
                    IsLargeArc = false
                });

                figure.Segments.Add(new LineSegment(new Point(0, cornerRadius.TopLeft), true));
                figure.Segments.Add(new ArcSegment
                {
                    Point = new Point(cornerRadius.TopLeft, 0),
                    Size = new Size(cornerRadius.TopLeft, cornerRadius.TopLeft),
                    RotationAngle = 0,
                    SweepDirection = SweepDirection.Clockwise,
                    IsLargeArc = false
                });

                geometry.Figures.Add(figure);
                return geometry;
            }
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotImplementedException();
        }
    }
}
