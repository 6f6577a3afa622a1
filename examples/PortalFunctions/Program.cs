// Example: plays the Functions host for the Portal Functions core (019). It sets the app settings from local.settings.json,
// stores the rows a portal request leaves behind (Azurite), and calls each processor as its trigger would: a queue message,
// a timer, an HTTP request. Mail goes to the SMTP sink on 127.0.0.1:2525.
using Azure.Storage.Queues;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenlatro.Portal.AzureFunctions.Core;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Utilities;

// Loads the app settings into environment variables first, because every later step reads its
// connections and queue names from them. It then writes the table rows a portal request would
// leave and calls each processor directly, with the message, timer call or HTTP request its
// trigger would pass. After each call it reads back tables, queues, blobs and Resource Manager
// resources and prints what changed. Each run's rows carry a short random suffix, so the lookups
// and filters below pick up only this run's data. The environment and domain rows must be stored
// before the new-site requests, whose provisioning reads them.
PortalHost.LoadSettings();
// One connection string serves the tables, queues and blob containers below.
var storage = Environment.GetEnvironmentVariable("AzureConnectionString");
var dnsName = Environment.GetEnvironmentVariable("DNSName");
var environment = Environment.GetEnvironmentVariable("EnvironmentName");
// The "N" format gives 32 hex digits with no hyphens, and [..8] keeps the first eight, for example
// "3f9a0c1b". This suffix goes into site names, tenant ids and the storage account name, so the
// Contains(run) and EndsWith filters further down match only this run.
var run = Guid.NewGuid().ToString("N")[..8];
var subscriptions = new TableManager(storage, "Subscriptions");

// Each call makes a new client. With Base64 message encoding, a body read back here comes out as
// the decoded text.
QueueClient Queue(string name) => new(storage, name, new QueueClientOptions { MessageEncoding = QueueMessageEncoding.Base64 });
// PeekMessage neither dequeues nor hides the message, so it is still there for the export step to
// pass on. An empty queue gives a null Value, which prints "(empty)".
string Peek(string queue) => Queue(queue).PeekMessage().Value?.Body.ToString() ?? "(empty)";
// Both queues are created if missing and then emptied, so a peek shows only messages written
// during this run.
foreach (var queue in new[] { "subscriptions", Environment.GetEnvironmentVariable("ExportImportQueueName") })
{
    Queue(queue).CreateIfNotExists();
    Queue(queue).ClearMessages();
}
// An ObjectResult prints as its status code and value. Any other result falls back to ToString,
// which prints its type name.
string Result(IActionResult result) => result is ObjectResult o ? $"{o.StatusCode} {o.Value}" : result.ToString();

Console.WriteLine("== SubscriptionProcessor.Run (provision queue): tenant configuration generated, people sync off");
// This request already stands at TenantConfigurationGenerated. The queue message below carries
// only its RequestId, so the row must be in the table before Run is called.
var handOff = new SubscriptionRequest { DnsName = dnsName, Environment = environment, SiteName = $"hl-{run}.{dnsName}", TenantId = $"tenant-{run}",
    Type = ProvisionRequestType.Headless.ToString(), Email = "owner@portal.example", RequestStatus = SubscriptionRequestStatus.TenantConfigurationGenerated };
handOff.AssignPartitionKey();
handOff.AssignRowKey();
subscriptions.InsertOrMergeEntity(handOff);
// The message is serialized to a JSON object with a single RequestId property, the shape the
// provision queue carries.
await SubscriptionProcessor.Run(JsonConvert.SerializeObject(new { handOff.RequestId }), new ConsoleLog("provision"));
Console.WriteLine($"  subscriptions queue: {Peek("subscriptions")}");

