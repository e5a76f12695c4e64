/*
 * Dims the owner window while the popup is up. Going back to the dashboard returns a true dialog
 * result; closing either way restores the owner to full opacity.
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
            // The owner is assigned after construction, so the dim waits for Loaded; any close restores it.
            Loaded += (_, _) => ApplyOwnerDim(OwnerDimOpacity);
            Closed += (_, _) => ApplyOwnerDim(1.0);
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
