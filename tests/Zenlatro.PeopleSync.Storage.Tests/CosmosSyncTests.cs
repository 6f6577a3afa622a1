/*
 * Loads the Cosmos sample config through Samples.Load, which gives each run its own tenant id,
 * table prefix and database name. It creates the containers with ProvisionSchema, then reads every
 * document back and filters in memory. The first test runs the sync, the persona-field export and
 * the preference sync in that order and checks the bookmarks, the persona fields document and the
 * merged user document. The second checks how a day-first date property is stored.
 */
using Azure.Data.Tables;
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Implementation;

namespace Zenlatro.PeopleSync.Storage.Tests;

/// <summary>
/// The console's jobs on the Cosmos sample configuration (018), against the Cosmos DB stand-in (stubs/CosmosDb).
/// </summary>
public class CosmosSyncTests(OktaFixture okta) : IClassFixture<OktaFixture>
{
    /// <summary>
    /// The sample's database, whose containers the console's ProvisionSchema makes.
    /// </summary>
    private static Database Database(Configuration config)
    {
        var connection = config.StorageConfiguration.ExternalConnection;
        // With two arguments the first is taken as a connection string, so EndpointUrl holds the
        // account endpoint and key together. GetDatabase only builds a reference and makes no
        // call.
        return new CosmosClient(connection.EndpointUrl, new CosmosClientOptions { ConnectionMode = ConnectionMode.Gateway }).GetDatabase(connection.Database);
    }

    private static async Task<List<JObject>> Documents(Database database, string container)
    {
        var documents = new List<JObject>();
        // Drains every page until HasMoreResults is false, loading the whole container.
        for (var feed = database.GetContainer(container).GetItemQueryIterator<JObject>("SELECT * FROM c"); feed.HasMoreResults;)
            documents.AddRange(await feed.ReadNextAsync());
        return documents;
    }

    [Fact]
    public async Task SyncBookmarksPersonaFieldsAndPreferencesLandAsDocuments()
    {
        var config = Samples.Load("config.cosmos.json", okta, out var tenant);
        ProvisionSchema.CreateIfNotExists(config);
        var database = Database(config);
        // This is the lower bound for the lastsync timestamp check, with one second of slack.
        var started = DateTime.UtcNow;

        await new SyncTask(config, "dev").Run();
        await new PersonaAdmin(config, "dev").ExportFields();
        var request = config.GraphPreferencesSettings.SyncRequests[0];
        // The user is written straight into the first preference request's users storage, so the
        // preference sync has a document to merge into.
        var users = Utility.GetStorageSource(request.SyncConfiguration, request, request.StorageConfiguration.TableName.Users, string.Empty);
        users.InsertOrReplace(tenant, "users", new JObject { ["objectId"] = "00u0000", ["userPrincipalName"] = "ada@contoso.example" }, request);
        // The partition key is the tenant plus "all" and the row key is the user's UPN;
        // Preferences carries aklanguageid 1036.
        new TableClient(config.StorageConfiguration.AzureStorageConnectionString, "akuserpreferences")
            .UpsertEntity(new TableEntity(tenant + "all", "ada@contoso.example") { ["Preferences"] = "{\"aklanguageid\":\"1036\"}" });
        await new SyncUserPreferences(request, "dev").Run();

        var names = config.StorageConfiguration.TableName;
        // Filters to this run's tenant because the container is shared. ToDictionary throws on a
        // repeated BookmarkType.
        var bookmarks = (await Documents(database, names.Bookmark)).Where(d => (string)d["PartitionKey"] == tenant).ToDictionary(d => (string)d["BookmarkType"], d => (string)d["BookmarkLink"]);
        Assert.InRange(DateTime.Parse(bookmarks["lastsync:User"]), started.AddSeconds(-1), DateTime.UtcNow);
        Assert.Equal(bookmarks["lastsync:User"], bookmarks["lastsync:Group"]);
        Assert.Equal("", bookmarks["syncstart"]);
        Assert.Contains("userpreference", bookmarks.Keys);
        // Persona fields land as a document in the container named after RootBlobContainer, keyed
        // by file name; its content is "[]".
        var personaFields = (await Documents(database, config.StorageConfiguration.RootBlobContainer)).Single(d => (string)d["RowKey"] == "personaqueryfields.json");
        Assert.Equal("[]", (string)personaFields["content"]);
        var user = (await Documents(database, names.Users)).Single(d => (string)d["RowKey"] == "00u0000");
        Assert.Equal("1036", (string)user["aklanguageid"]);
        Assert.Equal("ada@contoso.example", (string)user["userPrincipalName"]);
    }

    [Fact]
    public async Task DayFirstDatePropertyIsStoredAsThatDay()
    {
        var config = Samples.Load("config.cosmos.json", okta, out var tenant);
        ProvisionSchema.CreateIfNotExists(config);
        var request = config.GraphPreferencesSettings.SyncRequests[0];
        // Listing hireDate makes the storage parse it as a date rather than keep the string.
        request.TenantConfiguration.FetchPropertyList.DateTimeOffsetPropertiesList.Add("hireDate");
        var users = Utility.GetStorageSource(request.SyncConfiguration, request, request.StorageConfiguration.TableName.Users, string.Empty);
        // Read day-first, "01-02-2020" is 1 February 2020, not 2 January.
        users.InsertOrReplace(tenant, "users", new JObject { ["objectId"] = "00u0001", ["hireDate"] = "01-02-2020" }, request);

        // The partition key begins with the tenant but may carry more after it.
        var user = (await Documents(Database(config), config.StorageConfiguration.TableName.Users)).Single(d => (string)d["RowKey"] == "00u0001" && ((string)d["PartitionKey"]).StartsWith(tenant));
        Assert.Equal(new DateTime(2020, 2, 1), (DateTime)user["hireDate"]);
    }
}