// The environment row names the Key Vault secrets that hold the environment's connections (ConfigGenerator reads the
// first, HeadlessConfigManager the headless one); their address is a setting of the row: the sign-in / Key Vault stand-in
// (stubs/EntraGraph, its sample data).
var environmentRow = new EnvironmentConfig { DnsName = dnsName, Environment = environment, KeyVault = "https://127.0.0.1:5443/secrets/portal-dev", HeadlessKeyVault = "https://127.0.0.1:5443/secrets/portal-dev-headless" };
environmentRow.AssignPartitionKey();
environmentRow.AssignRowKey();
subscriptions.InsertOrMergeEntity(environmentRow);
// The environment's domain row: its sign-in, Front Door profile (endpoints, routes, security policy), DNS zone, web apps
// and App Insights group as the stand-in's sample data has them.
var frontDoor = new DnsConfig { DnsName = dnsName, Environment = environment, TenantId = "11111111-2222-3333-4444-555555555555", ClientId = "00000000-0000-0000-0000-000000000001",
    ClientSecret = "entra-standin-secret", SubscriptionId = "5ub00000-0000-0000-0000-000000000001",
    FrontDoorResourceGroup = "rg-frontdoor", FrontDoorName = "fd-portal", AppManagerFrontDoorEndpoint = "ep-appmanager", AppName = "app-portal",
    HeadlessFrontDoorName = "fd-portal", HeadlessFrontDoorEndpoint = "ep-headless", FrontDoorCustomDomain = "ep-appmanager.z01.azurefd.net", HeadlessFrontDoorCustomDomain = "ep-headless.z01.azurefd.net",
    FrontDoorRoutingRule = "route-appmanager", HeadlessFrontDoorRoutingRule = "route-headless", FrontDoorSecurityPolicy = "waf-portal", HeadlessFrontDoorSecurityPolicy = "waf-portal",
    ZoneSubscriptionId = "d0e50000-0000-4000-8000-000000000001", ZoneResourceGroup = "rg-dns", ZoneName = dnsName, CustomDomainVerificationId = "5e1f0c3d9a7b",
    AppResourceGroup = "rg-web", HeadlessAppName = "app-headless", ConfiguredInWebApps = true, SSLThumbPrint = "A1B2C3D4E5F6", HeadlessStorageAccountResourceGroup = "rg-web",
    AppInsightResourceGroup = "rg-web", Location = "westeurope" };
frontDoor.AssignPartitionKey();
frontDoor.AssignRowKey();
subscriptions.InsertOrMergeEntity(frontDoor);

// One new-site request per type. Each goes through the same status-by-status loop, and a later
// step looks for the custom domains these sites produce.
foreach (var type in new[] { ProvisionRequestType.Intranet, ProvisionRequestType.Headless })
{
    Console.WriteLine($"== SubscriptionProcessor.Run (provision queue): a new {type} site request, delivered again at each status");
    // The lowercased type name cut to five characters: "intranet" gives "intra" and "headless"
    // gives "headl". These are the prefixes the custom-domain lookup at the Resource Manager step
    // expects.
    var prefix = $"{type.ToString().ToLower()[..5]}-{run}";
    var newSite = new SubscriptionRequest { DnsName = dnsName, Environment = environment, SiteName = $"{prefix}.{dnsName}", DnsPrefix = prefix, TenantId = $"tenant-{run}",
        Type = type.ToString(), Email = "owner@portal.example", StorageAccountName = $"web{run}", RequestStatus = SubscriptionRequestStatus.NewRequest };
    newSite.AssignPartitionKey();
    newSite.AssignRowKey();
    subscriptions.InsertOrMergeEntity(newSite);
    // The request is delivered up to six times and stops early once it reaches RequestCompleted.
    // Each pass reads the stored status back into newSite so the loop condition sees the progress.
    // A status that never advances just repeats until the sixth pass.
    for (var pass = 0; pass < 6 && newSite.RequestStatus != SubscriptionRequestStatus.RequestCompleted; pass++)
    {
        await SubscriptionProcessor.Run(JsonConvert.SerializeObject(new { newSite.RequestId }), new ConsoleLog("provision"));
        var status = subscriptions.RetrieveEntityById<SubscriptionRequest>(newSite.RequestId).RequestStatus;
        Console.WriteLine($"  status: {newSite.RequestStatus} -> {status}");
        newSite.RequestStatus = status;
    }
}

