/*
 * Does the inverse of the bool converter: true collapses the element, while false, null or any
 * non-bool value shows it. Converting back throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ValtaLor.Windows.Installer.Converters
{
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
