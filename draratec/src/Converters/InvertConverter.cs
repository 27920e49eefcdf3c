using System;
using System.Globalization;
using Xamarin.Forms;

namespace draratec.Converters
{
    /// <summary>
    /// Inverts a bool in both directions, e.g. to show a view while another is hidden.
    /// </summary>
    public class InvertConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
