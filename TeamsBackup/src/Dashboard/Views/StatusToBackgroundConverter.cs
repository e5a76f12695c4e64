/*
 * Turns a DashboardItemsStatus value into a background brush for a binding, and any other value,
 * null included, gives a transparent brush. Syncing and Running share one brush. Statuses without
 * their own case fall to the default brush.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Dashboard.Model;

namespace Dashboard.Views
{
    public class StatusToBackgroundConverter : IValueConverter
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
                return Brushes.Transparent;
            }

            // A new SolidColorBrush is built on every call, so each bound element gets its own
            // instance.
            switch (status)
            {
                case DashboardItemsStatus.Success:
                    return new SolidColorBrush(Color.FromRgb(239, 253, 244));
                case DashboardItemsStatus.Syncing:
                case DashboardItemsStatus.Running:
                    return new SolidColorBrush(Color.FromRgb(238, 240, 253));
                case DashboardItemsStatus.Failed:
                    return new SolidColorBrush(Color.FromRgb(254, 242, 242));
                case DashboardItemsStatus.Paused:
                    return new SolidColorBrush(Color.FromRgb(255, 251, 235));
                case DashboardItemsStatus.Stopped:
                    return new SolidColorBrush(Color.FromRgb(253, 236, 236));
                default:
                    return new SolidColorBrush(Color.FromRgb(241, 245, 249));
            }
        }

        /// <summary>
        /// Throws, so the converter can only serve one-way bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
