using System.Net;
using Azure.Storage.Blobs;
using Microsoft.Azure.Cosmos;
using Microsoft.DurableTask.Client;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using PeopleSyncFunctions;
using Xunit;
using Zenlatro.Ai.Tests;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;

namespace Zenlatro.PeopleSync.Functions.Tests;

/// <summary>
/// The people-sync writes of the Functions app (012) in the Cosmos DB stand-in (stubs/CosmosDb).
/// </summary>
[Collection("functions")]
public class CosmosWriteTests(HostFixture fixture, AiServicesFixture ai) : IClassFixture<AiServicesFixture>
{
    private static async Task<List<JObject>> Documents(string container, string tenantId, string tenantField = "TenantId")
    {
        using var cosmos = new CosmosClient(Seed.CosmosConnection, new CosmosClientOptions { ConnectionMode = ConnectionMode.Gateway });
        var documents = new List<JObject>();
        var query = new QueryDefinition($"SELECT * FROM c WHERE c.{tenantField} = @tenant").WithParameter("@tenant", tenantId);
        for (var feed = cosmos.GetContainer(Seed.Database, container).GetItemQueryIterator<JObject>(query); feed.HasMoreResults;)
            documents.AddRange(await feed.ReadNextAsync());
        return documents;
    }

    /// <summary>The seeded tenant under tenantId: the app's config, storage and manager as GetPeopleSyncManager builds them, without its Initialize (the Graph sign-in).</summary>
    private static (PeopleSyncConfigManager Config, PeopleSyncQueueData Request, StorageManager Storage, PeopleSyncManager Manager) SyncOf(string tenantId)
    {
        var environment = System.Environment.GetEnvironmentVariable("EnvironmentName");
        var config = new PeopleSyncConfigManager(new ConfigGenerator(false, System.Environment.GetEnvironmentVariable("ZenlatroConnection"), 6, System.Environment.GetEnvironmentVariable("DNSName"), environment).Configuration,
            System.Environment.GetEnvironmentVariable("DNSName"), environment, 6, NullLogger.Instance);
        var tenant = config.GetTenantConfig(Seed.TenantId, true);
        tenant.TenantId = tenantId;
        tenant.FieldMappings = new FieldMappings(tenant.FieldMapping, environment);
        var request = new PeopleSyncQueueData { TenantId = tenantId };
        return (config, request, new StorageManager(config.Config.EnvironmentConfiguration, tenant, new FetchPropertyList(tenant.FetchProperties), NullLogger.Instance),
                new PeopleSyncManager(config.Config.EnvironmentConfiguration, tenant, [], false, "", NullLogger.Instance, request));
    }

    /// <summary>
    /// The app's storage and manager (SyncOf): the user records a Graph read hands on are merged through spSyncData and
    /// spSyncBulkData, then a user reset marks them soft-deleted and purges them.
    /// </summary>
    [Fact]
    public async Task Users_merge_through_the_stored_procedures_then_are_soft_deleted_and_purged()
    {
        var tenantId = Seed.TenantId + "-" + Guid.NewGuid().ToString("N")[..6];
        var (config, request, storage, manager) = SyncOf(tenantId);
        Dictionary<string, object> User(string id, string name) => new() { ["objectId"] = id, ["userId"] = id, ["displayName"] = name, ["TenantId"] = tenantId, ["IsDeleted"] = "false" };

        await storage.User.MergeData(User("u1", "Ada"));
        await storage.User.MergeBatchDataAsync([.. new[] { User("u2", "Grace"), User("u3", "Edsger") }.Select(u => new Dictionary<string, object>(u) { ["PartitionKey"] = tenantId, ["RowKey"] = u["objectId"] })], null, "users");
        await storage.User.MergeData(new Dictionary<string, object> { ["objectId"] = "u1", ["jobTitle"] = "Engineer" });

        var users = (await Documents(config.Config.EnvironmentConfiguration.StorageConfiguration.TableName.Users, tenantId)).ToDictionary(d => (string)d["objectId"]);
        Assert.Equal(["u1", "u2", "u3"], users.Keys.Order());
        Assert.Equal(("Ada", "Engineer"), ((string)users["u1"]["displayName"], (string)users["u1"]["jobTitle"]));
        Assert.Contains("displayName", ((Dictionary<string, Type>)await storage.User.GetFields(tenantId)).Keys);

        await manager.MarkAllEntityAsDeleted(request, "users", 600, true);
        users = (await Documents(config.Config.EnvironmentConfiguration.StorageConfiguration.TableName.Users, tenantId)).ToDictionary(d => (string)d["objectId"]);
        Assert.All(users.Values, u => Assert.Equal(("true", "false", -1), ((string)u["SoftDeleted"], (string)u["IsDeleted"], (int)u["ttl"])));
        Assert.Equal("Grace", (string)users["u2"]["displayName"]);

        await manager.MarkAllEntityAsDeleted(request, "users", 600, false);
        users = (await Documents(config.Config.EnvironmentConfiguration.StorageConfiguration.TableName.Users, tenantId)).ToDictionary(d => (string)d["objectId"]);
        Assert.All(users.Values, u => Assert.Equal(("false", "true", 600), ((string)u["SoftDeleted"], (string)u["IsDeleted"], (int)u["ttl"])));
    }

