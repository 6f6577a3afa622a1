/*
 * Gets app-only access tokens for Microsoft Graph and SharePoint for a given tenant, using
 * per-tenant credentials stored as JSON blobs in one Azure blob container. The static constructor
 * opens the container and reads the tenant-to-file map from connections.json once. GetTenantConfig
 * turns a tenant id into a file name, loads that blob, and keeps the result in a dictionary
 * guarded by a lock. Graph tokens use a client id and secret. SharePoint tokens use a certificate
 * decoded from the config. ExecGraphQuery gets a Graph token, adds it as headers, then downloads
 * the URL.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Utilities;
using Zenlatro.Logging;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Zenlatro.Interchange.Services.Core
{
    public static class Authentication
    {
        /// <summary>
        /// Tenant configs that have already been loaded, keyed by tenant id. It is only read or
        /// written while holding Lock, and it never stores a null.
        /// </summary>
        static readonly Dictionary<string, TenantAuthConfig> TenantConfig = new Dictionary<string, TenantAuthConfig>();

        /// <summary>
        /// Assigned once in the static constructor. Both connections.json and every tenant file are
        /// read from this container.
        /// </summary>
        static readonly CloudBlobContainer BlobContainer;

        /// <summary>
        /// Maps each tenant id to its tenant file name. An empty list makes GetTenantConfig use the
        /// tenant id itself as the file name.
        /// </summary>
        static readonly List<ConnectionProps> Subscriptions;

        private static readonly object Lock = new object();

        /// <summary>
        /// Runs once, before the first member is used. If parsing or the blob read throws, every
        /// later use of the class fails with a TypeInitializationException.
        /// </summary>
        static Authentication()
        {
            var client = CloudStorageAccount.Parse(AppSettings.ActivityStream.HostedAzureStorageConnectionString).CreateCloudBlobClient();
            BlobContainer = client.GetContainerReference(AppSettings.ActivityStream.HostedBlobContainer);
            Subscriptions = GetContent<List<ConnectionProps>>("connections.json");
            // GetContent returns null when connections.json does not exist, so the list falls back
            // to an empty one.
            Subscriptions = Subscriptions ?? new List<ConnectionProps>();
        }

        public static async Task<string> GetGraphAccessToken(string tenantId)
        {
            var tenantConfig = GetTenantConfig(tenantId);
            var authenticationContext = new Microsoft.IdentityModel.Clients.ActiveDirectory.AuthenticationContext($"https://login.microsoftonline.com/{tenantId}", false);
            var cred = new ClientCredential(tenantConfig.ClientId, tenantConfig.ClientSecret);
            // Client-credential flow, with the Graph root as the resource.
            var authResult = await authenticationContext.AcquireTokenAsync("https://graph.microsoft.com", cred);

            return authResult.AccessToken;
        }

        public static async Task<string> GetSharePointAccessToken(string tenantId, string siteUrl)
        {
            TraceEvents.Log.Debug($"Authentication.GetSharePointAccessToken(1)");
            var tenantConfig = GetTenantConfig(tenantId);
            TraceEvents.Log.Debug($"Authentication.GetSharePointAccessToken(2)");
            // The token is requested for the value CommonUtility.GetSafeHostUri derives from
            // siteUrl, not for the full site URL.
            var resourceUri = CommonUtility.GetSafeHostUri(new Uri(siteUrl));
            Microsoft.IdentityModel.Clients.ActiveDirectory.AuthenticationContext authenticationContext = new Microsoft.IdentityModel.Clients.ActiveDirectory.AuthenticationContext($"https://login.microsoftonline.com/{tenantId}", false);
            // The certificate and its password come from the tenant config as base64 text. The
            // using block keeps the certificate alive until the awaited token call has finished.
            using (X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(tenantConfig.ClientAssertionCertificate), tenantConfig.ClientAssertionCertificatePassword,
                X509KeyStorageFlags.MachineKeySet))
            {
                ClientAssertionCertificate cred = new ClientAssertionCertificate(tenantConfig.ClientId, cert);
                TraceEvents.Log.Debug($"Authentication.GetSharePointAccessToken(3)");
                var authResult = await authenticationContext.AcquireTokenAsync(resourceUri, cred);
                TraceEvents.Log.Debug($"Authentication.GetSharePointAccessToken(4)");
                return authResult.AccessToken;
            }


        }

        /// <summary>
        /// Each call creates a new WebClient and requests a token before the synchronous download.
        /// </summary>
        public static async Task<byte[]> ExecGraphQuery(string url, string tenantId)
        {
            var webClient = new WebClient();
            await AddHeadersAsync(webClient, tenantId);
            return webClient.DownloadData(url);
        }

        public static TenantAuthConfig GetTenantConfig(string tenantId)
        {
            TraceEvents.Log.Debug("Authentication.GetTenantConfig(1)");
            TenantAuthConfig tenantConfig;
            lock (Lock)
            {
                TraceEvents.Log.Debug("Authentication.GetTenantConfig(2)");
                // Read and written inside the lock, so a tenant another thread added while this
                // one waited is read back. Dictionary.Add throws on a duplicate key.
                if (TenantConfig.ContainsKey(tenantId))
                {
                    return TenantConfig[tenantId];
                }

                // File name example: with Subscriptions empty, tenant "abc" gives "abc.json". With
                // Subscriptions present but no entry matching "abc", the null name concatenates to
                // just ".json".
                string tenantFileName = (Subscriptions.Count > 0
                            ? Subscriptions
                                .FirstOrDefault(p => p.TenantId == tenantId)?.TenantFileName
                            : tenantId) + ".json";

                TraceEvents.Log.Debug($"Zenlatro.Interchange.Services.Core.Authentication.GetTenantConfig:tenantId:{tenantId}, tenantFileName:{tenantFileName}");
                TenantAuthConfig config = GetContent<TenantAuthConfig>(tenantFileName);
                TraceEvents.Log.Debug($"Zenlatro.Interchange.Services.Core.Authentication.GetTenantConfig:tenantId:{tenantId}, tenantFileName:{tenantFileName}, config:{config}");

                TraceEvents.Log.Debug($"{nameof(Authentication)}.{nameof(GetTenantConfig)}(3)");
                // A null config is not cached, so a tenant whose file is added later is read then.
                if (config != null)
                {
                    TenantConfig.Add(tenantId, config);
                }
                TraceEvents.Log.Debug($"{nameof(Authentication)}.{nameof(GetTenantConfig)}(4)");

                tenantConfig = config;
            }

            return tenantConfig;
        }

        /// <summary>
        /// Blocks on the async existence check. It returns default(T) for a missing blob; otherwise
        /// it downloads the text and deserializes it as JSON into T.
        /// </summary>
        static T GetContent<T>(string path)
        {
            TraceEvents.Log.Debug($"Zenlatro.Interchange.Services.Core.Authentication.GetContent('{path}')");
            T tenant = default(T);

            var blockBlob = BlobContainer.GetBlockBlobReference(path);
            if (!blockBlob.ExistsAsync().Result)
            {
                TraceEvents.Log.Debug($"Zenlatro.Interchange.Services.Core.Authentication.GetContent('{path}')-does not exists");
                return tenant;
            }

            var content = blockBlob.DownloadText();
            TraceEvents.Log.Debug($"Zenlatro.Interchange.Services.Core.Authentication.GetContent('{path}')-content loaded");
            tenant = JsonConvert.DeserializeObject<T>(content);
            return tenant;
        }

        /// <summary>
        /// Sets a bearer token, a new GUID as client-request-id on every call, and a JSON Accept
        /// header.
        /// </summary>
        private static async Task AddHeadersAsync(WebClient webClient, string tenantId)
        {
            var authHeader = await GetGraphAccessToken(tenantId);
            webClient.Headers.Add("Authorization", "Bearer " + authHeader);
            webClient.Headers.Add("client-request-id", Guid.NewGuid().ToString());
            webClient.Headers.Add(HttpRequestHeader.Accept, "application/json");
        }
    }
}
