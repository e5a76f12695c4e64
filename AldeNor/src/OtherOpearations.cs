using ApplicationConfig;
using CommonApi;
using LocalOprations;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace AldeNor
{
    public class OtherOpearations
    {
        /// <summary>
        /// Returns the id of the tenant's default domain, or null when none is flagged default; any
        /// failure, including a failed call, ends in the caught exception and returns an empty or
        /// null id with Error set.
        /// </summary>
        public string GetDomainName(string Token, ref string Error)
        {
            string DomainID = "";
            try
            {
                RestClient objClient = new RestClient(ServiceEndpoints.GraphRoot);
                RestRequest objRequest = new RestRequest("/v1.0/domains", Method.Get);

                objRequest.AddHeader("Authorization", "Bearer " + Token);

                RestResponse objResponse = objClient.ExecuteAsync(objRequest).Result;

                // A failed call still falls through to parsing, so Error can be set while the
                // error body is deserialized as a domain list.
                if (!objResponse.IsSuccessful)
                {
                    Error = objResponse.Content;
                }

                var objResult = JsonConvert.DeserializeObject<DomainResponse>(objResponse.Content);

                // Only the first domain with isDefault true is taken; an empty list yields null.
                DomainID = objResult.value.FirstOrDefault(d => d.isDefault)?.id;
            }
            catch (Exception Excelp)
            {
                if (string.IsNullOrEmpty(Error)) Error = Excelp.Message;
            }
            return DomainID;
        }
    }

    public class Domain
    {
        public string id { get; set; }
        public bool isDefault { get; set; }
        public bool isVerified { get; set; }
    }

    public class DomainResponse
    {
        public List<Domain> value { get; set; }
    }
}