Console.WriteLine("== What the stand-ins hold after provisioning");
// Signs in with the domain row's credentials. The token must be initialized before the Arm
// helper's GetAsync calls.
var arm = new MicrosoftManager(frontDoor.TenantId, frontDoor.ClientId, frontDoor.ClientSecret, TokenType.Azure);
await arm.InitializeAccessToken();
// The values at a JSON path of a Resource Manager resource of the domain row's subscription.
async Task<string> Arm(string path, string values) => string.Join(", ", JObject.Parse(await (await arm.GetAsync($"subscriptions/{frontDoor.SubscriptionId}/resourceGroups/{path}?api-version=2024-09-01")).Content.ReadAsStringAsync())
    .SelectTokens(values).Select(v => v.ToString().Split('/')[^1]));
// Arm fetches a resource under the domain row's subscription, selects the tokens at the given JSON
// path, and keeps only the last '/' segment of each. A full resource id therefore prints as just
// its resource name.
var profile = "rg-frontdoor/providers/Microsoft.Cdn/profiles/fd-portal";
foreach (var prefix in new[] { "intra", "headl" })
    Console.WriteLine($"  custom domain {prefix}-{run}: {await Arm($"{profile}/customDomains/{prefix}-{run}-{dnsName.Replace('.', '-')}", "properties.domainValidationState")}");
Console.WriteLine($"  route-appmanager domains: {await Arm($"{profile}/afdEndpoints/ep-appmanager/routes/route-appmanager", "properties.customDomains[*].id")}");
Console.WriteLine($"  route-headless domains: {await Arm($"{profile}/afdEndpoints/ep-headless/routes/route-headless", "properties.customDomains[*].id")}");
Console.WriteLine($"  waf-portal domains: {await Arm($"{profile}/securityPolicies/waf-portal", "properties.parameters.associations[0].domains[*].id")}");
Console.WriteLine($"  rg-web storage accounts: {await Arm("rg-web/providers/Microsoft.Storage/storageAccounts", "value[*].name")}");
// Checks both the fixed "peoplesync" container and the environment row's container. Only
// connections.json entries whose Domain contains the run are listed, and only tenant blobs ending
// in "-tenant-{run}.json". Read downloads and parses on every call, so each tenant blob is fetched
// twice.
foreach (var container in new[] { "peoplesync", environmentRow.ContainerName })
{
    var blobs = new Azure.Storage.Blobs.BlobContainerClient(storage, container);
    JToken Read(string name) => JToken.Parse(blobs.GetBlobClient(name).DownloadContent().Value.Content.ToString());
    Console.WriteLine($"  {container}/connections.json: {string.Join(", ", Read("connections.json").Select(c => (string)c["Domain"]).Where(d => d.Contains(run)))}");
    foreach (var blob in blobs.GetBlobs(default, default, "tenants/", default).Where(b => b.Name.EndsWith($"-tenant-{run}.json")))
        Console.WriteLine($"  {container}/{blob.Name}: tenant {Read(blob.Name)["TenantId"]}, App Insights {Read(blob.Name)["AppInsightName"] ?? "-"}");
}

