using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Interfaces;
using Microsoft.Identity.Client;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
namespace Zenlatro.Portal.Common.Utilities
{
    /// <summary>
    /// A manager class to manage Microsoft AAD related operations 
    /// </summary>
    public class MicrosoftManager : IMicrosoftManager
    {
        /// <summary>
        /// Azure management end point (app setting AzureManagementUri)
        /// </summary>
        public static readonly string AZURE_MANAGEMENT_RESOURCE_URI = Environment.GetEnvironmentVariable("AzureManagementUri") ?? "https://management.azure.com/";
        /// <summary>
        /// Microsoft graph end point (app setting MicrosoftGraphUri)
        /// </summary>
        public static readonly string MICROSOFT_GRAPH_RESOURCE_URI = Environment.GetEnvironmentVariable("MicrosoftGraphUri") ?? "https://graph.microsoft.com";
        /// <summary>
        /// Authority end to fetch the auth token (app setting MicrosoftLoginUri, "{0}" is the tenant)
        /// </summary>
        public static readonly string AUTHORITY_URI = Environment.GetEnvironmentVariable("MicrosoftLoginUri") ?? "https://login.microsoftonline.com/{0}";
        /// <summary>
        /// Api version for Graph API
        /// </summary>
        private const string ApiVersion = "v1.0";
        /// <summary>
        /// API retry delay in ms
        /// </summary>
        private const int RetryDelayMilliseconds = 1000;
        /// <summary>
        /// Max number of retries to execute
        /// </summary>
        private const int MaxRetries = 5;
        /// <summary>
        /// OAuth authority
        /// </summary>
        private readonly string _authorityUri;
        /// <summary>
        /// BaseUri for Graph api 
        /// </summary>
        private readonly string _baseUri;
        /// <summary>
        /// Client Id of the AAD App
        /// </summary>
        private readonly string _clientId;
        /// <summary>
        /// Client Secret of AAD app
        /// </summary>
        private readonly string _clientSecret;
        /// <summary>
        /// memory cached token of the current instance
        /// </summary>
        private string _accesstoken;
        /// <summary>
        /// Shared handler so that connections are pooled across requests
        /// </summary>
        private static readonly HttpClientHandler SharedHandler = new HttpClientHandler();

        /// <summary>
        /// Manager class constructor
        /// </summary>
        /// <param name="TenantId">AAD tenant id</param>
        /// <param name="ClientId">AAD application client id</param>
        /// <param name="ClientSecret">AAD application client secret</param>
        /// <param name="Type">Type of the token</param>
        public MicrosoftManager(string TenantId, string ClientId, string ClientSecret, TokenType Type)
        {
            if (string.IsNullOrEmpty(TenantId))
            {
                throw new ArgumentNullException(nameof(TenantId), "TenantId can't be empty");
            }

            if (string.IsNullOrEmpty(ClientId))
            {
                throw new ArgumentNullException(nameof(ClientId), "ClientId Name can't be empty");
            }

            if (string.IsNullOrEmpty(ClientSecret))
            {
                throw new ArgumentNullException(nameof(ClientSecret), "ClientId Name can't be empty");
            }

            _authorityUri = string.Format(AUTHORITY_URI, TenantId);
            _clientId = ClientId;
            _clientSecret = ClientSecret;
            // One instance targets one resource: Azure management or Graph. The token scope and
            // the client base address both follow from this choice.
            _baseUri = Type == TokenType.Azure ? AZURE_MANAGEMENT_RESOURCE_URI : MICROSOFT_GRAPH_RESOURCE_URI;
        }

        /// <summary>
        /// Api to get the auth token for the current session
        /// </summary>
        /// <returns></returns>
        public async Task InitializeAccessToken()
        {
            // Must be awaited before the HTTP wrappers are used; until then requests carry an
            // empty bearer token. Only ExecGraphQuery refreshes the token, and the other wrappers
            // never do.
            _accesstoken = await GetTokenForApplicationAsync();
        }

        /// <summary>
        /// API wrapper around httpclient's GetAsync
        /// </summary>
        /// <param name="Uri">URI for the API</param>
        /// <returns>Http response</returns>
        public async Task<HttpResponseMessage> GetAsync(string Uri)
        {
            HttpClient Client = await GetHttpClientAsync();
            return await Client.GetAsync(Uri);
        }

