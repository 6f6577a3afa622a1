using System.Reflection;
using Azure;
using Azure.Data.Tables;
using Azure.Search.Documents;
using Azure.Search.Documents.Indexes;
using Azure.Search.Documents.Indexes.Models;
using Azure.Search.Documents.Models;
using Azure.Storage.Blobs;
using Xunit;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;

namespace Zenlatro.PeopleSync.Plugins.Tests;

/// <summary>
/// 013's jobs on Azurite and the search stand-in (https://127.0.0.1:5444; bash .ci/servers start). Each test has its own
/// table, container and index prefix and its own tenant.
/// </summary>
public class MendsSyncCoreTests
{
    private const string Storage = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;QueueEndpoint=http://127.0.0.1:10001/devstoreaccount1;TableEndpoint=http://127.0.0.1:10002/devstoreaccount1;EndpointSuffix=core.windows.net";
    private const string Search = "https://127.0.0.1:5444";
    private readonly string _prefix = "p" + Guid.NewGuid().ToString("N")[..8];
    private readonly BlobContainerClient _root;

    public MendsSyncCoreTests()
    {
        _root = new BlobContainerClient(Storage, _prefix + "root");
        _root.CreateIfNotExists();
    }

    /// <summary>Runs Main with this tenant's config and the given FetchProperties; answers what it wrote to the console.</summary>
    private string RunConsole(string fetchProperties, params string[] args)
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config.json"), $$"""
        {
          "SyncConfiguration": { "ExitConsoleWhenDone": true, "SourceProvider": "FlatFile" },
          "FetchProperties": {{fetchProperties}},
          "StorageConfiguration": { "AzureStorageConnectionString": "{{Storage}}", "PeopleDataEntityPrefix": "{{_prefix}}", "RootBlobContainer": "{{_prefix}}root" },
          "Environments": [ { "Name": "dev", "TenantConfigurations": [ { "TenantId": "{{_prefix}}", "ApplicationId": "peoplesync" } ] } ]
        }
        """);
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, (int)Assembly.Load("Zenlatro.PeopleSync").EntryPoint.Invoke(null, new object[] { args }));
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void AConfigWithoutTheOptionalFetchPropertiesStillRunsItsJob()
    {
        var personas = new TableClient(Storage, _prefix + "persona");
        personas.CreateIfNotExists();
        personas.UpsertEntity(new TableEntity(_prefix, "site1-engineers-a") { { "userId", "a" }, { "siteid", "site1" }, { "personaname", "Engineers" }, { "SoftDeleted", "false" } });

        RunConsole("""{ "UserProperties": "objectId,department" }""", "/ForceUserPersonaUpdate", "/Tenant:" + _prefix);

        Assert.Equal("true", personas.GetEntity<TableEntity>(_prefix, "site1-engineers-a").Value.GetString("SoftDeleted"));
    }

    [Fact]
    public void ViewPersonaFieldCountsThePersonasAfterOneUsingALongerFieldName()
    {
        void AddPersona(string name, Expression filter) => _root.GetBlobClient($"persona/{_prefix}/site1/{name}")
            .Upload(BinaryData.FromString(Convert.ToBase64String(Serializer.Serialize(new GenericPropertyQueryCriteria { Filter = filter }))));
        AddPersona("Accounts", new StringPropertyExpression("departmentNumber").EqualTo("42"));
        AddPersona("Engineers", new StringPropertyExpression("department").EqualTo("Engineering"));

        var output = RunConsole("""{ "UserProperties": "objectId,department", "UserExtendedProperties": "", "GroupProperties": "objectId", "ExpandProperties": "" }""",
                                "/ViewPersonaField:department");

        Assert.Contains($"Tenant Id:{_prefix}  Persona Field: department  Field Datatype: String  Field Value: Engineering  Persona Count: 1", output);
    }

    [Fact]
    public void DeleteBatchRemovesFromItsOwnIndexWhenAnotherHelperWasMadeAfterIt()
    {
        var credential = new AzureKeyCredential("zenlatro");
        var indexes = new SearchIndexClient(new Uri(Search), credential);
        SearchClient MakeIndex(string name)
        {
            indexes.CreateIndex(new SearchIndex(name, new SearchField[] { new SimpleField("akkey", SearchFieldDataType.String) { IsKey = true } }));
            var client = new SearchClient(new Uri(Search), name, credential);
            client.UploadDocuments(new[] { new SearchDocument { ["akkey"] = _prefix + "a" } });
            return client;
        }
        var users = MakeIndex(_prefix + "users");
        var groups = MakeIndex(_prefix + "groups");
        var request = new SyncRequest { StorageConfiguration = new StorageConfiguration { AzureSearchServiceName = Search, AzureSearchServiceApiKey = "zenlatro" } };

        var usersHelper = new IndexHelper(request, _prefix + "users");
        _ = new IndexHelper(request, _prefix + "groups");
        usersHelper.DeleteBatch(new List<string> { _prefix + "a" });

        Assert.Equal(0, users.GetDocumentCount().Value);
        Assert.Equal(1, groups.GetDocumentCount().Value);
    }
}
