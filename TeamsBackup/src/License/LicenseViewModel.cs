/*
 * Backs the license window. It builds a selectable module list from the tool configuration and
 * turns the chosen modules into a license request through LicenseController. It activates a key or
 * license file through the same controller and holds status text plus an in-window alert. Setters
 * change a field, then raise PropertyChanged for every computed property that reads it.
 * CanActivate and AnyModuleSelected are the can-execute tests of ActivateCommand and
 * GenerateKeyCommand, so each setter feeding them also calls RaiseCanExecute. The alert gets its
 * text before IsDialogOpen is set, and the hosting window closes when RequestClose fires.
 */
using ApplicationConfig;
using LicenseApi;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using TeamsBackup.ViewModels.BaseViewModel;

namespace License
{
    public class LicenseViewModel : INotifyPropertyChanged
    {
        public event EventHandler RequestClose;

        /// <summary>
        /// Every caller passes a name with nameof, which lets one setter announce other, dependent
        /// properties as well.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public LicenseViewModel()
        {
            _selectedTab = TabKind.Generate;

            var modules = ApplicationConfig.GetObject.GetToolObject().GetModuleList();
            // Every module starts selected. Each item is handed OnModuleSelectionChanged, the
            // method that recomputes the select-all state, the counts and the generate command.
            MigrationModules = new System.Collections.ObjectModel.ObservableCollection<MigrationModuleItem>(
                modules.Select(module => new MigrationModuleItem(
                    module.ModuleName,
                    module.ModuleId,
                    module.ModuleDescription,
                    true,
                    OnModuleSelectionChanged)));
            // Needs MigrationModules assigned first, since it counts selected items; with all
            // modules preselected it yields true, or false when the list is empty.
            UpdateSelectAllState();
            _statusText = string.Empty;
            _licenseType = string.Empty;
            _expiryDate = string.Empty;
            _activationsUsed = string.Empty;

            SwitchTabCommand = new RelayCommand<string>(OnSwitchTab);
            BrowseLicFileCommand = new RelayCommand(OnBrowseLicFile);
            ActivateCommand = new RelayCommand(OnActivateAsync,
                () => CanActivate);
            ToggleModuleCommand = new RelayCommand<MigrationModuleItem>(OnToggleModule);
            ToggleAllModulesCommand = new RelayCommand(OnToggleAllModules);
            GenerateKeyCommand = new RelayCommand(OnGenerateKey, () => AnyModuleSelected);
            BuyNowCommand = new RelayCommand(OnBuyNow);
            CloseCommand = new RelayCommand(OnClose);
            // Only the open flag is cleared; title, message and kind stay until the next
            // ShowDialog overwrites them.
            CloseDialogCommand = new RelayCommand(() => IsDialogOpen = false);
        }

        #region Navigation

        private TabKind _selectedTab;
        private bool _isKeyMethodSelected = false;
        /// <summary>
        /// All three flags read the single _selectedTab, so exactly one is true at a time; the
        /// setters ignore false, so a tab is left only by selecting another.
        /// </summary>
        public bool IsActivateTabSelected
        {
            get => _selectedTab == TabKind.Activate;
            set { if (value) { _selectedTab = TabKind.Activate; RaiseAllTabChanged(); } }
        }
        public bool IsGenerateTabSelected
        {
            get => _selectedTab == TabKind.Generate;
            set { if (value) { _selectedTab = TabKind.Generate; RaiseAllTabChanged(); } }
        }
        public bool IsStatusTabSelected
        {
            get => _selectedTab == TabKind.Status;
            set { if (value) { _selectedTab = TabKind.Status; RaiseAllTabChanged(); } }
        }

        private bool _isFileMethodSelected = true;

        /// <summary>
        /// Setting this true forces IsKeyMethodSelected false, but setting it false does not pick
        /// the key method, so both can be false and CanActivate is then false. The equality check
        /// ends the back-and-forth between the two setters.
        /// </summary>
        public bool IsFileMethodSelected
        {
            get => _isFileMethodSelected;
            set
            {
                if (_isFileMethodSelected == value) return;
                _isFileMethodSelected = value;
                OnPropertyChanged(nameof(IsFileMethodSelected));
                if (value) IsKeyMethodSelected = false;
                OnPropertyChanged(nameof(CanActivate));
                RaiseCanExecute(ActivateCommand);
            }
        }

        public bool IsKeyMethodSelected
        {
            get => _isKeyMethodSelected;
            set
            {
                if (_isKeyMethodSelected == value) return;
                _isKeyMethodSelected = value;
                OnPropertyChanged(nameof(IsKeyMethodSelected));
                if (value) IsFileMethodSelected = false; // mutually exclusive
                OnPropertyChanged(nameof(CanActivate));
                RaiseCanExecute(ActivateCommand);
            }
        }

