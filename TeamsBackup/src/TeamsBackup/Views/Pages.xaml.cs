/*
 * The page templates' code: the filter step's From and To buttons open the calendar window and
 * hand the chosen date to the step.
 */
using System.Windows;
using Calendar;
using TeamsBackup.ViewModels.JobSteps;

namespace TeamsBackup.Views
{
    public partial class Pages : ResourceDictionary
    {
        public Pages()
        {
            InitializeComponent();
        }

        private static void PickDate(object sender, bool from)
        {
            var step = (FilterOptionsStepViewModel)((FrameworkElement)sender).DataContext;
            var calendar = new CalenderWindow(from ? step.FromDate : step.ToDate) { Owner = Application.Current.MainWindow };
            if (calendar.ShowDialog() != true) return;
            if (from) step.FromDate = calendar.SelectedDate;
            else step.ToDate = calendar.SelectedDate;
        }

        private void PickFromDate_Click(object sender, RoutedEventArgs e) => PickDate(sender, true);

        private void PickToDate_Click(object sender, RoutedEventArgs e) => PickDate(sender, false);
    }
}
