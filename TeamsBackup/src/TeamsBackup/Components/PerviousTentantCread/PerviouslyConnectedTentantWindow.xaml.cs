/*
 * The previous-tenant picker, bound to the PerviousTentantCreadViewModel that the connection
 * board hands in.
 */
using System.Windows;

namespace TeamsBackup.Components.PerviousTentantCread
{
    public partial class PerviouslyConnectedTentantWindow : Window
    {
        public PerviouslyConnectedTentantWindow(PerviousTentantCreadViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
