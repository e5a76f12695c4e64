/*
 * Drives the credential dialog. Connect passes Credential to the IOffice365Connector, saves the
 * entered IDs and secret after a successful sign-in that returned a token, reports through
 * ConnectionCompleted, then closes via CloseAction. ConnectAsync is the path the picker's
 * reconnection uses: it only reports the result, without saving or closing. ConnectionCompleted
 * and CloseAction are assigned by whoever opens the window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommonApi;
using LocalOprations;
using TeamsBackup.Components.O365Cread.Model;
using TeamsBackup.Components.O365Cread.Services;
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.O365Cread.ViewModel
{
    public class O365CreadVM : ViewModelBase
    {
        public string _loadingMessage;

        private JsonWriter<ListOfPreviouslyConnected> _jobCreadWriter;
        private readonly IOffice365Connector _connector;
        private string _invaild;

        public string LoadingMessage
        {
            get
            {
                return "Loading ...";
            }
        }
        public string Invaild
        {
            get => _invaild;
            set => SetProperty(ref _invaild, value);
        }

        public Office365CredentialModel Credential { get; set; } = new Office365CredentialModel();

        private bool _isLoading;
        public Action<ConnectionResult> ConnectionCompleted { get; set; }
        public Action? CloseAction { get; set; }
        public bool IsLoading
        {
            get => _isLoading;

            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }
        public ICommand ConnectCommand { get; }
        public ICommand CancelCommand { get; }

        public O365CreadVM(IOffice365Connector connector)
        {
            _connector = connector;
            // This is the same file the previous-tenant picker reads, so a save here lists the
            // tenant there on its next Load.
            _jobCreadWriter = new JsonWriter<ListOfPreviouslyConnected>(PathHelper.GetSaveCredFilePath());
            CancelCommand = new RelayCommand(
                () => CloseAction.Invoke());
            ConnectCommand = new RelayCommand(
                async () => await Connect());
        }

        private async Task Connect()
        {
            try
            {
                IsLoading = true;
                var result = await _connector.ConnectAsync(Credential);
                // Both checks gate storage: only a successful sign-in with a non-empty token is
                // remembered, while failed attempts are reported but not stored.
                if (result.Success && !string.IsNullOrEmpty(result.AccessToken))
                {
                    this.SaveCreadToPervious(Credential, result);
                }
                ConnectionCompleted?.Invoke(result);
            }
            catch (Exception ex)
            {
                var result = new Model.ConnectionResult { Success = false, Error = ex.Message };
                ConnectionCompleted.Invoke(result);
            }
            finally
            {
                // Runs after success, failure or exception, so the dialog closes once any attempt
                // finishes and its outcome is seen only through ConnectionCompleted.
                IsLoading = false;
                CloseAction?.Invoke();
            }
        }

        /// <summary>
        /// Unlike Connect, exceptions from the connector propagate to the caller, nothing is saved
        /// and CloseAction is not invoked.
        /// </summary>
        public async Task ConnectAsync()
        {
            IsLoading = true;
            try
            {
                var result = await _connector.ConnectAsync(Credential);
                ConnectionCompleted?.Invoke(result);
            }
            finally
            {
                IsLoading = false;
            }
        }
        private void SaveCreadToPervious(Office365CredentialModel credentialModel, ConnectionResult result)
        {
            try
            {
                _jobCreadWriter.Update(data =>
                {
                    // Entries are keyed by domain name compared case-insensitively. A domain
                    // already on file keeps its stored credentials, so a later connection whose
                    // domain differs only in letter case adds nothing.
                    bool exists = data.Connections.Any(x =>
                       string.Equals(x.DomainName, result.DomainName, StringComparison.OrdinalIgnoreCase));
                    if (!exists)
                    {
                        // Each value passes through DpapiEncryption.Encrypt before storage; the
                        // picker hands them back still encrypted, and MConnectViewModel decrypts
                        // them on reconnect.
                        data.Connections.Add(new PreviouslyConnected
                        {
                            DomainName = result.DomainName,
                            TantenId = DpapiEncryption.Encrypt(credentialModel.TenantId),
                            ClientId = DpapiEncryption.Encrypt(credentialModel.ClientId),
                            Secrate = DpapiEncryption.Encrypt(credentialModel.ClientSecret)
                        });
                    }
                });
            }
            catch (Exception EX)
            {
                System.Windows.MessageBox.Show($"The connection works, but it could not be saved for later: {EX.Message}");
            }

        }

    }
}
