/*
 * Maps a bound value to visibility. Null or an empty string collapses the element so it takes no
 * layout space, while any other value, including whitespace, shows it. Conversion back is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TeamsBackup.Components.MConnectionBoard.View
{
    [ValueConversion(typeof(object), typeof(Visibility))]
    public class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((value is string s && string.IsNullOrEmpty(s)) || value == null)
                return Visibility.Collapsed;
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
