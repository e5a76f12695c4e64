/*
 * Turns a DashboardItemsStatus value into a foreground brush, following the same cases as the
 * background converter. Non-enum input, null included, gives black. Syncing and Running share one
 * brush, and unlisted statuses use the default.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Dashboard.Model;

namespace Dashboard.Views
{
    public class StatusToForegroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DashboardItemsStatus status;
            if (value is DashboardItemsStatus)
            {
                status = (DashboardItemsStatus)value;
            }
            else
            {
                return Brushes.Black;
            }

            switch (status)
            {
                case DashboardItemsStatus.Success:
                    return new SolidColorBrush(Color.FromRgb(22, 163, 74));
                case DashboardItemsStatus.Syncing:
                case DashboardItemsStatus.Running:
                    return new SolidColorBrush(Color.FromRgb(69, 71, 169));
                case DashboardItemsStatus.Failed:
                    return new SolidColorBrush(Color.FromRgb(220, 38, 38));
                case DashboardItemsStatus.Paused:
                    return new SolidColorBrush(Color.FromRgb(217, 119, 6));
                case DashboardItemsStatus.Stopped:
                    return new SolidColorBrush(Color.FromRgb(185, 28, 28));
                // This default RGB is the same one JobStatusToColorConverter uses for Ready and
                // for its fallbacks.
                default:
                    return new SolidColorBrush(Color.FromRgb(100, 116, 139));
            }
        }

        /// <summary>
        /// Throws, so only one-way bindings can use this converter.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
