/*
 * Coordinates the connection panel. It opens either the credential dialog or the previous-tenant
 * picker, and both feed the same creadPopUpVM, whose ConnectionCompleted sets ConnectionState and
 * forwards the result through ConnectionChanged. A picked tenant is decrypted into
 * creadPopUpVM.Credential and connected through ConnectAsync. Separately, the all-users or CSV
 * toggle chooses the user set, and a CSV with a valid header is published through FetchCsvChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommonApi;
using TeamsBackup.Components.MConnectionBoard.Model;
using TeamsBackup.Components.MConnectionBoard.View;
using TeamsBackup.Components.O365Cread.Model;
using TeamsBackup.Components.O365Cread.Services;
using TeamsBackup.Components.O365Cread.Views;
using TeamsBackup.Components.O365Cread.ViewModel;
using TeamsBackup.Components.PerviousTentantCread;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.MicrosoftConnectionBoard.ViewModel
{
    public class MConnectViewModel : ViewModelBase
    {
        private bool _isLoading;
        public string _loadingMessage;
        private ConnectionStateEnum _connectionState;
        private bool _csvImportSuccess;

        public bool IsLoading
        {
            get => _isLoading;
            set 
            { 
                _isLoading = value; 
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        public string LoadingMessage
        {
            get => _loadingMessage;
            set { _loadingMessage = value; OnPropertyChanged(nameof(LoadingMessage)); }
        }

        /// <summary>
        /// Subscribers learn each reported connection outcome, from the dialog or the picker, after
        /// ConnectionState has been updated.
        /// </summary>
        public event Action<ConnectionResult>? ConnectionChanged;
        public event Action<CSVUsers>? FetchCsvChanged;
        public O365CreadVM Connect365VM { get; }
        private IOffice365Connector office365Connector { get; }
        public O365CreadVM creadPopUpVM { get; }
        public PerviousTentantCreadViewModel PerviousTentantCreadViewModel { get; }

        public ConnectionStateEnum ConnectionState
        {
            get => _connectionState;
            set
            {
                _connectionState = value;
                OnPropertyChanged(nameof(ConnectionState));
            }
        }

        public bool CsvImportSuccess
        {
            get => _csvImportSuccess;
            set { _csvImportSuccess = value; OnPropertyChanged(nameof(CsvImportSuccess)); }
        }

        public MConnectViewModel()
        {
            PerviousTentantCreadViewModel = new PerviousTentantCreadViewModel();
            DisconnectOffice365Command = new RelayCommand(DisconnectO365);
            // Subscribed once here, so each later pick in the picker reaches
            // OnPerviousTenantSelectedFromPicker.
            PerviousTentantCreadViewModel.TenantSelected += OnPerviousTenantSelectedFromPicker;
            ConnectOffice365Command = new RelayCommand(OpenO365Cread);
            // One connector and one credential view model serve the panel's lifetime, so the
            // dialog reopens showing the last entered values until DisconnectO365 clears them.
            office365Connector = new Office365Connector();
            creadPopUpVM = new O365CreadVM(office365Connector);
            OpenCredentialGuideCommand = new RelayCommand(() =>
            {
                var guide = new CredentialGuide
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                guide.ShowDialog();
            });
            // Assigned rather than subscribed, so this is the only ConnectionCompleted handler;
            // both the dialog path and the picker path end here.
            creadPopUpVM.ConnectionCompleted = (result) =>
            {
                ConnectionState = result.Success
                    ? ConnectionStateEnum.Connected
                    : ConnectionStateEnum.Failed;

                ConnectionChanged?.Invoke(result);
            };

            OpenPerviousTenantCommand = new RelayCommand(OpenPerviousTenantPicker);
            SaveSampleCsvCommand = new RelayCommand(SaveSampleCsv);
            ImportFromCsvCommand = new RelayCommand(async () => await ImportFromCsvAsync());
        }

        public ICommand ConnectOffice365Command { get; }
        public ICommand DisconnectOffice365Command { get; }
        public ICommand OpenPerviousTenantCommand { get; }
        public ICommand OpenCredentialGuideCommand { get; }  

        public void OpenPerviousTenantPicker()
        {
            // Dims the main window while the modal picker is open; finally restores full opacity
            // even if loading or showing throws.
            Window owner = Application.Current.MainWindow;
            owner.Opacity = 0.6;
            var pickerWindow = new PerviouslyConnectedTentantWindow (PerviousTentantCreadViewModel);
            Action closePicker = () => pickerWindow.Close();
            try
            {
                // Load must run before ShowDialog, which blocks until the picker closes.
                PerviousTentantCreadViewModel.Load();
                pickerWindow.Owner = owner;
                // The picker view model raises CloseAction after a connection attempt or on
                // cancel, which closes this window and lets ShowDialog return; the handler is
                // removed again when the picker is done.
                PerviousTentantCreadViewModel.CloseAction += closePicker;
                pickerWindow.ShowDialog();
            }
            catch (Exception EX)
            {
                MessageBox.Show(EX.ToString());
            }
              finally
            {
                PerviousTentantCreadViewModel.CloseAction -= closePicker;
                owner.Opacity = 1.0;
            }

        }

        /// <summary>
        /// Runs while the picker is still open and is awaited by its ConnectTenantCommand, so the
        /// picker stays in its loading state until the connection finishes. A decryption or
        /// ConnectAsync exception sets ConnectionState to Failed without raising ConnectionChanged,
        /// while a completed attempt reports through ConnectionCompleted as usual.
        /// </summary>
        private async Task OnPerviousTenantSelectedFromPicker(PerviousTentantCreadModel item)
        {           
            try
            {
                creadPopUpVM.Credential.TenantId = DpapiEncryption.Decrypt(item.EncryptedTenantId);
                creadPopUpVM.Credential.ClientId = DpapiEncryption.Decrypt(item.EncryptedClientId);
                creadPopUpVM.Credential.ClientSecret = DpapiEncryption.Decrypt(item.EncryptedSecret);
                await creadPopUpVM.ConnectAsync();
            }
            catch (Exception ex)
            {
                ConnectionState = ConnectionStateEnum.Failed;
            }
        }

        private async void OpenO365Cread()
        {
            var owner = System.Windows.Application.Current.MainWindow;
            owner.Opacity = 0.6;
            try
            {
                var creadWindow = new WindowO365Cread(creadPopUpVM);
                creadWindow.Owner = System.Windows.Application.Current.MainWindow;

                // Replaced each time the dialog opens so that Connect and Cancel close the window
                // currently shown.
                creadPopUpVM.CloseAction = () => creadWindow.Close();

                creadWindow.ShowDialog();
            }
            catch (Exception ex)
            {
            }
            finally
            {
                owner.Opacity = 1.0;
            }
        }
        /// <summary>
        /// Clears the IDs and secret so the dialog opens empty next time. The saved previous-tenant
        /// file is left unchanged, and ConnectionChanged is not raised.
        /// </summary>
        public void DisconnectO365()
        {
            creadPopUpVM.Credential.TenantId = null;
            creadPopUpVM.Credential.ClientId = null;
            creadPopUpVM.Credential.ClientSecret = null;
            ConnectionState = ConnectionStateEnum.NotConnected;
        }

        // ── Fetch Set Toggle ──────────────────────────────────────────────────

        private bool _isFetchAllUsers = true;
        private bool _isFetchViaCsv;
        private string _csvImportStatus = string.Empty;

        public ICommand SaveSampleCsvCommand { get; }
        public ICommand ImportFromCsvCommand { get; }

        /// <summary>
        /// Selecting all users clears any CSV status and success flag so an old import message is
        /// not shown; IsFetchViaCsv is a separate flag this setter leaves alone.
        /// </summary>
        public bool IsFetchAllUsers
        {
            get => _isFetchAllUsers;
            set
            {
                _isFetchAllUsers = value;
                OnPropertyChanged(nameof(IsFetchAllUsers));
                if (value) { CsvImportStatus = string.Empty; CsvImportSuccess = false; }
            }
        }

        public bool IsFetchViaCsv
        {
            get => _isFetchViaCsv;
            set { _isFetchViaCsv = value; OnPropertyChanged(nameof(IsFetchViaCsv)); }
        }
        public string CsvImportStatus
        {
            get => _csvImportStatus;
            set { _csvImportStatus = value; OnPropertyChanged(nameof(CsvImportStatus)); }
        }
        // ── CSV Actions ───────────────────────────────────────────────────────────
        private void SaveSampleCsv()
        {

            // Offers a starter file whose first line is the Email header ImportFromCsvAsync
            // requires, followed by two sample rows.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Sample CSV",
                FileName = "users_sample.csv",
                DefaultExt = ".csv",
                Filter = "CSV files (*.csv)|*.csv"
            };
            if (dlg.ShowDialog() != true) return;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Email");
            sb.AppendLine("john@contoso.com");
            sb.AppendLine("jane@contoso.com");

            // Reached only after the user confirms a path; File.WriteAllText replaces any existing
            // file there.
            System.IO.File.WriteAllText(dlg.FileName, sb.ToString());
        }

        private async Task ImportFromCsvAsync()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import Users from CSV",
                DefaultExt = ".csv",
                Filter = "CSV files (*.csv)|*.csv"
            };
            if (dlg.ShowDialog() != true) return;

            CsvImportStatus = string.Empty;
            CsvImportSuccess = false;
            IsLoading = true;
            LoadingMessage = "Importing users…";
            // Returns control to the caller before the file is read.
            await Task.Yield();

            int imported = 0;
            int skippedInvalid = 0;
            int skippedDuplicate = 0;

            try
            {
                var csvUsers = new CSVUsers();
                // Reading runs on a thread-pool task, so the UI thread is free while the file
                // loads.
                var lines = await Task.Run(() => System.IO.File.ReadAllLines(dlg.FileName));

                // Fewer than two lines means there are no data rows: an empty file or a header
                // alone is rejected before any parsing.
                if (lines.Length <= 1)
                {
                    CsvImportSuccess = false;
                    CsvImportStatus = "File is empty or contains only a header row.";
                    return;
                }

                // The whole first line, trimmed, must equal Email ignoring case, so a header such
                // as "Email,Name" fails this check.
                var firstHeader = lines[0].Trim();
                if (!string.Equals(firstHeader, "Email", StringComparison.OrdinalIgnoreCase))
                {
                    CsvImportSuccess = false;
                    CsvImportStatus = "Invalid format. First column header must be 'Email'.";
                    return;
                }

                // Each later line is trimmed and, if not blank, added as-is and counted in
                // imported; for example, three data lines with one blank give two users.
                foreach (var line in lines.Skip(1))
                {
                    var email = line.Trim();
                    if (!string.IsNullOrEmpty(email))
                    {
                        csvUsers.Users.Add(email);
                        imported++;
                    }
                }

                if (imported == 0 && skippedInvalid > 0)
                {
                    CsvImportSuccess = false;
                    CsvImportStatus = $"No users imported — {skippedInvalid} invalid email{(skippedInvalid == 1 ? "" : "s")} found.";
                    return;
                }

                CsvImportSuccess = true;
                var parts = new System.Collections.Generic.List<string> { $"{imported} imported" };
                if (skippedInvalid > 0) parts.Add($"{skippedInvalid} invalid");
                if (skippedDuplicate > 0) parts.Add($"{skippedDuplicate} duplicate{(skippedDuplicate == 1 ? "" : "s")}");
                // Counts are joined with " · ": five non-blank rows give "5 imported
                // successfully.", and a file of only blank rows gives "0 imported successfully."
                // and still sets success.
                CsvImportStatus = string.Join(" · ", parts) + (parts.Count > 1 ? " skipped." : " successfully.");

                // Only a file that passed both checks reaches subscribers; the early returns and
                // read failures change only the status text.
                FetchCsvChanged?.Invoke(csvUsers);
            }
            catch (Exception ex)
            {
                // Any read error, such as a file locked by another program, shows a generic
                // message and publishes nothing.
                CsvImportSuccess = false;
                CsvImportStatus = $"Failed to read file. Please try again.";
            }
            finally
            {
                // Clears the loading state on every exit, including the early returns after a
                // short file or bad header.
                IsLoading = false;
            }
        }
    }
}
