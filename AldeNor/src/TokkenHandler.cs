/*
 * Obtains and caches an app-only access token through the OAuth 2.0 client-credentials flow,
 * asking for the Graph .default scope. GetToken reuses the cached token until its renewal time.
 * Otherwise it posts the tenant's client id and secret to the login endpoint and stores the new
 * token with an early renewal time.
 */
using ApplicationConfig;
using CommonApi;
using RestSharp;
using System;
using System.Text;
using System.Text.Json;

namespace AldeNor
{
    public class TokkenHandler
    {
        LogGenerator m_objLogger;
        string m_StrTenantID = "";
        string m_StrClientID = "";
        string m_StrSecretID = "";
        /// <summary>
        /// Starts at the current time, but because m_Token starts empty, the first GetToken call
        /// always requests a token.
        /// </summary>
        DateTime TokenRenewalDateTime = DateTime.Now;
        string m_Token = "";
        private string m_EWSToken = string.Empty;
        private DateTime m_EWSTokenRenewalDateTime = DateTime.MinValue;

        /// <summary>
        /// Gets Token Based on Tenant Id, Client id,client secret
        /// </summary>
        public TokkenHandler(string TenantId, string ClientID, string Secret, LogGenerator logger = null)
        {
            m_StrTenantID = TenantId;
            m_StrClientID = ClientID;
            m_StrSecretID = Secret;
            m_objLogger = logger;
        }

        /// <summary>
        /// This will create a new Token if invalid for any one of the given credentials
        /// </summary>
        public string GetToken(ref string Error)
        {
            try
            {
                if (ValidateToken())
                {
                    return m_Token;
                }

                string scopes = "https://graph.microsoft.com/.default";

                var objClient = new RestClient($"{ServiceEndpoints.LoginRoot}/{m_StrTenantID}/oauth2/v2.0/token");

                RestRequest objRequest = new RestRequest("", Method.Post);

                objRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");

                objRequest.AddParameter("grant_type", "client_credentials");
                objRequest.AddParameter("client_id", m_StrClientID);
                objRequest.AddParameter("client_secret", m_StrSecretID);
                objRequest.AddParameter("scope", scopes);

                // A failure does not clear m_Token, so on error the method returns the last cached
                // value, which ValidateToken has already judged empty or past renewal.
                RestResponse objResponse = objClient.Execute(objRequest);
                if (objResponse.IsSuccessful)
                {
                    using JsonDocument doc = JsonDocument.Parse(objResponse.Content);

                    m_Token = doc.RootElement.GetProperty("access_token").GetString();

                    int expiresIn = doc.RootElement.GetProperty("expires_in").GetInt32();

                    // Buffer added (10 minutes)
                    int buffer = 600;

                    // Renewal is moved 600 seconds early: expires_in 3599 gives 2999 seconds,
                    // about 50 minutes, while a lifetime of 600 or less is used in full.
                    int safeExpiry = expiresIn > buffer ? expiresIn - buffer : expiresIn;

                    TokenRenewalDateTime = DateTime.Now.AddSeconds(safeExpiry);
                }
                else
                {
                    // Prefers RestSharp's transport message and falls back to the response body.
                    if (objResponse.ErrorMessage != null) Error = objResponse.ErrorMessage;
                    else Error = objResponse.Content;
                }


            }
            catch (Exception Excelp)
            {
                Error = Excelp.Message;
            }
            return m_Token;
        }

        /// <summary>
        /// Checks whether the cached token is present and not expired.
        /// </summary>
        private bool ValidateToken()
        {
            bool blSucess = true;
            try
            {
                // Token missing?
                if (string.IsNullOrEmpty(m_Token))
                    return false;

                // A renewal time in the past forces a fresh request, even though the token may
                // still be accepted for up to ten more minutes.
                if (TokenRenewalDateTime < DateTime.Now)
                    return false;
            }
            catch (Exception Excelp)
            {
            }

            return blSucess;
        }


    }
}
