/*
 * A labelled folder field with a Browse button that opens the folder dialog.
 */
using System.Windows.Input;
using Microsoft.Win32;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.Browes
{
    public class BrowseViewModel : ViewModelBase
    {
        private string _path;
        public string Label { get; set; }
        public string Path { get => _path; set => SetProperty(ref _path, value); }
        public ICommand BrowseCommand { get; }

        public BrowseViewModel()
        {
            // The folder dialog opens with Label as its title and the current Path as its starting
            // folder.
            BrowseCommand = new RelayCommand(() =>
            {
                var dialog = new OpenFolderDialog { Title = Label, InitialDirectory = Path };
                // Path changes only when the dialog returns true; cancelling leaves it as it was.
                if (dialog.ShowDialog() == true) Path = dialog.FolderName;
            });
        }
    }
}
