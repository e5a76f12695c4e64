/*
 * Modal hour and minute picker opened by the schedule step; OK sets SelectedTime and a true
 * dialog result, Cancel leaves SelectedTime null.
 */
using System;
using System.Linq;
using System.Windows;

namespace TimePicker
{
    public partial class TimePickerWindow : Window
    {
        public TimeSpan? SelectedTime { get; private set; }

        public TimePickerWindow(TimeSpan? initialTime = null)
        {
            InitializeComponent();
            HourBox.ItemsSource = Enumerable.Range(0, 24).Select(h => h.ToString("00")).ToList();
            MinuteBox.ItemsSource = Enumerable.Range(0, 60).Select(m => m.ToString("00")).ToList();
            var start = initialTime ?? DateTime.Now.TimeOfDay;
            HourBox.SelectedIndex = start.Hours;
            MinuteBox.SelectedIndex = start.Minutes;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            SelectedTime = new TimeSpan(HourBox.SelectedIndex, MinuteBox.SelectedIndex, 0);
            DialogResult = true;
        }
    }
}
