/*
 * Creates, lists and looks up directory users through Microsoft Graph v1.0 REST calls. Each call
 * goes through RetryHelper.ExecuteWithRetry without an execution controller, so no pause or stop
 * applies. Callers pass a bearer token on every call. GetUsers follows @odata.nextLink pages until
 * none remains and builds GraphUserModel objects field by field, while CreateUser serializes a
 * GraphUserModel to camel-case JSON. Failures reach the caller through the ref error string,
 * except in CreateUser, which throws.
 */
using ApplicationConfig;
using CommonApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RestSharp;
using System;
using System.Collections.Generic;

namespace AldeNor
{
    /// <summary>
    /// CreateUser serializes this with camel-case names and drops nulls, so only the properties
    /// that are set reach Graph; for example, DisplayName becomes displayName.
    /// </summary>
    public class GraphUserModel
    {
        public string Id { get; set; }                // graph user id
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string MailNickname { get; set; }
        public string UserPrincipalName { get; set; }
        public string Mail { get; set; }
        public string MobilePhone { get; set; }
        public string JobTitle { get; set; }
        public string Department { get; set; }
        public string OfficeLocation { get; set; }
        /// <summary>
        /// Because it is nullable, an unset value is left out of the create body instead of being
        /// sent as false.
        /// </summary>
        public bool? AccountEnabled { get; set; }
        public PasswordProfileModel PasswordProfile { get; set; }
    }

    public class PasswordProfileModel
    {
        public bool ForceChangePasswordNextSignIn { get; set; }
        public string Password { get; set; }
    }


    public class UserOperations
    {
        LogGenerator m_objLogger;

        public UserOperations(LogGenerator logger)
        {
            m_objLogger = logger;
        }
        /// <summary>
        /// The field initializer runs before the constructor body, so every method sees the base
        /// URL.
        /// </summary>
        private readonly string _baseUrl = ServiceEndpoints.GraphV1;

        public string CreateUser(GraphUserModel model, string accessToken, ref string error)
        {
            try
            {
                using var client = new RestClient(_baseUrl);
                var request = new RestRequest("/users", Method.Post);

                request.AddHeader("Authorization", "Bearer " + accessToken);
                request.AddHeader("Content-Type", "application/json");

                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                };

                string json = JsonConvert.SerializeObject(model, settings);
                request.AddStringBody(json, DataFormat.Json);

                // The lambda re-executes the same request object on each retry attempt, and error
                // receives the text of the last failure.
                RestResponse response = RetryHelper.ExecuteWithRetry(() =>
                {
                    return client.Execute(request);

                }, ref error, m_objLogger);

                // Any non-success, including a 409 or 403 that ExecuteWithRetry returns without
                // retrying, is thrown with the response body and rewrapped below with the "User
                // creation failed: " prefix.
                if (!response.IsSuccessful)
                    throw new Exception(response.Content);

                var resultJson = JObject.Parse(response.Content);

                // Returns the new user's id from the response, or null when the body has no id.
                return resultJson["id"]?.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("User creation failed: " + ex.Message);
            }
        }

        public List<GraphUserModel> GetUsers(string accessToken, ref string error)
        {
            var users = new List<GraphUserModel>();

            try
            {
                using var client = new RestClient(ServiceEndpoints.GraphV1);

                // Starts relative to GraphV1; later pages reuse the same client once their
                // absolute link has been made relative.
                string nextLink = "/users";

                while (!string.IsNullOrEmpty(nextLink))
                {
                    var request = new RestRequest(nextLink, Method.Get);
                    request.AddHeader("Authorization", "Bearer " + accessToken);

                    RestResponse response = RetryHelper.ExecuteWithRetry(() =>
                    { 
                        return client.Execute(request);

                    }, ref error, m_objLogger);
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        // A failed page ends paging but keeps the users already collected, so a
                        // partial list can come back together with error.
                        return users;
                    }

                    var json = JObject.Parse(response.Content);

                    var valueArray = json["value"] as JArray;

                    if (valueArray != null)
                    {
                        foreach (var item in valueArray)
                        {
                            try
                            {
                                // MailNickname and PasswordProfile are not filled from the
                                // listing.
                                var user = new GraphUserModel
                                {
                                    Id = item["id"]?.ToString(),
                                    DisplayName = item["displayName"]?.ToString(),
                                    GivenName = item["givenName"]?.ToString(),
                                    Surname = item["surname"]?.ToString(),
                                    UserPrincipalName = item["userPrincipalName"]?.ToString(),
                                    Mail = item["mail"]?.ToString(),
                                    MobilePhone = item["mobilePhone"]?.ToString(),
                                    JobTitle = item["jobTitle"]?.ToString(),
                                    Department = item["department"]?.ToString(),
                                    OfficeLocation = item["officeLocation"]?.ToString(),
                                    AccountEnabled = item["accountEnabled"]?.ToObject<bool?>()
                                };

                                users.Add(user);
                            }
                            catch(Exception Excelp)
                            {
                                // A user whose fields fail to convert, for example a non-boolean
                                // accountEnabled, is logged and skipped instead of aborting the
                                // page.
                                m_objLogger.WriteLog($"Error parsing user data: {Excelp.Message}");
                            }
                        }
                        
                    }

                    // Handle pagination (@odata.nextLink)
                    string odataNextLink = json["@odata.nextLink"]?.ToString();

                    if (!string.IsNullOrEmpty(odataNextLink))
                    {
                        // Strips the base so the link resolves against the client:
                        // "{GraphV1}/users?$skiptoken=x" becomes "/users?$skiptoken=x".
                        nextLink = odataNextLink.Replace(ServiceEndpoints.GraphV1, "");
                    }
                    else
                    {
                        nextLink = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception such as unparsable JSON also returns whatever users were gathered
                // so far.
                error = ex.Message;
            }

            return users;
        }

        public bool UserExists(string email, string accessToken, ref string error)
        {
            try
            {
                using var client = new RestClient(_baseUrl);
                // The match is on userPrincipalName; single quotes are doubled for the OData
                // literal, so a value a'b is sent as 'a''b'.
                var request = new RestRequest(
           $"/users?$filter=userPrincipalName eq '{email?.Replace("'", "''")}'",
           Method.Get);

                request.AddHeader("Authorization", "Bearer " + accessToken);

                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    return client.Execute(request);

                }, ref error, m_objLogger);

                if (!response.IsSuccessful)
                {
                    error = response.Content;
                    return false;
                }

                var json = JObject.Parse(response.Content);
                var value = json["value"] as JArray;

                // Any matching entry means the user exists; a failed call or an exception also
                // returns false, with error set, so false alone does not prove absence.
                return value != null && value.Count > 0;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
