using System.Runtime.CompilerServices;
using Azure.Storage.Blobs;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.Portal.AzureFunctions.Core;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.Reports;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Utilities;
using Zenlatro.Tests;

// The Front Door report reads every primary domain row of the run's DNS name: the test classes run one after another, so the
// row stored here (and removed after) stays out of the other classes' reports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenlatro.Portal.Functions.Tests;

/// <summary>The processors that sign in to Entra ID, against the stand-in (stubs/EntraGraph) the app settings point at.</summary>
public class SignInProcessorTests
{
    internal static readonly string Run = Guid.NewGuid().ToString("N")[..8];
    private static readonly DateTime MonthStart = new(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
    internal static readonly string Zone = $"p{Run}.example";
    internal const string ZoneSubscription = "d0e50000-0000-4000-8000-000000000019";
    private static EntraGraph Graph;

    /// <summary>
    /// One Front Door profile of the run whose custom domains have client requests this month, last month and before, with an
    /// endpoint route and a security policy with no associations yet; its resource group, and the run's DNS zone.
    /// </summary>
    [ModuleInitializer]
    internal static void StartStandIn()
    {
        JObject Requests(string domain, DateTime day, string protocol, int count) => new() { ["customDomain"] = domain, ["dateTime"] = day.ToString("o"), ["protocol"] = protocol, ["count"] = count };
        Graph = new EntraGraph(new JObject
        {
            ["frontDoor"] = new JArray(new JObject
            {
                ["subscriptionId"] = "sub-" + Run, ["resourceGroup"] = "rg-frontdoor", ["name"] = "fd-" + Run,
                ["requests"] = new JArray(Requests($"app-{Run}.portal.example", MonthStart, "https", 100), Requests($"app-{Run}.portal.example", MonthStart, "http", 5),
                    Requests($"app-{Run}.portal.example", MonthStart.AddMonths(-1), "https", 40), Requests($"app-{Run}.portal.example", MonthStart.AddMonths(-3), "https", 7),
                    Requests($"gone-{Run}.portal.example", MonthStart, "https", 9)),
                ["endpoints"] = new JArray(new JObject { ["name"] = "ep", ["routes"] = new JArray(new JObject { ["name"] = "route", ["customDomains"] = new JArray() }) }),
                ["securityPolicies"] = new JArray(new JObject { ["name"] = "waf", ["parameters"] = new JObject { ["type"] = "WebApplicationFirewall", ["wafPolicy"] = new JObject { ["id"] = "waf" }, ["associations"] = new JArray() } })
            }),
            ["subscriptions"] = new JArray(new JObject { ["subscriptionId"] = "sub-" + Run, ["resourceGroups"] = new JArray(new JObject { ["name"] = "rg-frontdoor", ["location"] = "global" }) },
                new JObject { ["subscriptionId"] = ZoneSubscription, ["resourceGroups"] = new JArray(new JObject { ["name"] = "rg-dns", ["location"] = "global", ["dnsZones"] = new JArray(new JObject { ["name"] = Zone }) }) })
        });
        Environment.SetEnvironmentVariable("MicrosoftLoginUri", Graph.Endpoint + "/{0}");
        Environment.SetEnvironmentVariable("AzureManagementUri", Graph.Endpoint + "/");
        Environment.SetEnvironmentVariable("MicrosoftGraphUri", Graph.Endpoint);
        Environment.SetEnvironmentVariable("AZURE_AUTHORITY_HOST", Graph.Endpoint + "/");
    }

    /// <summary>
    /// A new intranet site request, delivered again at each status as the provision queue would: its custom domain is made in
    /// the Front Door profile and approved once the DNS zone holds its validation record, it joins the endpoint's route, gets
    /// its App Insights, and the tenant's auth file is written under the tenants directory.
    /// </summary>
    [Fact]
    public async Task New_intranet_site_request_is_provisioned_to_completion()
    {
        var storage = Environment.GetEnvironmentVariable("AzureConnectionString");
        var secret = new JObject { ["RemoteStorageConnection"] = storage, ["TenantsDirectoryName"] = "tenants", ["ContainerName"] = "sites" + Run };
        var vault = new EntraGraph(new JObject { ["secrets"] = new JObject { ["sites"] = secret.ToString() } });
        var subscriptions = new TableManager(storage, "Subscriptions");
        var environment = new EnvironmentConfig { DnsName = Zone, Environment = "dev", KeyVault = vault.Endpoint + "/secrets/sites" };
        var domain = new DnsConfig { DnsName = Zone, Environment = "dev", TenantId = EntraGraph.TenantId, ClientId = EntraGraph.ClientId, ClientSecret = EntraGraph.Secret, SubscriptionId = "sub-" + Run,
            FrontDoorResourceGroup = "rg-frontdoor", FrontDoorName = "fd-" + Run, FrontDoorCustomDomain = "ep.azurefd.net", FrontDoorRoutingRule = "route", AppManagerFrontDoorEndpoint = "ep",
            ZoneSubscriptionId = ZoneSubscription, ZoneResourceGroup = "rg-dns", ZoneName = Zone, CustomDomainVerificationId = "verification", AppInsightResourceGroup = "rg-frontdoor", Location = "westeurope" };
        var request = new SubscriptionRequest { DnsName = Zone, Environment = "dev", SiteName = $"intranet.{Zone}", DnsPrefix = "intranet", TenantId = "tenant-" + Run, Type = ProvisionRequestType.Intranet.ToString(), Email = "owner@portal.example" };
        foreach (var entity in new IEntity[] { environment, domain, request })
        {
            entity.AssignPartitionKey();
            entity.AssignRowKey();
        }
        subscriptions.InsertOrMergeEntity(environment);
        subscriptions.InsertOrMergeEntity(domain);
        subscriptions.InsertOrMergeEntity(request);

        for (var pass = 0; pass < 3; pass++)
            await SubscriptionProcessor.Run(JsonConvert.SerializeObject(new { request.RequestId }), new ConsoleLog("provision"));

        Assert.Equal(SubscriptionRequestStatus.RequestCompleted, subscriptions.RetrieveEntityById<SubscriptionRequest>(request.RequestId).RequestStatus);
        var auth = new BlobContainerClient(storage, "sites" + Run).GetBlobClient($"tenants/intranet.{Zone}-tenant-{Run}.json").DownloadContent().Value.Content.ToString();
        Assert.Equal($"appi-intranet-p{Run}-example", (string)JObject.Parse(auth)["AppInsightName"]);
    }

    /// <summary>
    /// An external site's paths are purged at the Front Door endpoint of its domain row, through the job's own management
    /// client signed in with that row's application; a domain that is no external site is refused.
    /// </summary>
    [Fact]
    public async Task Purge_of_an_external_site_is_accepted_at_the_Front_Door_endpoint_of_its_domain()
    {
        var subscriptions = new TableManager(Environment.GetEnvironmentVariable("AzureConnectionString"), "Subscriptions");
        var site = new SubscriptionRequest { DnsName = Zone, Environment = "purge", SiteName = $"shop.{Zone}", Type = ProvisionRequestType.external.ToString() };
        var domain = new DnsConfig { DnsName = Zone, Environment = "purge", TenantId = EntraGraph.TenantId, ClientId = EntraGraph.ClientId, ClientSecret = EntraGraph.Secret,
            SubscriptionId = "sub-" + Run, FrontDoorResourceGroup = "rg-frontdoor", FrontDoorName = "fd-" + Run, AppManagerFrontDoorEndpoint = "ep", AppName = "purge" + Run };
        foreach (var entity in new IEntity[] { site, domain })
        {
            entity.AssignPartitionKey();
            entity.AssignRowKey();
        }
        subscriptions.InsertOrMergeEntity(site);
        subscriptions.InsertOrMergeEntity(domain);

        var result = await PurgeCacheContent.Run(PortalHost.Request(JsonConvert.SerializeObject(new { PathsToPurge = new[] { "/index.html" }, RequestedDomain = site.SiteName })), new ConsoleLog("purge"));
        var refused = await PurgeCacheContent.Run(PortalHost.Request(JsonConvert.SerializeObject(new { PathsToPurge = new[] { "/" }, RequestedDomain = "unknown.example" })), new ConsoleLog("purge"));

        Assert.IsType<OkObjectResult>(result);
        Assert.IsType<BadRequestObjectResult>(refused);
    }

    [Fact]
    public async Task Front_door_report_stores_each_sites_client_requests_per_month()
    {
        var dns = Environment.GetEnvironmentVariable("DNSName");
        var subscriptions = new TableManager(Environment.GetEnvironmentVariable("AzureConnectionString"), "Subscriptions");
        var site = new SubscriptionRequest { DnsName = dns, Environment = Environment.GetEnvironmentVariable("EnvironmentName"), SiteName = $"app-{Run}.portal.example", TenantId = "tenant-" + Run, Type = ProvisionRequestType.site.ToString() };
        var profile = new DnsConfig { DnsName = dns, Environment = site.Environment, TenantId = EntraGraph.TenantId, ClientId = EntraGraph.ClientId, ClientSecret = EntraGraph.Secret,
            SubscriptionId = "sub-" + Run, FrontDoorResourceGroup = "rg-frontdoor", FrontDoorName = "fd-" + Run, HeadlessFrontDoorName = "fd-" + Run, AppName = "report" + Run };
        foreach (var entity in new IEntity[] { site, profile })
        {
            entity.AssignPartitionKey();
            entity.AssignRowKey();
        }
        subscriptions.InsertOrMergeEntity(site);
        subscriptions.InsertOrMergeEntity(profile);
        var log = new ConsoleLog("frontdoorreport");
        try
        {
            await FrontDoorDataProcessor.ProcessFrontDoorRequestReport(log);
            Assert.Contains(log.Lines, l => l.Contains("ProcessFrontDoorRequestReport Completed"));
        }
        finally
        {
            subscriptions.DeleteEntity(profile);
        }

        var rows = new TableManager(Environment.GetEnvironmentVariable("AzureConnectionString"), "ClientRequestData")
            .RetrieveEntities<RequestCountData>($"PartitionKey eq 'tenant-{Run}'").ToDictionary(r => r.YearMonthSort, r => r.TotalRequests);
        var month = MonthStart.Year * 100 + MonthStart.Month;
        var lastMonth = MonthStart.AddMonths(-1).Year * 100 + MonthStart.AddMonths(-1).Month;
        Assert.Equal(new Dictionary<int, long> { [month] = 105, [lastMonth] = 40 }, rows);
        Assert.Contains(log.Lines, l => l.Contains($"No subscription request found for domain 'gone-{Run}.portal.example'"));
    }
}
