/*
 * Runs the portal's BYOC processor against Azurite and a Premium Front Door against the EntraGraph
 * server. App settings such as the connection string, region and DNS name come from environment
 * variables. The Front Door test reuses the profile "fd-" + SignInProcessorTests.Run and its "waf"
 * policy with empty associations, which that class's module initializer seeds before any test
 * runs.
 */
using Azure.Storage.Queues;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.Portal.AzureFunctions.Core;
using Zenlatro.Portal.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Utilities;
using Zenlatro.Tests;

namespace Zenlatro.Portal.Functions.Tests;

/// <summary>The portal's BYOC processor and Premium Front Door setup, against Azurite (.ci/servers start).</summary>
public class ByocAndFrontDoorTests
{
    private static string Setting(string name) => Environment.GetEnvironmentVariable(name);

    /// <summary>A deployment that reported failure reaches the provision queue once and is not put back on it.</summary>
    [Fact]
    public async Task Byoc_request_whose_deployment_failed_is_not_queued_again()
    {
        // Both keys are assigned before the insert; the status is Failed.
        var byoc = new ByocRequest { TenantId = "tenant-failed", SiteName = "byoc.failed.example", RequestType = ByocRequestType.Update, Status = ByocRequestStatus.Failed };
        byoc.AssignPartitionKey();
        byoc.AssignRowKey();
        new TableManager(Setting("AzureConnectionString"), "ByocRequests").InsertOrReplaceEntity(byoc);
        var queue = new QueueClient(Setting("AzureConnectionString"), "byocprovision" + Setting("Region"));
        queue.CreateIfNotExists();
        // This is an approximate count taken before the call, so equality afterwards means no
        // message was added.
        var queued = queue.GetProperties().Value.ApproximateMessagesCount;

        await ByocProcessor.Instance.Provision(JsonConvert.SerializeObject(byoc), new ConsoleLog("byocprovision"));

        Assert.Equal(queued, queue.GetProperties().Value.ApproximateMessagesCount);
    }

    [Fact]
    public async Task Site_domain_joins_a_security_policy_with_no_associations_yet()
    {
        // A custom domain name is the site name with its dots turned to dashes:
        // "intranet-frontdoor-example".
        var request = new SubscriptionRequest { SiteName = "intranet.frontdoor.example", Type = ProvisionRequestType.AppManager.ToString() };
        var primary = new DnsConfig { TenantId = EntraGraph.TenantId, ClientId = EntraGraph.ClientId, ClientSecret = EntraGraph.Secret, SubscriptionId = "sub-" + SignInProcessorTests.Run,
                                      FrontDoorResourceGroup = "rg-frontdoor", FrontDoorName = "fd-" + SignInProcessorTests.Run, FrontDoorSecurityPolicy = "waf" };

        var frontDoor = new PremiumFrontDoor(request, primary, new ConsoleLog("provision"));
        // Initialize runs before the association is configured.
        await frontDoor.Initialize();
        await frontDoor.ConfigureSecurityPolicyAssociation();

        // A separate management client reads the policy back over a GET, independent of
        // PremiumFrontDoor.
        var manager = new MicrosoftManager(primary.TenantId, primary.ClientId, primary.ClientSecret, TokenType.Azure);
        await manager.InitializeAccessToken();
        using var response = await manager.GetAsync($"subscriptions/{primary.SubscriptionId}/resourceGroups/rg-frontdoor/providers/Microsoft.Cdn/profiles/{primary.FrontDoorName}/securityPolicies/waf?api-version=2024-09-01");
        // Single asserts that the first association holds exactly one domain.
        var domains = JObject.Parse(await response.Content.ReadAsStringAsync())["properties"]["parameters"]["associations"][0]["domains"];
        Assert.EndsWith("/customdomains/intranet-frontdoor-example", (string)domains.Single()["id"]);
    }
}
