/*
 * Calls each portal processor's entry point as its trigger would, after writing the rows it reads
 * with Store, then checks the tables, queue peeks or ConsoleLog lines it leaves. A module
 * initializer puts this run's settings in place before PortalHost.LoadSettings, so the rows and
 * queue names the processors use carry the run id. The BYOC test reuses the Front Door zone and
 * subscription of SignInProcessorTests, and its Key Vault secrets come from an EntraGraph instance
 * built in the test.
 */
using System.Runtime.CompilerServices;
using Azure.Data.Tables;
using Azure.Storage.Queues;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.Portal.AzureFunctions.Core;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Zenlatro.Tests;

namespace Zenlatro.Portal.Functions.Tests;

/// <summary>Each processor as its trigger calls it, against Azurite and the SMTP sink (.ci/servers start).</summary>
public class ProcessorTests
{
    /// <summary>
    /// Eight hex characters of a new GUID, fixed once for the whole run.
    /// </summary>
    private static readonly string Run = Guid.NewGuid().ToString("N")[..8];
    private static string Setting(string name) => Environment.GetEnvironmentVariable(name);

    /// <summary>
    /// Runs once when the assembly loads, before any test, so every processor reads these values
    /// rather than the defaults.
    /// </summary>
    [ModuleInitializer]
    internal static void LoadSettings()
    {
        // Each run gets its own queues and DNS name, so the rows and messages of earlier runs stay out of its way.
        Environment.SetEnvironmentVariable("Region", Run);
        // The export test reads this name back through Setting to find its queued request.
        Environment.SetEnvironmentVariable("ExportImportQueueName", "exportimport" + Run);
        Environment.SetEnvironmentVariable("DNSName", $"t{Run}.example");
        PortalHost.LoadSettings();
    }

    /// <summary>
    /// The entity derives its own keys, then an upsert writes it, so storing again overwrites; the
    /// entity is returned so tests can use its RequestId.
    /// </summary>
    private static T Store<T>(string table, T entity) where T : class, ITableEntity, IEntity, new()
    {
        entity.AssignPartitionKey();
        entity.AssignRowKey();
        new TableManager(Setting("AzureConnectionString"), table).InsertOrReplaceEntity(entity);
        return entity;
    }

    private static List<string> Messages(string queue)
    {
        // Bodies are decoded from Base64 so the Contains checks run on plain text.
        var client = new QueueClient(Setting("AzureConnectionString"), queue, new QueueClientOptions { MessageEncoding = QueueMessageEncoding.Base64 });
        // Peek neither removes nor hides messages and returns at most 32; a queue that was never
        // created yields an empty list instead of an error.
        return client.Exists() ? client.PeekMessages(32).Value.Select(m => m.Body.ToString()).ToList() : [];
    }

    /// <summary>
    /// A subscription request for this run's tenant, with the site name under this run's DNS name
    /// and NewRequest as the default status.
    /// </summary>
    private static SubscriptionRequest Site(string name, string type, SubscriptionRequestStatus status = SubscriptionRequestStatus.NewRequest) => Store("Subscriptions",
        new SubscriptionRequest { DnsName = Setting("DNSName"), Environment = Setting("EnvironmentName"), SiteName = $"{name}.{Setting("DNSName")}", TenantId = "tenant-" + Run, Type = type, RequestStatus = status });

    [Fact]
    public async Task Subscription_with_generated_tenant_configuration_and_no_people_sync_moves_to_the_subscription_queue()
    {
        var request = Site("handoff", ProvisionRequestType.Headless.ToString(), SubscriptionRequestStatus.TenantConfigurationGenerated);

        // The trigger payload holds only the RequestId; the processor loads the rest from the
        // Subscriptions table.
        await SubscriptionProcessor.Run(JsonConvert.SerializeObject(new { request.RequestId }), new ConsoleLog("provision"));

        // The request must be forwarded to the subscriptions queue and must not go back to the
        // provision queue.
        Assert.Contains(Messages("subscriptions" + Run), m => m.Contains(request.RequestId));
        Assert.DoesNotContain(Messages("provision" + Run), m => m.Contains(request.RequestId));
    }

    private static ByocRequest Byoc(ByocRequestStatus status) => Store("ByocRequests",
        new ByocRequest { TenantId = "tenant-" + Run, SiteName = $"byoc.{Setting("DNSName")}", RequestType = ByocRequestType.Update, Status = status });

