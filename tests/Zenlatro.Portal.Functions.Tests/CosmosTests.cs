using System.Reflection;
using Microsoft.Azure.Cosmos;
using Microsoft.Extensions.Logging;
using Xunit;
using Zenlatro.Common.Entities;
using Zenlatro.Portal.AzureFunctions.Core;
using Zenlatro.Portal.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.AzureFunctionEntities;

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
    /// The tenant data timer counts the users container's documents per partition key (a GROUP BY across partitions) for
    /// the environment's connection.
    /// </summary>
    [Fact]
    public async Task Tenant_data_counts_the_documents_of_each_partition_key()
    {
        await Users("tenantdata-" + Run, new { id = "1", PartitionKey = "U-acme" }, new { id = "2", PartitionKey = "U-acme" }, new { id = "3", PartitionKey = "U-acme-1" },
            new { id = "4", PartitionKey = "G-acme" }, new { id = "5", PartitionKey = "U-globex" });
        var getTenantData = typeof(TenantDataProcessor).GetMethod("GetTenantData", BindingFlags.NonPublic | BindingFlags.Static);

        var counts = await (Task<List<Dictionary<string, object>>>)getTenantData.Invoke(null, [Connection("tenantdata-" + Run), (ILogger)new ConsoleLog("tenantdata")]);

        Assert.Equal(["G-acme:1", "U-acme-1:1", "U-acme:2", "U-globex:1"], counts.Select(c => $"{c["PartitionKey"]}:{c["Total"]}").Order(StringComparer.Ordinal));
    }
}
