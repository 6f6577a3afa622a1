/*
 * Runs the console's search-backed jobs against Azurite and a local search service, each test
 * under its own random prefix. The first test seeds three user rows and two persona blobs and
 * writes config.json. SearchAdmin then creates the users index, data source and indexer, and Main
 * runs twice, with the persona table read after each run. The second test makes two indexes that
 * hold a document with the same key. It checks that an IndexHelper deletes only from the index it
 * was made for, even after a second helper exists.
 */
using System.Reflection;
using Azure;
using Azure.Data.Tables;
using Azure.Search.Documents;
using Azure.Search.Documents.Indexes;
using Azure.Search.Documents.Indexes.Models;
using Azure.Search.Documents.Models;
using Azure.Storage.Blobs;
using Newtonsoft.Json;
using Xunit;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Implementation;

namespace Zenlatro.PeopleSync.Plugins.Tests;

/// <summary>
/// The console's jobs that rest on the search service, against the Azure AI Search stand-in
/// (stubs/AzureSearch on https://127.0.0.1:5444) and Azurite (bash .ci/servers start). Each test
/// has its own table, container and index prefix and its own tenant.
/// </summary>
public class SearchJobTests
{
    /// <summary>
    /// Azurite's development account, written into config.json below.
    /// </summary>
    private const string Storage = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;QueueEndpoint=http://127.0.0.1:10001/devstoreaccount1;TableEndpoint=http://127.0.0.1:10002/devstoreaccount1;EndpointSuffix=core.windows.net";
    /// <summary>
    /// The same service the config names as AzureSearchServiceName; the second test calls it
    /// directly.
    /// </summary>
    private const string Search = "https://127.0.0.1:5444";
    /// <summary>
    /// Prefixes table, container, index and tenant names; the leading "p" makes each start with a
    /// letter.
    /// </summary>
    private readonly string _prefix = "p" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public void ExportPersonaFieldsStatusWritesTheMembersTheIndexedUsersMatch()
    {
        // The users rows as the Azure storage plug-in stores them, and two personas of a site.
        var users = new TableClient(Storage, _prefix + "users");
        users.CreateIfNotExists();
        // akkey is prefix plus id, so keys differ between tests. Engineering matches users a and
        // c, Director matches only a, and b matches no persona.
        foreach (var (id, department, title) in new[] { ("a", "Engineering", "Director"), ("b", "Sales", "Engineer"), ("c", "Engineering", "Engineer") })
            users.UpsertEntity(new TableEntity(_prefix, id) { { "akkey", _prefix + id }, { "objectId", id }, { "department", department }, { "jobTitle", title } });
        var root = new BlobContainerClient(Storage, _prefix + "root");
        root.CreateIfNotExists();
        void AddPersona(string name, Expression filter) => root.GetBlobClient($"persona/{_prefix}/site1/{name}").Upload(BinaryData.FromString(
            Convert.ToBase64String(Serializer.Serialize(new GenericPropertyQueryCriteria { Filter = filter }))));
        AddPersona("Engineers", new StringPropertyExpression("department").EqualTo("Engineering"));
        AddPersona("Directors", new StringPropertyExpression("jobTitle").EqualTo("Director"));
        var configFile = Path.Combine(AppContext.BaseDirectory, "config.json");
        File.WriteAllText(configFile, $$"""
        {
          "SyncConfiguration": { "ExitConsoleWhenDone": true, "SourceProvider": "FlatFile" },
          "FetchProperties": { "UserProperties": "objectId,department", "UserExtendedProperties": "", "GroupProperties": "objectId", "ExpandProperties": "" },
          "StorageConfiguration": { "AzureStorageConnectionString": "{{Storage}}", "PeopleDataEntityPrefix": "{{_prefix}}", "RootBlobContainer": "{{_prefix}}root",
                                    "AzureSearchServiceName": "https://127.0.0.1:5444", "AzureSearchServiceApiKey": "zenlatro" },
          "Environments": [ { "Name": "dev", "TenantConfigurations": [ { "TenantId": "{{_prefix}}", "ApplicationId": "peoplesync" } ] } ]
        }
        """);

        // The users index, its data source and indexer as a subscription's provisioning makes them; the indexer's first run
        // reads the table into the index.
        var config = JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(configFile));
        // ConfigPath points at the directory holding config.json. SearchAdmin works from
        // ValidateConfiguration's result.
        config.ConfigPath = AppContext.BaseDirectory;
        new SearchAdmin(Utility.ValidateConfiguration(config)).CreateIndex("users");

        // Main's single string[] parameter goes in as one element of the object array.
        int RunConsole(params string[] args) => (int)Assembly.Load("Zenlatro.PeopleSync").EntryPoint.Invoke(null, new object[] { args });
        var personas = new TableClient(Storage, _prefix + "persona");
        // Queries afresh on each call, so each assertion sees the table as the last run left it,
        // ordered by row key.
        List<TableEntity> Members() => personas.Query<TableEntity>(e => e.PartitionKey == _prefix).OrderBy(e => e.RowKey).ToList();
        Assert.Equal(0, RunConsole("/ExportPersonaFieldsStatus"));

        // The personas' members, read through the search service: one live row per user, persona and site.
        Assert.Equal(new[] { "site1-directors-a:a:Directors:site1", "site1-engineers-a:a:Engineers:site1", "site1-engineers-c:c:Engineers:site1" },
                     Members().Select(e => $"{e.RowKey}:{e.GetString("userId")}:{e.GetString("personaname")}:{e.GetString("siteid")}"));
        // Every member row starts live.
        Assert.Equal(new[] { "false", "false", "false" }, Members().Select(e => e.GetString("SoftDeleted")));

        Assert.Equal(0, RunConsole("/ForceUserPersonaUpdate", "/Tenant:" + _prefix));
        // The rows stay in the table; only their SoftDeleted flag turns "true".
        Assert.Equal(new[] { "true", "true", "true" }, Members().Select(e => e.GetString("SoftDeleted")));
    }

    [Fact]
    public void DeleteBatchRemovesFromItsOwnIndexWhenAnotherHelperWasMadeAfterIt()
    {
        var credential = new AzureKeyCredential("zenlatro");
        var indexes = new SearchIndexClient(new Uri(Search), credential);
        SearchClient MakeIndex(string name)
        {
            // Each index has only the key field, and both get a document with the same key. A
            // delete sent to the wrong index would show in the counts.
            indexes.CreateIndex(new SearchIndex(name, new SearchField[] { new SimpleField("akkey", SearchFieldDataType.String) { IsKey = true } }));
            var client = new SearchClient(new Uri(Search), name, credential);
            client.UploadDocuments(new[] { new SearchDocument { ["akkey"] = _prefix + "a" } });
            return client;
        }
        var users = MakeIndex(_prefix + "users");
        var groups = MakeIndex(_prefix + "groups");
        // Besides the index name, IndexHelper gets only the search service name and key.
        var request = new SyncRequest { StorageConfiguration = new StorageConfiguration { AzureSearchServiceName = Search, AzureSearchServiceApiKey = "zenlatro" } };

        var usersHelper = new IndexHelper(request, _prefix + "users");
        // A second helper for the other index is made after the first and discarded; usersHelper
        // must still target the users index.
        _ = new IndexHelper(request, _prefix + "groups");
        usersHelper.DeleteBatch(new List<string> { _prefix + "a" });

        Assert.Equal(0, users.GetDocumentCount().Value);
        Assert.Equal(1, groups.GetDocumentCount().Value);
    }
}
