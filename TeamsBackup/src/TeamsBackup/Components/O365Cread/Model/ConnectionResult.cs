/*
 * Carries one connection attempt's outcome: Success plus Error on failure, or the domain, access
 * token and credentials used on success.
 */
using TeamsBackup.ViewModels.BaseViewModel;

namespace TeamsBackup.Components.O365Cread.Model
{
    public class ConnectionResult : ViewModelBase
    {
        public bool Success { get; set; }
        public string DomainName { get; set; }
        public string Error { get; set; }
        public string TatentId { get; set; }
        public string ClientId { get; set; }
        public string Client_secret { get; set; }
        public string AccessToken { get; set; }
    }
}
