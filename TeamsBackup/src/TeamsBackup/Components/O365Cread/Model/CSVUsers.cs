/*
 * Holds the email addresses read from an imported user CSV file, in file order.
 */
using System.Collections.Generic;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.O365Cread.Model
{
    public class CSVUsers : ViewModelBase
    {
        public List<string> Users { get; set; } = new List<string>();
    }
}