// The BYOC request row must exist before the callback, which names it by RequestId.
Console.WriteLine("== ByocProcessor.UpdateByocRequest (HTTP): the container deployment reports back");
var byoc = new ByocRequest { TenantId = $"tenant-{run}", SiteName = $"byoc-{run}.{dnsName}", RequestType = ByocRequestType.Update, Status = ByocRequestStatus.Requested };
byoc.AssignPartitionKey();
byoc.AssignRowKey();
new TableManager(storage, "ByocRequests").InsertOrReplaceEntity(byoc);
var body = JsonConvert.SerializeObject(new ByocResultRequest { Success = true, Message = "deployed", PublicIPAddress = "127.0.0.1", PrivateIPAddress = "127.0.0.1", Path = "api" });
// The auth code is HashPasscode over "RequestId:TenantId:date", with today's local date as
// MM-dd-yyyy. This one swaps in another tenant, so only the tenant part differs from the accepted
// code below. Both calls send the same body.
var wrongCode = Utility.HashPasscode($"{byoc.RequestId}:another-tenant:{DateTimeOffset.Now:MM-dd-yyyy}");
Console.WriteLine($"  wrong auth code: {Result(await ByocProcessor.Instance.UpdateByocRequest(byoc.RequestId, PortalHost.Request(body, ("x-zenlatro-authcode", wrongCode)), new ConsoleLog("byoc")))}");
var authCode = Utility.HashPasscode($"{byoc.RequestId}:{byoc.TenantId}:{DateTimeOffset.Now:MM-dd-yyyy}");
Console.WriteLine($"  right auth code: {Result(await ByocProcessor.Instance.UpdateByocRequest(byoc.RequestId, PortalHost.Request(body, ("x-zenlatro-authcode", authCode)), new ConsoleLog("byoc")))}");

Console.WriteLine("== ByocProcessor.Provision (byocprovision queue, delivered after its delay)");
// The row is re-read after the HTTP update, so Provision receives it as the update left it. The
// status before and after is printed.
var stored = new TableManager(storage, "ByocRequests").RetrieveEntityById<ByocRequest>(byoc.RequestId);
await ByocProcessor.Instance.Provision(JsonConvert.SerializeObject(stored), new ConsoleLog("byocprovision"));
Console.WriteLine($"  status: {stored.Status} -> {new TableManager(storage, "ByocRequests").RetrieveEntityById<ByocRequest>(byoc.RequestId).Status}");

Console.WriteLine("== ByocProcessor.Provision (byocprovision queue): a BYOC site's subdomain request, delivered again at each status");
var byocSite = new HeadlessSubscriptionRequest { DnsName = dnsName, Environment = environment, SiteName = $"byoc-{run}.{dnsName}", DnsPrefix = $"byoc-{run}", TenantId = $"tenant-{run}",
    Type = ProvisionRequestType.Byoc.ToString(), Email = "owner@portal.example", RequestStatus = SubscriptionRequestStatus.NewRequest };
byocSite.AssignPartitionKey();
byocSite.AssignRowKey();
subscriptions.InsertOrMergeEntity(byocSite);
// This subdomain request points at the site request through SubscriptionRequestId and starts at
// Deploying.
var subdomain = new ByocRequest { TenantId = byocSite.TenantId, SiteName = byocSite.SiteName, SubscriptionRequestId = byocSite.RequestId, RequestType = ByocRequestType.Subdomain, Status = ByocRequestStatus.Deploying };
subdomain.AssignPartitionKey();
subdomain.AssignRowKey();
new TableManager(storage, "ByocRequests").InsertOrReplaceEntity(subdomain);
// Same six-pass pattern as for the new sites, now on the BYOC status up to Completed. Here the
// message is the whole serialized request, so each pass sends subdomain with the status read back
// on the previous pass.
for (var pass = 0; pass < 6 && subdomain.Status != ByocRequestStatus.Completed; pass++)
{
    await ByocProcessor.Instance.Provision(JsonConvert.SerializeObject(subdomain), new ConsoleLog("byocprovision"));
    var status = new TableManager(storage, "ByocRequests").RetrieveEntityById<ByocRequest>(subdomain.RequestId).Status;
    Console.WriteLine($"  status: {subdomain.Status} -> {status}");
    subdomain.Status = status;
}
Console.WriteLine($"  custom domain byoc-{run}: {await Arm($"{profile}/customDomains/byoc-{run}-{dnsName.Replace('.', '-')}", "properties.domainValidationState")}");
Console.WriteLine($"  route-appmanager domains: {await Arm($"{profile}/afdEndpoints/ep-appmanager/routes/route-appmanager", "properties.customDomains[*].id")}");
Console.WriteLine($"  site request: {subscriptions.RetrieveEntityById<HeadlessSubscriptionRequest>(byocSite.RequestId).RequestStatus}");

