/*
 * Hosts the credential form as a user control; the second constructor binds it directly to a
 * supplied O365CreadVM.
 */
using System.Windows.Controls;
using TeamsBackup.Components.O365Cread.ViewModel;

namespace TeamsBackup.Components.O365Cread.Views
{
    public partial class O365Cread : UserControl
    {
        public O365Cread()
        {
            InitializeComponent();
        }
        public O365Cread(O365CreadVM viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
