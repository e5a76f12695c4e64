/*
 * Holds the main window's shell state: the header bar, the navigation bar, a loading flag with its
 * message, and the view being shown. The constructor wires the header's buy and help events to
 * open links through the shell, and its licence event to a modal licence window owned by the main
 * window. It also creates a licence controller for the tool index and name. Setting CurrentView
 * disposes the previous view, if it implements IDisposable, before storing the new one, so a view
 * that has been swapped out should not be shown again.
 */
using License;
using LicenseApi;
using LicenseApi.License;
using ApplicationConfig;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using TeamsBackup.Components.Loader.ViewModel;
using TeamsBackup.Components.HeaderBar;

using TeamsBackup.Components.NavigationBar;
using TeamsBackup.Components.NavigationBar.ViewModel;
using TeamsBackup.Components.O365Cread.ViewModel;
using TeamsBackup.Components.JobLists.Services;
using TeamsBackup.ViewModels.BaseViewModel;
using TeamsBackup.Components.Browes;

namespace TeamsBackup.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private bool _isLoading;
        public object? _currentView;
        public LicenseController licenseController { get; set; }
        private readonly int _toolIndex = ApplicationConfig.GetObject.GetToolObject().GetToolIndex();
        private readonly string _toolName = ApplicationConfig.GetObject.GetToolObject().GetToolName();
        private string _loadingMessage = "Loading…";
        public NavigationBarViewModel NavBarViewModel { get; }
        public HeaderBarViewModel HeaderViewModel { get; }
        
        public O365CreadVM O365CreadVM { get; }
        public MainViewModel()
        {
            // The header starts with fixed trial text and IsLicensed false; nothing in this
            // constructor updates those values from the licence controller.
            HeaderViewModel = new HeaderBarViewModel
            {
                AppName = ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                LicenseText = "Trial - 14 days left",
                IsLicensed = false
            };
    
           
            // The discard parameters ignore the sender and event arguments; each click fetches the
            // link again and hands it to the shell.
            HeaderViewModel.BuyNowRequested += (_, __) => 
                Process.Start(new ProcessStartInfo(ApplicationConfig.GetObject.GetToolObject().GetBuyPageLink()) { UseShellExecute = true });
            HeaderViewModel.HelpRequested += (_, __) =>
                Process.Start(new ProcessStartInfo(ApplicationConfig.GetObject.GetToolObject().GetContactPageLink()) { UseShellExecute = true });
            licenseController = new LicenseController(_toolIndex, _toolName);
            
            // A new LicenseViewModel and window are built on every request, and ShowDialog blocks
            // the main window until the licence window closes.
            HeaderViewModel.LicencenRequested += (_, __) =>
            {
                var licenseVM = new LicenseViewModel();
                var licenseWindow = new LicenseWindow(licenseVM)
                {
                    Owner = Application.Current.MainWindow
                };
                licenseWindow.ShowDialog();
            };
            // The navigation bar receives both this view model and a MainNavigationAdapter built
            // on it.
            NavBarViewModel = new NavigationBarViewModel(this,new MainNavigationAdapter(this));

        }
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public string LoadingMessage
        {
            get => _loadingMessage;
            set => SetProperty(ref _loadingMessage, value);
        }

        public object? CurrentView
        {
            get => _currentView;
            set
            {
                (_currentView as IDisposable)?.Dispose();
                _currentView = value;
                OnPropertyChanged(nameof(CurrentView));
            }
        }
    }
}
