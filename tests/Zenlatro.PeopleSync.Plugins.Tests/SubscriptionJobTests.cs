/*
 * Seeds an EntraGraph server with one subscription (web app, DNS zone and Front Door resource
 * groups) and a Key Vault secret of storage settings, and points the Azure sign-in variables at
 * it. It then writes the environment (EC) and domain (DC) rows to the Subscriptions table, queues
 * one AppManager request on the region's queue, and writes config.json. Only then does it run the
 * console's entry point with /AddSubscription in this process, so all of that must be in place
 * first. Afterwards it reads back the request row, connections.json and the tenant's auth blob.
 */
using System.Reflection;
using Azure.Data.Tables;
using Azure.Storage.Blobs;
using Azure.Storage.Queues;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.Tests;

namespace Zenlatro.PeopleSync.Plugins.Tests;

/// <summary>
/// The console's /AddSubscription from its own start: a new site request on its region's subscriptions queue is provisioned
/// through the subscription plug-in (Zenlatro.Subscriptions) at the Resource Manager stand-in (stubs/EntraGraph), with the
/// environment and domain rows of the Subscriptions table on Azurite and the environment's Key Vault secret in the stand-in.
/// </summary>
public class SubscriptionJobTests
{
    /// <summary>
    /// Aims the blob, queue and table clients at loopback ports 10000 to 10002. The same string
    /// goes into the secret and the config, so the console and the test see one account.
    /// </summary>
    private const string Storage = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;QueueEndpoint=http://127.0.0.1:10001/devstoreaccount1;TableEndpoint=http://127.0.0.1:10002/devstoreaccount1;EndpointSuffix=core.windows.net";
    private const string Subscription = "5ab00000-0000-4000-8000-000000000001";
    /// <summary>
    /// "b" plus eight GUID hex digits, e.g. "b1a2b3c4d". xUnit builds a new instance per test, so
    /// each run gets its own DNS name, queue, region and container on the shared Azurite.
    /// </summary>
    private readonly string _prefix = "b" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public void NewSiteRequestIsProvisionedAndItsConnectionAndAppInsightsWritten()
    {
        var dns = $"{_prefix}.example";
        // The DC row below names rg-web/app-intranet, rg-dns with the zone, and
        // rg-frontdoor/fd-sites, so these names must match it. The "env" secret is what the EC
        // row's KeyVault URL points at.
        var graph = new EntraGraph(JObject.FromObject(new
        {
            subscriptions = new[] { new { subscriptionId = Subscription, displayName = "Sites", resourceGroups = new object[]
            {
                new { name = "rg-web", location = "westeurope", webApps = new[] { new { name = "app-intranet" } } },
                new { name = "rg-dns", location = "global", dnsZones = new[] { new { name = dns } } },
                new { name = "rg-frontdoor", location = "global" }
            } } },
            frontDoor = new[] { new { subscriptionId = Subscription, resourceGroup = "rg-frontdoor", name = "fd-sites" } },
            secrets = new Dictionary<string, string> { ["env"] = new JObject { ["RemoteStorageConnection"] = Storage, ["ContainerName"] = _prefix + "root", ["TenantsDirectoryName"] = "tenants" }.ToString() }
        }));
        // These variables are process-wide and stay set after the test. The AZURE_* ones are read
        // by Azure.Identity's EnvironmentCredential, so both token paths reach the EntraGraph
        // endpoint.
        Environment.SetEnvironmentVariable("MicrosoftLoginUri", graph.Endpoint + "/{0}");
        Environment.SetEnvironmentVariable("AzureManagementUri", graph.Endpoint + "/");
        Environment.SetEnvironmentVariable("AZURE_AUTHORITY_HOST", graph.Endpoint);
        Environment.SetEnvironmentVariable("AZURE_TENANT_ID", EntraGraph.TenantId);
        Environment.SetEnvironmentVariable("AZURE_CLIENT_ID", EntraGraph.ClientId);
        Environment.SetEnvironmentVariable("AZURE_CLIENT_SECRET", EntraGraph.Secret);

        // The table is shared across runs, so it uses CreateIfNotExists; rows differ only by their
        // dns partition.
        var subscriptions = new TableClient(Storage, "Subscriptions");
        subscriptions.CreateIfNotExists();
        subscriptions.UpsertEntity(new TableEntity(dns, $"{dns}-dev") { ["Type"] = "EC", ["DnsName"] = dns, ["Environment"] = "dev", ["KeyVault"] = graph.Endpoint + "/secrets/env",
            ["ContainerName"] = _prefix + "root", ["ConfigurePeopleSync"] = false, ["Disabled"] = false });
        subscriptions.UpsertEntity(new TableEntity(dns, $"{dns}:app-intranet.azurewebsites.net:app-intranet") { ["Type"] = "DC", ["DnsName"] = dns, ["Environment"] = "dev",
            ["TenantId"] = EntraGraph.TenantId, ["ClientId"] = EntraGraph.ClientId, ["ClientSecret"] = EntraGraph.Secret, ["SubscriptionId"] = Subscription,
            ["ZoneSubscriptionId"] = Subscription, ["ZoneResourceGroup"] = "rg-dns", ["ZoneName"] = dns, ["AppResourceGroup"] = "rg-web", ["AppName"] = "app-intranet",
            ["ConfiguredInWebApps"] = true, ["FrontDoorName"] = "fd-sites", ["FrontDoorResourceGroup"] = "rg-frontdoor", ["FrontDoorCustomDomain"] = "ep.azurefd.net",
            ["FrontDoorRoutingRule"] = "route", ["Location"] = "westeurope", ["AppInsightResourceGroup"] = "rg-web" });
        // The queue name is "subscriptions" plus _prefix, which matches Region = _prefix in the
        // config. Create throws if the queue exists, which a fresh prefix avoids.
        var queue = new QueueClient(Storage, "subscriptions" + _prefix);
        queue.Create();
        // The test never writes the row (dns, "intranet.{dns}:dev") itself, so the read at the end
        // finds it only if the run stored this request.
        queue.SendMessage(new JObject { ["Type"] = "AppManager", ["PartitionKey"] = dns, ["RowKey"] = $"intranet.{dns}:dev", ["DnsName"] = dns, ["Environment"] = "dev",
            ["DnsPrefix"] = "intranet", ["SiteName"] = $"intranet.{dns}", ["TenantId"] = _prefix, ["Email"] = "owner@contoso.example", ["RequestStatus"] = 0 }.ToString());

        var config = new JObject
        {
            ["StorageConnection"] = Storage, ["Region"] = _prefix, ["Environments"] = new JArray(),
            ["SyncConfiguration"] = new JObject { ["ExitConsoleWhenDone"] = true, ["QueueItemVisibilityTimeoutInMin"] = 1 },
            ["EmailSettings"] = new JObject { ["SmtpHost"] = "127.0.0.1", ["SmtpPort"] = "2525", ["NotifyFrom"] = "peoplesync@contoso.example" },
            ["StorageConfiguration"] = new JObject { ["AzureStorageConnectionString"] = Storage }
        };
        // Overwrites any config.json beside the test binaries.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config.json"), config.ToString());
        // The single string[] is wrapped in object[] as Main's one argument; exit code 0 is
        // required.
        Assert.Equal(0, (int)Assembly.Load("Zenlatro.PeopleSync").EntryPoint.Invoke(null, new object[] { new[] { "/AddSubscription" } }));

        // Done (100, people sync off), the site in the tenant's connections and its App Insights component in its auth file.
        Assert.Equal("100", subscriptions.GetEntity<TableEntity>(dns, $"intranet.{dns}:dev").Value["RequestStatus"].ToString());
        // The container name matches the secret's and the EC row's ContainerName.
        var root = new BlobContainerClient(Storage, _prefix + "root");
        Assert.Equal($"intranet.{dns}", (string)JArray.Parse(root.GetBlobClient("connections.json").DownloadContent().Value.Content.ToString())[0]["Domain"]);
        // The path is the secret's tenants directory, then "{site}-{TenantId}.json", e.g.
        // "tenants/intranet.b1a2b3c4d.example-b1a2b3c4d.json".
        var auth = JObject.Parse(root.GetBlobClient($"tenants/intranet.{dns}-{_prefix}.json").DownloadContent().Value.Content.ToString());
        // The site name's dots become dashes: "intranet.b1a2b3c4d.example" gives
        // "appi-intranet-b1a2b3c4d-example".
        Assert.Equal($"appi-intranet-{_prefix}-example", (string)auth["AppInsightName"]);
        Assert.False(string.IsNullOrEmpty((string)auth["TrackingInstrumentationKey"]));
    }
}
