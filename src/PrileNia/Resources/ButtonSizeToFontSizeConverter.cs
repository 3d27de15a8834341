/*
 * Picks a font size for a button from its height and width: it scales each dimension, keeps the
 * smaller result and clamps it to a settable range.
 */
using System.Globalization;
using System.Windows.Data;

namespace PrileNia.Resources
{
    public class ButtonSizeToFontSizeConverter : IMultiValueConverter
    {
        private double heightScaleFactor = 0.4;
        private double widthScaleFactor = 0.2;
        private double minFontSize = 8;
        private double maxFontSize = 36;

        public double HeightScaleFactor
        {
            get { return heightScaleFactor; }
            set { heightScaleFactor = value; }
        }

        public double WidthScaleFactor
        {
            get { return widthScaleFactor; }
            set { widthScaleFactor = value; }
        }

        public double MinFontSize
        {
            get { return minFontSize; }
            set { minFontSize = value; }
        }

        public double MaxFontSize
        {
            get { return maxFontSize; }
            set { maxFontSize = value; }
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length >= 2 && values[0] is double height && values[1] is double width)
            {
                // Reserves 50 units of width, so a width under 50 gives a negative size that the
                // clamp lifts to MinFontSize.
                double usableWidth = width - 50;

                double heightBasedSize = height * HeightScaleFactor;

                double widthBasedSize = usableWidth * WidthScaleFactor;

                double calculatedSize = Math.Min(heightBasedSize, widthBasedSize);

                // With the defaults, height 40 and width 200 give min(16, 30) = 16, which lies
                // within 8..36, so the result is 16. If MinFontSize exceeds MaxFontSize, the outer
                // Min makes MaxFontSize win.
                return Math.Min(Math.Max(calculatedSize, MinFontSize), MaxFontSize);
            }

            // Values that are not two boxed doubles, height first, fall back to MinFontSize.
            return MinFontSize;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
