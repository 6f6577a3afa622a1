using System.Net;
using Azure.Storage.Queues;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.Portal.AzureFunctions.Core;
using Zenlatro.Portal.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;

namespace Zenlatro.Portal.Functions.Tests;

/// <summary>Cases of issue 31's mends in the portal processors, against Azurite (.ci/servers start).</summary>
public class MendsPortalTests
{
    private static string Setting(string name) => Environment.GetEnvironmentVariable(name);

    /// <summary>A deployment that reported failure reaches the provision queue once and is not put back on it.</summary>
    [Fact]
    public async Task Byoc_request_whose_deployment_failed_is_not_queued_again()
    {
        var byoc = new ByocRequest { TenantId = "tenant-mends", SiteName = "byoc.mends.example", RequestType = ByocRequestType.Update, Status = ByocRequestStatus.Failed };
        byoc.AssignPartitionKey();
        byoc.AssignRowKey();
        new TableManager(Setting("AzureConnectionString"), "ByocRequests").InsertOrReplaceEntity(byoc);
        var queue = new QueueClient(Setting("AzureConnectionString"), "byocprovision" + Setting("Region"));
        queue.CreateIfNotExists();
        var queued = queue.GetProperties().Value.ApproximateMessagesCount;

        await ByocProcessor.Instance.Provision(JsonConvert.SerializeObject(byoc), new ConsoleLog("byocprovision"));

        Assert.Equal(queued, queue.GetProperties().Value.ApproximateMessagesCount);
    }

    /// <summary>The Front Door security policy as Resource Manager answers it; the PATCH sent back is kept.</summary>
    private class SecurityPolicyApi(JObject parameters) : IMicrosoftManager
    {
        public string Patched { get; private set; }
        public Task InitializeAccessToken() => Task.CompletedTask;
        public Task<HttpResponseMessage> GetAsync(string uri) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(new JObject { ["properties"] = new JObject { ["parameters"] = parameters } }.ToString()) });
        public Task<HttpResponseMessage> PutAsync(string uri, string content) => throw new NotSupportedException();
        public Task<HttpResponseMessage> PostAync(string uri, string content) => throw new NotSupportedException();
        public Task<HttpResponseMessage> PatchAsync(string uri, string content)
        {
            Patched = content;
            return GetAsync(uri);
        }
    }

    [Fact]
    public async Task Site_domain_joins_a_security_policy_with_no_associations_yet()
    {
        var api = new SecurityPolicyApi(new JObject { ["type"] = "WebApplicationFirewall", ["wafPolicy"] = new JObject { ["id"] = "waf" }, ["associations"] = new JArray() });
        var request = new SubscriptionRequest { SiteName = "intranet.mends.example", Type = ProvisionRequestType.AppManager.ToString() };
        var primary = new DnsConfig { SubscriptionId = "sub", FrontDoorResourceGroup = "rg-frontdoor", FrontDoorName = "fd-portal", FrontDoorSecurityPolicy = "waf-portal" };

        await new PremiumFrontDoor(request, primary, new ConsoleLog("provision"), microsoftManager: api).ConfigureSecurityPolicyAssociation();

        var domains = JObject.Parse(api.Patched)["properties"]["Parameters"]["associations"][0]["domains"];
        Assert.EndsWith("/customdomains/intranet-mends-example", (string)domains.Single()["id"]);
    }
}
