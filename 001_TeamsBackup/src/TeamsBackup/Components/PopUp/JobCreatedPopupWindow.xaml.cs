/*
 * Dims the owner window while the popup is up. Going back to the dashboard returns a true dialog
 * result and restores the owner to full opacity.
 */
using System.Windows;

namespace TeamsBackup.Components.PopUp
{
    public partial class JobCreatedPopupWindow : Window
    {
        private const double OwnerDimOpacity = 0.35;

        public JobCreatedPopupWindow()
        {
            InitializeComponent();
            ApplyOwnerDim(OwnerDimOpacity);
        }

        private void GoToDashboard_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and passes true back to
            // the caller.
            DialogResult = true;
            ApplyOwnerDim(1.0);
        }

        private void ApplyOwnerDim(double opacity)
        {
            // With no owner assigned, nothing is dimmed or restored.
            if (Owner != null)
            {
                Owner.Opacity = opacity;
            }
        }
    }
}
