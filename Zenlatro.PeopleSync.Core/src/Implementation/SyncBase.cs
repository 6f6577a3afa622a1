/*
 * Builds Microsoft Graph request URLs and downloads response bodies as bytes through one cached
 * HttpClient. That client carries an app-only bearer token obtained with the MSAL
 * client-credentials flow. A derived class must assign Configuration before any member runs,
 * because URL building, token retrieval and logging all read it. A 401 failure rebuilds the client
 * with a fresh token and retries, for at most three attempts.
 */
using Zenlatro.PeopleSync.Core.Entities;
using Microsoft.Identity.Client;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Core.Implementation;

public class SyncBase
{

    protected SyncRequest Configuration;
    private HttpClient _httpClient;

    /// <summary>
    /// An explicit apiVersion overrides the configured one; with resource R, configured version V
    /// and suffix "users", the result is R/V/users.
    /// </summary>
    protected string GetGraphUri(string suffix, string apiVersion = null)
    {
        return $"{Configuration.SyncSourceConfiguration.MicrosoftGraphResourceUri}/{apiVersion?? Configuration.SyncSourceConfiguration.ApiVersion}/{suffix}";
    }

    public async Task<byte[]> ExecGraphQuery(string url)
    {
        return await ExecGraphQueryAsync(url);
    }

    private async Task<HttpClient> GetHttpClientAsync(bool newClient = false)
    {
        // One client is reused across calls; newClient replaces it and fetches a new token, and
        // the client-request-id header stays fixed for that client's lifetime.
        if (_httpClient == null | newClient)
        {
            Console.WriteLine("New Http Client and Token retrieving for - " + Configuration.TenantConfiguration.TenantId);
            var token = await GetTokenForApplication(Configuration);
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
            _httpClient.DefaultRequestHeaders.Add("client-request-id", Guid.NewGuid().ToString());
            _httpClient.DefaultRequestHeaders.Add(HttpRequestHeader.Accept.ToString(), "application/json");
        }

        return _httpClient;
    }


    private async Task<byte[]> ExecGraphQueryAsync(string url)
    {
        var retries = 0;
        byte[] result = null;
        // Each 401 refreshes the client before the next attempt; three 401s in a row leave result
        // null, and any other exception goes to the caller.
        while (retries < 3)
        {
            try
            {
                var searchResult = await (await GetHttpClientAsync()).GetByteArrayAsync(url);
                result = searchResult;
                break;
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("401"))
            {
                await GetHttpClientAsync(true);
                retries++;
            }
        }

        return result;
    }

    protected static async Task<string> GetTokenForApplication(SyncRequest syncRequest, bool forceNewToken = false)
    {
        // The scope is the resource URI plus /.default, which asks for the application permissions
        // already granted to the app.
        return (await ConfidentialClientApplicationBuilder.Create(syncRequest.TenantConfiguration.ApplicationId)
                    .WithClientSecret(syncRequest.TenantConfiguration.ApplicationSecret)
                    .WithAuthority(syncRequest.TenantConfiguration.LoginUri, true)
                    .Build()
                    .AcquireTokenForClient(new[] { syncRequest.SyncSourceConfiguration.MicrosoftGraphResourceUri + "/.default" })
                    .ExecuteAsync().ConfigureAwait(false)
            ).AccessToken;
    }
}