Console.WriteLine("== CosmosExportImport.Run (export/import queue): an export request is planned, then its first container is backed up");
// One option row per Cosmos container, with a query template whose {0} is filled with a tenant id.
// "archive" is stored as disabled, so the export plan printed below shows whether it is left out.
foreach (var (container, disabled) in new[] { ("users", false), ("groups", false), ("archive", true) })
{
    var option = new SelectOption { Key = Options.CosmosDb.ToString(), Value = container, Usage = "WHERE c.TenantId = '{0}'", Disabled = disabled };
    option.AssignRowKey();
    subscriptions.InsertOrMergeEntity(option);
}
// The environment's Cosmos database, as a deployment leaves it: the tenant's users and groups, at the connection its Key
// Vault secret names (the Cosmos DB stand-in).
var cosmosConnection = JsonConvert.DeserializeObject<Zenlatro.Common.Entities.ExternalConnection>(
    JToken.Parse(Zenlatro.Portal.Common.KeyVault.GetSecret(environmentRow.KeyVault))["ExternalConnection"].ToString());
// Seeds the database named in the environment's Key Vault secret: three users with ids "U0-{run}"
// to "U2-{run}" in partition "U-tenant-{run}", and two groups in the same pattern, all under this
// run's tenant.
using (var cosmos = new Microsoft.Azure.Cosmos.CosmosClient(cosmosConnection.EndpointUrl, new Microsoft.Azure.Cosmos.CosmosClientOptions { ConnectionMode = Microsoft.Azure.Cosmos.ConnectionMode.Gateway }))
{
    var database = (await cosmos.CreateDatabaseIfNotExistsAsync(cosmosConnection.Database)).Database;
    foreach (var (container, type, count) in new[] { ("users", "U", 3), ("groups", "G", 2) })
    {
        var documents = (await database.CreateContainerIfNotExistsAsync(container, "/PartitionKey")).Container;
        for (var i = 0; i < count; i++)
            await documents.UpsertItemAsync(new { id = $"{type}{i}-{run}", PartitionKey = $"{type}-tenant-{run}", TenantId = $"tenant-{run}" });
    }
}
var export = new ExportImportRequest { DnsName = dnsName, Environment = environment, SiteName = $"site-{run}.{dnsName}", TenantId = $"tenant-{run}", IsExportRequest = true };
export.AssignPartitionKey();
export.AssignRowKey();
var exportTable = new TableManager(storage, "ExportImportRequests");
exportTable.InsertOrMergeEntity(export);
var exportLog = new ConsoleLog("exportimport");
// The first call receives only the RequestId and stores the request's ContainerList.
CosmosExportImport.Run(JsonConvert.SerializeObject(new { export.RequestId }), exportLog);
Console.WriteLine($"  plan: {exportTable.RetrieveEntityById<ExportImportRequest>(export.RequestId).ContainerList}");
// The message the planning call left on the export/import queue is passed back, as the queue
// trigger would deliver it. Peek leaves it on the queue.
CosmosExportImport.Run(Peek(Environment.GetEnvironmentVariable("ExportImportQueueName")), exportLog);
Console.WriteLine($"  processed: {exportTable.RetrieveEntityById<ExportImportRequest>(export.RequestId).ProcessedStatus}");

Console.WriteLine("== PurgeCacheContent.Run (HTTP): purge paths of an external site through its Front Door endpoint");
// An external-type site row. The purge body names it as RequestedDomain, and the request carries
// no headers.
var external = new SubscriptionRequest { DnsName = dnsName, Environment = environment, SiteName = $"ext-{run}.{dnsName}", Type = ProvisionRequestType.external.ToString() };
external.AssignPartitionKey();
external.AssignRowKey();
subscriptions.InsertOrMergeEntity(external);
var purge = JsonConvert.SerializeObject(new { PathsToPurge = new[] { "/index.html", "/assets/*" }, RequestedDomain = external.SiteName });
Console.WriteLine($"  {Result(await PurgeCacheContent.Run(PortalHost.Request(purge), new ConsoleLog("purge")))}");

