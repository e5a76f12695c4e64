/*
 * The main window's header: the tool name, the licence text, and buttons that raise the buy,
 * help and licence events MainViewModel handles.
 */
using System;
using System.Windows.Input;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.HeaderBar
{
    /// <summary>
    /// The commands only raise events. Because of the null-conditional Invoke, a button does
    /// nothing when no handler is subscribed.
    /// </summary>
    public class HeaderBarViewModel : ViewModelBase
    {
        private string _appName;
        private string _licenseText;
        private bool _isLicensed;

        public string AppName { get => _appName; set => SetProperty(ref _appName, value); }
        public string LicenseText { get => _licenseText; set => SetProperty(ref _licenseText, value); }
        /// <summary>
        /// IsLicensed is a plain settable flag; nothing in this class derives it from LicenseText.
        /// </summary>
        public bool IsLicensed { get => _isLicensed; set => SetProperty(ref _isLicensed, value); }

        public event EventHandler BuyNowRequested;
        public event EventHandler HelpRequested;
        /// <summary>
        /// The event name is spelled LicencenRequested; subscribers must use that exact name.
        /// </summary>
        public event EventHandler LicencenRequested;

        public ICommand BuyNowCommand { get; }
        public ICommand HelpCommand { get; }
        public ICommand LicenceCommand { get; }

        public HeaderBarViewModel()
        {
            BuyNowCommand = new RelayCommand(() => BuyNowRequested?.Invoke(this, EventArgs.Empty));
            HelpCommand = new RelayCommand(() => HelpRequested?.Invoke(this, EventArgs.Empty));
            LicenceCommand = new RelayCommand(() => LicencenRequested?.Invoke(this, EventArgs.Empty));
        }
    }
}
