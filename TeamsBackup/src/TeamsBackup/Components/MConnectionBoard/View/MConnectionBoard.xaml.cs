/*
 * Code-behind that only loads the control's markup and adds no logic of its own.
 */
using CommonApi;
using System.Windows;
using System.Windows.Controls;

namespace TeamsBackup.Components.MConnectionBoard.View
{
    public partial class MConnectionBoard : System.Windows.Controls.UserControl
    {
        public MConnectionBoard()
        {
            InitializeComponent();
        }
    }
}
