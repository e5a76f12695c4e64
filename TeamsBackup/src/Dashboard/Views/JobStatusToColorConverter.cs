/*
 * Maps a JobExecutionStateEnum value to a brush. Non-enum input, Ready and unmatched states all
 * share one fallback RGB. Completed and killed get the same brush, so the two finished states
 * look alike.
 */
using LocalOprations;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Dashboard.Views
{
    public class JobStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            JobExecutionStateEnum status;
            if (value is JobExecutionStateEnum)
            {
                status = (JobExecutionStateEnum)value;
            }
            else
            {
                return new SolidColorBrush(Color.FromRgb(100, 116, 139));
            }

            // Each case builds a new SolidColorBrush per call; Stop and Pause have separate
            // brushes, and Progress has its own.
            switch (status)
            {
                case JobExecutionStateEnum.Completed:
                    return new SolidColorBrush(Color.FromRgb(22, 163, 74));
                case JobExecutionStateEnum.Paused:
                    return new SolidColorBrush(Color.FromRgb(217, 119, 6));
                case JobExecutionStateEnum.Stopped:
                    return new SolidColorBrush(Color.FromRgb(220, 38, 38));
                case JobExecutionStateEnum.killed:
                    return new SolidColorBrush(Color.FromRgb(22, 163, 74));
                case JobExecutionStateEnum.Ready:
                    return new SolidColorBrush(Color.FromRgb(100, 116, 139));
                case JobExecutionStateEnum.Active:
                    return new SolidColorBrush(Color.FromRgb(69, 71, 169));
                default:
                    return new SolidColorBrush(Color.FromRgb(100, 116, 139));
            }
        }

        /// <summary>
        /// Throws, so the converter works only on one-way bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
