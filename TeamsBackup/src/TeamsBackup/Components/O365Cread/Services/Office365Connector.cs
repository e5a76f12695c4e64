/*
 * Checks that the tenant and client IDs parse as GUIDs, then signs in through AuthService and
 * looks up the domain, all inside Task.Run so the caller's thread is not blocked. Each failure
 * returns a ConnectionResult with Success false and an Error. Success returns the token, the
 * domain and the credentials used.
 */
using System;
using System.Threading.Tasks;
using TeamsBackup.Components.O365Cread.Model;
using TeamsBackup.Services.GraphServices;

namespace TeamsBackup.Components.O365Cread.Services
{
    public class Office365Connector : IOffice365Connector
    {
        public async Task<ConnectionResult> ConnectAsync(Office365CredentialModel credential)
        {
            return await Task.Run(() =>
            {
                // A failed format check also writes the message into credential.Invaild, which
                // raises change notification for bound error text, and no sign-in is attempted.
                // The tenant ID is checked first, so when both IDs are bad only the tenant message
                // is reported.
                if (!Guid.TryParse(credential.TenantId, out _))
                {
                    credential.Invaild = "Invaild Tanent Id";
                    return new ConnectionResult 
                    { 
                        Success = false,  
                        Error = "Invaild Tanent Id"
                    };
                }
                if (!Guid.TryParse(credential.ClientId, out _))
                {
                    credential.Invaild = "Invaild Client Id";

                    return new ConnectionResult 
                    {   
                        Success = false,
                        Error = "Invaild Client Id" 
                    };
                }
                string? error = null;
                AuthService authService = new AuthService(
                    credential.TenantId,
                    credential.ClientId,
                    credential.ClientSecret);
                var token = authService.getAccessToken(ref error);
                // A non-empty error from getAccessToken ends the attempt before any domain lookup.
                if (!string.IsNullOrEmpty(error))
                {
                    return new ConnectionResult 
                    { 
                        Success = false, 
                        Error =  error
                    };
                }
                var domain = authService.getDomain(token, ref error);
                // A failed domain lookup ends the attempt too, so no connection without a domain is remembered.
                if (!string.IsNullOrEmpty(error))
                {
                    return new ConnectionResult { Success = false, Error = error };
                }
                return new ConnectionResult
                {
                    Success = true,
                    DomainName = domain,
                    AccessToken = token,
                    TatentId = credential.TenantId,
                    ClientId = credential.ClientId,
                    Client_secret = credential.ClientSecret
                };
            });
        }
    }
}