        private string _licenseKey = string.Empty;
        public string LicenseKey
        {
            get => _licenseKey;
            set
            {
                if (_licenseKey == value) return;
                _licenseKey = value;
                OnPropertyChanged(nameof(LicenseKey));
                OnPropertyChanged(nameof(CanActivate));
                RaiseCanExecute(ActivateCommand);
            }
        }

        /// <summary>
        /// Raised together because one move changes two flags, e.g. going from Generate to Status
        /// turns one off and another on.
        /// </summary>
        private void RaiseAllTabChanged()
        {
            OnPropertyChanged(nameof(IsActivateTabSelected));
            OnPropertyChanged(nameof(IsGenerateTabSelected));
            OnPropertyChanged(nameof(IsStatusTabSelected));
        }

        #endregion

        #region Activate properties

        private string _licFilePath = string.Empty;
        /// <summary>
        /// Null is stored as an empty string so later checks need no null test; there is no
        /// equality guard, so each set re-raises CanActivate.
        /// </summary>
        public string LicFilePath
        {
            get => _licFilePath;
            set
            {
                _licFilePath = value ?? string.Empty;
                OnPropertyChanged(nameof(LicFilePath));
                OnPropertyChanged(nameof(CanActivate));
                RaiseCanExecute(ActivateCommand);
            }
        }

        private bool _isVerifying;
        /// <summary>
        /// Does not re-raise CanActivate; OnActivateAsync refreshes the command itself around
        /// changes to this flag.
        /// </summary>
        public bool IsVerifying
        {
            get => _isVerifying;
            set { _isVerifying = value; OnPropertyChanged(nameof(IsVerifying)); }
        }

        private double _verifyProgress;
        public double VerifyProgress
        {
            get => _verifyProgress;
            set { _verifyProgress = value; OnPropertyChanged(nameof(VerifyProgress)); }
        }

        private bool _isActivated;
        public bool IsActivated
        {
            get => _isActivated;
            set { _isActivated = value; OnPropertyChanged(nameof(IsActivated)); }
        }

        /// <summary>
        /// A running verification blocks activation first. The file method needs the path to exist
        /// on disk at the moment this is read; otherwise the key method must be chosen and the key
        /// non-empty.
        /// </summary>
        public bool CanActivate
        {
            get
            {
                if (IsVerifying) return false;
                if (IsFileMethodSelected)
                    return !string.IsNullOrWhiteSpace(LicFilePath) && File.Exists(LicFilePath);
                return IsKeyMethodSelected && !string.IsNullOrEmpty(LicenseKey);
            }
        }

        #endregion

        #region Module selection

        public System.Collections.ObjectModel.ObservableCollection<MigrationModuleItem> MigrationModules { get; }

        private bool? _isAllModulesSelected;
        /// <summary>
        /// Null from a three-state checkbox is dropped, so the indeterminate state comes only from
        /// UpdateSelectAllState; true or false is pushed into every module.
        /// </summary>
        public bool? IsAllModulesSelected
        {
            get => _isAllModulesSelected;
            set
            {
                if (!value.HasValue) return;

                _isAllModulesSelected = value;
                OnPropertyChanged(nameof(IsAllModulesSelected));

                foreach (var module in MigrationModules)
                    module.IsSelected = value.Value;

                RefreshModuleBindings();
            }
        }

        /// <summary>
        /// Recounted on every read, e.g. 3 of 5 selected gives "3 of 5 modules".
        /// </summary>
        public string SelectedModuleCountText
        {
            get
            {
                int selected = MigrationModules.Count(m => m.IsSelected);
                int total = MigrationModules.Count;
                return $"{selected} of {total} modules";
            }
        }

        /// <summary>
        /// All is true on an empty list, so with no modules this reads "Deselect all".
        /// </summary>
        public string SelectAllButtonText =>
            MigrationModules.All(m => m.IsSelected) ? "Deselect all" : "Select all";

        public bool AnyModuleSelected => MigrationModules.Any(m => m.IsSelected);

        private void OnModuleSelectionChanged()
        {
            UpdateSelectAllState();
            RefreshModuleBindings();
        }

        /// <summary>
        /// Writes the field, not the property, so the setter's loop over modules is skipped.
        /// Example: 0 of 4 selected gives false, 4 of 4 gives true, 2 of 4 gives null, the
        /// indeterminate state.
        /// </summary>
        private void UpdateSelectAllState()
        {
            int selectedCount = MigrationModules.Count(m => m.IsSelected);

            if (selectedCount == 0)
                _isAllModulesSelected = false;
            else if (selectedCount == MigrationModules.Count)
                _isAllModulesSelected = true;
            else
                _isAllModulesSelected = null; // indeterminate

            OnPropertyChanged(nameof(IsAllModulesSelected));
        }