    /// <summary>
    /// A queued text through the document vector orchestration: its embedding (the tenant's AI settings read from Cosmos by
    /// 001, the vector from the embeddings stand-in) lands in the AI assets container and its status document is updated;
    /// then a queued blob document of the tenant, whose chunks land there with their vectors.
    /// </summary>
    [Fact]
    public async Task Queued_text_and_blob_document_are_embedded_into_the_assets_container()
    {
        var tenantId = "vector-" + Guid.NewGuid().ToString("N")[..8];
        Seed.AiSettings(tenantId, ai.Endpoint);
        using var cosmos = new CosmosClient(Seed.CosmosConnection, new CosmosClientOptions { ConnectionMode = ConnectionMode.Gateway });
        var status = (await cosmos.GetDatabase(Seed.Database).CreateContainerIfNotExistsAsync("newsstatus", "/PartitionKey")).Container;
        await status.UpsertItemAsync(new { id = "n1", PartitionKey = "N-" + tenantId, tenantid = tenantId, EmbeddingStatus = "Pending" });
        var queue = fixture.Host.QueueOf("DocumentVectorQueueTrigger");
        await queue.ClearMessagesAsync();
        await queue.SendMessageAsync(Newtonsoft.Json.JsonConvert.SerializeObject(new DocumentQueueData { Operation = DocumentQueueType.Upsert, TenantId = tenantId, Text = "Ada writes the first program",
            Entity = new DocumentStatusEntity { Id = "n1", PartitionKey = "N-" + tenantId, ContainerName = "newsstatus" } }));

        Assert.Equal(0, await fixture.Host.RunAsync("DocumentVectorQueueTrigger"));

        var asset = Assert.Single(await Documents("aiassets", tenantId, "tenantid"));
        Assert.Equal(("n1", "Ada writes the first program"), ((string)asset["textid"], (string)asset["content_text"]));
        Assert.NotEmpty(asset["content_embedding"]);
        var embedded = Assert.Single(await Documents("newsstatus", tenantId, "tenantid"));
        Assert.Equal(((int)Zenlatro.Common.Enums.Ai.EmbeddingStatus.Initialized, ""), ((int)embedded["EmbeddingStatus"], (string)embedded["EmbeddingStatusMessage"]));

        // A blob document of the tenant (its container of the AI assets storage), as its blob event names it: chunked by
        // the tenant's AI settings, two lines a chunk, each chunk with its vector.
        var blob = new BlobContainerClient(System.Environment.GetEnvironmentVariable("AzureConnectionString"), tenantId);
        await blob.CreateIfNotExistsAsync();
        await blob.UploadBlobAsync("site1/e1/notes.txt", BinaryData.FromString("Ada\nGrace\nEdsger"));
        await queue.SendMessageAsync(Newtonsoft.Json.JsonConvert.SerializeObject(new DocumentQueueData { Operation = DocumentQueueType.Upsert, TenantId = tenantId,
            BlobAbsolutePath = $"https://devstoreaccount1.blob.core.windows.net/{tenantId}/site1/e1/notes.txt" }));

        Assert.Equal(0, await fixture.Host.RunAsync("DocumentVectorQueueTrigger"));

        var chunks = (await Documents("aiassets", tenantId, "tenantid")).Where(d => (string)d["filename"] == "notes.txt").OrderBy(d => (int)d["pagenumber"]).ToList();
        Assert.Equal(["Ada\nGrace", "Edsger"], chunks.Select(c => ((string)c["content_text"]).Trim()));
        Assert.All(chunks, c => Assert.NotEmpty(c["content_embedding"]));
    }

