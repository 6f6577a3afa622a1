using Microsoft.Azure.Cosmos;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PeopleSyncFunctions;
using Xunit;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Enums.PeopleSync;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Utilities;

namespace Zenlatro.PeopleSync.Functions.Tests;

/// <summary>
/// The people sync as the host runs it, for the seeded tenant: a group sync request reads the groups from Graph (the
/// module initializer's stand-in, SignInFunctionsTests) into Cosmos DB and queues a task per group; the tasks merge each
/// group's extended properties (with the tenant id) and write its parent group links. Users and their groups come later
/// in the chain (the SyncUser step and its user tasks); the "generate the property list" step then writes the fields of
/// the tenant's people data as its schema rows.
/// </summary>
[Collection("functions")]
public class PeopleSyncJobTests(HostFixture fixture)
{
    private const string Engineering = "e2e0000a-0000-0000-0000-000000000001", Platform = "e2e0000a-0000-0000-0000-000000000002";

    private static async Task<Dictionary<string, JObject>> Documents(CosmosClient cosmos, string container)
    {
        var documents = new List<JObject>();
        var query = new QueryDefinition("SELECT * FROM c WHERE c.PartitionKey = @tenant").WithParameter("@tenant", Seed.TenantId);
        for (var feed = cosmos.GetContainer(Seed.Database, container).GetItemQueryIterator<JObject>(query); feed.HasMoreResults;)
            documents.AddRange(await feed.ReadNextAsync());
        return documents.ToDictionary(d => (string)d["RowKey"]);
    }

    [Fact]
    public async Task Group_sync_writes_the_Graph_groups_and_their_tasks_merge_them_and_write_the_nesting()
    {
        var names = new PeopleDataEntity(Seed.Prefix);
        using var cosmos = new CosmosClient(Seed.CosmosConnection, new CosmosClientOptions { ConnectionMode = ConnectionMode.Gateway });
        foreach (var container in new[] { names.Groups, names.NestedGroups })
            foreach (var document in (await Documents(cosmos, container)).Values)
                await cosmos.GetContainer(Seed.Database, container).DeleteItemAsync<JObject>((string)document["id"], new PartitionKey(Seed.TenantId));
        var tenants = new TableManager(Environment.GetEnvironmentVariable("ZenlatroConnection"), "tenants");
        var tenant = tenants.RetrieveEntity<TenantConfig>(new TenantConfig().PartitionKey, Seed.TenantId);
        var sync = fixture.Host.QueueOf("PeopleSyncQueueTrigger");
        await sync.ClearMessagesAsync();
        await fixture.Host.QueueOf("PeopleSyncTaskQueueTrigger").ClearMessagesAsync();
        await sync.SendMessageAsync(JsonConvert.SerializeObject(new PeopleSyncQueueData(tenant.PartitionKey, tenant.RowKey, Seed.TenantId, QueueType.SyncGroup, "", "Group Sync", false, tenant.CurrentRequestId)));

        try
        {
            Assert.Equal(0, await fixture.Host.RunAsync("PeopleSyncQueueTrigger"));
        }
        finally
        {
            // The step moves the tenant's request status on; the other tests expect the seeded one.
            tenants.InsertOrReplaceEntity(tenant);
        }

        var groups = await Documents(cosmos, names.Groups);
        Assert.Equal([Engineering, Platform], groups.Keys.Order());
        Assert.Equal(("Platform", "The platform team", "false"), ((string)groups[Platform]["displayName"], (string)groups[Platform]["description"], (string)groups[Platform]["IsDeleted"]));
        Assert.Null(groups[Platform]["TenantId"]);

        Assert.Equal(0, await fixture.Host.RunAsync("PeopleSyncTaskQueueTrigger"));

        groups = await Documents(cosmos, names.Groups);
        Assert.All(groups.Values, g => Assert.Equal(Seed.TenantId, (string)g["TenantId"]));
        var link = Assert.Single(await Documents(cosmos, names.NestedGroups)).Value;
        Assert.Equal((Engineering, "Engineering", Platform, "Platform"), ((string)link["parentGroupId"], (string)link["parentGroupName"], (string)link["childGroupId"], (string)link["childGroupName"]));
    }