        /// <summary>
        /// The count text, button text, AnyModuleSelected and the generate command all follow the
        /// selection, so they are raised together.
        /// </summary>
        private void RefreshModuleBindings()
        {
            OnPropertyChanged(nameof(SelectedModuleCountText));
            OnPropertyChanged(nameof(SelectAllButtonText));
            OnPropertyChanged(nameof(AnyModuleSelected));
            RaiseCanExecute(GenerateKeyCommand);
        }

        #endregion

        #region Status properties

        private string _statusText;
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }

        private string _licenseType;
        public string LicenseType
        {
            get => _licenseType;
            set { _licenseType = value; OnPropertyChanged(nameof(LicenseType)); }
        }

        private string _expiryDate;
        public string ExpiryDate
        {
            get => _expiryDate;
            set { _expiryDate = value; OnPropertyChanged(nameof(ExpiryDate)); }
        }

        private string _activationsUsed;
        public string ActivationsUsed
        {
            get => _activationsUsed;
            set { _activationsUsed = value; OnPropertyChanged(nameof(ActivationsUsed)); }
        }

        #endregion

        #region Alert dialog

        private bool _isDialogOpen;
        public bool IsDialogOpen
        {
            get => _isDialogOpen;
            set { _isDialogOpen = value; OnPropertyChanged(nameof(IsDialogOpen)); }
        }

        private string _dialogTitle;
        public string DialogTitle
        {
            get => _dialogTitle;
            set { _dialogTitle = value; OnPropertyChanged(nameof(DialogTitle)); }
        }

        private string _dialogMessage;
        public string DialogMessage
        {
            get => _dialogMessage;
            set { _dialogMessage = value; OnPropertyChanged(nameof(DialogMessage)); }
        }

        private string _dialogKind;
        public string DialogKind
        {
            get => _dialogKind;
            set
            {
                _dialogKind = value;
                OnPropertyChanged(nameof(DialogKind));
                OnPropertyChanged(nameof(IsDialogWarningOrError));
                OnPropertyChanged(nameof(IsDialogInformation));
                OnPropertyChanged(nameof(DialogBadgeText));
            }
        }

        public bool IsDialogWarningOrError => _dialogKind == "Warning" || _dialogKind == "Error";
        public bool IsDialogInformation => _dialogKind == "Information";
        /// <summary>
        /// Any kind other than Warning or Error, null included, shows "Info".
        /// </summary>
        public string DialogBadgeText => _dialogKind == "Warning" ? "Warning"
                                       : _dialogKind == "Error" ? "Error"
                                       : "Info";

        /// <summary>
        /// Content is set before the open flag so the alert already holds its text when it opens.
        /// </summary>
        private void ShowDialog(string title, string message, string kind = "Information")
        {
            DialogTitle = title;
            DialogMessage = message;
            DialogKind = kind;
            IsDialogOpen = true;
        }

        #endregion

        #region Commands

        public ICommand SwitchTabCommand { get; }
        public ICommand BrowseLicFileCommand { get; }
        public ICommand ActivateCommand { get; }
        public ICommand ToggleModuleCommand { get; }
        public ICommand ToggleAllModulesCommand { get; }
        public ICommand GenerateKeyCommand { get; }
        public ICommand BuyNowCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand CloseDialogCommand { get; }

        /// <summary>
        /// Any other name, null included, selects the Activate tab.
        /// </summary>
        private void OnSwitchTab(string tabName)
        {
            switch (tabName)
            {
                case "Activate": _selectedTab = TabKind.Activate; break;
                case "Generate": _selectedTab = TabKind.Generate; break;
                case "Status": _selectedTab = TabKind.Status; break;
                default: _selectedTab = TabKind.Activate; break;
            }
            RaiseAllTabChanged();
        }

