/*
 * State of a busy overlay: whether it shows and the text under the spinner.
 */
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.Loader.ViewModel
{
    public class LoaderViewModel : ViewModelBase
    {
        private bool _isLoading;
        private string _loadingMessage = "Loading…";
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public string LoadingMessage { get => _loadingMessage; set => SetProperty(ref _loadingMessage, value); }
    }
}