    /// <summary>
    /// Two messages of the tenant's sync at once: the second lookup of its manager waits for the first one's Initialize (the
    /// Graph sign-in) and gets the same manager.
    /// </summary>
    [Fact]
    public async Task Second_lookup_of_a_tenants_manager_waits_until_the_first_has_initialized_it()
    {
        var dns = Environment.GetEnvironmentVariable("DNSName");
        var config = new PeopleSyncConfigManager(new ConfigGenerator(false, Environment.GetEnvironmentVariable("ZenlatroConnection"), 6, dns, Environment.GetEnvironmentVariable("EnvironmentName")).Configuration,
            dns, Environment.GetEnvironmentVariable("EnvironmentName"), 6, NullLogger.Instance);
        var request = new PeopleSyncQueueData { TenantId = Seed.TenantId };
        // An environment name of its own: no manager of this key is cached yet.
        var environment = "lookup-" + Guid.NewGuid().ToString("N")[..6];

        var first = config.GetPeopleSyncManager(request, "", environment);
        var second = config.GetPeopleSyncManager(request, "", environment);

        Assert.False(second.IsCompleted && !first.IsCompleted);
        Assert.Same(await first, await second);
    }

    [Fact]
    public async Task Property_list_step_writes_a_schema_row_per_field_of_the_tenants_people_data_and_moves_on()
    {
        // A user of the tenant with a field of its own; the tenant's schema rows made anew.
        var names = new PeopleDataEntity(Seed.Prefix);
        using var cosmos = new CosmosClient(Seed.CosmosConnection, new CosmosClientOptions { ConnectionMode = ConnectionMode.Gateway });
        await cosmos.GetContainer(Seed.Database, names.Users).UpsertItemAsync(new { id = "schema-user", PartitionKey = Seed.TenantId, RowKey = "schema-user", shoeSize = "42" });
        var tenants = new TableManager(Environment.GetEnvironmentVariable("ZenlatroConnection"), "tenants");
        foreach (var row in tenants.RetrieveEntities<TenantSchema>($"PartitionKey eq '{nameof(TenantSchema)}' and TenantId eq '{Seed.TenantId}'"))
            tenants.DeleteEntity(row);
        var tenant = tenants.RetrieveEntity<TenantConfig>(new TenantConfig().PartitionKey, Seed.TenantId);
        var queue = fixture.Host.QueueOf("PeopleSyncQueueTrigger");
        await queue.ClearMessagesAsync();
        await queue.SendMessageAsync(JsonConvert.SerializeObject(new PeopleSyncQueueData(tenant.PartitionKey, tenant.RowKey, Seed.TenantId, QueueType.AddUpdateTableProperties, "", "Generating Table Properties", false, tenant.CurrentRequestId)));

        try
        {
            Assert.Equal(0, await fixture.Host.RunAsync("PeopleSyncQueueTrigger"));
            Assert.Equal((int)PeopleSyncRequstStatus.TableSchemaPropGenerationCompleted, tenants.RetrieveEntity<TenantConfig>(tenant.PartitionKey, tenant.RowKey).RequestStatus);
        }
        finally
        {
            // The step moves the tenant's request status on; the other tests expect the seeded one.
            tenants.InsertOrReplaceEntity(tenant);
        }

        var schema = tenants.RetrieveEntities<TenantSchema>($"PartitionKey eq '{nameof(TenantSchema)}' and TenantId eq '{Seed.TenantId}'");
        Assert.Contains(schema, s => s.Type == "users" && s.Property == "shoeSize");
        Assert.Contains(schema, s => s.Type == "persona");
        // Not a tenant reset and cloud hosted: the chain ends here.
        Assert.Null((await queue.PeekMessageAsync()).Value);
    }
}
