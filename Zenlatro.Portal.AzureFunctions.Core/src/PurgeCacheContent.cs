/*
 * Handles an HTTP request to purge cached content for an external site. The JSON body gives the
 * domain and paths, and the domain is looked up among external subscriptions in the Subscriptions
 * table; an unknown domain is rejected. Each DNS configuration matching the site's DNS name and
 * environment then gets its own purge POST, built from that configuration's subscription, resource
 * group, profile and endpoint.
 */
using Zenlatro.Portal.Common;
using Zenlatro.Portal.Common.Entities.AzureFunctionEntities;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Zenlatro.Portal.Common.Interfaces;

namespace Zenlatro.Portal.AzureFunctions.Core
{
    public static class PurgeCacheContent
    {
        #region Variables

        /// <summary>
        /// Read once when the class is first used; an unset variable falls back to an empty string.
        /// </summary>
        private static readonly string AzureConnectionString = Environment.GetEnvironmentVariable(nameof(AzureConnectionString)) ?? string.Empty;

        #endregion

        public static async Task<IActionResult> Run(
            HttpRequest req,
            ILogger log,
            IMicrosoftManager manager = null)
        {
            var responseMessage = string.Empty;
            var requestBody = await new StreamReader(req.Body).ReadToEndAsync();

            PurgeContent data = JsonConvert.DeserializeObject<PurgeContent>(requestBody);

            var table = new TableManager(AzureConnectionString, "Subscriptions");
            // Single quotes are doubled so the domain stays inside the quoted filter literal.
            var submittedSite = table.RetrieveEntity<SubscriptionRequest>($"Type eq '{ProvisionRequestType.external}' " +
                $"and SiteName eq '{data.RequestedDomain?.Replace("'", "''")}'");

            if (submittedSite == null)
            {
                return new BadRequestObjectResult("Invalid Requestor.");
            }

            var dnsConfigs = table.RetrieveEntities<DnsConfig>("Type eq 'DC' " +
                    $"and PartitionKey eq '{submittedSite.DnsName}' " +
                    $"and Environment eq '{submittedSite.Environment}'");

            foreach (var dnsConfig in dnsConfigs)
            {
                // A supplied manager is reused for every configuration; otherwise one is built
                // from each configuration's own tenant and client credentials.
                var configManager = manager;
                if (configManager == null)
                {
                    configManager = new MicrosoftManager(dnsConfig.TenantId, dnsConfig.ClientId, dnsConfig.ClientSecret, TokenType.Client);
                }
                await configManager.InitializeAccessToken();

                // Each placeholder is replaced with the matching configuration value, while the
                // API version stays fixed.
                var purgeUrl = "subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Cdn/profiles/{{ProfileName}}/afdEndpoints/{{EndpointName}}/purge?api-version=2021-06-01"
                    .Replace("{{SubscriptionId}}", dnsConfig.SubscriptionId)
                    .Replace("{{ResourceGroup}}", dnsConfig.FrontDoorResourceGroup)
                    .Replace("{{ProfileName}}", dnsConfig.FrontDoorName)
                    .Replace("{{EndpointName}}", dnsConfig.AppManagerFrontDoorEndpoint);

                // Split() with no arguments splits on whitespace, so a single domain becomes a
                // one-element array.
                var bodyContent = new Dictionary<string, string[]>
                {
                    { "contentPaths", data.PathsToPurge },
                    { "domains", data.RequestedDomain.Split() }
                };

                var response = await configManager.PostAync(purgeUrl, JsonConvert.SerializeObject(bodyContent));
                if (!response.IsSuccessStatusCode)
                {
                    // Keeps the error body; a later failing configuration replaces an earlier
                    // one's text.
                    responseMessage = await response.Content.ReadAsStringAsync();
                }
            }

            // Success when no request failed, including when no configuration matched.
            return string.IsNullOrEmpty(responseMessage) ?
                new OkObjectResult("Purge Request Initiated Successfully.") :
                new BadRequestObjectResult(responseMessage);
        }
    }
}