    /// <summary>
    /// A blob in a folder named as its container (the tenant's): the blob path keeps that folder, so the blob is found
    /// and embedded.
    /// </summary>
    [Fact]
    public async Task Blob_document_in_a_folder_named_as_its_container_is_embedded()
    {
        var tenantId = "vector-" + Guid.NewGuid().ToString("N")[..8];
        Seed.AiSettings(tenantId, ai.Endpoint);
        var blob = new BlobContainerClient(System.Environment.GetEnvironmentVariable("AzureConnectionString"), tenantId);
        await blob.CreateIfNotExistsAsync();
        await blob.UploadBlobAsync($"site1/{tenantId}/notes.txt", BinaryData.FromString("Ada"));
        var queue = fixture.Host.QueueOf("DocumentVectorQueueTrigger");
        await queue.ClearMessagesAsync();
        fixture.Host.Durable.Instances.Clear();
        await queue.SendMessageAsync(Newtonsoft.Json.JsonConvert.SerializeObject(new DocumentQueueData { Operation = DocumentQueueType.Upsert, TenantId = tenantId,
            BlobAbsolutePath = $"https://devstoreaccount1.blob.core.windows.net/{tenantId}/site1/{tenantId}/notes.txt" }));

        Assert.Equal(0, await fixture.Host.RunAsync("DocumentVectorQueueTrigger"));

        Assert.Equal(OrchestrationRuntimeStatus.Completed, Assert.Single(fixture.Host.Durable.Instances).RuntimeStatus);
        Assert.Equal("Ada", ((string)Assert.Single(await Documents("aiassets", tenantId, "tenantid"))["content_text"]).Trim());
    }

    /// <summary>
    /// An incremental group sync that reads a removed group (Graph's @removedreason) marks that group deleted.
    /// </summary>
    [Fact]
    public async Task Incremental_group_sync_marks_a_removed_group_deleted()
    {
        var tenantId = Seed.TenantId + "-" + Guid.NewGuid().ToString("N")[..6];
        var groupId = "g-" + Guid.NewGuid().ToString("N");
        var (config, _, storage, manager) = SyncOf(tenantId);
        await storage.Group.MergeData(new Dictionary<string, object> { ["objectId"] = groupId, ["displayName"] = "Sales", ["TenantId"] = tenantId, ["IsDeleted"] = "false" });

        await manager.GroupSyncTaskInsert(JArray.FromObject(new[] { new Dictionary<string, object> { ["objectId"] = groupId, ["@removedreason"] = "changed" } }), 600);

        var group = Assert.Single(await Documents(config.Config.EnvironmentConfiguration.StorageConfiguration.TableName.Groups, tenantId));
        Assert.Equal((groupId, "true"), ((string)group["objectId"], (string)group["IsDeleted"]));
    }

    /// <summary>
    /// A tenant reset's bookmark delete has finished when it returns, so the sync after it no longer reads the old link.
    /// </summary>
    [Fact]
    public async Task Reset_bookmark_delete_has_removed_the_bookmarks_when_it_returns()
    {
        var (config, request, _, _) = SyncOf(Seed.TenantId + "-" + Guid.NewGuid().ToString("N")[..6]);
        var bookmark = new BookmarkAdmin(request, config, NullLogger.Instance);
        await bookmark.SetBookmark("user", "https://graph.example/v1.0/users/delta?$deltatoken=old");

        bookmark.DeleteBookmarks();

        Assert.Equal("", await bookmark.GetBookmark("user"));
    }
}
