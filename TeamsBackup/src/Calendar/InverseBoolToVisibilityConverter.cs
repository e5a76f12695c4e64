/*
 * Maps true to Collapsed and anything else, null included, to Visible; ConvertBack returns true
 * for any value other than Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Calendar
{
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool visible = value is bool b && b;
            return visible ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility v && v != Visibility.Visible;
        }
    }
}
