/*
 * Dialog window that shows the credential form, using the given O365CreadVM as the data context
 * for its bindings.
 */
using System.Windows;
using TeamsBackup.Components.O365Cread.ViewModel;

namespace TeamsBackup.Components.O365Cread.Views
{
    /// <summary>
    /// Interaction logic for WindowO365Cread.xaml
    /// </summary>
    public partial class WindowO365Cread : Window
    {
        public WindowO365Cread(O365CreadVM vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

    }
}
