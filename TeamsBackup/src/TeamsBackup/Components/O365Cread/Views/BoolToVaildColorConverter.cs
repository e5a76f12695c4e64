/*
 * Turns a validity flag into a border brush. True or the integer 1 gives TrueBrush; anything else,
 * including null, false, 0 or another type, gives FalseBrush. ConvertBack reverses this by
 * comparing a brush's colour with TrueBrush's.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace TeamsBackup.Components.O365Cread.Views
{
    public class BoolToVaildColorConverter : IValueConverter
    {
        // Light Gray - For valid fields
        private static readonly SolidColorBrush TrueBrush =
            (SolidColorBrush)new BrushConverter().ConvertFrom("#D1D5DB");

        // Red - For invalid fields
        private static readonly SolidColorBrush FalseBrush =
            (SolidColorBrush)new BrushConverter().ConvertFrom("#EF4444");

        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return boolValue ? TrueBrush : FalseBrush;
            }

            if (value is int intValue)
            {
                return intValue == 1 ? TrueBrush : FalseBrush;
            }

            return FalseBrush;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            if (value is SolidColorBrush brush)
            {
                // Compares Color values rather than brush instances, so any brush of the same
                // colour maps back to true.
                return brush.Color == TrueBrush.Color;
            }

            return false;
        }
    }
}
