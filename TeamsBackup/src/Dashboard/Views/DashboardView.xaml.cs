/*
 * Code-behind for the dashboard user control; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace Dashboard.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
        }
    }
}
