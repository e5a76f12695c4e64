/*
 * Holds what the credential form binds to. Invaild and ClientSecret raise change notification when
 * set, while TenantId and ClientId are plain auto-properties that notify nothing.
 */
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.O365Cread.Model
{
    public class Office365CredentialModel : ViewModelBase
    {
        private string? _invaild;
        public string? Invaild
        {
            get => _invaild;
            set => SetProperty(ref  _invaild, value);
        }
        public string? TenantId { get; set; }
        public string? ClientId { get; set; }
        private string? _clientSecret;
        public string? ClientSecret {
            get => _clientSecret;
            set => SetProperty(ref _clientSecret, value);
        }
    }
}
