/*
 * Maps true to Visible and anything else, including null or a non-bool value, to Collapsed.
 * Binding back is unsupported and throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ValtaLor.Windows.Installer.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
