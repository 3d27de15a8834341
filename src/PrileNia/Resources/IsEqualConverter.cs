using System.Windows.Data;

namespace PrileNia.Resources
{
    /// <summary>
    /// True when the bound value equals the ConverterParameter, compared as text, so an int
    /// property can drive a RadioButton whose parameter is "2". Back: a checked box gives the
    /// parameter in the source type, an unchecked one leaves the source alone.
    /// </summary>
    public class IsEqualConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Equals(value?.ToString(), parameter?.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is true ? System.Convert.ChangeType(parameter, targetType) : Binding.DoNothing;
        }
    }
}
