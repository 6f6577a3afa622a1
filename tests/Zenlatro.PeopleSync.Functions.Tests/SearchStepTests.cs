/*
 * Runs the search index step of a people sync from a queued message and checks what it built. A
 * tenant row and two users schema rows go into the tenants table, and the users index, data source
 * and indexer are deleted first. The host then runs the AddUpdateSearchIndex message. The three
 * objects are read back over the search REST API, and the step's next message is peeked.
 */
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PeopleSyncFunctions;
using Xunit;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Enums.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Utilities;

namespace Zenlatro.PeopleSync.Functions.Tests;

/// <summary>
/// The search steps of a people sync against the Azure AI Search stand-in (stubs/AzureSearch, bash .ci/servers start), whose
/// address the seeded environment's connections name.
/// </summary>
[Collection("functions")]
public class SearchStepTests(HostFixture fixture)
{
    private readonly TableManager _tenants = new(Environment.GetEnvironmentVariable("ZenlatroConnection"), "tenants");

    /// <summary>
    /// Sends one request with the api-key header and the fixed api-version. It answers null, not an
    /// exception, on a failed status or an empty body, so deleting something already gone still
    /// lets the test go on.
    /// </summary>
    private static async Task<JObject> SearchAsync(HttpMethod method, string path)
    {
        using var client = new HttpClient();
        var request = new HttpRequestMessage(method, $"{Seed.SearchService}/{path}?api-version=2020-06-30");
        request.Headers.Add("api-key", "zenlatro");
        var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return response.IsSuccessStatusCode && text.Length > 0 ? JObject.Parse(text) : null;
    }

    [Fact]
    public async Task Search_index_step_makes_the_users_index_its_data_source_and_indexer_then_moves_on()
    {
        // A tenant on the first index suffix, with two user properties in its schema; its users index made anew.
        var tenant = new TenantConfig { TenantId = "search-tenant", SearchIndexSuffix = "01", CurrentRequestId = Guid.NewGuid().ToString() };
        tenant.AssignRowKey();
        _tenants.InsertOrReplaceEntity(tenant);
        // The row key joins tenant id and property, e.g. "search-tenantakkey", so a rerun replaces
        // these two rows instead of adding more.
        foreach (var property in new[] { "akkey", "department" })
            _tenants.InsertOrReplaceEntity(new TenantSchema { TenantId = tenant.TenantId, Type = "users", Property = property, RowKey = tenant.TenantId + property });
        // Uses the same "01" suffix as the tenant, so these names match the index the step builds
        // for it.
        var users = new SearchService(Seed.Prefix, "01", false).UserIndex;
        // With all three removed first, the reads below can only succeed on what this run made.
        await SearchAsync(HttpMethod.Delete, $"indexes/{users.IndexName}");
        await SearchAsync(HttpMethod.Delete, $"datasources/{users.DataSourceName}");
        await SearchAsync(HttpMethod.Delete, $"indexers/{users.IndexerName}");
        var queue = fixture.Host.QueueOf("PeopleSyncQueueTrigger");
        await queue.ClearMessagesAsync();
        await queue.SendMessageAsync(JsonConvert.SerializeObject(new PeopleSyncQueueData(tenant.PartitionKey, tenant.RowKey, tenant.TenantId, QueueType.AddUpdateSearchIndex, "", "Search index", false, tenant.CurrentRequestId)));

        Assert.Equal(0, await fixture.Host.RunAsync("PeopleSyncQueueTrigger"));

        var index = await SearchAsync(HttpMethod.Get, $"indexes/{users.IndexName}");
        // Ordinal order puts upper-case "RowId" before the lower-case names. The index must also
        // hold RowId and officelocation besides the two schema properties.
        Assert.Equal(new[] { "RowId", "akkey", "department", "officelocation" }, index["fields"]!.Select(f => (string)f["name"]).OrderBy(f => f, StringComparer.Ordinal));
        Assert.True((bool)index["fields"]!.Single(f => (string)f["name"] == "akkey")["key"]!);
        Assert.Equal("cosmosdb", (string)(await SearchAsync(HttpMethod.Get, $"datasources/{users.DataSourceName}"))!["type"]);
        Assert.Equal(users.IndexName, (string)(await SearchAsync(HttpMethod.Get, $"indexers/{users.IndexerName}"))!["targetIndexName"]);
        // The peek leaves the message queued. Clearing the queue earlier makes sure it is the
        // step's own.
        var next = JsonConvert.DeserializeObject<PeopleSyncQueueData>((await queue.PeekMessageAsync()).Value.Body.ToString());
        Assert.Equal(QueueType.AddUpdatePersonaQueryField, next.QueueType);
    }
}
