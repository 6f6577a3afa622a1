/*
 * Gets app-only access tokens with the ADAL client-credential flow, using the login URI,
 * application id and secret carried by a SyncRequest. Tokens are requested for either the Windows
 * Graph or the Microsoft Graph resource URI. The directory client asks for a Windows Graph token
 * through its callback, while raw REST queries get a Microsoft Graph bearer token added as a
 * header before download.
 */
using Zenlatro.PeopleSync.Core.Entities;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Core
{
    public class AuthenticationHelper
    {
        public static async Task<string> GetTokenForWindowsGraphResource(SyncRequest syncRequest)
        {
            return await AuthenticationHelper.GetTokenFoApplication(syncRequest, syncRequest.WindowsGraphResourceUri);
        }

        public static async Task<string> GetTokenForMicrosoftGraphResource(SyncRequest syncRequest)
        {
            return await AuthenticationHelper.GetTokenFoApplication(syncRequest, syncRequest.MicrosoftGraphResourceUri);
        }

        private static async Task<string> GetTokenFoApplication(SyncRequest syncRequest, string resourceUri)
        {
            // Passing false turns off ADAL's authority validation for the login URI.
            AuthenticationContext authenticationContext = new AuthenticationContext(syncRequest.LoginUri, false);
            ClientCredential credential = new ClientCredential(syncRequest.ApplicationId, syncRequest.ApplicationSecret);
            return (await authenticationContext.AcquireTokenAsync(resourceUri, credential)).AccessToken;
        }

        public static ActiveDirectoryClient GetActiveDirectoryClientAsApplication(SyncRequest syncRequest)
        {
            return new ActiveDirectoryClient(new Uri(new Uri(syncRequest.WindowsGraphResourceUri), syncRequest.TenantId), async () =>
            {
                return await AuthenticationHelper.GetTokenForWindowsGraphResource(syncRequest);
            });
        }

        public static async Task<byte[]> ExecGraphRestQuery(SyncRequest syncRequest, String url)
        {
            WebClient webClient = new WebClient();
            await AuthenticationHelper.AddHeadersAsync(syncRequest, webClient);

            // Returns the raw response bytes, and the caller has to decode the JSON itself.
            return webClient.DownloadData(url);

        }

        private static async Task AddHeadersAsync(SyncRequest syncRequest, WebClient webClient)
        {
            string token = await AuthenticationHelper.GetTokenForMicrosoftGraphResource(syncRequest);
            webClient.Headers.Add("Authorization", "Bearer " + token);
            // Each request gets a new GUID as its correlation id.
            webClient.Headers.Add("client-request-id", Guid.NewGuid().ToString());
            webClient.Headers.Add(HttpRequestHeader.Accept, "application/json");
        }
    }
}