        /// <summary>
        /// API wrapper around httpclient's PutAsync
        /// </summary>
        /// <param name="Uri">URI for the API</param>
        /// <param name="Content">Content to be Uploaded</param>
        /// <returns>Http response</returns>
        public async Task<HttpResponseMessage> PutAsync(string Uri, string Content)
        {
            HttpClient Client = await GetHttpClientAsync();
            return await Client.PutAsync(Uri, new StringContent(Content, Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// API wrapper around httpclient's PostAsync
        /// </summary>
        /// <param name="Uri">URI for the API</param>
        /// <param name="Content">Content to be Uploaded</param>
        /// <returns>Http response</returns>
        public async Task<HttpResponseMessage> PostAync(string Uri, string Content)
        {
            HttpClient Client = await GetHttpClientAsync();
            return await Client.PostAsync(Uri, new StringContent(Content, Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// API wrapper around httpclient's PatchAsync
        /// </summary>
        /// <param name="Uri">URI for the API</param>
        /// <param name="Content">Content to be Uploaded</param>
        /// <returns>Http response</returns>
        public async Task<HttpResponseMessage> PatchAsync(string Uri, string Content)
        {
            HttpClient Client = await GetHttpClientAsync();
            return await Client.PatchAsync(Uri, new StringContent(Content, Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// API wrapper around httpclient's DeleteAsync
        /// </summary>
        /// <param name="Uri">URI for the API</param>
        /// <returns>Http response</returns>
        public async Task<HttpResponseMessage> DeleteAsync(string Uri)
        {
            HttpClient Client = await GetHttpClientAsync();
            return await Client.DeleteAsync(Uri);
        }

        /// <summary>
        /// Api to get a formatted API URI
        /// </summary>
        /// <param name="suffix">Suffix for the API</param>
        /// <param name="apiVersion">Version of the Graph API for the URI</param>
        /// <returns>Formatted URI</returns>
        public string GetGraphUri(string suffix, string apiVersion = null)
        {
            return $"{MICROSOFT_GRAPH_RESOURCE_URI}/{apiVersion ?? ApiVersion}/{suffix}";
        }

        /// <summary>
        /// Api to initiate http client with suitable auth token
        /// </summary>
        /// <param name="objectId">Id for the object to be fetched</param>
        /// <returns>Initialized http client</returns>
        private async Task<HttpClient> GetHttpClientAsync(string objectId = null)
        {
            // A new HttpClient is created for every request over a shared handler, so connections are pooled.
            var httpClient = new HttpClient(SharedHandler, false)
            {
                BaseAddress = new Uri(_baseUri)
            };

            // Clear out any existing HTTP authorization headers
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accesstoken);
            // client-request-id is the object id when one is given, otherwise a new GUID, so each
            // call can be traced.
            httpClient.DefaultRequestHeaders.Add("client-request-id", string.IsNullOrEmpty(objectId) ? Guid.NewGuid().ToString() : objectId);
            return httpClient;
        }

        /// <summary>
        /// Api to fetch graph API with httpcient instance
        /// </summary>
        /// <param name="url">API url</param>
        /// <param name="objectId">Graph object Id</param>
        /// <returns>Byte array of the content</returns>
        public async Task<byte[]> ExecGraphQuery(string url, string objectId)
        {
            // At most MaxRetries attempts, each waiting one second first. After the last failure
            // the method returns null, just as it does for 404.
            int retries = 0;
            byte[] result = null;
            while (retries < MaxRetries)
            {
                try // Always new Http Client
                {
                    // "https://graph.microsoft.com/v1.0/users/{id | userPrincipalName}/photo/$value"
                    HttpClient Client = await GetHttpClientAsync(objectId);
                    result = await Client.GetByteArrayAsync(url);
                    break;
                }
                catch (HttpRequestException ex) when (ex.Message.Contains("401"))
                {
                    await Task.Delay(RetryDelayMilliseconds);
                    // A 401 is taken to mean the cached token has expired, so a fresh token is
                    // fetched before the next attempt.
                    _accesstoken = await GetTokenForApplicationAsync();
                    retries++;
                    continue;
                }
                catch (HttpRequestException ex) when (ex.Message.Contains("429"))
                {
                    await Task.Delay(RetryDelayMilliseconds);
                    retries++;
                    continue;
                }
                catch (HttpRequestException ex) when (ex.Message.Contains("404"))
                {
                    result = null;
                    break;
                }
                catch (HttpRequestException ex) when (ex.Message.Contains("500") && url.Contains("/photo/", StringComparison.CurrentCultureIgnoreCase))
                {
                    await Task.Delay(RetryDelayMilliseconds);
                    retries++;
                    continue;
                }
                catch (HttpRequestException ex) when (ex.Message.Contains("A connection attempt failed"))
                {
                    await Task.Delay(RetryDelayMilliseconds);
                    retries++;
                    continue;
                }
            }
            return result;
        }

        /// <summary>
        /// Api to get Auth token
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetTokenForApplicationAsync()
        {
            // Create confidential client to get AccessToken for Microsoft Graph
            var confidentialClient = ConfidentialClientApplicationBuilder
                .Create(_clientId)
                .WithClientSecret(_clientSecret)
                .WithAuthority(_authorityUri, false)
                .Build();
            // Client-credentials flow requires the "/.default" scope. With the Azure base address
            // this gives ".com//.default", because that URI already ends with a slash.
            string[] scopes = new[] { $"{_baseUri}/.default" };
            var result = await confidentialClient
                .AcquireTokenForClient(scopes)
                .ExecuteAsync()
                .ConfigureAwait(false);

            return result.AccessToken;
        }
    }
}
