/*
 * Stores one ServiceNow connector per tenant and site as a JSON preference, and uses it to call
 * the ServiceNow table API with Basic authentication. QueryAsync and DeleteTableItemAsync each
 * load the connector, decrypt its password with the site ID, build a request on the shared
 * HttpClient and pass the response to EnsureSuccess. EnsureSuccess turns any non-success status
 * into an ApiException. Query results are then converted recursively from JSON into plain
 * dictionaries and lists. Connector reads and writes all go through UserPreferencesServiceInstance
 * under the pseudo-user "all".
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.ServiceNow;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;

namespace Zenlatro.Interchange.Services
{
    public class ServiceNowService : BaseService, IServiceNowService
    {
        /// <summary>
        /// The connector is saved as a preference of this shared user ID rather than a real user,
        /// so each tenant and site pair holds exactly one connector.
        /// </summary>
        private const string UserIdAll = "all";
        private const string ConnectorPropertyName = "ServiceNowConnector";

        /// <summary>
        /// Shared by every tenant and site. It is created once from the first base URL seen, and
        /// credentials are set on each request message, not on the client.
        /// </summary>
        private static HttpClient SnHttpClient;

        /// <summary>
        /// The request URL is the connector's table API URL followed by the filter's relative URL.
        /// The page always carries paging metadata built from the filter. Contents stays an empty
        /// list when the response has no "result" or the array is empty.
        /// </summary>
        public async System.Threading.Tasks.Task<ApiResponse<Page<Dictionary<string, object>>>> QueryAsync(ServiceNowFilter filter)
        {
            var response = new ApiResponse<Page<Dictionary<string, object>>>();
            TraceEvents.Log.Debug($"ServiceNowService.QueryAsync: filter = {filter}");
            Validator.AssertNotNullAndValid(nameof(ServiceNowFilter), filter);
 
            // GetConnectorAsync throws a NotFound ApiException when nothing is stored, so snc is
            // set from here on.
            var snc = (await GetConnectorAsync(filter.TenantId, filter.SiteId)).Data;
            var password = GetConnectorPassword(snc);
            string url = snc.ServiceNowTableApiUrl + filter.BuildRelativeUrl();
            TraceEvents.Log.Info($"ServiceNowService.QueryAsync calling {snc.ServiceNowUserId}@{url}");
            // The full url is passed to SendAsync, so the client's BaseAddress only takes effect
            // when that url is relative.
            var client = GetAuthorizedHttpClient(snc.ServiceNowTableApiUrl);
            using (var requestMessage = CreateAuthorizedRequest(HttpMethod.Get, url, snc.ServiceNowUserId, password))
            using (var httpResponse = await client.SendAsync(requestMessage))
            {
                // Passing true makes EnsureSuccess return the body text instead of an empty
                // string.
                var responseBody = await EnsureSuccess(httpResponse, true);
                TraceEvents.Log.Debug("ServiceNowService.QueryAsync results: " + responseBody);
                var jsonContent = JsonConvert.DeserializeObject<JObject>(responseBody);
                var page = new Page<Dictionary<string, object>> {
                    Paging = new PageMetadata(filter),
                    Contents = new List<Dictionary<string, object>>()
                };
                if (jsonContent["result"] != null)
                {
                    // The cast throws InvalidCastException if "result" holds something other than
                    // a JSON array.
                    var items = (JArray) jsonContent["result"];
                    if (items.Count > 0)
                    {
                        page.Contents = BuildPageContents(items);
                    }
                }
                return response.SetReturn(page);
            }
        }

        public async System.Threading.Tasks.Task<ApiResponse<string>> DeleteTableItemAsync(string tenantId, string siteId, string tableName, string itemId)
        {
            var response = new ApiResponse<string>();
            TraceEvents.Log.Debug($"ServiceNowService.DeleteTableItemAsync: tenantId = {tenantId}, siteId = {siteId}, tableName = {tableName}, itemId = {itemId}");
            Validator.AssertNotEmpty(nameof(tenantId), tenantId);
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            Validator.AssertNotEmpty(nameof(tableName), tableName);
            Validator.AssertNotEmpty(nameof(itemId), itemId);
            var snc = (await GetConnectorAsync(tenantId, siteId)).Data;
            // AllowDelete is checked before the password is decrypted, so a connector that refuses
            // deletes never has its credentials used.
            if (!snc.AllowDelete)
            {
                throw new ApiException(ValidationResponse.InvalidState(nameof(snc.AllowDelete), "The connector is not configured to support Delete requests"));
            }
            var password = GetConnectorPassword(snc);

            // For example, a base B, table "t" and item "7" give "B/t/7".
            string url = $"{snc.ServiceNowTableApiUrl}/{tableName}/{itemId}";
            TraceEvents.Log.Info($"ServiceNowService.DeleteTableItemAsync calling {snc.ServiceNowUserId}@{url}");
            var client = GetAuthorizedHttpClient(snc.ServiceNowTableApiUrl);
            using (var requestMessage = CreateAuthorizedRequest(HttpMethod.Delete, url, snc.ServiceNowUserId, password))
            using (var httpResponse = await client.SendAsync(requestMessage))
            {
                var responseBody = await EnsureSuccess(httpResponse, true);
                TraceEvents.Log.Debug("ServiceNowService.DeleteTableItemAsync results: " + responseBody);
                return response.SetReturn(responseBody);
            }
        }

        public async System.Threading.Tasks.Task<ApiResponse<ServiceNowConnector>> GetConnectorAsync(string tenantId, string siteId, bool useCache = true)
        {
            var response = new ApiResponse<ServiceNowConnector>();
            TraceEvents.Log.Debug($"ServiceNowService.GetConnectorAsync: tenantId = {tenantId}, siteId = {siteId}, useCache = {useCache}");
            Validator.AssertNotEmpty(nameof(tenantId), tenantId);
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            // When useCache is true, this first read may come from the cache. If it yields
            // nothing, a second read bypasses the cache, so a stale cache entry does not cause a
            // NotFound while the store still holds the connector.
            var json = (await UserPreferencesServiceInstance.GetPreferenceAsync(tenantId, siteId, UserIdAll, ConnectorPropertyName, useCache)).Data;
            if (Validator.IsNullOrEmpty(json) && useCache)
            {
                json = (await UserPreferencesServiceInstance.GetPreferenceAsync(tenantId, siteId, UserIdAll, ConnectorPropertyName, false)).Data;
            }
            if (Validator.IsNullOrEmpty(json))
            {
                throw new ApiException(ValidationResponse.NotFound("ServiceNow Connector"));
            }
            // The connector is the stored JSON deserialized as-is; its password remains encrypted
            // until GetConnectorPassword is called.
            var snc = JsonConvert.DeserializeObject<ServiceNowConnector>(json);
            return response.SetReturn(snc);
        }

        public async System.Threading.Tasks.Task<ApiResponse<ServiceNowConnector>> UpsertConnectorAsync(ServiceNowConnector snc)
        {
            var response = new ApiResponse<ServiceNowConnector>();
            TraceEvents.Log.Debug($"ServiceNowService.UpsertConnectorAsync: tenantId = " + snc?.TenantId + ", siteId = " + snc?.SiteId + ", userId = " + snc?.ServiceNowUserId);
            Validator.AssertNotNull(ConnectorPropertyName, snc);
            // Only a null check guards this write. The whole connector, including
            // ServiceNowEncryptedPassword as given, is serialized and stored under the connector's
            // own TenantId and SiteId.
            await UserPreferencesServiceInstance.UpsertPreferenceAsync(snc.TenantId, snc.SiteId, UserIdAll, ConnectorPropertyName, JsonConvert.SerializeObject(snc));
            return response.SetReturn(snc);
        }

        public async System.Threading.Tasks.Task<ApiResponse<ServiceNowConnector>> SetConnectorPasswordAsync(string tenantId, string siteId, string openPassword, IdName updatedBy)
        {
            var response = new ApiResponse<ServiceNowConnector>();
            TraceEvents.Log.Debug($"ServiceNowService.SetConnectorPassword: tenantId = {tenantId}, siteId = {siteId}, updatedBy = {updatedBy}");
            // The cache is bypassed so that the password change applies to the latest stored
            // connector. A connector must already exist, or GetConnectorAsync throws NotFound.
            var snc = (await GetConnectorAsync(tenantId, siteId, false)).Data;
            Validator.AssertNotNull(nameof(openPassword), openPassword);
            // GetConnectorPassword passes the same snc.SiteId to Decrypt, so the encrypted
            // password and SiteId must stay paired.
            snc.ServiceNowEncryptedPassword = AppManager.CryptoService.Encrypt(openPassword, snc.SiteId);
            if (updatedBy != null)
            {
                snc.LastModified = new PunchClockEntry(updatedBy);
            }
            Validator.AssertValid(ConnectorPropertyName, snc);
            await UserPreferencesServiceInstance.UpsertPreferenceAsync(tenantId, siteId, UserIdAll, ConnectorPropertyName, JsonConvert.SerializeObject(snc));
            return response.SetReturn(snc);
        }

        public string GetConnectorPassword(ServiceNowConnector snc)
        {
            // This throws a validation error when the connector is null or when it lacks an
            // encrypted password or a SiteId.
            Validator.AssertIsFalse(snc == null || Validator.IsNullOrEmpty(snc.ServiceNowEncryptedPassword) || Validator.IsNullOrEmpty(snc.SiteId), "ServiceNowConnector.Password", "is missing");
            return AppManager.CryptoService.Decrypt(snc.ServiceNowEncryptedPassword, snc.SiteId);
        }

        private static HttpClient GetAuthorizedHttpClient(string baseUrl)
        {
            // The client is created lazily on the first call, and its BaseAddress comes from
            // whichever URL arrives first; later calls ignore their baseUrl.
            if (SnHttpClient == null)
            {
                SnHttpClient = new HttpClient
                {
                    BaseAddress = new Uri(baseUrl)
                };
            }
            // The check keeps the JSON Accept header from being added again on every call to the
            // shared client.
            if (!SnHttpClient.DefaultRequestHeaders.Accept.Any(h => h.MediaType == "application/json"))
            {
                SnHttpClient.DefaultRequestHeaders.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/json"));
            }
            return SnHttpClient;
        }

        private static HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string url, string userId, string openPassword)
        {
            var requestMessage = new HttpRequestMessage(method, url);
            // The header value is Base64 of ASCII "user:password". For example, user "u" and
            // password "p" give "u:p", which encodes to "dTpw".
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(userId + ":" + openPassword)));
            return requestMessage;
        }

        private static async System.Threading.Tasks.Task<string> EnsureSuccess(HttpResponseMessage response, bool returnContent = false)
        {
            if (response.IsSuccessStatusCode)
            {
                // A success status returns the body only when returnContent is set; otherwise it
                // returns "".
                return returnContent ? await GetContent(response) : "";
            }
            var content = await GetContent(response);
            // The error text joins the status and body, as in "NotFound. {body}".
            throw new ApiException(ValidationResponse.ProxyError($"{response.StatusCode}. {content}"));
        }

        private static async System.Threading.Tasks.Task<string> GetContent(HttpResponseMessage response)
        {
            var content = await response.Content.ReadAsStringAsync();
            // The content is disposed right after it is read, so it cannot be read a second time
            // from this response.
            response.Content?.Dispose();
            return content;
        }

        private static List<Dictionary<string, object>> BuildPageContents(JArray items)
        {
            // Each array item passes through ToObject. The cast below throws if an item is not a
            // JSON object, since only objects become dictionaries.
            var contents = items
              .Select(ToObject)
              .ToList();
            var c =  new List<Dictionary<string, object>>();
            foreach (var jObj in contents)
            {
                c.Add((Dictionary<string, object>)jObj);
            }
            return c;
        }

        private static object ToObject(JToken token)
        {
            // Objects become Dictionary<string, object> and arrays become List<object>, both
            // recursively. Any other token returns its raw JValue value, which is null for JSON
            // null. For example, {"a":[1,"x"]} becomes a dictionary whose "a" maps to a list of 1L
            // (Newtonsoft reads integers as long) and "x".
            switch (token.Type)
            {
                case JTokenType.Object:
                    return token.Children<JProperty>()
                        .ToDictionary(prop => prop.Name, prop => ToObject(prop.Value));
                case JTokenType.Array:
                    return token.Select(ToObject).ToList();
                default:
                    return ((JValue)token).Value;
            }
        }

    }
}
