/*
 * Derives a lighter or darker shade of a solid brush, scaled by a numeric converter parameter, in
 * a direction that depends on whether the current theme is light or dark.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace PrileNia.Resources
{
    public class ColorDepthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
#pragma warning disable CA1416
            // The factor is parsed with the thread's current culture; a non-brush value or an
            // unparsable parameter returns the value unchanged.
            if (value is SolidColorBrush brush && parameter is string paramStr && double.TryParse(paramStr, out double factor))
            {
                var color = brush.Color;
                byte r, g, b;
                if (ThemeSet.GetBaseTheme() != BaseTheme.Dark)
                {
                    // On a light theme each channel's distance from white is scaled: R 55 with
                    // factor 0.5 gives 255 - 200*0.5 = 155.
                    r = (byte)Math.Min(255, 255 - (255 - color.R) * factor);
                    g = (byte)Math.Min(255, 255 - (255 - color.G) * factor);
                    b = (byte)Math.Min(255, 255 - (255 - color.B) * factor);
                }
                else
                {
                    // On a dark theme the channel itself is scaled and capped: 200 with factor 1.5
                    // gives 300, capped to 255.
                    r = (byte)Math.Min(255, (color.R) * factor);
                    g = (byte)Math.Min(255, (color.G) * factor);
                    b = (byte)Math.Min(255, (color.B) * factor);
                }

                // Alpha is always 255, so the brush's own transparency is dropped.
                return new SolidColorBrush(Color.FromArgb(255, r, g, b));
            }
            return value;
#pragma warning restore CA1416
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
