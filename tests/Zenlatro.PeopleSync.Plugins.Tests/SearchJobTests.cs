using System.Reflection;
using Azure.Data.Tables;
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
    private const string Storage = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;QueueEndpoint=http://127.0.0.1:10001/devstoreaccount1;TableEndpoint=http://127.0.0.1:10002/devstoreaccount1;EndpointSuffix=core.windows.net";
    private readonly string _prefix = "p" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public void ExportPersonaFieldsStatusWritesTheMembersTheIndexedUsersMatch()
    {
        // The users rows as the Azure storage plug-in stores them, and a persona of engineers.
        var users = new TableClient(Storage, _prefix + "users");
        users.CreateIfNotExists();
        foreach (var (id, department) in new[] { ("a", "Engineering"), ("b", "Sales"), ("c", "Engineering") })
            users.UpsertEntity(new TableEntity(_prefix, id) { { "akkey", _prefix + id }, { "userId", id }, { "department", department } });
        var root = new BlobContainerClient(Storage, _prefix + "root");
        root.CreateIfNotExists();
        root.GetBlobClient($"persona/{_prefix}/site1/Engineers").Upload(BinaryData.FromString(Convert.ToBase64String(
            Serializer.Serialize(new GenericPropertyQueryCriteria { Filter = new StringPropertyExpression("department").EqualTo("Engineering") }))));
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
        config.ConfigPath = AppContext.BaseDirectory;
        new SearchAdmin(Utility.ValidateConfiguration(config)).CreateIndex("users");

        Assert.Equal(0, (int)Assembly.Load("Zenlatro.PeopleSync").EntryPoint.Invoke(null, new object[] { new[] { "/ExportPersonaFieldsStatus" } }));

        // The persona's members: the engineers of the index, read through the search service.
        var members = new TableClient(Storage, _prefix + "persona").Query<TableEntity>(e => e.PartitionKey == _prefix).Select(e => e.GetString("userId")).OrderBy(m => m);
        Assert.Equal(new[] { "a", "c" }, members);
    }
}
