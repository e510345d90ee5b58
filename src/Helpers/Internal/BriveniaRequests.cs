/*
 * Registers this site as a webhook endpoint in the Brivenia integration service. SetupConnection
 * lists the existing endpoints and creates one named "Episerver-{Guid}" only when none has that
 * name, so repeated calls add no duplicate. Every call goes through GenericRequest, which shares
 * one static HttpClient, resets its headers under a lock for each request and blocks on the async
 * result. Failures are reported as null or false, and deserialization errors are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Brivenia.Optimizely.Models.Internal;
using Brivenia.Optimizely.Constants.Enums;
using EPiServer.ServiceLocation;
using EPiServer.Logging;


using BriveniaWebhook = Brivenia.Optimizely.Models.Internal.BriveniaWebhook;

namespace Brivenia.Optimizely.Helpers.Internal
{
    public static class BriveniaWebhookHelper
    {
        /// <summary>
        /// The client is created on the first request, and that request's base address stays fixed
        /// for every later call.
        /// </summary>
        private static HttpClient _httpClient = null;

        public static bool SetupConnection(IBriveniaClient client, string accessKey)
        {
            // Without a webhook Guid and a site URL, no request is made.
            if (string.IsNullOrEmpty(client.Configuration.BriveniaWebhook.Guid) || string.IsNullOrEmpty(client.Configuration.BriveniaWebhook.SiteUrl))
            {
                return false;
            }

            string webhookUniqueName = "Episerver-" + client.Configuration.BriveniaWebhook.Guid;

            var subscriptions = client.Configuration.BriveniaWebhook.Subscriptions;

            var allEndpoints = GetAllEndpoints(client, accessKey);
            if (allEndpoints == null)
            {
                return false;
            }

            // Names are compared ignoring case. An existing endpoint is left as it is, even if its
            // subscriptions differ.
            if (!allEndpoints.ListOfEndpoints.Any(x => x.Name.Equals(webhookUniqueName, StringComparison.InvariantCultureIgnoreCase)))
            {
                //We found no endpoint, we create one

                var result = CreateEndpoint(client, accessKey, webhookUniqueName, subscriptions);

                if (result == null)
                {
                    return false;
                }
            }
            return true;
        }



        public static BriveniaWebhook.Endpoint CreateEndpoint(IBriveniaClient client, string accessKey,string name, List<int> subscriptions)
        {
            var requestObject = new StringContent(JsonConvert.SerializeObject(new
            {
                Name = name,
                Url = client.Configuration.BriveniaWebhook.SiteUrl + (client.Configuration.BriveniaWebhook.SiteUrl.EndsWith(@"/") ? String.Empty : @"/") + "episerver/brivenia/BriveniaWebhook/Update",
                Subscriptions = subscriptions,
                HeaderOptions = new Dictionary<string, string>
                {
                    { "Authorization", client.Configuration.BriveniaWebhook.Guid }
                }
            }), Encoding.UTF8, "application/json");

            var result = GenericRequest(client.Configuration.Baseurl, accessKey, "/briveniacore/integrationservice/api/v1/IntegrationEndpoints", WebRequestMethod.Post, requestObject);
            // Only 201 Created counts as success. Any other status, or a null response, returns
            // null.
            if (result != null && result.StatusCode == HttpStatusCode.Created)
            {
                try
                {
                    // .Result blocks the calling thread until the body has been read.
                    return JsonConvert.DeserializeObject<BriveniaWebhook.Endpoint>(result.Content.ReadAsStringAsync().Result);
                }
                catch (Exception e)
                {
                    LogManager.GetLogger().Error("BriveniaIntegration::CreateEndpoint: Error creating new endpoint: " + e.Message);
                }
            }
            return null;
        }

        public static BriveniaWebhook.Endpoints GetAllEndpoints( IBriveniaClient client, string accessKey)
        {
            var result = GenericRequest(client.Configuration.Baseurl,accessKey, "/briveniacore/integrationservice/api/v1/IntegrationEndpoints", WebRequestMethod.Get);
            // Only 200 OK is read. A body that cannot be deserialized is logged and returns null,
            // which SetupConnection treats as failure.
            if (result != null && result.StatusCode == HttpStatusCode.OK)
            {
                try
                {   
                    return new BriveniaWebhook.Endpoints()
                    {
                        ListOfEndpoints = JsonConvert.DeserializeObject<List<BriveniaWebhook.Endpoint>>(result.Content.ReadAsStringAsync().Result)
                    };
                }
                catch (Exception e)
                {
                    LogManager.GetLogger().Error("BriveniaIntegration::GetAllEndpoints: Error fetching all endpoints: " + e.Message);
                }
            }
            return null;
        }



        private static HttpResponseMessage GenericRequest(Uri baseAddress, string accessKey, string method, WebRequestMethod webRequestMethod, HttpContent content = null)
        {
            // Without an access key or base address, no request is sent and null is returned.
            if (string.IsNullOrEmpty(accessKey) || baseAddress == null)
            {
                return null;
            }
            

            if (_httpClient == null)
            {
                _httpClient = new HttpClient()
                {
                    BaseAddress = baseAddress
                }; 
            }

            // The headers of the shared client are changed for every call, so the lock covers both
            // the header setup and the blocking request. This makes concurrent calls run one at a
            // time.
            lock (_httpClient)
            {
                _httpClient.DefaultRequestHeaders.Accept.Clear();
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // The access key is sent with the "AccessKey" scheme.
                _httpClient.DefaultRequestHeaders.Add("Authorization", "AccessKey " + accessKey);

                switch (webRequestMethod)
                {
                    case WebRequestMethod.Get:
                        return _httpClient.GetAsync(method).Result;
                    case WebRequestMethod.Post:
                        return _httpClient.PostAsync(method, content).Result;
                    case WebRequestMethod.Delete:
                        return _httpClient.DeleteAsync(method).Result;
                }
                // Enum values other than Get, Post and Delete send nothing.
                return null;
            }
        }

    }
}