Console.WriteLine("== FrontDoorDataProcessor.ProcessFrontDoorRequestReport (timer): the profile's request counts per site and month");
// A site row under this run's tenant, so the report has a site to count requests for.
var site = new SubscriptionRequest { DnsName = dnsName, Environment = environment, SiteName = $"app.{dnsName}", TenantId = $"tenant-{run}", Type = ProvisionRequestType.site.ToString() };
site.AssignPartitionKey();
site.AssignRowKey();
subscriptions.InsertOrMergeEntity(site);
var report = new ConsoleLog("frontdoorreport");
await FrontDoorDataProcessor.ProcessFrontDoorRequestReport(report);
// The report rows are read back by partition, which here is the tenant id.
foreach (var row in new TableManager(storage, "ClientRequestData").RetrieveEntities<Zenlatro.Portal.Common.Entities.Reports.RequestCountData>($"PartitionKey eq '{site.TenantId}'"))
    Console.WriteLine($"  {row.Domain} {row.Month} {row.Year}: {row.TotalRequests} requests");

Console.WriteLine("== TenantDataProcessor.ProcessTenantData (timer)");
var tenantData = new ConsoleLog("tenantdata");
await TenantDataProcessor.ProcessTenantData(tenantData);

Console.WriteLine("== SubscriptionProcessor.Run (provision queue): regenerate the property list of a tenant whose people data are in Cosmos DB");
// The tenant of the sign-in / Graph stand-in's sample data, its row in the environment's tenant table (unless the people sync
// left one), and a schema row of a field its data no longer have.
var tenantTable = new TableManager(storage, "tenants");
var peopleTenant = new Zenlatro.Common.Entities.PeopleSync.TenantConfig { TenantId = "11111111-2222-3333-4444-555555555555", ApplicationId = "00000000-0000-0000-0000-000000000001", ApplicationSecret = "entra-standin-secret" };
peopleTenant.AssignRowKey();
// The tenant row is written only when none exists, so a row a people sync already stored is kept
// as it is.
if (tenantTable.RetrieveEntity<Zenlatro.Common.Entities.PeopleSync.TenantConfig>(peopleTenant.PartitionKey, peopleTenant.RowKey) == null)
    tenantTable.InsertOrReplaceEntity(peopleTenant);
// A schema row for a "retired" property. The listing after regeneration shows whether the
// regenerated property list still includes it.
var retired = new Zenlatro.Common.Entities.PeopleSync.TenantSchema { TenantId = peopleTenant.TenantId, Type = "users", Property = "retired" };
retired.AssignRowKey();
tenantTable.InsertOrReplaceEntity(retired);
var regenerate = new SubscriptionRequest { DnsName = dnsName, Environment = environment, SiteName = $"people-{run}.{dnsName}", TenantId = peopleTenant.TenantId, RequestStatus = SubscriptionRequestStatus.RegeneratePropertyListRequested };
regenerate.AssignPartitionKey();
regenerate.AssignRowKey();
subscriptions.InsertOrMergeEntity(regenerate);
await SubscriptionProcessor.Run(JsonConvert.SerializeObject(new { regenerate.RequestId }), new ConsoleLog("provision"));
// Prints one line per schema Type with its properties, taken from this tenant's rows in the
// TenantSchema partition.
foreach (var type in tenantTable.RetrieveEntities<Zenlatro.Common.Entities.PeopleSync.TenantSchema>($"PartitionKey eq 'TenantSchema' and TenantId eq '{peopleTenant.TenantId}'").GroupBy(s => s.Type))
    Console.WriteLine($"  {type.Key}: {string.Join(", ", type.Select(s => s.Property))}");
Console.WriteLine($"  status: {subscriptions.RetrieveEntityById<SubscriptionRequest>(regenerate.RequestId).RequestStatus}");