    /// <summary>
    /// The auth code hashes requestId:tenant:date, with the date taken as today's local MM-dd-yyyy;
    /// passing a tenant other than the request's produces a code that must not match.
    /// </summary>
    private static Task<IActionResult> Report(ByocRequest byoc, string tenantInCode) => ByocProcessor.Instance.UpdateByocRequest(byoc.RequestId,
        PortalHost.Request(JsonConvert.SerializeObject(new ByocResultRequest { Success = true, PublicIPAddress = "127.0.0.1", Path = "api" }),
            ("x-zenlatro-authcode", Utility.HashPasscode($"{byoc.RequestId}:{tenantInCode}:{DateTimeOffset.Now:MM-dd-yyyy}"))), new ConsoleLog("byoc"));

    [Fact]
    public async Task Byoc_deployment_report_with_a_valid_auth_code_marks_the_request_deploying()
    {
        var byoc = Byoc(ByocRequestStatus.Requested);

        // Acceptance stores Deploying together with the reported address and path.
        Assert.IsType<OkObjectResult>(await Report(byoc, byoc.TenantId));

        var stored = new TableManager(Setting("AzureConnectionString"), "ByocRequests").RetrieveEntityById<ByocRequest>(byoc.RequestId);
        Assert.Equal((ByocRequestStatus.Deploying, "127.0.0.1", "api"), (stored.Status, stored.PublicIpAddress, stored.Path));
    }

    [Fact]
    public async Task Byoc_deployment_report_signed_for_another_tenant_is_refused()
    {
        var byoc = Byoc(ByocRequestStatus.Requested);

        // Refusal leaves the stored status at Requested.
        Assert.IsType<UnauthorizedObjectResult>(await Report(byoc, "another-tenant"));
        Assert.Equal(ByocRequestStatus.Requested, new TableManager(Setting("AzureConnectionString"), "ByocRequests").RetrieveEntityById<ByocRequest>(byoc.RequestId).Status);
    }

    /// <summary>
    /// A deployed update completes on its first delivery. A BYOC site's subdomain request in the sign-in stand-in's Front Door
    /// profile and zone (SignInProcessorTests), delivered again at each status, goes through DNS, domain approval, route and
    /// security policy to completion, and so does its site request.
    /// </summary>
    [Fact]
    public async Task Byoc_provision_completes_a_deployed_update_and_a_subdomain_request()
    {
        // An update already in Deploying completes in one Provision call and is not queued again.
        var byoc = Byoc(ByocRequestStatus.Deploying);

        await ByocProcessor.Instance.Provision(JsonConvert.SerializeObject(byoc), new ConsoleLog("byocprovision"));

        var byocRequests = new TableManager(Setting("AzureConnectionString"), "ByocRequests");
        Assert.Equal(ByocRequestStatus.Completed, byocRequests.RetrieveEntityById<ByocRequest>(byoc.RequestId).Status);
        Assert.DoesNotContain(Messages("byocprovision" + Run), m => m.Contains(byoc.RequestId));

        // The secret named "byoc" holds the environment's storage settings; the Key Vault URL
        // below is the endpoint plus /secrets/byoc.
        var vault = new EntraGraph(new JObject { ["secrets"] = new JObject { ["byoc"] = new JObject { ["RemoteStorageConnection"] = Setting("AzureConnectionString"), ["TenantsDirectoryName"] = "tenants", ["ContainerName"] = "byoc" + Run, ["ByocContainerConfig"] = new JObject() }.ToString() } });
        // The environment and DNS rows place this site in the sign-in tests' zone and Front Door
        // profile, so Provision finds its subscription, resource groups and endpoint there.
        Store("Subscriptions", new EnvironmentConfig { DnsName = SignInProcessorTests.Zone, Environment = "byoc", KeyVault = vault.Endpoint + "/secrets/byoc" });
        Store("Subscriptions", new DnsConfig { DnsName = SignInProcessorTests.Zone, Environment = "byoc", TenantId = EntraGraph.TenantId, ClientId = EntraGraph.ClientId, ClientSecret = EntraGraph.Secret,
            SubscriptionId = "sub-" + SignInProcessorTests.Run, FrontDoorResourceGroup = "rg-frontdoor", FrontDoorName = "fd-" + SignInProcessorTests.Run, FrontDoorCustomDomain = "ep.azurefd.net",
            FrontDoorRoutingRule = "route", AppManagerFrontDoorEndpoint = "ep", ZoneSubscriptionId = SignInProcessorTests.ZoneSubscription, ZoneResourceGroup = "rg-dns",
            ZoneName = SignInProcessorTests.Zone, CustomDomainVerificationId = "verification" });
        var site = Store("Subscriptions", new HeadlessSubscriptionRequest { DnsName = SignInProcessorTests.Zone, Environment = "byoc", SiteName = $"byoc.{SignInProcessorTests.Zone}",
            DnsPrefix = "byoc", TenantId = "tenant-" + Run, Type = ProvisionRequestType.Byoc.ToString(), Email = "owner@portal.example" });
        var subdomain = Store("ByocRequests", new ByocRequest { TenantId = site.TenantId, SiteName = site.SiteName, SubscriptionRequestId = site.RequestId,
            RequestType = ByocRequestType.Subdomain, Status = ByocRequestStatus.Deploying });

        // One delivery per step (DNS, domain approval, route, security policy); with fewer, the
        // request stops short of Completed.
        for (var pass = 0; pass < 4; pass++)
            await ByocProcessor.Instance.Provision(JsonConvert.SerializeObject(subdomain), new ConsoleLog("byocprovision"));

        Assert.Equal(ByocRequestStatus.Completed, byocRequests.RetrieveEntityById<ByocRequest>(subdomain.RequestId).Status);
        // Completing the subdomain request also completes the site's subscription request.
        Assert.Equal(SubscriptionRequestStatus.RequestCompleted, new TableManager(Setting("AzureConnectionString"), "Subscriptions").RetrieveEntityById<SubscriptionRequest>(site.RequestId).RequestStatus);
    }

