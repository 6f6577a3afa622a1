using Microsoft.Azure.Cosmos;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.Common.Entities;
using Zenlatro.Portal.AzureFunctions.Core;
using Zenlatro.Portal.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.AzureFunctionEntities;
using Zenlatro.Portal.Common.Entities.Reports;
using Zenlatro.Portal.Common.Utilities;
using Zenlatro.Tests;

namespace Zenlatro.Portal.Functions.Tests;

/// <summary>
/// The Cosmos DB steps of the portal processors, against the Cosmos DB stand-in (stubs/CosmosDb). The processors take the
/// environment's Cosmos connection from its Key Vault secret; here it is the connection that secret would hold.
/// </summary>
public class CosmosTests
{
    private const string Endpoint = "AccountEndpoint=https://127.0.0.1:3000/;AccountKey=C2y6yDjf5/R+ob0N8A7Cgv30VRDJIWEHLM+4QDU5DE2nQ9nDuVTqobD4b8mGGyPMbIZnqyMsEcaGQy67XIw/Jw==;";
    private static readonly string Run = Guid.NewGuid().ToString("N")[..8];
    private static readonly CosmosClient Cosmos = new(Endpoint, new CosmosClientOptions { ConnectionMode = ConnectionMode.Gateway });
    private static string Setting(string name) => Environment.GetEnvironmentVariable(name);

    private static ExternalConnection Connection(string database) => new() { EndpointUrl = Endpoint, Database = database, ConnectionMode = "Gateway" };

    /// <summary>A database with a users container holding the given documents, as a deployment leaves it.</summary>
    private static async Task<Container> Users(string database, params object[] documents)
    {
        var db = (await Cosmos.CreateDatabaseIfNotExistsAsync(database)).Database;
        var users = (await db.CreateContainerIfNotExistsAsync("users", "/PartitionKey")).Container;
        foreach (var document in documents) await users.CreateItemAsync(document);
        return users;
    }

    private static async Task<List<Dictionary<string, object>>> Read(Container container)
    {
        var documents = new List<Dictionary<string, object>>();
        for (var feed = container.GetItemQueryIterator<Dictionary<string, object>>("SELECT * FROM c"); feed.HasMoreResults;)
            documents.AddRange(await feed.ReadNextAsync());
        return documents;
    }

    /// <summary>
    /// An export request backs up the tenant's documents of a container (its Usage filter) to blobs, one file a page; an
    /// import request referring to it writes them into the restore database.
    /// </summary>
    [Fact]
    public async Task Export_backs_up_the_tenants_documents_and_import_restores_them()
    {
        var tenant = "tenant-" + Run;
        await Users("export-" + Run, Enumerable.Range(0, 45).Select(i => (object)new { id = $"u{i}", PartitionKey = $"U-{tenant}", TenantId = tenant, Name = $"user {i}" })
            .Append(new { id = "other", PartitionKey = "U-other", TenantId = "other", Name = "not this tenant" }).ToArray());
        var restored = await Users("import-" + Run);
        var export = new ExportImportRequest { SiteName = $"site-{Run}", TenantId = tenant, IsExportRequest = true };
        var log = new ConsoleLog("exportimport");
        var batch = int.Parse(Setting("ExportBatchSize"));
        var rows = int.Parse(Setting("ImportMaxRows"));

        var exporter = new ExportImportManager(export, Connection("export-" + Run), Setting("BackupStorageConnection"), "users", batch, rows, log);
        Assert.Null(await exporter.ExportDataAsync("WHERE c.TenantId = '{0}'", new ExportImportOutput()));
        var import = new ExportImportRequest { SiteName = export.SiteName, TenantId = tenant, ReferenceRequestId = export.RequestId, ReferenceRequestRaisedOn = export.RaisedOn };
        var importer = new ExportImportManager(import, Connection("import-" + Run), Setting("BackupStorageConnection"), "users", batch, rows, log);
        var files = importer.GetBackupFiles();
        foreach (var file in files) Assert.Null(await importer.ImportDataAsync(file));

        Assert.Single(files);
        var documents = await Read(restored);
        Assert.Equal(Enumerable.Range(0, 45).Select(i => $"u{i}").Order(), documents.Select(d => (string)d["id"]).Order());
        Assert.All(documents, d => Assert.Equal(tenant, d["TenantId"]));
    }

    /// <summary>
    /// The tenant data timer reads each primary environment's connections from the Key Vault secret its row names and counts
    /// the users container's documents per tenant and type (a GROUP BY across partitions; a shard's number folds into its
    /// tenant, and type B is left out), and its persona count (P).
    /// </summary>
    [Fact]
    public async Task Tenant_data_counts_each_tenants_documents_per_type()
    {
        var tenant = "acme" + Run;
        await Users("tenantdata-" + Run, new { id = "1", PartitionKey = $"U-{tenant}" }, new { id = "2", PartitionKey = $"U-{tenant}" }, new { id = "3", PartitionKey = $"U-{tenant}-1" },
            new { id = "4", PartitionKey = $"G-{tenant}" }, new { id = "5", PartitionKey = $"B-{tenant}" });
        var storage = Setting("AzureConnectionString");
        var secret = new JObject { ["RemoteStorageConnection"] = storage, ["TenantsDirectoryName"] = "tenants", ["ContainerName"] = "peoplesync", ["ExternalConnection"] = JObject.FromObject(Connection("tenantdata-" + Run)) };
        var vault = new EntraGraph(new JObject { ["secrets"] = new JObject { ["tenantdata"] = secret.ToString() } });
        var subscriptions = new TableManager(storage, "Subscriptions");
        var environment = new EnvironmentConfig { DnsName = Setting("DNSName"), Environment = Setting("EnvironmentName"), IsPrimary = true, KeyVault = vault.Endpoint + "/secrets/tenantdata" };
        environment.AssignPartitionKey();
        environment.AssignRowKey();
        subscriptions.InsertOrMergeEntity(environment);
        var log = new ConsoleLog("tenantdata");
        try
        {
            await TenantDataProcessor.ProcessTenantData(log);
            Assert.Contains(log.Lines, l => l.Contains("ProcessTenantData Completed"));
        }
        finally
        {
            subscriptions.DeleteEntity(environment);
        }

        var rows = new TableManager(storage, "TenantData").RetrieveEntities<TenantData>($"PartitionKey eq '{tenant}'").ToDictionary(r => r.EntityType, r => r.TotalData);
        Assert.Equal(new Dictionary<string, int> { ["U"] = 3, ["G"] = 1, ["P"] = 0 }, rows);
    }
}
