/*
 * Signs in to Microsoft 365 with the entered credentials; Office365Connector is the real one.
 */
using System.Threading.Tasks;
using TeamsBackup.Components.O365Cread.Model;

namespace TeamsBackup.Components.O365Cread.Services
{
    public interface IOffice365Connector
    {
        Task<ConnectionResult> ConnectAsync(Office365CredentialModel credential);
    }
}