    [Fact]
    public void Export_request_is_planned_over_the_enabled_Cosmos_containers_and_queued_for_its_first_step()
    {
        // Two CosmosDb options with the same Usage filter; only "users" is enabled.
        foreach (var (container, disabled) in new[] { ("users", false), ("archive", true) })
        {
            Store("Subscriptions", new SelectOption { Key = Options.CosmosDb.ToString(), Value = container, Usage = "WHERE c.TenantId = '{0}'", Disabled = disabled });
        }
        var request = Store("ExportImportRequests", new ExportImportRequest { DnsName = Setting("DNSName"), Environment = "backup", TenantId = "tenant-" + Run, IsExportRequest = true });

        // Plans the export and queues it for the action step; the plan is stored back on the
        // request row.
        CosmosExportImport.Run(JsonConvert.SerializeObject(new { request.RequestId }), new ConsoleLog("exportimport"));

        var stored = new TableManager(Setting("AzureConnectionString"), "ExportImportRequests").RetrieveEntityById<ExportImportRequest>(request.RequestId);
        // ContainerList is JSON mapping each container to its Usage filters, so the disabled
        // "archive" has no key.
        var plan = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(stored.ContainerList);
        Assert.Equal((int)ExportImportRequest.ExportImportStatus.ExportImportAction, stored.RequestStatus);
        Assert.Equal(["WHERE c.TenantId = '{0}'"], plan["users"]);
        Assert.False(plan.ContainsKey("archive"));
        Assert.Contains(Messages(Setting("ExportImportQueueName")), m => m.Contains(request.RequestId));
    }

    [Fact]
    public async Task Front_door_report_skips_domains_of_other_environments()
    {
        // The domain row belongs to environment "other", so the report must log zero domains
        // processed.
        Store("Subscriptions", new DnsConfig { DnsName = Setting("DNSName"), Environment = "other", TenantId = "t", ClientId = "c", ClientSecret = "s", AppName = "report" + Run });
        var log = new ConsoleLog("frontdoorreport");

        await FrontDoorDataProcessor.ProcessFrontDoorRequestReport(log);

        Assert.Contains(log.Lines, l => l.Contains("ProcessFrontDoorRequestReport Completed"));
        Assert.Contains(log.Lines, l => l.Contains("DomainsProcessed=0"));
    }

    [Fact]
    public async Task Tenant_data_is_collected_only_for_primary_environments()
    {
        // A non-primary environment: the run still logs completion but must never load its
        // configuration.
        Store("Subscriptions", new EnvironmentConfig { DnsName = Setting("DNSName"), Environment = Setting("EnvironmentName"), IsPrimary = false });
        var log = new ConsoleLog("tenantdata");

        await TenantDataProcessor.ProcessTenantData(log);

        Assert.Contains(log.Lines, l => l.Contains("ProcessTenantData Completed"));
        Assert.DoesNotContain(log.Lines, l => l.Contains("Get configuration for"));
    }
}