        /// <summary>
        /// The path changes only when the user confirms with OK, so cancelling keeps the earlier
        /// file.
        /// </summary>
        private void OnBrowseLicFile()
        {
            using (var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Select license file",
                Filter = "License files (*.lic)|*.lic|All files (*.*)|*.*",
                FilterIndex = 1,
                Multiselect = false
            })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    LicFilePath = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Declared async but awaits nothing, so the whole method runs to completion on the calling
        /// thread before it returns.
        /// </summary>
        private async void OnActivateAsync()
        {
            if (!CanActivate) return;

            IsVerifying = true;
            IsActivated = false;
            VerifyProgress = 0;
            // IsVerifying does not raise CanActivate, so the command is told here that it is now
            // disabled.
            RaiseCanExecute(ActivateCommand);

            string result = string.Empty;
            var licenseController = new LicenseController(_toolIndex, _toolName);
           
            bool isLicenseKeyValid = false;
            // The key is tried against each module's index in list order, stopping at the first
            // one the controller accepts; result is passed by reference and holds the controller's
            // latest message.
            for(int i=0;i< MigrationModules.Count;i++)
            {
                if (licenseController.ActivateLicenseByKey(LicenseKey, MigrationModules[i].ModuleIndex, ref result))
                {
                    isLicenseKeyValid = true;
                    break;
                }
            }


            // A set path is tried whichever method is selected, and this call can overwrite result
            // from the key loop.
            bool isLicenseFileValid = false;
            if(!string.IsNullOrEmpty(LicFilePath))
            {
                isLicenseFileValid = licenseController.ActivateLicense(LicFilePath, ref result);
            }

            
            // Either route succeeding counts. The status fields get fixed text, and the expiry is
            // today plus one year, shown with a three-letter month, two-digit day and four-digit
            // year in the current culture.
            if (isLicenseKeyValid || isLicenseFileValid)
            {
                IsVerifying = false;
                IsActivated = true;
                StatusText = "✓ Active";
                LicenseType = "Single User";
                ExpiryDate = DateTime.Now.AddYears(1).ToString("MMM dd, yyyy");
                ActivationsUsed = "1 / 1 used";
                ShowDialog("Activation Successful", $"Your license has been activated successfully.\n\nPlease restart the application to apply your license.", "Information");
            }
            else
            { 
                IsVerifying = false;
                // A blank result gives the generic failure text; otherwise the controller's own
                // message is shown as is.
                ShowDialog("Activation Failed", string.IsNullOrWhiteSpace(result) ? $"License activation failed. { result}" : result, "Warning");
            }

            // Verification is over, so the command can be enabled again if the inputs allow it.
            RaiseCanExecute(ActivateCommand);
        }

        /// <summary>
        /// A null parameter is ignored. Only the item's flag is flipped; nothing here raises the
        /// select-all state or the counts.
        /// </summary>
        private void OnToggleModule(MigrationModuleItem module)
        {
            if (module == null) return;
            module.IsSelected = !module.IsSelected;
        }

        /// <summary>
        /// If all modules are selected all are cleared, otherwise all are selected, e.g. 2 of 5
        /// becomes 5 of 5.
        /// </summary>
        private void OnToggleAllModules()
        {
            bool selectAll = !MigrationModules.All(m => m.IsSelected);
            foreach (var module in MigrationModules)
                module.IsSelected = selectAll;
            UpdateSelectAllState();
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these values are read once per
        /// view model from the tool configuration.
        /// </summary>
        readonly int _toolIndex = ApplicationConfig.GetObject.GetToolObject().GetToolIndex();
        readonly string _toolName = ApplicationConfig.GetObject.GetToolObject().GetToolName();

        readonly string _buynowLink = ApplicationConfig.GetObject.GetToolObject().GetBuyPageLink();
        /// <summary>
        /// The check repeats the command's can-execute test, so a direct call with nothing selected
        /// warns instead of writing an empty request.
        /// </summary>
        private void OnGenerateKey()
        {
            if (!AnyModuleSelected)
            {
                ShowDialog("Module Required", "Please select at least one migration module.", "Warning");
                return;
            }

            var selectedModuleKeys = MigrationModules
                .Where(m => m.IsSelected)
                .Select(m => new SubscriptionRequestModel
                {
                    ModelName = m.ModuleName,
                    ModuleIndex = m.ModuleIndex
                }).ToList();

            var licenseController = new LicenseController(_toolIndex, _toolName);
            // The controller writes the request file and returns its path, which the alert then
            // shows.
            string path = licenseController.GenerateCustomLicenceRequest(selectedModuleKeys);

            ShowDialog("License Request Created",
                      $"License request file created successfully:\n\n{path}\n\nPlease e-mail this file to support@vendor.example to receive your license key.",
                      "Information");
        }

        private void OnBuyNow()
        {
            // UseShellExecute lets the shell open the configured link with its default handler
            // rather than start it as a program.
            Process.Start(new ProcessStartInfo { FileName = _buynowLink, UseShellExecute = true });
        }

        private void OnClose()
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only RelayCommand instances are told to re-query; any other ICommand is left alone.
        /// </summary>
        private static void RaiseCanExecute(ICommand command)
        {
            if (command is RelayCommand rc)
                rc.RaiseCanExecuteChanged();
        }

        private enum TabKind { Activate, Generate, Status }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
