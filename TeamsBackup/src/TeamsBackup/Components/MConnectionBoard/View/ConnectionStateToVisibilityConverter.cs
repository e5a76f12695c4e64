/*
 * Shows an element only when the bound value's text equals the binding's ConverterParameter text,
 * so each element can stand for one connection state. Reverse conversion is not supported, and the
 * source keeps its value.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TeamsBackup.Components.MConnectionBoard.View
{
    public class ConnectionStateToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // If either the value or the parameter is missing, the element is hidden and no
            // comparison is made.
            if (value == null || parameter == null)
                return Visibility.Collapsed;
            return value.ToString() == parameter.ToString() ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c)
            => System.Windows.Data.Binding.DoNothing;
    }
}
